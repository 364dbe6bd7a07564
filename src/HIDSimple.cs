/*
 * Opens one HID interface chosen by vendor ID, product ID, usage page and usage, then exchanges
 * fixed-size reports with it through a single Win32 handle. Open walks the present HID interfaces
 * with SetupAPI, opens each path that starts with the vendor/product prefix, and keeps the first
 * one whose capabilities report the requested usage. Send and Receive frame every report as one ID
 * byte followed by PacketSize data bytes, and pass that buffer to WriteFile or ReadFile on the
 * stored handle. Receive needs a successful Open first, and Close, Dispose and the finalizer all
 * release that same handle only once.
 */
namespace CyneRex.USBDevice {
    using static CyneRex.USBDevice.Native;
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    public class HIDSimple : IDisposable {
        /// <summary>
        /// Counts the data bytes per report, not including the leading ID byte, so every transfer
        /// buffer is PacketSize + 1 bytes long.
        /// </summary>
        public UInt32 PacketSize { get; set; }
        /// <summary>
        /// Byte 0 holds the ID argument and bytes 1..PacketSize hold the data, zero-padded when the
        /// data is short and cut off when it is long. With PacketSize 138 and three data bytes, a
        /// 139-byte buffer goes out with bytes 4..138 left at zero. Returns false if WriteFile
        /// fails.
        /// </summary>
        public bool Send( byte uintUsageID , params byte [] data)
        {
            byte[] buf = new byte[this.PacketSize + 1];
            Array.Clear(buf, 0, buf.Length);    // バッファを0で初期化

            if(data.Length < this.PacketSize) {
                Array.Copy(data, 0, buf, 1, data.Length);
            }
            else {
                Array.Copy(data, 0, buf, 1, this.PacketSize);
            }
            buf[0] = uintUsageID;

            UInt32 BytesWritten = 0;
            // The handle is opened without overlapped flags and no overlapped structure is passed,
            // so this call blocks until the whole buffer is written.
            if (!WriteFile(this.hDev, buf, (uint)buf.Length, ref BytesWritten, IntPtr.Zero))
            {
                string s = GetErrorMessage();
                return false;
            }

            return true;
        }
        /// <summary>
        /// For example, with PacketSize 138 bytes 1..138 of the read buffer become indices 0..137
        /// of the result. The method throws when no device is open and returns null when ReadFile
        /// fails.
        /// </summary>
        public byte[] Receive() {
            if( this.DeviceReady == false) {
                throw new System.InvalidOperationException("デバイスがオープンされていません");
            }
            byte[] buf = new byte[this.PacketSize + 1];
            Array.Clear(buf, 0, buf.Length);    // バッファを0で初期化

            UInt32 BytesRead = 0;
            if (!ReadFile(this.hDev, buf, (uint)buf.Length, ref BytesRead, IntPtr.Zero)) {
                // エラーコードを調べる
                int gle = Marshal.GetLastWin32Error();
                // For this one error code it waits on lpOverlappedr (the final true makes
                // GetOverlappedResult block) and then resets that structure's event. Null is still
                // returned, so the caller gets no data from this read.
                if (gle == 997) {
                    uint Transfer = 0;
                    GetOverlappedResult(this.hDev, ref lpOverlappedr, ref Transfer, true);

                    ResetEvent(lpOverlappedr.EventHandleIntPtr);
                }
                return null;
            }
            byte[] return_buf = new byte[this.PacketSize];
            Array.Copy(buf, 1, return_buf, 0, return_buf.Length);
            return return_buf;
        }
        private static System.Threading.AutoResetEvent autoEvent = new System.Threading.AutoResetEvent( false );

        private System.Threading.Overlapped lpOverlappedw = new System.Threading.Overlapped();
        private System.Threading.Overlapped lpOverlappedr = new System.Threading.Overlapped();

        /// <summary>
        /// Blocks until the operation tracked by lpOverlappedr finishes, and throws away the
        /// transferred byte count.
        /// </summary>
        public void ReadEnt()
        {
            UInt32 Transfer = 0;

            GetOverlappedResult(this.hDev, ref lpOverlappedr,
                ref Transfer, true);
        }

        /// <summary>
        /// Set in Open from the capabilities of each interface whose path matches, including
        /// interfaces later rejected because their usage differs.
        /// </summary>
        private int m_nInputReportLength;
        private int m_nOutputReportLength;

        public HIDSimple() {
            PacketSize = 138;
        }
        public bool Open(uint vid, uint pid, uint uUsgP, uint uUsg) {
            // The path of every candidate must begin with this text. Because x4 gives four
            // lowercase hex digits, vid 0x1234 and pid 0xABCD give \\?\hid#vid_1234&pid_abcd.
            string deviceBaseName = string.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}", vid, pid);

            // 接続筐体に合わせて検索
            Guid hidGuid = new Guid();

            HidD_GetHidGuid(ref hidGuid);

            IntPtr hidDevInfo = SetupDiGetClassDevs(ref hidGuid, 0, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);

            SP_DEVICE_INTERFACE_DATA devIFData = new SP_DEVICE_INTERFACE_DATA();
            devIFData.cbSize = Marshal.SizeOf(devIFData);
            int slot = 0;
            // Interface indexes 0, 1, 2 and so on are visited until the enumeration call fails,
            // and that failure ends the loop.
            while (SetupDiEnumDeviceInterfaces(hidDevInfo, null, ref hidGuid, slot, devIFData)) {
                slot++;
                // SP_DEVICE_INTERFACE_DETAIL_DATA
                SP_DEVINFO_DATA devData = new SP_DEVINFO_DATA();

                // SP_DEVICE_INTERFACE_DETAIL_DATA をインスタンス化
                devData.cbSize = Marshal.SizeOf(devData);
                int bufferSize = 0;
                // This first call passes no buffer and only fills bufferSize with the size needed;
                // the second call fills the block allocated to that size.
                SetupDiGetDeviceInterfaceDetail(hidDevInfo, devIFData, IntPtr.Zero, 0, ref bufferSize, devData);
                IntPtr devicedetailDataBuffer = Marshal.AllocHGlobal(bufferSize);

                SP_DEVICE_INTERFACE_DETAIL_DATA devDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                devDetailData.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA));

                Marshal.StructureToPtr(devDetailData, devicedetailDataBuffer, false);

                SetupDiGetDeviceInterfaceDetail(hidDevInfo, devIFData, devicedetailDataBuffer, bufferSize, ref bufferSize, devData);

                // The path text sits right after the int cbSize field, so it is read at the block
                // address plus sizeof(int) and copied out before the block is freed.
                string deviceName = Marshal.PtrToStringAuto(new IntPtr(devicedetailDataBuffer.ToInt64() + Marshal.SizeOf(typeof(int))));
                Marshal.FreeHGlobal(devicedetailDataBuffer);
            
                    // 接続機器を判定する

                if (deviceName.IndexOf(deviceBaseName) == 0) {      // 接続している筐体か？
                    // 接続対象機器を確保する
                            hDev = CreateFile(
                                deviceName,
                                GENERIC_WRITE | GENERIC_READ,
                                FILE_SHARE_WRITE | FILE_SHARE_READ,
                                IntPtr.Zero,
                                (uint)FILE_OPEN_OPTIONS.OPEN_EXISTING,
                                0,
                                IntPtr.Zero
                            );

                    // A failed CreateFile leaves the failure value in hDev. If no later interface
                    // replaces it, the check after the loop throws.
                    if ((int)hDev <= -1) {
                        Native.CloseHandle(hDev);
                        continue;       // アクセスできなかったら終わり
                    }
                    IntPtr PreparsedData;
                    if (!HidD_GetPreparsedData(hDev, out PreparsedData)) {
                        // The search stops here; the handle is released, so Open returns false.
                        Native.CloseHandle(hDev);
                        hDev = IntPtr.Zero;
                        break;            // 失敗　中断
                    }
                    HIDP_CAPS hidCaps;
                    HidP_GetCaps(PreparsedData, out hidCaps);
                    HidD_FreePreparsedData(PreparsedData);
                    m_nInputReportLength = hidCaps.InputReportByteLength;
                    m_nOutputReportLength = hidCaps.OutputReportByteLength;

                    byte[] inBuffer = new byte[m_nInputReportLength];

                    // Only the low 16 bits of the requested values are compared. On a match the
                    // loop exits with hDev still open.
                    if (hidCaps.UsagePage == (UInt16)uUsgP &&
                        hidCaps.Usage == (UInt16)uUsg) {
                        break;          // 成功は検索終了	
                    }
                    // 失敗
                    Native.CloseHandle(hDev);       // ハンドルを開放
                    // Clearing hDev here means a search with no match ends at IntPtr.Zero, so Open
                    // returns false instead of throwing.
                    hDev = IntPtr.Zero;
                }
            }
            // 検出終了
            SetupDiDestroyDeviceInfoList(hidDevInfo);

            if ((int)hDev <= -1) {
                hDev = IntPtr.Zero;
                throw new InvalidOperationException(GetErrorMessage());
            }
            if (DeviceReady) {
                return true;
            }
            else {
                return false;
            }
        }
        #region IDisposable Support
        public void Dispose() {
            Close();
        }
        /// <summary>
        /// Clearing hDev after closing makes a second Close, Dispose or finalizer run skip the
        /// close; any exception is swallowed.
        /// </summary>
        public void Close() {
            if (DeviceReady) {
                try {
                    CloseHandle(hDev);
                    hDev = IntPtr.Zero;
                }
                catch {

                }
            }
        }
        ~HIDSimple() {
            Close();
        }
        private IntPtr hDev = IntPtr.Zero;
        private IntPtr hDevRd = IntPtr.Zero;
        #endregion

        /// <summary>
        /// デバイスが使用できるかどうかを返す
        /// </summary>
        public bool DeviceReady {
            get {
                if ((int)hDev <= -1) {
                    return false;
                }
                if (hDev.Equals(IntPtr.Zero)) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// 最後に発生したエラーの文字列表現を返す
        /// </summary>
        /// <returns>最後に発生したエラー</returns>
        private string GetErrorMessage() {
            // Reads the calling thread's last Win32 error, so it must run straight after the
            // failing native call, before another call overwrites that error.
            int err = Marshal.GetLastWin32Error();
            StringBuilder message = new StringBuilder(255);

            Native.FormatMessage(FormatMessageFlags.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, (uint)err, 0, message, message.Capacity, IntPtr.Zero);

            return message.ToString();
        }
    }
}

/*
 * Finds a present HID interface by vendor ID, product ID, usage page and usage, opens it for
 * exclusive read and write, and moves fixed-size reports through it. Open lists HID interfaces
 * with SetupAPI, opens each path that starts with the vendor/product prefix using share mode 0,
 * and keeps the first whose capabilities match. Send and Receive frame each report as a leading ID
 * byte plus PacketSize data bytes on the one stored handle. Receive needs a successful Open first,
 * and Close clears the handle so later Close, Dispose or finalizer calls do nothing.
 */
using static CyneRex.USBDevice.Native;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CyneRex.USBDevice {
    public class HIDSimple_old : IDisposable {
        /// <summary>
        /// Counts the data bytes after the ID byte; the constructor sets it to 138, which gives
        /// 139-byte transfer buffers.
        /// </summary>
        public UInt32 PacketSize { get; set; }
        /// <summary>
        /// Copies at most PacketSize data bytes after the ID byte into a zeroed buffer. With
        /// PacketSize 138, 200 data bytes are cut to the first 138, while 10 bytes leave bytes
        /// 11..138 at zero. Returns false if WriteFile fails.
        /// </summary>
        public bool Send(byte uintUsageID, params byte[] data) {
            byte[] buf = new byte[this.PacketSize + 1];
            Array.Clear(buf, 0, buf.Length);    // バッファを0で初期化
            if( data.Length < PacketSize) {
                Array.Copy(data, 0, buf, 1, data.Length);
            }
            else {
                Array.Copy(data, 0, buf, 1, PacketSize);
            }
            buf[0] = uintUsageID;
            UInt32 BytesWritten = 0;
            if (!WriteFile(this.hDev, buf, (uint)buf.Length, ref BytesWritten, IntPtr.Zero))
            {
                string s = GetErrorMessage();
                    
                return false;
            }
            return true;
        }
        /// <summary>
        /// Any ReadFile failure gives null. On success the ID byte at index 0 is dropped and
        /// PacketSize bytes are returned.
        /// </summary>
        public byte[] Receive() {
            if( this.DeviceReady == false) {
                throw new System.InvalidOperationException("デバイスがオープンされていません");
            }

            byte[] buf = new byte[this.PacketSize + 1];
            Array.Clear(buf, 0, buf.Length);    // バッファを0で初期化
            
            UInt32 BytesRead = 0;
            if (!ReadFile(this.hDev, buf, (uint)buf.Length, ref BytesRead, IntPtr.Zero)) {
                return null;
            }
            byte[] return_buf = new byte[this.PacketSize];
            Array.Copy(buf, 1, return_buf, 0, return_buf.Length);
            return return_buf;
        }
        
        /// <summary>
        /// Set from the capabilities of each interface whose path matches, even one later rejected
        /// for its usage.
        /// </summary>
        private int m_nInputReportLength;
        private int m_nOutputReportLength;
         
        public HIDSimple_old() {
            PacketSize = 138;         
        }
        
        public bool Open(uint vid, uint pid, uint uUsgP, uint uUsg) {
            // Gives lowercase four-digit hex, so vid 0x1234 and pid 0xABCD produce
            // \\?\hid#vid_1234&pid_abcd, and each path must start with this text.
            string deviceBaseName = string.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}", vid, pid);

            // 接続筐体に合わせて検索
            Guid hidGuid = new Guid();

            HidD_GetHidGuid(ref hidGuid);

            IntPtr hidDevInfo = SetupDiGetClassDevs(ref hidGuid, 0, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);

            SP_DEVICE_INTERFACE_DATA devIFData = new SP_DEVICE_INTERFACE_DATA();
            devIFData.cbSize = Marshal.SizeOf(devIFData);
            int slot = 0;
            while (SetupDiEnumDeviceInterfaces(hidDevInfo, null, ref hidGuid, slot, devIFData)) {
                slot++;
                // SP_DEVICE_INTERFACE_DETAIL_DATA
                SP_DEVINFO_DATA devData = new SP_DEVINFO_DATA();

                // SP_DEVICE_INTERFACE_DETAIL_DATA をインスタンス化
                devData.cbSize = Marshal.SizeOf(devData);
                int bufferSize = 0;
                // The first call only asks for the size; the block is then allocated to that size
                // and filled by the second call.
                SetupDiGetDeviceInterfaceDetail(hidDevInfo, devIFData, IntPtr.Zero, 0, ref bufferSize, devData);
                IntPtr devicedetailDataBuffer = Marshal.AllocHGlobal(bufferSize);

                SP_DEVICE_INTERFACE_DETAIL_DATA devDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
                devDetailData.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA));

                Marshal.StructureToPtr(devDetailData, devicedetailDataBuffer, false);

                SetupDiGetDeviceInterfaceDetail(hidDevInfo, devIFData, devicedetailDataBuffer, bufferSize, ref bufferSize, devData);

                // The path text follows the int cbSize field at the start of the detail block, and
                // it is copied out before the block is freed.
                string deviceName = Marshal.PtrToStringAuto(new IntPtr(devicedetailDataBuffer.ToInt64() + Marshal.SizeOf(typeof(int))));
                Marshal.FreeHGlobal(devicedetailDataBuffer);
            
                    // 接続機器を判定する

                if (deviceName.IndexOf(deviceBaseName) == 0) {      // 接続している筐体か？
                    // 接続対象機器を確保する
                            hDev = CreateFile(
                                deviceName,
                                GENERIC_WRITE | GENERIC_READ,
                                0,
                                IntPtr.Zero,
                                (uint)FILE_OPEN_OPTIONS.OPEN_EXISTING,
                                0,
                                IntPtr.Zero
                            );

            // Share mode 0 in the CreateFile call above asks for exclusive access, so opening
            // fails while another handle is open. The failure value stays in hDev and the loop
            // moves on to the next interface.
            if ((int)hDev <= -1) {
                        Native.CloseHandle(hDev);
                continue;       // アクセスできなかったら終わり
            }
                    IntPtr PreparsedData;
                    if (!HidD_GetPreparsedData(hDev, out PreparsedData)) {
                        // The handle is released, so Open reports no device.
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

                    // Usage page and usage are compared as 16-bit values, and a match leaves the
                    // loop with hDev open.
                    if (hidCaps.UsagePage == (UInt16)uUsgP &&
                        hidCaps.Usage == (UInt16)uUsg) {
                        break;          // 成功は検索終了	
                    }
                    // 失敗
                    Native.CloseHandle(hDev);       // ハンドルを開放
                    // Clearing hDev here means a run with no match ends at IntPtr.Zero, so Open
                    // returns false.
                    hDev = IntPtr.Zero;
                }
            }
            // 検出終了
            SetupDiDestroyDeviceInfoList(hidDevInfo);

            // Reached when hDev still holds a negative value, as after a failed CreateFile with no
            // later match; the message text comes from the last Win32 error.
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
        /// Clears hDev after closing, so repeated calls skip the close; any exception is swallowed.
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
        ~HIDSimple_old() {
            Close();
        }
        private IntPtr hDev = IntPtr.Zero;
        #endregion

        /// <summary>
        /// デバイスが使用できるかどうかを返す
        /// </summary>
        public bool DeviceReady {
            get {
                // Both a zero and a negative handle value mean there is no usable device.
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
            // Must follow the failing native call directly, because the last Win32 error is kept
            // per thread and is overwritten by later calls.
            int err = Marshal.GetLastWin32Error();
            StringBuilder message = new StringBuilder(255);

            Native.FormatMessage(FormatMessageFlags.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, (uint)err, 0, message, message.Capacity, IntPtr.Zero);

            return message.ToString();

        }
    }
}

using System;
using System.Globalization;
using System.Text;
using CyneRex.USBDevice;

namespace Example {
    /// <summary>
    /// Opens the HID interface given by vid, pid, usage page and usage (hex), sends a text as report
    /// 0 and prints the report that comes back.
    /// </summary>
    class Program {
        static int Main(string[] args) {
            if (args.Length != 5) {
                Console.Error.WriteLine("usage: Example vid pid usagepage usage text (codes in hex)");
                return 2;
            }
            uint[] codes = new uint[4];
            for (int i = 0; i < 4; i++) {
                codes[i] = uint.Parse(args[i], NumberStyles.HexNumber);
            }
            using (HIDSimple device = new HIDSimple()) {
                try {
                    if (!device.Open(codes[0], codes[1], codes[2], codes[3])) {
                        Console.Error.WriteLine("No device was found.");
                        return 1;
                    }
                }
                catch (InvalidOperationException e) {
                    Console.Error.WriteLine("The device could not be opened: " + e.Message.Trim());
                    return 1;
                }
                if (!device.Send(0, Encoding.UTF8.GetBytes(args[4]))) {
                    Console.Error.WriteLine("Send failed.");
                    return 1;
                }
                byte[] report = device.Receive();
                if (report == null) {
                    Console.Error.WriteLine("No report came back.");
                    return 1;
                }
                int length = Array.IndexOf(report, (byte)0);
                Console.WriteLine(Encoding.UTF8.GetString(report, 0, length < 0 ? report.Length : length));
                return 0;
            }
        }
    }
}

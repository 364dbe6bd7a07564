using System;
using System.Linq;
using System.Text;
using CyneRex.USBDevice;
using Xunit;

namespace CyneRex.USBDevice.Tests {
    // The stand-in's devices: 1234/00AB mi_00 (usage page FF00, usage 1, 139-byte reports) and
    // mi_01 (usage 2, 65-byte reports), which loop each report back. The tests share them, so they
    // stay in this one class and run one at a time.
    public class HIDSimpleTests {
        const uint Vid = 0x1234, Pid = 0xAB, Page = 0xFF00;

        [Fact]
        public void OpenKeepsTheInterfaceWhoseUsageMatches() {
            using (HIDSimple device = new HIDSimple()) {
                Assert.True(device.Open(Vid, Pid, Page, 2));
                Assert.True(device.DeviceReady);
                // mi_00 was tried first and closed again, so it opens exclusively.
                using (HIDSimple_old other = new HIDSimple_old()) {
                    Assert.True(other.Open(Vid, Pid, Page, 1));
                }
            }
        }

        [Fact]
        public void OpenWithNoMatchReturnsFalseAndLeavesNothingOpen() {
            using (HIDSimple device = new HIDSimple()) {
                Assert.False(device.Open(Vid, Pid, Page, 9));
                Assert.False(device.Open(Vid, 0xAC, Page, 1));
                Assert.False(device.DeviceReady);
            }
            using (HIDSimple_old first = new HIDSimple_old())
            using (HIDSimple_old second = new HIDSimple_old()) {
                Assert.True(first.Open(Vid, Pid, Page, 1));
                Assert.True(second.Open(Vid, Pid, Page, 2));
            }
        }

        [Fact]
        public void OpenThrowsWhenTheLastMatchingPathIsHeldExclusively() {
            using (HIDSimple_old holder = new HIDSimple_old())
            using (HIDSimple device = new HIDSimple()) {
                Assert.True(holder.Open(Vid, Pid, Page, 2));
                InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => device.Open(Vid, Pid, Page, 2));
                Assert.Contains("sharing mode", e.Message);
                Assert.False(device.DeviceReady);
            }
        }

        [Fact]
        public void SendThenReceiveGivesTheDataBackPaddedOrCut() {
            using (HIDSimple device = new HIDSimple()) {
                Assert.True(device.Open(Vid, Pid, Page, 1));
                Assert.True(device.Send(0, Encoding.ASCII.GetBytes("hello")));
                byte[] back = device.Receive();
                Assert.Equal(138, back.Length);
                Assert.Equal("hello", Encoding.ASCII.GetString(back, 0, 5));
                Assert.All(back.Skip(5), b => Assert.Equal(0, b));

                byte[] longData = Enumerable.Range(1, 200).Select(i => (byte)i).ToArray();
                Assert.True(device.Send(7, longData));
                Assert.Equal(longData.Take(138), device.Receive());
            }
        }

        [Fact]
        public void SendFollowsPacketSize() {
            using (HIDSimple small = new HIDSimple { PacketSize = 64 })
            using (HIDSimple wrong = new HIDSimple { PacketSize = 64 }) {
                Assert.True(small.Open(Vid, Pid, Page, 2));
                Assert.True(small.Send(0, 1, 2, 3));
                Assert.Equal(new byte[] { 1, 2, 3 }.Concat(new byte[61]), small.Receive());

                Assert.True(wrong.Open(Vid, Pid, Page, 1));
                Assert.False(wrong.Send(0, 1, 2, 3));
            }
        }

        [Fact]
        public void ReceiveNeedsAnOpenDeviceAndGivesNullWithNothingPending() {
            using (HIDSimple device = new HIDSimple()) {
                Assert.Throws<InvalidOperationException>(() => device.Receive());
                Assert.True(device.Open(Vid, Pid, Page, 1));
                Assert.Null(device.Receive());
            }
        }

        [Fact]
        public void ReadEntReturns() {
            using (HIDSimple device = new HIDSimple()) {
                Assert.True(device.Open(Vid, Pid, Page, 1));
                device.ReadEnt();
            }
        }

        [Fact]
        public void CloseReleasesTheInterface() {
            HIDSimple device = new HIDSimple();
            Assert.True(device.Open(Vid, Pid, Page, 1));
            device.Close();
            Assert.False(device.DeviceReady);
            device.Close();
            using (HIDSimple_old other = new HIDSimple_old()) {
                Assert.True(other.Open(Vid, Pid, Page, 1));
            }
        }

        [Fact]
        public void ExclusiveOpenSendsReceivesAndShutsOthersOut() {
            using (HIDSimple_old device = new HIDSimple_old()) {
                Assert.Throws<InvalidOperationException>(() => device.Receive());
                Assert.True(device.Open(Vid, Pid, Page, 1));
                Assert.Null(device.Receive());
                Assert.True(device.Send(0, 9, 8));
                Assert.Equal(new byte[] { 9, 8 }.Concat(new byte[136]), device.Receive());

                // mi_00 can't be opened; mi_01, tried after it, doesn't match.
                Assert.False(new HIDSimple().Open(Vid, Pid, Page, 1));
                Assert.False(new HIDSimple_old().Open(Vid, Pid, Page, 1));

                device.Close();
                Assert.False(device.DeviceReady);
                device.Close();
            }
            using (HIDSimple_old again = new HIDSimple_old()) {
                Assert.True(again.Open(Vid, Pid, Page, 1));
            }
        }
    }
}

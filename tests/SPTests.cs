using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Xunit;

namespace EvviNo {
    // Test double for the window's static methods that SP calls.
    public static class MainWindow {
        public static void appendMessage (string message) {
        }

        public static void UpdateStatus (string status) {
        }

        public static void UpdateDevice (Device device) {
        }
    }

    public class SPTests {
        [DllImport("libc.so.6")]
        private static extern int openpty (out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [Fact]
        public void VersionReplySetsFirmwareAndSerial () {
            // A pseudo-terminal plays the device's virtual COM port. It takes no DTR, so the port is
            // opened here rather than by OpenPort, and handed to SP's receive handler as its sender.
            Assert.Equal(0, openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            var device = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            var port = new SerialPort(new FileInfo("/proc/self/fd/" + slave).LinkTarget, 115200);
            port.Open();

            // Opcode 0, fw 2.5, serial 0x1234, then the CRC16 of the first 12 bytes.
            byte[] reply = { 0, 0, 0, 0, 0, 0, 2, 0, 5, 0, 0x34, 0x12, 0, 0 };
            BitConverter.GetBytes(CRC16.crc16_compute(reply, 12)).CopyTo(reply, 12);
            device.Write(reply, 0, reply.Length);
            for (int i = 0; i < 50 && port.BytesToRead < reply.Length; i++) {
                Thread.Sleep(100);
            }
            typeof(SP).GetMethod("_dataReceived", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { port, null });

            Assert.Equal(2, SP.device.fw_maj);
            Assert.Equal(5, SP.device.fw_min);
            Assert.Equal(0x1234u, SP.device.serial_no);
        }
    }
}

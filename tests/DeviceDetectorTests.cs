/*
 * Drives DeviceDetector by plugging and unplugging entries in the static PnPEntities table, whose
 * watchers fire on the caller's thread, so each assertion can follow its Plug or Unplug directly.
 * The constructor clears that table and its watchers so no entities or started watchers carry over
 * from an earlier test.
 */
using System.Collections.Generic;
using System.Management;
using Xunit;

namespace EvviNo {
    public class DeviceDetectorTests {
        /// <summary>
        /// Both ids share vendor 1915 and differ in product id, matching the two product ids
        /// NewDetector passes to the detector.
        /// </summary>
        private const string Evrania = @"USB\VID_1915&PID_1978\A1";
        private const string Aerodrome = @"USB\VID_1915&PID_1979\B2";
        private readonly List<string> inserted = new List<string>();
        private readonly List<string> removed = new List<string>();

        public DeviceDetectorTests () {
            PnPEntities.Clear();
        }

        // Built as SP.Start builds it.
        private DeviceDetector NewDetector () {
            var detector = new DeviceDetector("1915", "1978", "1979");
            detector.DeviceInserted += inserted.Add;
            detector.DeviceRemoved += removed.Add;
            return detector;
        }

        [Fact]
        public void AlreadyConnectedDevicesTakeOnlyTheFirstMatch () {
            // An entity of another vendor is plugged first, so the expected first match is Evrania
            // rather than the first entity in the table.
            PnPEntities.Plug(@"USB\VID_046D&PID_C52B\M1", "USB Receiver");
            PnPEntities.Plug(Evrania, "USB Serial Device (COM3)");
            PnPEntities.Plug(Aerodrome, "USB Serial Device (COM4)");

            NewDetector().DetectAlreadyConnectedDevices();

            Assert.Equal(new[] { Evrania }, inserted);
        }

        [Fact]
        public void WatchingReportsTheActiveDeviceUntilStopped () {
            var detector = NewDetector();
            detector.Start();

            PnPEntities.Plug(Evrania, "USB Serial Device (COM3)");
            Assert.Equal(new[] { Evrania }, inserted);

            // A second matching device plugged and unplugged while Evrania is active is expected
            // to be reported neither as inserted nor as removed.
            PnPEntities.Plug(Aerodrome, "USB Serial Device (COM4)");
            PnPEntities.Unplug(Aerodrome);
            Assert.Single(inserted);
            Assert.Empty(removed);

            PnPEntities.Unplug(Evrania);
            Assert.Equal(new[] { Evrania }, removed);

            PnPEntities.Plug(Aerodrome, "USB Serial Device (COM4)");
            Assert.Equal(new[] { Evrania, Aerodrome }, inserted);

            // After Stop, the unplug must reach no handler, so removed keeps its single entry.
            detector.Stop();
            PnPEntities.Unplug(Aerodrome);
            Assert.Single(removed);
        }

        [Fact]
        public void ComPortComesFromTheMatchingEntitysName () {
            // As SP.getDFUPort looks up the port of the device in update mode.
            var dfu = new DeviceDetector("1915", "521F");
            PnPEntities.Plug(Evrania, "USB Serial Device (COM3)");
            Assert.Null(dfu.GetComPortForVidPid("1915", "521F"));

            // A matching entity whose name holds no COM port still yields null.
            PnPEntities.Plug(@"USB\VID_1915&PID_521F\C3", "DFU Bootloader");
            Assert.Null(dfu.GetComPortForVidPid("1915", "521F"));

            PnPEntities.Plug(@"USB\VID_1915&PID_521F\C4", "USB Serial Device (COM12)");
            Assert.Equal("COM12", dfu.GetComPortForVidPid("1915", "521F"));
        }
    }
}

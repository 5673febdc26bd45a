/*
 * Holds the connected device's type, connection flag, firmware version and serial number; Reset
 * returns each to None or zero.
 */
using System;

namespace EvviNo {
    public class Device {
        public DeviceTypes type;
        public bool connected;
        public UInt16 fw_maj;
        public UInt16 fw_min;
        public UInt32 serial_no;

        public void Reset () {
            type = DeviceTypes.None;
            connected = false;
            fw_maj = 0;
            fw_min = 0;
            serial_no = 0;
        }
    }
}

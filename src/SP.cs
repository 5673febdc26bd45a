/*
 * Links USB plug and unplug events to one serial connection and one shared Device record. Start
 * builds a DeviceDetector for vendor 1915 with product ids 1978 and 1979, subscribes to its
 * events, starts the WMI watchers and then scans for devices already plugged in. On insertion the
 * product id picks the device type, WMI gives the COM port, and OpenPort opens it and sends a
 * version request. Replies reach _dataReceived, which checks the CRC and copies firmware and
 * serial numbers into _device. On removal _device is reset and the port closed; _sp, _device and
 * _portName are static state shared by these detector and serial callbacks.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Management;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

namespace EvviNo {
    /// <summary>
    /// OnDeviceInserted maps product id 1978 to Evrania and 1979 to Aerodrome.
    /// </summary>
    public enum DeviceTypes { None, Evrania, Aerodrome}

    public static class SP {
        public static event Action DeviceConnected;
        public static event Action DeviceDisconnected;

        private static SerialPort _sp;
        private static System.Timers.Timer _timer;

        private static string _portName;
        public static string portName { get { return _portName; } }

        private static Device _device;
        private static DeviceDetector deviceDetector;
        public static Device device { get { return _device; } }

        private static string activePort;  // Store current active Virtual COM port

        /// <summary>
        /// Runs before any member of SP is first used, so device and portName are non-null even
        /// before Start.
        /// </summary>
        static SP () {
            activePort = "";
            _device = new Device();
            _timer = new System.Timers.Timer();
            _portName = "";
        }

        public static void Start () {
            // Replaces the timer built in the static constructor with a 500 ms one whose handler
            // does nothing.
            _timer = new System.Timers.Timer(500);
            _timer.Elapsed += _timerElapsed;
            _timer.Start();
            // Handlers are attached before the watchers start, and the scan of present devices
            // runs last, so a device plugged in before launch still raises DeviceInserted.
            deviceDetector = new DeviceDetector("1915", "1978", "1979");
            deviceDetector.DeviceInserted += OnDeviceInserted;
            deviceDetector.DeviceRemoved += OnDeviceRemoved;
            deviceDetector.Start();
            DetectAlreadyConnectedDevices();
        }

        /// <summary>
        /// The timer polls device.connected every 500 ms on a timer thread and stops only after
        /// seeing true, so the task stays pending for as long as no device connects.
        /// </summary>
        public static Task WaitForDeviceConnection() {
            var tcs = new TaskCompletionSource<bool>();
            System.Timers.Timer timer = new System.Timers.Timer(500); // Timer to check every 0.5s

            timer.Elapsed += (s, e) => {
                if (device.connected) {
                    timer.Stop();
                    tcs.SetResult(true);
                }
            };
            timer.Start();
            return tcs.Task;
        }

        // Detect manually plug-in virtual COM of device event
        public static void startCOM () {
            Start();
        }

        private static void _timerElapsed (object sender, ElapsedEventArgs e) {
        }

        // Transmit commands
        public static void enterDFU() {
            sendByte(0x08);
        }

        /// <summary>
        /// Does nothing while no port object exists; any write error, such as exceeding the 100 ms
        /// WriteTimeout, is reported to the window instead of being thrown.
        /// </summary>
        public static void sendByte (byte data) {
            byte[] bytes = new byte[1];
            bytes[0] = data;
            try {
                if (_sp != null) {
                    _sp.Write(bytes, 0, 1);
                }
            } catch {
                MainWindow.appendMessage("Failed to send command to device.");
            }
        }

        // Connect when device is plugged in
        private static void OnDeviceInserted (string deviceId) {
            string vid = "1915";
            // Any id without "PID_1978" is taken as 1979; the detector reports only ids matching
            // one of those two product ids.
            string pid = deviceId.Contains("PID_1978") ? "1978" : "1979";
            _portName = _getComPortNameFromID(vid, pid);
            // When no name containing "COMn" is found, _portName is empty or null, nothing else
            // changes and no event is raised.
            if (!string.IsNullOrEmpty(_portName)) {
                // Update device type
                if (pid == "1978") {
                    _device.type = DeviceTypes.Evrania;
                }
                else if (pid == "1979") {
                    _device.type = DeviceTypes.Aerodrome;
                }
                // OpenPort also sends the version request, so the firmware fields fill in later
                // from _dataReceived.
                _device.connected = OpenPort(_portName);
                MainWindow.UpdateDevice(_device);

                if (_device.connected) {
                    MainWindow.UpdateStatus("Connected");
                    DeviceConnected?.Invoke();
                }
            }
        }

        // Disconnect when device is unplugged
        private static void OnDeviceRemoved (string deviceId) {
            // The detector raises DeviceRemoved only for the id it recorded as active.
            if (_device.connected) {
                if (deviceId.Contains("PID_1978") || deviceId.Contains("PID_1979")) {
                    _device.Reset();
                    MainWindow.UpdateStatus("Disconnected");
                    MainWindow.UpdateDevice(_device);
                    ClosePort();
                    DeviceDisconnected?.Invoke();
                }
            }
        }

        private static string _getComPortNameFromID(string vid, string pid) {
            return deviceDetector.GetComPortForVidPid(vid, pid);
        }

        public static string getDFUPort () {
            activePort = "";
            const string vid = "1915";
            const string pid = "521F";

            // A fresh detector, never started, is used only for its port lookup on the id
            // containing VID_1915&PID_521F.
            DeviceDetector deviceDetector = new DeviceDetector(vid, pid);
            return deviceDetector.GetComPortForVidPid(vid, pid);
        }

        // Function of serial port
        public static bool OpenPort(string portName) {
            // Since && binds tighter than ||, this opens when no port object exists, or when the
            // existing one is closed and a name is given; an already open port returns false.
            if (_sp == null ||  !_sp.IsOpen && !String.IsNullOrEmpty(portName)) {
                try {
                    _sp = new SerialPort(portName) {
                        Encoding = Encoding.UTF8,
                        BaudRate = 115200,
                        Parity = Parity.None,
                        DataBits = 8,
                        StopBits = StopBits.One,
                        Handshake = Handshake.None,
                        NewLine = "\r",
                        DtrEnable = true
                    };

                    // The handler is attached before Open so it is in place when the reply to the
                    // version request arrives.
                    _sp.DataReceived += _dataReceived;
                    _sp.Open();
                    _sp.WriteTimeout = 100;
                    _sp.ReadTimeout = 100;

                    // A failed request is swallowed inside, so the method still returns true once
                    // the port is open.
                    _queryVersions();

                    return true;
                } catch (Exception) {
                    return false;
                }
            }
            return false;
        }

        // Query device versions
        private static void _queryVersions() {
            try {
                Byte[] data = new Byte[1] { 0x10 };
                _sp.Write(data, 0, 1);
            } catch (Exception) {
            }
        }

        private static void _dataReceived(object sender, SerialDataReceivedEventArgs e) {
            // A reply may arrive split across events; partial frames fail the CRC check and are
            // dropped rather than buffered.
            // The port that raised the event, which ClosePort may meanwhile drop from _sp.
            SerialPort port = (SerialPort)sender;
            // The buffer is sized from the byte count at this moment; bytes arriving later raise
            // another event.
            Byte[] buffer = new Byte[port.BytesToRead];

            if (port.BytesToRead > 0) {
                port.Read(buffer, 0, buffer.Length);

                // BitConverter reads in machine byte order, so on little-endian Windows the bytes
                // 00 00 give opcode 0.
                UInt16 resp_opcode = buffer.Length >= 2 ? BitConverter.ToUInt16(buffer, 0) : (UInt16)0;

                // The last two bytes hold the CRC of all earlier bytes; for a 14-byte reply, bytes
                // 0 to 11 are hashed and compared with bytes 12 and 13.
                if (buffer.Length > 2) {
                    UInt16 crc_computed = CRC16.crc16_compute(buffer, (UInt32)(buffer.Length - 2));
                    UInt16 crc_received = BitConverter.ToUInt16(buffer, buffer.Length - 2);

                    if (crc_computed != crc_received) {
                        return;
                    }
                }
                else return;

                // Version reply layout: opcode 0 at 0, fw_maj at 6, fw_min at 8, a two-byte
                // serial_no at 10, CRC at 12, so at least 14 bytes are required.
                if (resp_opcode == 0 && buffer.Length >= 14) {
                    _device.fw_maj = BitConverter.ToUInt16(buffer, 6);
                    _device.fw_min = BitConverter.ToUInt16(buffer, 8);
                    _device.serial_no = BitConverter.ToUInt16(buffer, 10);
                    MainWindow.UpdateDevice(_device);
                }

            }
        }

        /// <summary>
        /// Dispose runs even when Close threw, and clearing _sp lets the next OpenPort build a new
        /// port.
        /// </summary>
        private static void ClosePort() {
            if (_sp != null && _sp.IsOpen) {
                try {
                    _sp.Close();
                } catch (Exception) {
                }
                _sp.Dispose();
                _sp = null;
            }
        }

        private static void DetectAlreadyConnectedDevices() {
            deviceDetector.DetectAlreadyConnectedDevices(); // This will handle connected devices
        }
    }
}

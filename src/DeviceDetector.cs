using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace EvviNo {
    /// <summary>
    /// Tracks at most one active device at a time; other matching devices are recorded only when
    /// they are the first new match found, and events fire only for the active one.
    /// </summary>
    public class DeviceDetector {
        private readonly string vid;
        private readonly HashSet<string> pids;
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;
        private bool isDeviceActive;
        private string connectedDeviceId;
        private HashSet<string> connectedDevices = new HashSet<string>();

        // Events to notify when a device is inserted or removed
        public event Action<string> DeviceInserted;
        public event Action<string> DeviceRemoved;

        /// <summary>
        /// pids may be empty, in which case IsOurDevice never matches and no events are raised.
        /// </summary>
        public DeviceDetector(string vid, params string[] pids) {
            this.vid = vid;
            this.pids = new HashSet<string>(pids);
        }

        public void Start() {
            // WMI (Windows Management Instrumentation) is used to watch for plug/unplug device connection events
            WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
            WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");

            insertWatcher = new ManagementEventWatcher(insertQuery);
            removeWatcher = new ManagementEventWatcher(removeQuery);
            // EventArrived is raised on a WMI thread, so the handlers and subscribers run off the
            // UI thread. The two watchers' threads share connectedDevices, so the handlers and
            // DetectAlreadyConnectedDevices run one at a time.
            insertWatcher.EventArrived += (sender, args) => OnDeviceInserted();
            removeWatcher.EventArrived += (sender, args) => OnDeviceRemoved();

            insertWatcher.Start();
            removeWatcher.Start();
        }

        public void Stop() {
            insertWatcher.Stop();
            removeWatcher.Stop();
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DetectAlreadyConnectedDevices() {
            string[] currentDevices = GetConnectedDevices();

            foreach (var deviceId in currentDevices) {
                // Stops at the first new matching device, so only one device becomes active even
                // when several are plugged in.
                if (IsOurDevice(deviceId) && !connectedDevices.Contains(deviceId)) {
                    connectedDeviceId = deviceId;
                    isDeviceActive = true;
                    connectedDevices.Add(deviceId);
                    DeviceInserted?.Invoke(deviceId);
                    break;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnDeviceInserted() {
            // While a device is active, further insertions are ignored entirely and are not added
            // to connectedDevices.
            if (isDeviceActive) return;

            string[] deviceIds = GetConnectedDevices();
            foreach (var deviceId in deviceIds) {
                if (IsOurDevice(deviceId) && !connectedDevices.Contains(deviceId)) {
                    connectedDevices.Add(deviceId);
                    // Choose the first recently connected device and ignore others.
                    connectedDeviceId = deviceId;
                    isDeviceActive = true;
                    DeviceInserted?.Invoke(deviceId);  // Notify that a device is connected
                    break;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void OnDeviceRemoved() {
            var disconnectedDevices = new List<string>();

            // Collected first and removed afterwards because the set cannot be modified while it
            // is being enumerated.
            foreach (var deviceId in connectedDevices) {
                // Each check rescans every PnP entity, so cost grows with the number of tracked
                // devices times the system device count.
                if (!IsDeviceStillConnected(deviceId))
                    disconnectedDevices.Add(deviceId);
            }

            foreach (var deviceId in disconnectedDevices) {
                connectedDevices.Remove(deviceId);

                // Removing a non-active tracked device updates the set silently; only the active
                // one raises DeviceRemoved.
                if (deviceId == connectedDeviceId) {
                    connectedDeviceId = null;
                    isDeviceActive = false;
                    DeviceRemoved?.Invoke(deviceId);
                }
            }
        }

        private bool IsOurDevice(string deviceId) {
            foreach (var pid in pids) {
                // vid and pid are inserted into the regex unescaped and unanchored, so they act as
                // pattern text matched anywhere in the id, e.g. "USB\VID_1915&PID_1978\..."
                // matches vid 1915, pid 1978.
                string pattern = "VID_" + vid + "&PID_" + pid;
                if (Regex.IsMatch(deviceId, pattern, RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        private bool IsDeviceStillConnected(string deviceId) {
            string[] currentDevices = GetConnectedDevices();
            foreach (var d in currentDevices) {
                if (d == deviceId)
                    return true;
            }
            return false;
        }

        private string[] GetConnectedDevices() {
            List<string> deviceIds = new List<string>();

            // Win32_PnPEntity is a management class used to obtain device information connected to the system
            using (var searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity")) {
                foreach (ManagementObject device in searcher.Get()) {
                    // Assumes every entity has a non-null DeviceID; a null value would throw here.
                    deviceIds.Add(device["DeviceID"].ToString());
                }
            }

            return deviceIds.ToArray();
        }

        // GetComPortForVidPid function is used to map the VID and PID of the device with the corresponding Com port name
        public string GetComPortForVidPid(string vid, string pid) {
            // Returns the first matching entity whose Name contains a COM number; entities without
            // one are skipped, and null is returned when none match.
            Regex regex = new Regex("VID_" + vid + "&PID_" + pid, RegexOptions.IgnoreCase);

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_PnPEntity")) {
                foreach (ManagementObject device in searcher.Get()) {
                    string deviceId = device["DeviceID"].ToString();
                    if (regex.IsMatch(deviceId)) {
                        // Lấy tên cổng Com từ Name
                        Match match = Regex.Match(device["Name"].ToString(), @"(COM\d+)");
                        if (match.Success) {
                            return match.Groups[1].Value;
                        }
                    }
                }
            }

            return null;
        }
    }
}

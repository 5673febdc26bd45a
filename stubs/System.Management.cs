// Stand-in for WMI (System.Management), which exists only on Windows, so that DeviceDetector runs
// in the tests on other systems. It holds only the members DeviceDetector calls, over a table of
// plugged-in PnP entities that a caller plugs devices into and unplugs them from; events are
// raised on the caller's thread.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management {
    public delegate void EventArrivedEventHandler (object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs {
    }

    public class WqlEventQuery {
        public readonly string QueryString;

        public WqlEventQuery (string queryString) {
            QueryString = queryString;
        }
    }

    public class ManagementObject {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementObject (string deviceId, string name) {
            properties["DeviceID"] = deviceId;
            properties["Name"] = name;
        }

        public object this[string propertyName] {
            get { return properties[propertyName]; }
        }
    }

    /// <summary>
    /// The plugged-in PnP entities, in the order they were plugged (Win32_PnPEntity), and the
    /// started watchers that Win32_DeviceChangeEvent raises to (EventType 2 on plug, 3 on unplug).
    /// </summary>
    public static class PnPEntities {
        private static readonly List<ManagementObject> entities = new List<ManagementObject>();
        internal static readonly List<ManagementEventWatcher> watchers = new List<ManagementEventWatcher>();

        public static void Plug (string deviceId, string name) {
            entities.Add(new ManagementObject(deviceId, name));
            Raise(2);
        }

        public static void Unplug (string deviceId) {
            entities.RemoveAll(e => (string)e["DeviceID"] == deviceId);
            Raise(3);
        }

        public static void Clear () {
            entities.Clear();
            watchers.Clear();
        }

        internal static ManagementObject[] List () {
            return entities.ToArray();
        }

        private static void Raise (int eventType) {
            foreach (var watcher in watchers.ToArray()) {
                if (watcher.EventType == eventType) {
                    watcher.Raise();
                }
            }
        }
    }

    public class ManagementEventWatcher {
        internal readonly int EventType;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher (WqlEventQuery query) {
            Match match = Regex.Match(query.QueryString, @"EventType\s*=\s*(\d+)");
            EventType = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        public void Start () {
            PnPEntities.watchers.Add(this);
        }

        public void Stop () {
            PnPEntities.watchers.Remove(this);
        }

        internal void Raise () {
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }

    public class ManagementObjectSearcher : IDisposable {
        public ManagementObjectSearcher (string queryString) {
        }

        public ManagementObject[] Get () {
            return PnPEntities.List();
        }

        public void Dispose () {
        }
    }
}

using System;
using System.Threading.Tasks;
using System.Windows;

namespace EvviNo {
    public partial class MainWindow : Window {
        private static MainWindow instance;

        public MainWindow () {
            InitializeComponent();
            instance = this;
            SP.Start();
        }

        // SP calls these from WMI and serial-port threads, so the work goes through the Dispatcher.
        public static void appendMessage (string message) {
            instance.Dispatcher.BeginInvoke(new Action(() => {
                instance.messageLog.AppendText(message + Environment.NewLine);
                instance.messageLog.ScrollToEnd();
            }));
        }

        public static void UpdateStatus (string status) {
            instance.Dispatcher.BeginInvoke(new Action(() => instance.statusText.Text = "Status: " + status));
        }

        public static void UpdateDevice (Device device) {
            // Read now: the device may be reset before the Dispatcher runs the update.
            string type = "Type: " + device.type;
            string firmware = "Firmware: " + device.fw_maj + "." + device.fw_min;
            string serial = "Serial: " + device.serial_no;
            instance.Dispatcher.BeginInvoke(new Action(() => {
                instance.typeText.Text = type;
                instance.firmwareText.Text = firmware;
                instance.serialText.Text = serial;
            }));
        }

        private async void DfuButton_Click (object sender, RoutedEventArgs e) {
            SP.enterDFU();
            // The device comes back under the DFU product id; poll for its port as
            // WaitForDeviceConnection polls, for up to five seconds.
            string port = null;
            for (int i = 0; i < 10 && port == null; i++) {
                await Task.Delay(500);
                port = await Task.Run(() => SP.getDFUPort());
            }
            appendMessage(port != null ? "DFU port: " + port : "No DFU port found.");
        }
    }
}

/*
 * Code-behind for the first view. A Bluetooth scan starts whenever the control is loaded and again
 * when the scan button is clicked; both go through DataModel.scanBluetoothDevices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using InTheHand.Net.Sockets;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome : UserControl
    {
        public Welcome()
        {
            InitializeComponent();
            // The instance is cached and reused, so Loaded can fire more than once, and each time
            // it starts a new scan.
            Loaded += new RoutedEventHandler(Welcome_Loaded);
        }

        void Welcome_Loaded(object sender, RoutedEventArgs e)
        {
            DataModel.Instance.scanBluetoothDevices();
        }

        private void cbBluetoothDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cbComPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cbComPort_SourceUpdated(object sender, DataTransferEventArgs e)
        {
        }

        private void btScan_Click(object sender, RoutedEventArgs e)
        {
            DataModel.Instance.scanBluetoothDevices();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btNext_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}

/*
 * Code-behind for the check view; it collapses the version label and its combo box as soon as the
 * XAML has loaded.
 */
using System.Windows;
using System.Windows.Controls;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for Checkup.xaml
    /// </summary>
    public partial class Checkup : UserControl
    {
        public Checkup()
        {
            InitializeComponent();
            lbVersion.Visibility = Visibility.Collapsed;
            cbVersion.Visibility = Visibility.Collapsed;
        }
    }
}

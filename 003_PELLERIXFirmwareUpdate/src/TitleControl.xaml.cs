using System.Windows;
using System.Windows.Controls;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for TitleControl.xaml
    /// </summary>
    public partial class TitleControl : UserControl
    {
        /// <summary>
        /// Only loads its markup; this file adds no behaviour.
        /// </summary>
        public TitleControl()
        {
            InitializeComponent();
        }
    }
}

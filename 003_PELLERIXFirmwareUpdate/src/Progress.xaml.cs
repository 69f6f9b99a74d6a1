/*
 * Code-behind for the view shown during an update; it only loads its XAML layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for Progress.xaml
    /// </summary>
    public partial class Progress : UserControl
    {
        public Progress()
        {
            InitializeComponent();
        }
    }
}

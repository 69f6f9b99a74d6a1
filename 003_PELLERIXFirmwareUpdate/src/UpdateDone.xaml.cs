using System.Windows;
using System.Windows.Controls;

namespace PELLERIX.FirmwareUpdate
{
    /// <summary>
    /// Interaction logic for UpdateDone.xaml
    /// </summary>
    public partial class UpdateDone : UserControl
    {
        /// <summary>
        /// Created once by DataModel.UpdateDoneControl and reused afterwards.
        /// </summary>
        public UpdateDone()
        {
            InitializeComponent();
        }
    }
}

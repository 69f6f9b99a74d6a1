using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PELLERIX.FirmwareUpdate
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registers itself on the shared DataModel before setting DataContext and CurrentView, so
        /// the first view already finds this window through DataModel.Instance.MainWindow.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataModel.Instance.MainWindow = this;
            this.DataContext = DataModel.Instance;
            DataModel.Instance.CurrentView = DataModel.Instance.WelcomeControl;

            lbVersion.Content = string.Format(DataModel.getR("LABEL_VERSION"), DataModel.Instance.AppVersion);
        }

        private void TitleControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove must be called while the left button is pressed; the title control only
            // raises this on left-button down.
            DragMove();

        }
    }
}

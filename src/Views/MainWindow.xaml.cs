using LicenseApi;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;
using System.Windows;

namespace PstSplit.Views
{
    /// <summary>
    /// Shell window: shows the current page of MainViewModel and the licence status bar.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            RefreshVersionStatus();
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            new license { Owner = this }.ShowDialog();
            RefreshVersionStatus();
        }

        /// <summary>
        /// Asks the licence client with the same module number as SplittingViewModel.
        /// </summary>
        private void RefreshVersionStatus()
        {
            ((MainViewModel)DataContext).SetVersionStatus(
                new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName).GetLicenceStatus(150000));
        }
    }
}

/*
 * Code-behind for a view whose hyperlinks open in the shell's default handler and whose close
 * button closes the application's main window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace PstSplit.Views
{
    public partial class SplittingView : System.Windows.Controls.UserControl
    {
        public SplittingView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link's absolute address to the shell, which opens it
                // with its default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

    
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }
    }
}

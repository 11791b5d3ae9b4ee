/*
 * Prompts for a password for a named file: OK stores the typed password in Password and sets the
 * dialog result true, while Cancel sets it false.
 */
using System.Windows;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public string Password { get; private set; } = string.Empty;
        public PasswordWindow(string fileName)
        {
            InitializeComponent();
            // Ties the dialog to the application's main window as its owner.
            Owner = Application.Current.MainWindow;
            FileNameText.Text = fileName;
        }


        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password = PstPasswordBox.Password;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

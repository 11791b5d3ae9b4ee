/*
 * A window whose OK button closes it; everything else comes from its markup.
 */
using System.Windows;

namespace PstSplit.Views
{
    public partial class aboutus : Window
    {
        public aboutus()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

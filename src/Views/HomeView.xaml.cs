/*
 * Home page user control whose code does nothing beyond loading its markup.
 */
namespace PstSplit.Views
{
    public partial class HomeView : System.Windows.Controls.UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }
    }
}

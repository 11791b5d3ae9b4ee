/*
 * Acts as the main window's view model. Its constructor publishes the instance through the static
 * Instance, which HomeViewModel uses to switch pages, then registers the Aspose licenses and
 * creates HomeViewModel and shows it as CurrentView. It also exposes the version status text and
 * brush and opens the About dialog.
 */
using Lib;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using LicenseApi;

namespace PstSplit.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by the constructor and left unset until then. If the class is built more than once,
        /// the most recent instance wins.
        /// </summary>
        public static MainViewModel Instance { get; private set; }
        public RelayCommand NavigateCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public RelayCommand BackCommand { get; set; }
        public RelayCommand AboutCommand { get; set; }

        private object _currentView;
        private int _currentIndex;
        private List<object> _pages;


        /// <summary>
        /// Raises a change notice on every set, even when the same view is assigned again.
        /// </summary>
        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        /// <summary>
        /// Shows the dialog modally, owned by the main window and kept off the taskbar. The command
        /// parameter is ignored.
        /// </summary>
        private void About(object parameter)
        {
            Window aboutWindow = new aboutus
            {
                Owner = Application.Current.MainWindow,
                ShowInTaskbar = false
            };

            aboutWindow.ShowDialog();
        }
        public HomeViewModel HomePage { get; private set; }
        public ViewPageViewModel ViewPage { get; set; }
        public MainViewModel()
        {
            // Instance is assigned before HomeViewModel is created, so the static reference is
            // already set when any page uses it, and licensing runs before any page exists.
            Instance = this;
            setAsposeLic();
            HomePage = new HomeViewModel();

            _currentIndex = 0;
            CurrentView = HomePage;

            AboutCommand = new RelayCommand(About);
        }
        /// <summary>
        /// Applies the license text from AsposeLicense.Get, encoded as UTF-8, to the Email, Pdf and
        /// Cells libraries. Each call gets its own fresh MemoryStream. An exception at any step
        /// skips the remaining libraries, and only its message is logged.
        /// </summary>
        private void setAsposeLic()
        {
            try
            {
                Aspose.Email.License asposelicense = new Aspose.Email.License();
                string strLicenceContent = AsposeLicense.Get();
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(strLicenceContent));
                asposelicense.SetLicense(ms);
                byte[] licenseBytes = Encoding.UTF8.GetBytes(strLicenceContent);

                using (var outstream = new MemoryStream(licenseBytes))
                {
                    new Aspose.Email.License().SetLicense(outstream);
                }

                using (var pdfstream = new MemoryStream(licenseBytes))
                {
                    new Aspose.Pdf.License().SetLicense(pdfstream);
                }

                using (var cellsstream = new MemoryStream(licenseBytes))
                {
                    new Aspose.Cells.License().SetLicense(cellsstream);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }

        }
        private string _versionStatusText;
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        private System.Windows.Media.Brush _versionStatusBrush;
        public System.Windows.Media.Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        /// <summary>
        /// Any value other than Bussiness or Expired, including values added later, shows the demo
        /// text in red.
        /// </summary>
        public void SetVersionStatus(ToolVersion toolVersion)
        {
            if (toolVersion == ToolVersion.Bussiness)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = Brushes.Green;
            }
            else if (toolVersion == ToolVersion.Expired)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = Brushes.Blue;
            }
            else
            {
                VersionStatusText = "You are using Demo Version.";
                VersionStatusBrush = Brushes.Red;
            }
        }
    }
}

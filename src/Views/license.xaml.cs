/*
 * Activates a license online from a typed key or offline from a chosen license file, and can
 * produce an offline request for the support team. Each action builds its own LicenseController
 * from the tool details. The radio buttons choose the mode: online makes the key box editable and
 * disables browsing, offline locks the key box and enables the browse button that fills the path
 * box. Successful activation closes the window; a failure shows the returned message and keeps it
 * open.
 */
using Microsoft.Win32;
using PstSplit.ToolDetails;
using System;
using System.IO;
using System.Windows;

namespace PstSplit.Views
{
    public partial class license : System.Windows.Window
    {
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public license()
        {
            InitializeComponent();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isActivated = false;
                string result = string.Empty;

                // Both activation calls below report their message through result, which is shown
                // only on failure.
                LicenseApi.LicenseController licenseController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                // IsChecked is nullable, so comparing it with true sends an unset state down the
                // offline branch.
                if (radiobuttonOnline.IsChecked == true)
                {
                    string licenseKey = tbLicenseKey.Text.Trim();
                    if (string.IsNullOrWhiteSpace(licenseKey))
                    {
                        MessageBox.Show("Please enter a license key.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    isActivated = licenseController.ActivateLicenseByKey(licenseKey, CToolDetails.ModuleId, out result);
                }
                else
                {
                    string filePath = LicenseFilePathTextBox.Text.Trim();
                    // Checking existence first means a typed or stale path gets the notice instead
                    // of reaching ActivateLicense.
                    if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                    {
                        MessageBox.Show("Please select a valid license file.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    isActivated = licenseController.ActivateLicense(filePath, out result);
                }

                if (!isActivated)
                {
                    // Falls back to a generic message when the controller returns an empty or
                    // blank result.
                    MessageBox.Show(string.IsNullOrWhiteSpace(result) ? "License activation failed." : result, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MessageBox.Show("License activated successfully.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);

                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from building the controller or activating is shown to the user
                // and leaves the window open.
                MessageBox.Show(ex.Message, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // Only a confirmed pick replaces the path; cancelling the dialog leaves the old
                // text in place.
                LicenseFilePathTextBox.Text = openFileDialog.FileName;
            }
        }

        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LicenseApi.LicenseController licenseController = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                // The request covers a single module, named by CToolDetails, with its pricing left
                // as NotSet.
                LicenseApi.SubscriptionRequestModel modelBasic = new LicenseApi.SubscriptionRequestModel
                {
                    ModuleIndex = CToolDetails.ModuleId,
                    ModelName = CToolDetails.ModuleName,
                    pricingType = LicenseApi.PricingType.NotSet
                };
    
                System.Collections.Generic.List<LicenseApi.SubscriptionRequestModel> list = new System.Collections.Generic.List<LicenseApi.SubscriptionRequestModel>();
                list.Add(modelBasic);
         
     
                // The returned string is appended to the message shown to the user.
                string licenseKey = licenseController.GenerateCustomLicenceRequest(list);
    
                MessageBox.Show("Please share this file with our support team: support@vendor.example " + licenseKey, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);

            }
            catch (Exception)
            {
     
            }
        }





        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOffline.IsChecked == true)
            {

                // The null checks matter because Checked can fire while the XAML is still loading,
                // before later-declared controls exist.
                if (tbLicenseKey != null) tbLicenseKey.IsReadOnly = true; 

                if (LicenseFilePathTextBox != null) LicenseFilePathTextBox.IsReadOnly = true;  
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {

                if (tbLicenseKey != null) tbLicenseKey.IsReadOnly = false;
       
                // The path box is read-only in both modes, so its text comes only from the browse
                // dialog.
                if (LicenseFilePathTextBox != null) LicenseFilePathTextBox.IsReadOnly = true; // File browse disabled
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}

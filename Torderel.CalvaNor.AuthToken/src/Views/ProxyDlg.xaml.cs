/*
 * Asks for proxy credentials and whether to save them. Callers read InputUserName, InputPassword
 * and InputSaveData after the OK button sets DialogResult to true.
 */
using System.Windows;

namespace Torderel.CalvaNor.AuthToken.Views
{

    /// <summary>
    /// Interaktionslogik für ProxyDlg.xaml
    /// </summary>
    public partial class ProxyAuthenticationDialog : Window
    {
        bool _saveSettingsChecked = true;
        public ProxyAuthenticationDialog(string lblWhichProxy)
        {
            InitializeComponent();
            // The label shows which proxy the credentials are for, and both input fields start
            // empty.
            lblProxy.Content = lblWhichProxy;
            txtBenutzername.Text = "";
            txtKennwort.Clear();
            chkSaveSettings.IsChecked = true;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // Focus is set after rendering so typing goes straight into the user name box.
            txtBenutzername.SelectAll();
            txtBenutzername.Focus();
        }

        /// <summary>
        /// BenutzerName
        /// </summary>
        public string InputUserName
        {
            get { return txtBenutzername.Text; }
        }

        /// <summary>
        /// Passwort
        /// </summary>
        public string InputPassword
        {
            get { return txtKennwort.Password; }
        }

        /// <summary>
        /// SaveData
        /// </summary>
        public bool InputSaveData
        {
            // An indeterminate (null) check state counts as saving.
            get { return chkSaveSettings.IsChecked ?? true; }
            set
            {
                _saveSettingsChecked = value;
                chkSaveSettings.IsChecked = value;
            }
        }

        private void chkSaveSettings_Checked(object sender, RoutedEventArgs e)
        {
            // Each time the box becomes checked, it is reset to the last value assigned through
            // InputSaveData, which is true unless changed.
            chkSaveSettings.IsChecked = _saveSettingsChecked;
        }

        private void Dialog_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
        }
    }
}

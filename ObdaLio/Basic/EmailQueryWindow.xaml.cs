/*
 * Dialog where the user enters a recipient address, an SMTP server, a sender address and a
 * password. Each property reads or writes its box directly, so a caller can fill in values before
 * showing the window and read them back after it closes. Accepting with OK or Enter sets
 * DialogResult to true, and Cancel sets it to false.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

// this class is for user control of e-mail values

namespace ObdaLio.Basic
{
    /// <summary>
    /// Interaction logic for EmailQueryWindow.xaml
    /// </summary>
    public partial class EmailQueryWindow
    {
        public EmailQueryWindow()
        {
            InitializeComponent();
        }
        public string EmailTo
        {
            get { return EmailTextBox.Text; }
            set { EmailTextBox.Text = value; }
        }
        public string SmtpServer
        {
            get { return SmtpTextBox.Text; }
            set { SmtpTextBox.Text = value; }
        }
        public string EmailFrom
        {
            get { return EmailFromTextBox.Text; }
            set { EmailFromTextBox.Text = value; }
        }
        /// <summary>
        /// Backed by a password box, so the value goes through its Password property rather than
        /// Text.
        /// </summary>
        public string Password
        {
            get { return PasswordTextBox.Password; }
            set { PasswordTextBox.Password = value; }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Any key other than Return is ignored, and Return accepts the dialog just as OK does.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                DialogResult = true;
                Close();
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}

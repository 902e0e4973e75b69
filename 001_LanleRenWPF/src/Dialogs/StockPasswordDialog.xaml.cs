using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace LanleRen.WPF.Dialogs
{
    public partial class StockPasswordDialog : Window
    {
        public StockPasswordDialog()
        {
            InitializeComponent();

            // Focus is requested twice: once queued at Input priority after Loaded, and again
            // after ContentRendered. This makes sure the box ends up focused once the window is
            // drawn.
            this.Loaded += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TxtPassword.Focus();
                }));
            };

            this.ContentRendered += (s, e) =>
            {
                TxtPassword.Focus();
            };
        }

        private void TxtPassword_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                e.Handled = true;
                VerifyPassword();
            }
            else if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                // Escape closes with false. The dispatch dialog treats anything other than true as
                // cancelled.
                this.DialogResult = false;
            }
        }

        private void VerifyPassword()
        {
            // The entered password is checked against the master password stored in
            // AppSecuritySettings.
            if (new LanleRen.Services.Services.MasterSecurityService().Verify(TxtPassword.Password ?? string.Empty))
            {
                TxtError.Visibility = Visibility.Collapsed;
                this.DialogResult = true;
            }
            else
            {
                TxtError.Visibility = Visibility.Visible;
                // A wrong entry clears the box and keeps the dialog open for another try.
                TxtPassword.Password = string.Empty;
                TxtPassword.Focus();
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, two for each byte of the 32-byte digest.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            using var sha256Hash = SHA256.Create();
            byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            var builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}

/*
 * Asks for the stock password and closes with true only when the master security service accepts
 * it. Focus is put into the password box twice: once deferred at input priority after Loaded, and
 * again on ContentRendered. Enter runs the check and Escape closes with false.
 */
using System;
using System.Linq;
using System.Windows;

namespace LanleRen.WPF.Dialogs
{
    public partial class StockPasswordDialog : Window
    {
        public StockPasswordDialog()
        {
            InitializeComponent();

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
                this.DialogResult = false;
            }
        }

        /// <summary>
        /// A null Password is passed on as an empty string.
        /// </summary>
        private void VerifyPassword()
        {
            // The entered password is checked against the master password stored in
            // AppSecuritySettings.
            if (new LanleRen.Services.Services.MasterSecurityService().Verify(TxtPassword.Password ?? string.Empty))
            {
                TxtError.Visibility = Visibility.Collapsed;
                // Setting DialogResult closes the dialog and makes ShowDialog return true to the
                // caller.
                this.DialogResult = true;
            }
            else
            {
                // On failure the dialog stays open with the error shown, and the box is cleared
                // and refocused for another attempt.
                TxtError.Visibility = Visibility.Visible;
                TxtPassword.Password = string.Empty;
                TxtPassword.Focus();
            }
        }
    }
}

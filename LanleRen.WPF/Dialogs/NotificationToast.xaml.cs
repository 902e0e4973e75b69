/*
 * Shows a small popup window with a headline and a subline that closes itself 1.8 seconds after
 * construction, using a dispatcher timer started in the constructor. The static ShowToast helper
 * builds the window, attaches it to the owner only when that owner is visible, and shows it
 * without blocking the caller.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace LanleRen.WPF.Dialogs
{
    public partial class NotificationToast : Window
    {
        private DispatcherTimer _timer;

        public NotificationToast(string message = "Saved Successfully!", string subText = "Transaction recorded & updated.")
        {
            InitializeComponent();
            TxtMessage.Text = message;
            TxtSubText.Text = subText;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1800)
            };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping the timer first keeps it from ticking again while the window is closing.
            _timer.Stop();
            Close();
        }

        /// <summary>
        /// Shows a beautiful, non-blocking transient premium popup toast notification.
        /// </summary>
        public static void ShowToast(Window? owner, string message = "Saved Successfully! ✅", string subText = "Transaction recorded & register updated.")
        {
            // Any exception while building or showing the toast is discarded, so callers of this
            // helper get no error from it.
            try
            {
                var toast = new NotificationToast(message, subText);
                if (owner != null && owner.IsVisible)
                {
                    toast.Owner = owner;
                }
                toast.Show();
            }
            catch
            {
            }
        }
    }
}

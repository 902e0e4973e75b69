using System.Windows;

namespace LanleRen.WPF.Dialogs;

public partial class DeliveredToDialog : Window
{
    /// <summary>
    /// Recipient name entered by the counter, trimmed.
    /// </summary>
    public string DeliveredTo => TxtName.Text.Trim();

    /// <summary>
    /// True when the operator wants the delivery slip printed after
    /// Mark Delivered completes.
    /// </summary>
    public bool ShouldPrintSlip => ChkPrintSlip?.IsChecked == true;

    public DeliveredToDialog()
    {
        InitializeComponent();
        // Focus waits for Loaded, because in the constructor the box is not shown yet.
        Loaded += (_, _) => TxtName.Focus();
    }

    /// <summary>
    /// The checkbox comes before the button in the XAML, so a change raised during
    /// InitializeComponent would find BtnMarkDelivered still null.
    /// </summary>
    private void PrintPreference_Changed(object sender, RoutedEventArgs e)
    {
        // Reflect the operator's print preference in the button label
        // so the action is unambiguous before clicking.
        if (BtnMarkDelivered != null)
            BtnMarkDelivered.Content = ShouldPrintSlip
                ? "Mark Delivered & Print"
                : "Mark Delivered";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If the operator clicked without typing anything, prompt them.
        if (string.IsNullOrWhiteSpace(DeliveredTo))
        {
            MessageBox.Show("Please enter the recipient name.", "Delivery Confirmation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Closes the window, so ShowDialog returns true only for a non-blank name.
        DialogResult = true;
    }
}

/*
 * Builds a two-column profile form in code and saves it on demand. Each Field call appends a
 * labelled row and records its box with a setter in _fields, and nothing reaches the profile while
 * the user types. The Save click checks the name, pushes every trimmed text through its setter,
 * copies the chosen state, then saves through CompanyService and keeps the returned Id. Rows
 * appear in the order Field and Row are called.
 */
using System.Windows;
using System.Windows.Controls;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF;

/// <summary>
/// Creates or edits the company profile shown in the header. Id 0 saves a new profile. The
/// window returns true only after the profile has been saved.
/// </summary>
public sealed class CompanyCreationWindow : Window
{
    private readonly CompanyProfile _profile;
    private readonly Grid _form = new() { Margin = new Thickness(20) };
    /// <summary>
    /// Box-and-setter pairs in screen order. Save walks all of them, so a field added through Field
    /// is saved without further code.
    /// </summary>
    private readonly List<(TextBox Box, Action<string> Set)> _fields = new();
    private readonly ComboBox _state = new() { ItemsSource = StatesMaster.AllStates, Margin = new Thickness(0, 3, 0, 3) };

    public CompanyCreationWindow(CompanyProfile profile)
    {
        _profile = profile;
        Title = "Company Profile"; Width = 520; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        _form.ColumnDefinitions.Add(new ColumnDefinition());
        var name = Field("Company Name *", profile.CompanyName, v => profile.CompanyName = v);
        Field("Owner Name", profile.OwnerName, v => profile.OwnerName = v);
        Field("Hallmark Licence No", profile.HallmarkLicenseNo, v => profile.HallmarkLicenseNo = v);
        Field("Address", profile.Address, v => profile.Address = v);
        Field("Mobile", profile.Mobile, v => profile.Mobile = v);
        Field("Email", profile.Email, v => profile.Email = v);
        Field("GSTIN", profile.GSTIN, v => profile.GSTIN = v);
        Row("State", _state);
        // FirstOrDefault gives null when HomeStateCode matches no state, which leaves the box
        // empty. Save then keeps the profile's current state name and code.
        _state.SelectedItem = StatesMaster.AllStates.FirstOrDefault(x => x.StateCode == profile.HomeStateCode);
        Field("Financial Year", profile.FinancialYear, v => profile.FinancialYear = v);
        Field("Currency Symbol", profile.CurrencySymbol, v => profile.CurrencySymbol = v);
        Field("Bank Name", profile.BankName, v => profile.BankName = v);
        Field("Bank Branch", profile.BankBranch, v => profile.BankBranch = v);
        Field("Bank Account No", profile.BankAccountNo, v => profile.BankAccountNo = v);
        Field("Bank IFSC Code", profile.BankIFSCCode, v => profile.BankIFSCCode = v);
        Field("Logo Path", profile.LogoPath, v => profile.LogoPath = v);

        var save = new Button { Content = "Save Profile", Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), IsDefault = true };
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                MessageBox.Show("Enter the company name.", "Company Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                name.Focus();
                return;
            }
            // Every field is written back before the save call, so if SaveCompanyProfile throws,
            // the profile object already holds the edited texts while the window stays open.
            foreach (var (box, set) in _fields) set(box.Text.Trim());
            if (_state.SelectedItem is StateItem state) { _profile.StateName = state.StateName; _profile.HomeStateCode = state.StateCode; }
            try
            {
                // The returned Id replaces the profile's Id, and setting DialogResult then closes
                // the dialog with true.
                _profile.Id = new CompanyService().SaveCompanyProfile(_profile);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Profile could not be saved: " + ex.Message, "Company Profile", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        // An empty label puts the button alone in the value column, on its own row after the last
        // field.
        Row(string.Empty, save);
        // The window is fixed at 680 high and cannot be resized, so the form scrolls when its rows
        // run past that.
        Content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Adds a labelled box for one profile text; Save writes the trimmed text back through set.
    /// </summary>
    private TextBox Field(string label, string value, Action<string> set)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(3) };
        Row(label, box);
        _fields.Add((box, set));
        return box;
    }

    private void Row(string label, FrameworkElement input)
    {
        // The new row's index is the current row count, so each call adds one Auto-height row
        // below the others; the first call gets index 0.
        int row = _form.RowDefinitions.Count;
        _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(text, row); Grid.SetRow(input, row); Grid.SetColumn(input, 1);
        _form.Children.Add(text); _form.Children.Add(input);
    }
}

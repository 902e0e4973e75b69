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
    private readonly ComboBox _state = new() { ItemsSource = StatesMaster.AllStates, Margin = new Thickness(0, 3, 0, 3) };

    public CompanyCreationWindow(CompanyProfile profile)
    {
        _profile = profile;
        Title = "Company Profile"; Width = 520; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        _form.ColumnDefinitions.Add(new ColumnDefinition());
        var name = Field("Company Name *", profile.CompanyName);
        var owner = Field("Owner Name", profile.OwnerName);
        var licence = Field("Hallmark Licence No", profile.HallmarkLicenseNo);
        var address = Field("Address", profile.Address);
        var mobile = Field("Mobile", profile.Mobile);
        var email = Field("Email", profile.Email);
        var gstin = Field("GSTIN", profile.GSTIN);
        Row("State", _state);
        _state.SelectedItem = StatesMaster.AllStates.FirstOrDefault(x => x.StateCode == profile.HomeStateCode);
        var year = Field("Financial Year", profile.FinancialYear);
        var currency = Field("Currency Symbol", profile.CurrencySymbol);
        var bank = Field("Bank Name", profile.BankName);
        var branch = Field("Bank Branch", profile.BankBranch);
        var account = Field("Bank Account No", profile.BankAccountNo);
        var ifsc = Field("Bank IFSC Code", profile.BankIFSCCode);
        var logo = Field("Logo Path", profile.LogoPath);

        var save = new Button { Content = "Save Profile", Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), IsDefault = true };
        save.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(name.Text))
            {
                MessageBox.Show("Enter the company name.", "Company Profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                name.Focus();
                return;
            }
            _profile.CompanyName = name.Text.Trim(); _profile.OwnerName = owner.Text.Trim(); _profile.HallmarkLicenseNo = licence.Text.Trim();
            _profile.Address = address.Text.Trim(); _profile.Mobile = mobile.Text.Trim(); _profile.Email = email.Text.Trim(); _profile.GSTIN = gstin.Text.Trim();
            if (_state.SelectedItem is StateItem state) { _profile.StateName = state.StateName; _profile.HomeStateCode = state.StateCode; }
            _profile.FinancialYear = year.Text.Trim(); _profile.CurrencySymbol = currency.Text.Trim(); _profile.BankName = bank.Text.Trim(); _profile.BankBranch = branch.Text.Trim();
            _profile.BankAccountNo = account.Text.Trim(); _profile.BankIFSCCode = ifsc.Text.Trim(); _profile.LogoPath = logo.Text.Trim();
            try
            {
                _profile.Id = new CompanyService().SaveCompanyProfile(_profile);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Profile could not be saved: " + ex.Message, "Company Profile", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        Row(string.Empty, save);
        Content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private TextBox Field(string label, string value)
    {
        var box = new TextBox { Text = value, Margin = new Thickness(0, 3, 0, 3), Padding = new Thickness(3) };
        Row(label, box);
        return box;
    }

    private void Row(string label, FrameworkElement input)
    {
        int row = _form.RowDefinitions.Count;
        _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(text, row); Grid.SetRow(input, row); Grid.SetColumn(input, 1);
        _form.Children.Add(text); _form.Children.Add(input);
    }
}

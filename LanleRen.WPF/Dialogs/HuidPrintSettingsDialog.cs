/*
 * Loads a single settings row (Id=1) from HuidSettings and shows it in a modal WPF window: a
 * staff-copy delay plus four message and print templates, split across two tabs. The constructor
 * reads the row before building the tabs, so the text boxes already hold their values when they
 * are placed. Missing or blank stored templates are replaced by the built-in defaults below. Save
 * checks the delay, writes all five values in one UPDATE, then sets DialogResult to true, which
 * closes a dialog opened with ShowDialog.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using LanleRen.Core.Database;

namespace LanleRen.WPF.Dialogs;

public sealed class HuidPrintSettingsDialog : Window
{
    /// <summary>
    /// Fallback templates used when a stored column is null or whitespace; the braced names are
    /// left as literal text here and match the placeholder list shown by Help.
    /// </summary>
    private const string DefaultReceive = "Namaste {PartyName},\n\nAapka HUID ka saman receive ho gaya hai.\nType: {JewelleryType}\nWeight: {Weight} g\nPurity: {Purity}\nBrought By: {BroughtBy}\n\n- {CenterName}";
    private const string DefaultDelivery = "Namaste {PartyName},\n\nAapka HUID ka saman deliver kar diya gaya hai.\nWeight: {Weight} g\nDelivered To: {DeliveredTo}\n\n- {CenterName}";
    private const string DefaultExchangePrint = "{CenterName}\n{Metal} TOKEN RECEIPT\nToken: {TokenNo}\nDate: {DateTime}\nCustomer: {CustomerName}\nRaw: {RawWeight} g\nTunch: {Tunch}%\nFine Yield: {FineYield} g\nFine Paid: {FinePaid} g\nCash: Rs {Cash}\nBank: Rs {Bank}";
    private const string DefaultExchangeWhatsApp = "Namaste {CustomerName},\n\nYour {Metal} exchange is completed.\nFine Yield: {FineYield} g\nFine Paid: {FinePaid} g\nCash: Rs {Cash}\n\n- {CenterName}";
    /// <summary>
    /// The controls are created in field initializers, before the constructor body runs, so loading
    /// and layout refer to the same instances; each one is added to exactly one tab, since a WPF
    /// element can have only one parent.
    /// </summary>
    private readonly TextBox _delay = Box(70, 32);
    private readonly TextBox _huidReceive = Area();
    private readonly TextBox _huidDelivery = Area();
    private readonly TextBox _exchangePrint = Area();
    private readonly TextBox _exchangeWhatsApp = Area();

    public HuidPrintSettingsDialog()
    {
        Title = "Melnoro </> - Master Settings"; Width = 700; Height = 650; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = System.Windows.Media.Brushes.White;
        using var c = DatabaseContext.GetConnection();
        // Returns null when no row with Id=1 exists; the null-conditional reads below then yield a
        // delay of 5 and the default templates.
        dynamic d = c.QueryFirstOrDefault("SELECT * FROM HuidSettings WHERE Id=1");
        // The ?? 5 only replaces null, so a stored 0 shows as "0"; template columns go through
        // Text, which also treats whitespace-only values as missing.
        _delay.Text = Convert.ToString(d?.StaffCopyDelaySeconds ?? 5); _huidReceive.Text = Text(d?.ReceivingWhatsAppTemplate, DefaultReceive); _huidDelivery.Text = Text(d?.DeliveryWhatsAppTemplate, DefaultDelivery); _exchangePrint.Text = Text(d?.ExchangePrintTemplate, DefaultExchangePrint); _exchangeWhatsApp.Text = Text(d?.ExchangeWhatsAppTemplate, DefaultExchangeWhatsApp);
        var root = new DockPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = "MASTER SETTINGS", FontSize = 19, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.MidnightBlue, Margin = new Thickness(0, 0, 0, 12) });
        // Children[^1] is the title just added; it is docked Top before the button and tabs are
        // added, and the tabs, added last, fill the remaining space.
        DockPanel.SetDock(root.Children[^1], Dock.Top);
        var save = new Button { Content = "Save All Settings", Width = 145, Height = 36, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Background = System.Windows.Media.Brushes.SeaGreen, Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0) };
        save.Click += Save; root.Children.Add(save); DockPanel.SetDock(save, Dock.Bottom);
        var tabs = new TabControl();
        tabs.Items.Add(Tab("HUID Department", BuildHuid())); tabs.Items.Add(Tab("Metal Exchange", BuildExchange())); root.Children.Add(tabs);
        Content = root;
    }

    private UIElement BuildHuid()
    {
        var p = new StackPanel { Margin = new Thickness(16) }; var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Customer to Staff copy delay (seconds)", Width = 260, VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(_delay); p.Children.Add(row);
        p.Children.Add(Label("Receiving WhatsApp Template", 16)); p.Children.Add(_huidReceive); p.Children.Add(Label("Delivery WhatsApp Template", 14)); p.Children.Add(_huidDelivery); p.Children.Add(Help()); return p;
    }

    private UIElement BuildExchange()
    {
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(new TextBlock { Text = "These templates control Metal Exchange receipt and customer message wording.", Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0,0,0,10) });
        p.Children.Add(Label("Exchange Thermal Print Template", 0)); p.Children.Add(_exchangePrint); p.Children.Add(Label("Exchange WhatsApp Template", 14)); p.Children.Add(_exchangeWhatsApp); p.Children.Add(Help()); return p;
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        // Input such as "abc", -1 or 121 shows the message and returns before any database work,
        // leaving the dialog open with its edits intact.
        if (!int.TryParse(_delay.Text, out var seconds) || seconds is < 0 or > 120) { MessageBox.Show("Enter 0 to 120 seconds.", "Master Settings"); return; }
        using var c = DatabaseContext.GetConnection();
        // All five columns are written together for row Id=1; templates are trimmed, so a
        // whitespace-only template is stored as an empty string and comes back as the default on
        // the next load.
        c.Execute("UPDATE HuidSettings SET StaffCopyDelaySeconds=@seconds, ReceivingWhatsAppTemplate=@hr, DeliveryWhatsAppTemplate=@hd, ExchangePrintTemplate=@ep, ExchangeWhatsAppTemplate=@ew WHERE Id=1", new { seconds, hr = _huidReceive.Text.Trim(), hd = _huidDelivery.Text.Trim(), ep = _exchangePrint.Text.Trim(), ew = _exchangeWhatsApp.Text.Trim() });
        DialogResult = true;
    }

    private static TabItem Tab(string title, UIElement content) => new() { Header = "  " + title + "  ", Content = content, FontWeight = FontWeights.SemiBold };
    private static TextBox Box(double width, double height) => new() { Width = width, Height = height, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private static TextBox Area() => new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(9) };
    /// <summary>
    /// The top value sets only the upper margin, which lets the first label in the exchange tab sit
    /// directly under the intro text with 0.
    /// </summary>
    private static TextBlock Label(string text, double top) => new() { Text = text.ToUpperInvariant(), FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.SeaGreen, Margin = new Thickness(0, top, 0, 6) };
    private static TextBlock Help() => new() { Text = "Placeholders: {PartyName}, {CustomerName}, {JewelleryType}, {Metal}, {Weight}, {RawWeight}, {Purity}, {Tunch}, {FineYield}, {FinePaid}, {Cash}, {Bank}, {LicenseNo}, {BroughtBy}, {DeliveredTo}, {TokenNo}, {DateTime}, {CenterName}", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Convert.ToString turns the dynamic column value into a string; a null, empty or whitespace
    /// result returns the fallback, any other text is returned unchanged.
    /// </summary>
    private static string Text(object value, string fallback) { var t = Convert.ToString(value) ?? ""; return string.IsNullOrWhiteSpace(t) ? fallback : t; }
}

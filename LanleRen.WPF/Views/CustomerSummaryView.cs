/*
 * Builds a customer's account screen entirely in code: a header with a back button, the customer's
 * name and mobile number, three balance tiles, date filter controls and a read-only grid of
 * passbook entries. The entries are loaded when the control is loaded and again whenever a filter
 * button is clicked. Every load stores its list in _entries, and the WhatsApp button turns that
 * stored list into a PDF. Leaving the screen happens through the goBack callback, which runs on
 * the back button or on Escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using LanleRen.WPF.Services;

namespace LanleRen.WPF.Views
{
    public sealed class CustomerSummaryView : UserControl
    {
        private readonly CustomerLedger _ledger;
        private readonly LedgerService _service = new();
        private readonly Action _goBack;
        /// <summary>
        /// A date left unselected is passed to GetPassbook as null.
        /// </summary>
        private readonly DatePicker _from, _to;
        private readonly DataGrid _grid;
        /// <summary>
        /// Holds the list from the most recent load, so the PDF matches what the grid shows rather
        /// than any dates picked since.
        /// </summary>
        private List<LedgerPassbookEntry> _entries = new();

        public CustomerSummaryView(CustomerLedger ledger, Action goBack)
        {
            _ledger = ledger;
            _goBack = goBack;
            _from = new DatePicker { Width = 132, SelectedDateFormat = DatePickerFormat.Short };
            _to = new DatePicker { Width = 132, SelectedDateFormat = DatePickerFormat.Short };
            _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, Margin = new Thickness(0, 14, 0, 0) };
            var root = new DockPanel { Margin = new Thickness(26), LastChildFill = true };
            var header = new StackPanel();
            var back = new Button { Content = "← Back to Customers", Padding = new Thickness(13, 7, 13, 7), HorizontalAlignment = HorizontalAlignment.Left };
            // The view does not remove itself; whoever passed goBack decides what happens next.
            back.Click += (_, _) => goBack();
            header.Children.Add(back);
            header.Children.Add(new TextBlock { Text = ledger.LedgerName, FontSize = 23, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Margin = new Thickness(0, 16, 0, 0) });
            header.Children.Add(new TextBlock { Text = $"Mobile: {ledger.Mobile}     |     Customer account and transaction passbook", Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 12) });
            var balances = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // Fetches every customer summary and takes the first whose LedgerId matches. This
            // happens once at construction, so the tiles ignore the date filter and are not
            // refreshed by it.
            var summary = _service.GetCustomerSummaries().FirstOrDefault(x => x.LedgerId == ledger.Id);
            // When no summary matches, each tile shows a zero fallback text instead.
            balances.Children.Add(Card("OUTSTANDING GOLD BALANCE", summary?.FineGoldBalanceText ?? "0.000 g Cr", Color.FromRgb(180, 83, 9)));
            balances.Children.Add(Card("OUTSTANDING SILVER BALANCE", summary?.FineSilverBalanceText ?? "0.000 g Cr", Color.FromRgb(71, 85, 105)));
            balances.Children.Add(Card("OUTSTANDING CASH BALANCE", summary?.CashBalanceText ?? "₹0.00 Cr", Color.FromRgb(5, 150, 105)));
            header.Children.Add(balances);
            var filter = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            filter.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 6, 0) });
            filter.Children.Add(_from);
            filter.Children.Add(new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 6, 0) });
            filter.Children.Add(_to);
            var ok = new Button { Content = "Apply Date Filter", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(10, 0, 0, 0) };
            ok.Click += (_, _) => LoadPassbook();
            filter.Children.Add(ok);
            var all = new Button { Content = "All Dates", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(7, 0, 0, 0) };
            // Both pickers are cleared before reloading, so GetPassbook receives null for both
            // dates.
            all.Click += (_, _) => { _from.SelectedDate = null; _to.SelectedDate = null; LoadPassbook(); };
            filter.Children.Add(all);
            var pdf = new Button { Content = "Send PDF on WhatsApp", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(20, 0, 0, 0), Background = new SolidColorBrush(Color.FromRgb(5, 150, 105)), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
            // Awaiting the send keeps the result message box from appearing until the send has
            // finished.
            pdf.Click += async (_, _) => await SendPdfAsync();
            filter.Children.Add(pdf);
            header.Children.Add(filter);
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // Each column binds to an entry property by name, and a name that does not match shows
            // an empty cell instead of raising an error.
            Add("Date & Time", "DateText", 140);
            Add("Token", "TokenNo", 88);
            Add("Particulars", "Particulars", 175);
            Add("Status", "Status", 78);
            Add("Weight (g)", "FineWeightText", 95);
            Add("Rate", "RateText", 110);
            Add("Gold Dr", "FineGoldDrText", 88);
            Add("Gold Cr", "FineGoldCrText", 88);
            Add("Cash Dr", "CashDrText", 100);
            Add("Cash Cr", "CashCrText", 100);
            Add("Bank Paid", "BankDrText", 100);
            Add("Bank Received", "BankCrText", 115);
            Add("Gold Balance", "FineBalanceText", 110);
            Add("Silver Balance", "SilverBalanceText", 110);
            Add("Cash Balance", "CashBalanceText", 115);
            root.Children.Add(_grid);
            Content = root;
            // Loaded can fire again if the control is added back to a visual tree, and each time
            // it reloads the passbook.
            Loaded += (_, _) => LoadPassbook();
            // Marking the key as handled keeps other handlers from also acting on the same Escape
            // press.
            PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { goBack(); e.Handled = true; } };
        }
        /// <summary>
        /// Assigns the new list both to _entries and to the grid, so the grid and the PDF always
        /// share one list.
        /// </summary>
        private void LoadPassbook() { _entries = _service.GetPassbook(_ledger, _from.SelectedDate, _to.SelectedDate); _grid.ItemsSource = _entries; }
        private async Task SendPdfAsync()
        {
            // Without a mobile number there is nowhere to send, so the method stops before a PDF
            // is created.
            if (string.IsNullOrWhiteSpace(_ledger.Mobile)) { MessageBox.Show("This customer has no mobile number.", "WhatsApp PDF", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The picker dates are read at this moment, while _entries reflects the dates used at
            // the last load.
            string file = CustomerPassbookPdfService.Create(_ledger, _entries, _from.SelectedDate, _to.SelectedDate);
            var result = await new WhatsAppWebConnectorService().SendDocumentAsync(_ledger.Mobile, file, _ledger.LedgerName + " - passbook statement");
            // Item1 reports success and selects an information or warning icon; Item2 carries the
            // text to show.
            MessageBox.Show(result.Item2, "WhatsApp Passbook PDF", MessageBoxButton.OK, result.Item1 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        /// <summary>
        /// Builds a fixed-width bordered tile; the accent colour is used for both the border and
        /// the small label, while the value text stays a dark fixed colour.
        /// </summary>
        private static Border Card(string label, string value, Color accent)
        {
            var border = new Border { Width = 245, CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(accent), BorderThickness = new Thickness(1), Background = Brushes.White, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 10, 0) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(accent) });
            panel.Children.Add(new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Margin = new Thickness(0, 3, 0, 0) });
            border.Child = panel;
            return border;
        }
        /// <summary>
        /// Adds a fixed-width text column to the grid, bound by property name to each row.
        /// </summary>
        private void Add(string header, string binding, double width) => _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(binding), Width = width });
    }
}

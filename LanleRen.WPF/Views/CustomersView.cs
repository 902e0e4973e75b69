/*
 * Shows customer ledger summaries in a read-only grid with a type-ahead search box, and hands the
 * chosen ledger to a callback. A load from LedgerService, run when the view loads or on Refresh,
 * fills _all, which feeds both the combo's dropdown and the grid. Each text or selection change in
 * the combo refilters _all into the grid by prefix on name or mobile and selects the first match.
 * Keys from either the grid or the combo go through one handler that moves the selection, edits or
 * clears the search text, or opens the selected row on Enter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF.Views
{
    public sealed class CustomersView : UserControl
    {
        private readonly LedgerService _service;
        /// <summary>
        /// Receives the full ledger fetched by id when a row is opened; the view does no navigation
        /// of its own.
        /// </summary>
        private readonly Action<CustomerLedger> _openCustomer;
        private readonly DataGrid _grid;
        private readonly ComboBox _search;
        /// <summary>
        /// The unfiltered list from the last load. The constructor and the failure path both set it
        /// to a list, so ApplyFilter can enumerate it before any load succeeds.
        /// </summary>
        private List<CustomerLedgerSummary> _all;

        public CustomersView(Action<CustomerLedger> openCustomer)
        {
            _service = new LedgerService();
            _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, Margin = new Thickness(0, 12, 0, 0) };
            // With IsTextSearchEnabled off, the combo does not jump to matching items itself, so
            // typed text drives only ApplyFilter. DisplayMemberPath makes the dropdown show
            // LedgerName.
            _search = new ComboBox { Width = 430, Height = 42, FontSize = 14, IsEditable = true, IsTextSearchEnabled = false, DisplayMemberPath = "LedgerName", VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(10, 0, 10, 0), ToolTip = "Select or type customer name/mobile" };
            _all = new List<CustomerLedgerSummary>();
            _openCustomer = openCustomer;

            var root = new DockPanel { Margin = new Thickness(26), LastChildFill = true };
            var top = new StackPanel();
            top.Children.Add(new TextBlock { Text = "CUSTOMERS", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)) });
            top.Children.Add(new TextBlock { Text = "Full customer list. Use ↑ / ↓ to select; type a name to jump to it; press ENTER to open Customer Summary.", Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 12) });
            var toolbar = new Border { Background = new SolidColorBrush(Color.FromRgb(239, 246, 255)), BorderBrush = new SolidColorBrush(Color.FromRgb(147, 197, 253)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 4) };
            var row = new DockPanel();
            var label = new TextBlock { Text = "Quick Search", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(30, 64, 175)), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            DockPanel.SetDock(_search, Dock.Left);
            row.Children.Add(_search);
            var refresh = new Button { Content = "Refresh List", Padding = new Thickness(16, 9, 16, 9), Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)), Foreground = Brushes.White, BorderThickness = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            refresh.Click += (_, _) => RefreshData();
            row.Children.Add(refresh);
            toolbar.Child = row;
            top.Children.Add(toolbar);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
            AddColumn("Customer / Ledger", "LedgerName", new DataGridLength(2, DataGridLengthUnitType.Star));
            AddColumn("Mobile", "Mobile", 180);
            AddColumn("Fine Gold Balance", "FineGoldBalanceText", 170);
            AddColumn("Fine Silver Balance", "FineSilverBalanceText", 170);
            AddColumn("Cash Balance", "CashBalanceText", 170);
            // Text typed while the grid has focus is appended to the search text and focus moves
            // to the combo, so typing anywhere filters the list. Marking it handled keeps the grid
            // from also acting on it.
            _grid.PreviewTextInput += (_, e) => { _search.Text += e.Text; _search.Focus(); e.Handled = true; };
            _grid.PreviewKeyDown += Grid_PreviewKeyDown;
            // One shared handler makes arrows, Enter, Backspace and Escape behave the same
            // whichever control has focus.
            _search.PreviewKeyDown += Grid_PreviewKeyDown;
            _search.SelectionChanged += (_, _) => ApplyFilter(true);
            // The editable text box exists only once the template is applied, so its TextChanged
            // is hooked on Loaded; from then on each keystroke refilters with the first match
            // selected.
            _search.Loaded += (_, _) => { if (_search.Template.FindName("PART_EditableTextBox", _search) is TextBox tb) tb.TextChanged += (_, _) => ApplyFilter(true); };
            var rowStyle = new Style(typeof(DataGridRow));
            var selectedTrigger = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(37, 99, 235))));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            rowStyle.Triggers.Add(selectedTrigger);
            _grid.RowStyle = rowStyle;
            root.Children.Add(_grid);
            Content = root;
            // Data loads when the view is shown rather than in the constructor.
            Loaded += (_, _) => RefreshData();
        }

        public void RefreshData()
        {
            // The dropdown gets the whole list while the grid gets the filtered subset, with no
            // row forced selected. On failure the grid shows an empty list and a warning carries
            // the exception message.
            try { _all = _service.GetCustomerSummaries(); _search.ItemsSource = _all; ApplyFilter(false); }
            catch (Exception ex) { _all = new List<CustomerLedgerSummary>(); _grid.ItemsSource = _all; MessageBox.Show("Customer list could not be loaded: " + ex.Message, "Customer Data", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void ApplyFilter(bool selectFirst)
        {
            var key = _search.Text.Trim();
            // Matching is a case-insensitive prefix test on either field; for example, key "98"
            // keeps rows whose mobile starts with 98. A blank or whitespace key shows _all itself.
            var items = string.IsNullOrEmpty(key) ? _all : _all.Where(x => x.LedgerName.StartsWith(key, StringComparison.OrdinalIgnoreCase) || x.Mobile.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList();
            _grid.ItemsSource = items;
            if (selectFirst && items.Count > 0) _grid.SelectedItem = items[0];
        }

        /// <summary>
        /// Backspace drops the last character of the search text and Escape clears both text and
        /// combo selection. Either change refilters through the change handlers.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { OpenSelected(); e.Handled = true; }
            else if (e.Key == Key.Down || e.Key == Key.Up)
            {
                var items = _grid.Items.Cast<object>().ToList();
                if (items.Count > 0)
                {
                    // IndexOf gives -1 when nothing is selected, and that is clamped to 0 before
                    // stepping. The new index is clamped to the list's ends, so Up on the first
                    // row or Down on the last stays put.
                    var i = Math.Max(0, items.IndexOf(_grid.SelectedItem));
                    i = e.Key == Key.Down ? Math.Min(items.Count - 1, i + 1) : Math.Max(0, i - 1);
                    _grid.SelectedItem = items[i]; _grid.ScrollIntoView(items[i]);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Back && _search.Text.Length > 0) { _search.Text = _search.Text[..^1]; e.Handled = true; }
            else if (e.Key == Key.Escape) { _search.Text = string.Empty; _search.SelectedItem = null; e.Handled = true; }
        }

        private void OpenSelected()
        {
            // With no row selected this does nothing. Otherwise the ledger is fetched fresh by
            // LedgerId, and a null result skips the callback.
            if (_grid.SelectedItem is not CustomerLedgerSummary row) return;
            var ledger = _service.GetLedgerById(row.LedgerId);
            if (ledger != null) _openCustomer(ledger);
        }

        private void AddColumn(string header, string binding, DataGridLength width) => _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(binding), Width = width });
        /// <summary>
        /// Gives a fixed width in device-independent units, used for every column except the
        /// star-sized first one.
        /// </summary>
        private void AddColumn(string header, string binding, double width) => AddColumn(header, binding, new DataGridLength(width));
    }
}

/*
 * Builds a report screen in code: a filter bar of report type, metal, customer and date range
 * above a read-only grid and a summary line. The constructor builds the controls, fills the
 * filters and runs a first report. After that, any filter change or the Generate button calls
 * GenerateReport, which picks one builder per report type. Each builder fills _rows and _title
 * through ShowRows. The CSV export and print handlers then read those two fields, so they always
 * act on the last report shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF.Views
{
    public partial class ReportView : UserControl
    {
        /// <summary>
        /// Each view creates its own service instances. Exchange records, ledgers and customer
        /// summaries are read through them, while the refinery and rate reports query the database
        /// directly.
        /// </summary>
        private readonly MetalExchangeService _exchange = new();
        private readonly LedgerService _ledger = new();
        private readonly RefineryService _refinery = new();
        private readonly ComboBox _report = new() { Width = 240, Height = 34 };
        private readonly ComboBox _metal = new() { Width = 110, Height = 34, Margin = new Thickness(10, 0, 0, 0) };
        private readonly ComboBox _customer = new() { Width = 220, Height = 34, Margin = new Thickness(10, 0, 0, 0), DisplayMemberPath = "Name" };
        private readonly DatePicker _from = new() { Width = 125, Height = 34, SelectedDate = DateTime.Today };
        private readonly DatePicker _to = new() { Width = 125, Height = 34, Margin = new Thickness(8, 0, 0, 0), SelectedDate = DateTime.Today };
        private readonly DataGrid _grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, Margin = new Thickness(0, 14, 0, 0), HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        private readonly TextBlock _summary = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(15,23,42)), Margin = new Thickness(0,12,0,0), TextWrapping=TextWrapping.Wrap };
        /// <summary>
        /// Holds the rows last passed to ShowRows; it is the grid's ItemsSource and the source for
        /// CSV export.
        /// </summary>
        private List<ReportLine> _rows = new();
        /// <summary>
        /// Name of the current report, used as the print job description and as the base of the
        /// export file name.
        /// </summary>
        private string _title = "";

        /// <summary>
        /// The order matters: BuildUi creates Root's content and wires the change handlers before
        /// LoadFilters sets SelectedIndex. Each of those assignments fires SelectionChanged, so a
        /// report is built several times during construction.
        /// </summary>
        public ReportView() { InitializeComponent(); BuildUi(); LoadFilters(); GenerateReport(); }

        private void BuildUi()
        {
            var shell = new DockPanel { Margin = new Thickness(24), LastChildFill = true };
            var top = new Border { Background=Brushes.White, BorderBrush=new SolidColorBrush(Color.FromRgb(226,232,240)), BorderThickness=new Thickness(1), CornerRadius=new CornerRadius(10), Padding=new Thickness(18), Margin=new Thickness(0,0,0,14) };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text="REPORTS", FontSize=22, FontWeight=FontWeights.Bold, Foreground=new SolidColorBrush(Color.FromRgb(15,23,42)) });
            panel.Children.Add(new TextBlock { Text="Transaction, stock, customer and financial reports", FontSize=12, Foreground=new SolidColorBrush(Color.FromRgb(100,116,139)), Margin=new Thickness(0,3,0,14) });
            var filters = new WrapPanel();
            // All filter controls regenerate immediately on change, so the Generate button only
            // re-reads the current data.
            _report.SelectionChanged += (_, _) => GenerateReport();
            _metal.SelectionChanged += (_, _) => GenerateReport();
            _customer.SelectionChanged += (_, _) => GenerateReport();
            _from.SelectedDateChanged += (_, _) => GenerateReport();
            _to.SelectedDateChanged += (_, _) => GenerateReport();
            filters.Children.Add(_report);
            filters.Children.Add(_metal);
            filters.Children.Add(_customer);
            filters.Children.Add(new TextBlock { Text="From", VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(16,0,5,0), FontWeight=FontWeights.SemiBold });
            filters.Children.Add(_from);
            filters.Children.Add(new TextBlock { Text="To", VerticalAlignment=VerticalAlignment.Center, Margin=new Thickness(12,0,5,0), FontWeight=FontWeights.SemiBold });
            filters.Children.Add(_to);
            var generate = CreateButton("Generate", Color.FromRgb(37,99,235)); generate.Margin=new Thickness(12,0,0,0); generate.Click += (_,_) => GenerateReport(); filters.Children.Add(generate);
            var excel = CreateButton("Export Excel", Color.FromRgb(5,150,105)); excel.Margin=new Thickness(8,0,0,0); excel.Click += ExportExcel_Click; filters.Children.Add(excel);
            var print = CreateButton("Print / PDF", Color.FromRgb(71,85,105)); print.Margin=new Thickness(8,0,0,0); print.Click += Print_Click; filters.Children.Add(print);
            panel.Children.Add(filters); panel.Children.Add(_summary); top.Child=panel; DockPanel.SetDock(top, Dock.Top); shell.Children.Add(top); shell.Children.Add(_grid); Root.Children.Add(shell);
        }
        private static Button CreateButton(string text, Color color) { return new Button { Content=text, Height=34, Padding=new Thickness(14,0,14,0), Background=new SolidColorBrush(color), Foreground=Brushes.White, BorderThickness=new Thickness(0), FontWeight=FontWeights.SemiBold }; }

        private void LoadFilters()
        {
            // These strings are matched literally in GenerateReport and BuildTransactions, so
            // renaming one changes which builder runs.
            _report.ItemsSource = new[]{"Daily Transaction","Metal Exchange Register","Sale Report","Purchase Report","Cash & Bank Report","Customer Outstanding","Customer Statement","Stock Movement","Refinery / Melting","Rate History"}; _report.SelectedIndex=0;
            _metal.ItemsSource = new[]{"All Metals","Gold","Silver"}; _metal.SelectedIndex=0;
            // Id 0 with "All Customers" acts as the no-filter entry; every customer check treats
            // Id 0 the same as null.
            var customers = new List<CustomerChoice>{ new(0,"All Customers") };
            customers.AddRange(_ledger.GetAllLedgers().Select(x=> new CustomerChoice(x.Id,x.LedgerName)));
            _customer.ItemsSource = customers; _customer.SelectedIndex=0;
        }

        private void GenerateReport()
        {
            // Skips calls that arrive before BuildUi has put the shell into Root; once Root has a
            // child, reports run even before the Loaded event.
            if (!IsLoaded && Root.Children.Count == 0) return;
            try
            {
                // A null selection falls back to the daily transaction list.
                var report = _report.SelectedItem as string ?? "Daily Transaction";
                switch(report)
                {
                    case "Customer Outstanding": BuildOutstanding(); break;
                    case "Customer Statement": BuildCustomerStatement(); break;
                    case "Refinery / Melting": BuildRefinery(); break;
                    case "Rate History": BuildRateHistory(); break;
                    // Every report name without its own case lands here, including Daily
                    // Transaction, Metal Exchange Register and Stock Movement.
                    default: BuildTransactions(report); break;
                }
            }
            catch(Exception ex){ _title="Report"; ShowRows(Array.Empty<string>(), new List<ReportLine>(), "Could not prepare report: "+ex.Message); }
        }

        /// <summary>
        /// Returns a lazy query: records are only read when the caller enumerates it, and again on
        /// each enumeration.
        /// </summary>
        private IEnumerable<GoldExchangeRecord> FilterTransactions(string? type=null)
        {
            // The upper bound is the last tick of the To day. A To date of 5 Mar therefore becomes
            // 5 Mar 23:59:59.9999999, so entries made at any time on that day are included. An
            // empty picker means today.
            DateTime from = (_from.SelectedDate ?? DateTime.Today).Date, to = (_to.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
            string metal = _metal.SelectedItem as string ?? "All Metals"; var customer=_customer.SelectedItem as CustomerChoice;
            // Both result sets of GetAllRecords are joined before filtering, so gold and silver
            // records are searched together.
            return _exchange.GetAllRecords(false).Concat(_exchange.GetAllRecords(true)).Where(r=>r.EntryTime>=from && r.EntryTime<=to)
                .Where(r=> metal=="All Metals" || (metal=="Silver" ? r.IsSilver : !r.IsSilver))
                .Where(r=> type==null || r.TransactionType==type)
                .Where(r=> customer==null || customer.Id==0 || r.LedgerId==customer.Id || r.CustomerName.StartsWith(customer.Name+" (", StringComparison.OrdinalIgnoreCase));
        }

        private void BuildTransactions(string kind)
        {
            // Only Sale Report and Purchase Report narrow by TransactionType; every other kind
            // passes null and gets all types.
            string? type = kind=="Sale Report"?"Sale":kind=="Purchase Report"?"Purchase":null;
            var data = FilterTransactions(type).OrderByDescending(r=>r.EntryTime).ToList();
            // The cash and bank report keeps only records where either amount is non-zero;
            // negative amounts also count.
            if(kind=="Cash & Bank Report") data = data.Where(r=>r.TotalPaidCash!=0 || r.BankAmount!=0).ToList();
            _title=kind;
            // The order of values must match the header array in ShowRows, because columns bind by
            // position.
            var rows = data.Select(r=>new ReportLine(
                r.EntryTime.ToString("dd-MMM-yyyy hh:mm tt"), r.TokenNo, r.CustomerName, r.IsSilver?"Silver":"Gold", r.TransactionType,
                r.RawWeight.ToString("N3"), r.FineGold.ToString("N3"), r.FinePaid.ToString("N3"), r.GoldRate.ToString("N2"), r.Charges.ToString("N2"), r.TotalPaidCash.ToString("N2"), r.BankAmount.ToString("N2"))).ToList();
            // Totals come from the filtered list, so they always agree with the rows shown. The
            // fine total sums FineGold even when silver records are included.
            decimal cash=data.Sum(x=>x.TotalPaidCash), bank=data.Sum(x=>x.BankAmount), fine=data.Sum(x=>x.FineGold);
            ShowRows(new[]{"Date & Time","Token","Customer","Metal","Type","Raw Wt","Fine Yield","Fine Paid","Rate","Charges","Cash","Bank"}, rows, $"Entries: {data.Count}   |   Fine Yield: {fine:N3} g   |   Cash: Rs {cash:N2}   |   Bank: Rs {bank:N2}");
        }

        private void BuildOutstanding()
        {
            // This report uses only the customer filter; the metal and date pickers have no effect
            // on it.
            _title="Customer Outstanding"; var customer=_customer.SelectedItem as CustomerChoice;
            var summaries=_ledger.GetCustomerSummaries().Where(x=>customer==null || customer.Id==0 || x.LedgerId==customer.Id).ToList();
            var rows=summaries.Select(x=>new ReportLine(x.LedgerName,x.Mobile,x.FineGoldBalanceText,x.FineSilverBalanceText,x.CashBalanceText)).ToList();
            ShowRows(new[]{"Customer","Mobile","Gold Balance","Silver Balance","Cash Balance"},rows,$"Customers: {summaries.Count}   |   Outstanding balances include only Udhari/Jama entries.");
        }

        private void BuildCustomerStatement()
        {
            var customer=_customer.SelectedItem as CustomerChoice;
            // A statement needs one specific customer, so "All Customers" or no selection shows an
            // instruction instead of rows.
            if(customer==null || customer.Id==0){ _title="Customer Statement"; ShowRows(Array.Empty<string>(),new List<ReportLine>(),"Select a customer to view the passbook statement."); return; }
            // If the ledger is not found, the method returns without calling ShowRows, leaving the
            // previous grid and title in place.
            var ledger=_ledger.GetLedgerById(customer.Id); if(ledger==null) return; _title="Customer Statement - "+ledger.LedgerName;
            // The date pickers are passed through as nullable values; how an empty date is treated
            // is up to GetPassbook.
            var entries=_ledger.GetPassbook(ledger,_from.SelectedDate,_to.SelectedDate);
            var rows=entries.Select(x=>new ReportLine(x.DateTime.ToString("dd-MMM-yyyy hh:mm tt"),x.TokenNo,x.Particulars,x.Status,x.Metal,x.FineWeight.ToString("N3"),x.Rate.ToString("N2"),x.CashCr.ToString("N2"),x.CashDr.ToString("N2"),x.BankCr.ToString("N2"),x.BankDr.ToString("N2"))).ToList();
            ShowRows(new[]{"Date & Time","Token","Particulars","Status","Metal","Weight","Rate","Cash In","Cash Out","Bank In","Bank Out"},rows,$"Customer: {ledger.LedgerName}   |   Entries: {entries.Count}");
        }

        private void BuildRefinery()
        {
            _title="Refinery / Melting";
            using var conn=DatabaseContext.GetConnection();
            // Dapper returns dynamic rows, so each column is read by name. A null becomes "" or 0
            // through the casts and ?? operators below. This report ignores all filters.
            var data=conn.Query("SELECT * FROM RefineryBatches ORDER BY DispatchDate DESC, Id DESC").ToList();
            var rows=data.Select(r=>new ReportLine(
                (r.DispatchDate??"").ToString(), r.BatchNo ?? "", r.RefineryName ?? "",
                (long?)r.IsSilver==1 ? "Silver" : "Gold", ((decimal?)r.DispatchedRawWeight ?? 0).ToString("N3"), ((decimal?)r.ExpectedFineWeight ?? 0).ToString("N3"), ((decimal?)r.ReceivedFineWeight ?? 0).ToString("N3"), ((decimal?)r.MeltingLossWeight ?? 0).ToString("N3"), r.Status ?? "")).ToList();
            ShowRows(new[]{"Dispatch Date","Batch","Refinery","Metal","Raw Sent","Expected Fine","Received Fine","Loss","Status"},rows,$"Batches: {data.Count}");
        }

        private void BuildRateHistory()
        {
            _title="Rate History";
            using var conn=DatabaseContext.GetConnection();
            // Lists every saved rate row, newest Id first, regardless of filters.
            var data=conn.Query("SELECT * FROM MasterRates ORDER BY Id DESC").ToList();
            var rows=data.Select(r=>new ReportLine((r.UpdatedDate??"").ToString(), ((decimal?)r.GoldPurchaseRate??0).ToString("N2"),((decimal?)r.GoldSaleRate??0).ToString("N2"),((decimal?)r.SilverPurchaseRate??0).ToString("N2"),((decimal?)r.SilverSaleRate??0).ToString("N2"))).ToList();
            ShowRows(new[]{"Updated Date","Gold Purchase","Gold Sale","Silver Purchase","Silver Sale"},rows,$"Rate changes saved: {data.Count}");
        }

        private void ShowRows(IEnumerable<string> headers, List<ReportLine> rows, string summary)
        {
            // Columns are rebuilt on each call, so headers always match the current report's row
            // layout.
            _rows=rows; _summary.Text=summary; _grid.Columns.Clear(); int i=0;
            // idx is copied per iteration so that each column's binding path holds its own index.
            // Header 3 binds to Values[3], the fourth string in each ReportLine.
            foreach(var h in headers){ int idx=i++; _grid.Columns.Add(new DataGridTextColumn { Header=h, Binding=new System.Windows.Data.Binding($"Values[{idx}]"), Width=new DataGridLength(1,DataGridLengthUnitType.Star) }); }
            _grid.ItemsSource=_rows;
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if(_rows.Count==0){ MessageBox.Show("There is no data to export.","Reports",MessageBoxButton.OK,MessageBoxImage.Information); return; }
            // The default name is the sanitized title plus the current date as yyyyMMdd, for
            // example Rate History_yyyyMMdd.csv.
            var dialog=new SaveFileDialog{Filter="Excel CSV (*.csv)|*.csv",FileName=$"{Sanitize(_title)}_{DateTime.Now:yyyyMMdd}.csv"};
            if(dialog.ShowDialog()!=true) return;
            // The header row is taken from the grid's current columns, so it stays in step with
            // _rows as long as both come from the same ShowRows call.
            var sb=new StringBuilder(); sb.AppendLine(string.Join(",", _grid.Columns.Select(c=>Csv(c.Header?.ToString()??"")))); foreach(var row in _rows) sb.AppendLine(string.Join(",", row.Values.Select(Csv)));
            // UTF8Encoding(true) writes a byte order mark, which lets Excel read the file as
            // UTF-8.
            try{ File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true)); MessageBox.Show("Excel-compatible report exported successfully.","Reports",MessageBoxButton.OK,MessageBoxImage.Information); }
            catch(Exception ex){ MessageBox.Show("Failed to export report: "+ex.Message,"Reports",MessageBoxButton.OK,MessageBoxImage.Error); }
        }
        private void Print_Click(object sender, RoutedEventArgs e){ var d=new PrintDialog(); if(d.ShowDialog()==true) d.PrintVisual(_grid,_title); }
        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so a"b is written as "a""b"; commas
        /// and line breaks then stay inside the field.
        /// </summary>
        private static string Csv(string value)=> "\""+(value??"").Replace("\"","\"\"")+"\"";
        /// <summary>
        /// Replaces each character that is invalid in a file name with '_'; "Refinery / Melting"
        /// becomes "Refinery _ Melting".
        /// </summary>
        private static string Sanitize(string text)=> string.Concat(text.Select(c=> Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        private sealed record CustomerChoice(int Id,string Name);
        /// <summary>
        /// A row is just a positional list of preformatted strings, which lets one grid show any
        /// report through Values[n] bindings.
        /// </summary>
        private sealed class ReportLine
        {
            public ReportLine(params string[] values){ Values=values.ToList(); }
            public List<string> Values { get; }
        }
    }
}

/*
 * Fills the dashboard's company header and a summary of today's business, both when the view is
 * built and again through RefreshCompanyInfo. The summary merges gold and silver exchange records
 * and totals four transaction types for today. It also compares today's entry count with
 * yesterday's. Both loaders swallow exceptions, leaving whatever the controls already show.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LanleRen.Core.Models;
using LanleRen.Services.Services;

namespace LanleRen.WPF.Views;

public partial class DashboardView : UserControl
{
    private readonly CompanyService _companyService = new();

    public DashboardView()
    {
        InitializeComponent();
        LoadCompanyInfo();
        LoadDailyBusinessSummary();
    }

    public void RefreshCompanyInfo()
    {
        LoadCompanyInfo();
        LoadDailyBusinessSummary();
    }

    private void LoadDailyBusinessSummary()
    {
        try
        {
            var metalExchangeService = new MetalExchangeService();
            var records = metalExchangeService
                .GetAllRecords(isSilver: false)
                .Concat(metalExchangeService.GetAllRecords(isSilver: true))
                .ToList();

            var today = DateTime.Today;
            var yesterday = today.AddDays(-1);
            // Only the date part is compared, so entries at any time of the local day count.
            var todayRows = records.Where(r => r.EntryDate.Date == today).ToList();
            int todayCount = todayRows.Count;
            int yesterdayCount = records.Count(r => r.EntryDate.Date == yesterday);

            decimal goldJama = todayRows
                .Where(r => !r.IsSilver && r.TransactionType == "Metal Jama (Credit)")
                .Sum(r => Math.Abs(r.FineGold));

            decimal goldUdhar = todayRows
                .Where(r => !r.IsSilver && r.TransactionType == "Metal Udhar (Debit)")
                .Sum(r => Math.Abs(r.FinePaid == 0 ? r.FineGold : r.FinePaid));

            decimal cashJama = todayRows
                .Where(r => r.TransactionType == "Cash Jama (Credit)")
                .Sum(r => Math.Abs(r.TotalPaidCash));

            decimal cashUdhar = todayRows
                .Where(r => r.TransactionType == "Cash Udhar (Debit)")
                .Sum(r => Math.Abs(r.TotalPaidCash));

            TxtTodaySummaryDate.Text = today.ToString("dd MMM yyyy");
            TxtGoldJama.Text = $"{goldJama:N3} g";
            TxtGoldUdhar.Text = $"{goldUdhar:N3} g";
            TxtCashJama.Text = $"₹{cashJama:N2}";
            TxtCashUdhar.Text = $"₹{cashUdhar:N2}";

            // Zero entries yesterday would make the percentage a division by zero, so a label is
            // shown instead.
            if (yesterdayCount == 0)
            {
                TxtActivityPercent.Text = todayCount == 0 ? "—" : "New";
                TxtActivityDetail.Text = todayCount == 0 ? "No transaction activity yet" : $"{todayCount} entries today • no entries yesterday";
            }
            else
            {
                // The decimal cast keeps the fraction. For example, 15 today against 10 yesterday
                // gives (15-10)/10*100 = 50, shown as "+50%". 5 today gives -50, and the format
                // supplies the minus sign.
                decimal percent = ((decimal)todayCount - yesterdayCount) / yesterdayCount * 100m;
                TxtActivityPercent.Text = $"{(percent >= 0 ? "+" : string.Empty)}{percent:N0}%";
                TxtActivityDetail.Text = $"{todayCount} entries today • {yesterdayCount} yesterday";
            }
        }
        catch
        {
            // Keep dashboard load silent if optional summary data is unavailable.
        }
    }

    private void LoadCompanyInfo()
    {
        try
        {
            var profile = _companyService.GetCompanyProfile();
            if (profile != null)
            {
                TxtDashCompanyName.Text = profile.CompanyName;
                
                // Professional Legal Line: BIS License + Home State
                TxtDashLicenseNo.Text = $"BIS License: {profile.HallmarkLicenseNo} | State: {profile.HomeStateCode}-{profile.StateName}";
            }

            TxtDashDateTime.Text = DateTime.Now.ToString("dd-MMM-yyyy | dddd");
        }
        catch
        {
            // Keep dashboard load silent if company master is unexpectedly unavailable.
        }
    }

    private void OpenBilling_Click(object sender, RoutedEventArgs e)
    {
        // Navigation happens only when the view sits in a MainWindow; otherwise the click does
        // nothing.
        if (Window.GetWindow(this) is MainWindow mw)
            mw.NavigateTo("BILLING");
    }
}

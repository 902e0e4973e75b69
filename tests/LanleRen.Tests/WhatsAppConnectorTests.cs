/*
 * Drives WhatsAppWebConnectorService against the connector at the configured address and against a
 * port with nothing listening, and checks the passbook PDF layout. The first test expects the
 * connector to log each sent message as a JSON line and to copy sent documents into a folder, both
 * named by environment variables. Every call builds a fresh service instance, so the connection
 * seen after ConnectAsync is not held in a single instance.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using LanleRen.WPF.Services;
using Xunit;

namespace LanleRen.Tests;

public class WhatsAppConnectorTests
{
    public WhatsAppConnectorTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public async Task Connector_RefusesBeforeConnect_ThenDeliversTextAndPassbookPdf()
    {
        var before = await new WhatsAppWebConnectorService().GetStatusAsync();
        Assert.False(before.Connected);
        var (refused, reason) = await new WhatsAppWebConnectorService().SendAsync("919825000001", "Namaste");
        Assert.False(refused);
        Assert.Contains("not connected", reason);

        await new WhatsAppWebConnectorService().ConnectAsync();
        var status = await new WhatsAppWebConnectorService().GetStatusAsync();
        Assert.True(status.Connected);
        Assert.Equal(StandInEnvironment.Get("WHATSAPP_LINKED_NUMBER"), status.LinkedNumber);

        var (sent, sentReason) = await new WhatsAppWebConnectorService().SendAsync("919825000001", "Namaste Asha,\nToken G-1 saved.");
        Assert.True(sent, sentReason);
        // The last line of the connector's log must record the number and the exact text, newline
        // included.
        var logged = JsonDocument.Parse(File.ReadLines(StandInEnvironment.Get("WHATSAPP_LOG_FILE")).Last()).RootElement;
        Assert.Equal("919825000001", logged.GetProperty("to").GetString());
        Assert.Equal("Namaste Asha,\nToken G-1 saved.", logged.GetProperty("text").GetString());

        var ledgers = new LedgerService();
        var ledger = new CustomerLedger { LedgerName = "Connector Party", Mobile = "+91 98250-00002" };
        ledger.Id = ledgers.SaveLedger(ledger);
        // One credit entry gives the passbook at least one row before the PDF is built; Create
        // returns the PDF's file path.
        new MetalExchangeService().SaveRecord(new GoldExchangeRecord { TokenNo = "WA-1", CustomerName = ledger.LedgerName, LedgerId = ledger.Id, TransactionType = "Metal Jama (Credit)", FineGold = 2m });
        var pdf = CustomerPassbookPdfService.Create(ledger, ledgers.GetPassbook(ledger), null, null);
        var (delivered, deliveredReason) = await new WhatsAppWebConnectorService().SendDocumentAsync(ledger.Mobile, pdf, ledger.LedgerName + " - passbook statement");
        Assert.True(delivered, deliveredReason);
        // The mobile +91 98250-00002 is reduced to its digits, 919825000002, which prefix the
        // outbox file name, and the copied bytes must equal the sent PDF.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(Path.Combine(StandInEnvironment.Get("WHATSAPP_OUTBOX"), "919825000002_" + Path.GetFileName(pdf))));
    }

    [Fact]
    public async Task Connector_WithNothingListening_ReportsNotConnectedInsteadOfThrowing()
    {
        // Binding port 0 lets the OS pick a free port, and stopping the listener leaves that port
        // closed, so connection attempts are refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var address = Environment.GetEnvironmentVariable("MELNORO_WHATSAPP_CONNECTOR_URL");
        try
        {
            // The service takes the connector URL from this variable, and the previous value is
            // restored in finally so later tests reach the configured connector.
            Environment.SetEnvironmentVariable("MELNORO_WHATSAPP_CONNECTOR_URL", $"http://127.0.0.1:{freePort}/whatsapp/");
            var status = await new WhatsAppWebConnectorService().GetStatusAsync();
            Assert.False(status.Connected);
            Assert.Contains("not reachable", status.Message);
            var (sent, reason) = await new WhatsAppWebConnectorService().SendAsync("919825000001", "Namaste");
            Assert.False(sent);
            Assert.Contains("not reachable", reason);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELNORO_WHATSAPP_CONNECTOR_URL", address);
        }
    }

    [Fact]
    public void PassbookPdf_OverTwoPages_KeepsEveryRowInsideTheBottomMargin()
    {
        const int bottomMargin = 32;
        var ledger = new CustomerLedger { LedgerName = "Long Passbook", Mobile = "9825000003" };
        var entries = Enumerable.Range(1, 60).Select(i => new LedgerPassbookEntry { DateTime = new DateTime(2026, 1, 1).AddHours(i), TokenNo = $"LP-{i}", Particulars = "Cash Jama (Credit)", CashCr = i }).ToList();

        var pdf = File.ReadAllText(CustomerPassbookPdfService.Create(ledger, entries, null, null));

        // Each page's text block starts at x 36 at a given y with a 12-point line step, and 60
        // entries must fill exactly two pages.
        var pages = Regex.Matches(pdf, @"BT /F1 9 Tf 36 (\d+) Td 12 TL (.*?) ET", RegexOptions.Singleline);
        Assert.Equal(2, pages.Count);
        foreach (Match page in pages)
        {
            int lines = Regex.Matches(page.Groups[2].Value, @"\) Tj").Count;
            // The last baseline is the start y minus 12 for each line after the first; for
            // example, a page starting at 780 with 63 lines ends at 780 − 744 = 36, which clears
            // the margin of 32.
            Assert.True(int.Parse(page.Groups[1].Value) - 12 * (lines - 1) >= bottomMargin);
        }
        // Every entry's date and token must open a PDF text string, so no row is lost at the page
        // break.
        Assert.All(entries, e => Assert.Contains($"({e.DateTime:dd-MM-yy}  {e.TokenNo}", pdf));
    }
}

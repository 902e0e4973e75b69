/*
 * Prints plain text on the default Windows printer. It fails fast with InvalidOperationException
 * when no default queue exists or the queue reports offline, out of paper or not available.
 * Otherwise it sizes a Consolas FlowDocument to the queue's imageable area and sends it through a
 * PrintDialog that is never shown.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LanleRen.WPF.Services
{
    public static class DefaultPrinterService
    {
        public static void PrintText(string jobName, string text)
        {
            using var server = new LocalPrintServer();
            using PrintQueue? queue = server.DefaultPrintQueue;
            if (queue == null) throw new InvalidOperationException("No default Windows printer is configured.");

            // Refresh updates the queue's status flags before the readiness check reads them.
            queue.Refresh();
            if (queue.IsOffline || queue.IsOutOfPaper || queue.IsNotAvailable)
                throw new InvalidOperationException($"Default printer '{queue.Name}' is not ready.");

            PageImageableArea area = queue.GetPrintCapabilities(queue.DefaultPrintTicket).PageImageableArea;
            // When the capabilities give no imageable area, a 280 by 1000 unit page is assumed.
            double width = area?.ExtentWidth ?? 280;
            double height = area?.ExtentHeight ?? 1000;

            var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
            // ColumnWidth is the page width minus the 22 units of left and right padding and a
            // little more, with a floor of 100, so the text flows in one column.
            var document = new FlowDocument(paragraph)
            {
                PageWidth = width,
                PageHeight = height,
                PagePadding = new Thickness(14, 8, 8, 8),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                ColumnWidth = Math.Max(100, width - 24),
                TextAlignment = TextAlignment.Left
            };

            var dialog = new PrintDialog
            {
                PrintQueue = queue,
                PrintTicket = queue.DefaultPrintTicket
            };

            // Calling PrintDocument without ShowDialog prints straight to the configured queue and
            // ticket.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobName);
        }
    }
}

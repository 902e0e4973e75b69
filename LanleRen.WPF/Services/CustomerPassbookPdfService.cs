/*
 * Builds a customer passbook as a plain-text PDF in the user's temp folder and returns the file
 * path. Create turns the header fields and each passbook entry into one fixed-width text line.
 * WritePdf splits those lines into landscape pages and writes a PDF 1.4 file by hand: a catalog, a
 * page tree, one Courier font, and a page plus a content stream for each page, followed by a
 * cross-reference table of byte offsets. Trim keeps columns within their width, and Escape keeps
 * every line printable inside a PDF string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LanleRen.Core.Models;

namespace LanleRen.WPF.Services
{
    public static class CustomerPassbookPdfService
    {
        /// <summary>
        /// from and to appear only in the Period line; the entries are printed exactly as passed
        /// in, with no date filtering here.
        /// </summary>
        public static string Create(CustomerLedger ledger, IEnumerable<LedgerPassbookEntry> entries, DateTime? from, DateTime? to)
        {
            string folder = Path.Combine(Path.GetTempPath(), "NorthwindAssayWorks", "Passbooks");
            Directory.CreateDirectory(folder);
            // Each character that is not allowed in a file name becomes an underscore, so a ledger
            // named "A/B" gives "A_B".
            string safeName = new string(ledger.LedgerName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            string path = Path.Combine(folder, $"{safeName}_Passbook_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

            var lines = new List<string>
            {
                "NORTHWIND ASSAY WORKS",
                "CUSTOMER PASSBOOK",
                "Customer: " + ledger.LedgerName,
                "Mobile: " + ledger.Mobile,
                "Period: " + (from.HasValue ? from.Value.ToString("dd-MM-yyyy") : "All dates") + " to " + (to.HasValue ? to.Value.ToString("dd-MM-yyyy") : "Today"),
                string.Empty
            };
            lines.Add("Date       Token      Particulars                         Status       Cash/Bank");
            lines.Add(new string('-', 94));
            foreach (LedgerPassbookEntry entry in entries)
            {
                // Only the first nonzero amount is shown, checked in the order cash in, cash out,
                // bank in, bank out, so an entry with both a cash and a bank amount shows only the
                // cash one.
                string cb = entry.CashCr != 0 ? $"Cash In {entry.CashCr:N2}" : entry.CashDr != 0 ? $"Cash Out {entry.CashDr:N2}" : entry.BankCr != 0 ? $"Bank In {entry.BankCr:N2}" : entry.BankDr != 0 ? $"Bank Out {entry.BankDr:N2}" : "-";
                // Token and particulars are trimmed and padded to the header's column widths;
                // status is padded but not trimmed, so a status longer than 11 characters pushes
                // the Cash/Bank column to the right.
                lines.Add($"{entry.DateTime:dd-MM-yy}  {Trim(entry.TokenNo, 10),-10} {Trim(entry.Particulars, 34),-34} {entry.Status,-11} {cb}");
            }
            if (!entries.Any()) lines.Add("No transactions found for the selected date range.");

            WritePdf(path, lines);
            return path;
        }

        /// <summary>
        /// Null becomes empty, and a longer value is cut to length minus 3 characters plus "...",
        /// so a 40-character particulars at length 34 becomes 31 characters plus "...", which is 34
        /// in total.
        /// </summary>
        private static string Trim(string value, int length) => (value ?? string.Empty).Length <= length ? (value ?? string.Empty) : value[..Math.Max(0, length - 3)] + "...";

        private static void WritePdf(string path, List<string> lines)
        {
            // The lines are split into pages of 45: from y=560 with 12-point leading, the 45th line
            // lands at y=32, still inside the bottom margin of the 595-point page.
            var pages = lines.Select((line, i) => new { line, i }).GroupBy(x => x.i / 45).Select(g => g.Select(x => x.line).ToList()).ToList();
            // Object numbers are list index plus one: 1 is the catalog, 2 is the page tree (a
            // placeholder here, filled in after the loop), 3 is the font.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", string.Empty, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>" };
            var pageNumbers = new List<int>();
            foreach (var pageLines in pages)
            {
                // Each page takes the next two object numbers, the page first and then its content
                // stream, so page one is 4 and 5 and page two is 6 and 7.
                int pageId = objects.Count + 1;
                int contentId = pageId + 1;
                pageNumbers.Add(pageId);
                // The 842 by 595 point MediaBox is A4 in landscape.
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentId} 0 R >>");
                // Text starts at (36, 560) in 9-point Courier; T* between strings moves down by
                // the 12-point leading set with TL.
                string stream = "BT /F1 9 Tf 36 560 Td 12 TL " + string.Join(" Tj T* ", pageLines.Select(x => "(" + Escape(x) + ")")) + " Tj ET";
                // The ASCII byte count equals the character count because Escape leaves only
                // printable ASCII in every line.
                objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}\nendstream");
            }
            // The page tree is written last because its Kids array needs every page object number.
            objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', pageNumbers.Select(x => $"{x} 0 R"))}] /Count {pageNumbers.Count} >>";

            using var ms = new MemoryStream();
            using var sw = new StreamWriter(ms, Encoding.ASCII, leaveOpen: true) { NewLine = "\n" };
            sw.Write("%PDF-1.4\n");
            // The leading 0 holds the slot of object 0, so offsets[i] belongs to object i.
            var offsets = new List<long> { 0 };
            for (int i = 0; i < objects.Count; i++)
            {
                // The writer is flushed before Position is read so that buffered text is counted;
                // otherwise the recorded offsets would fall short.
                sw.Flush();
                offsets.Add(ms.Position);
                sw.Write($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            sw.Flush();
            long xref = ms.Position;
            // The entry count includes the free object 0. Each cross-reference entry is exactly 20
            // bytes, which is why a space comes before each newline.
            sw.Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            // D10 zero-pads each byte offset to the ten digits the table format uses.
            for (int i = 1; i < offsets.Count; i++) sw.Write($"{offsets[i]:D10} 00000 n \n");
            sw.Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
            sw.Flush();
            File.WriteAllBytes(path, ms.ToArray());
        }

        /// <summary>
        /// Characters outside 32–126 are dropped, so a rupee sign or a non-Latin name vanishes.
        /// Backslashes are doubled before the parentheses are escaped, so the added backslashes are
        /// not doubled again.
        /// </summary>
        private static string Escape(string value) => new string((value ?? string.Empty).Where(c => c >= 32 && c <= 126).ToArray())
            .Replace("\\", "\\\\")
            .Replace("(", "\\(")
            .Replace(")", "\\)");
    }
}

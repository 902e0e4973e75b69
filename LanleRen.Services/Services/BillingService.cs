/*
 * Reads and saves sale invoices with their line items. Loading returns every invoice, newest
 * first, and runs one item query per invoice. Saving writes the invoice header and all of its
 * items inside one transaction. A new invoice (Id 0) is inserted and takes its generated Id. A
 * saved invoice is updated in place, and its items are deleted and inserted again.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;

namespace LanleRen.Services.Services;

public class BillingService
{
    public List<SaleInvoice> GetAllInvoices()
    {
        using var conn = DatabaseContext.GetConnection();
        var invoices = conn.Query<SaleInvoice>("SELECT * FROM SaleInvoices ORDER BY Id DESC").ToList();
        foreach (var inv in invoices)
        {
            // The connection is reused for each invoice, so n invoices cost n + 1 queries.
            inv.Items = conn.Query<SaleItem>("SELECT * FROM SaleItems WHERE SaleInvoiceId = @Id", new { Id = inv.Id }).ToList();
        }
        return invoices;
    }

    public int SaveInvoice(SaleInvoice invoice)
    {
        using var conn = DatabaseContext.GetConnection();
        using var transaction = conn.BeginTransaction();
        try
        {
            if (invoice.Id == 0)
            {
                const string insertInvoiceSql = @"
                        INSERT INTO SaleInvoices 
                        (InvoiceNumber, InvoiceDate, CustomerName, CustomerMobile, CustomerGstin,
                         TotalGrossWeight, TotalLessWeight, TotalNetWeight, TotalFineWeight,
                         TaxableAmount, CGSTAmount, SGSTAmount, IGSTAmount, GrandTotal, InvoiceType, PaymentStatus)
                        VALUES 
                        (@InvoiceNumber, @InvoiceDate, @CustomerName, @CustomerMobile, @CustomerGstin,
                         @TotalGrossWeight, @TotalLessWeight, @TotalNetWeight, @TotalFineWeight,
                         @TaxableAmount, @CGSTAmount, @SGSTAmount, @IGSTAmount, @GrandTotal, @InvoiceType, @PaymentStatus) RETURNING Id";

                // RETURNING Id yields the new row's key, and it is stored on the invoice so the
                // item rows below can point to it.
                invoice.Id = conn.ExecuteScalar<int>(insertInvoiceSql, invoice, transaction);
            }
            else
            {
                // A saved invoice is updated in place and its items are written again below.
                conn.Execute(@"
                        UPDATE SaleInvoices SET InvoiceNumber=@InvoiceNumber, InvoiceDate=@InvoiceDate, CustomerName=@CustomerName,
                         CustomerMobile=@CustomerMobile, CustomerGstin=@CustomerGstin, TotalGrossWeight=@TotalGrossWeight,
                         TotalLessWeight=@TotalLessWeight, TotalNetWeight=@TotalNetWeight, TotalFineWeight=@TotalFineWeight,
                         TaxableAmount=@TaxableAmount, CGSTAmount=@CGSTAmount, SGSTAmount=@SGSTAmount, IGSTAmount=@IGSTAmount,
                         GrandTotal=@GrandTotal, InvoiceType=@InvoiceType, PaymentStatus=@PaymentStatus WHERE Id=@Id", invoice, transaction);
                // Clearing the old items lets the loop insert the current list without leaving
                // duplicates or removed lines behind.
                conn.Execute("DELETE FROM SaleItems WHERE SaleInvoiceId=@Id", invoice, transaction);
            }

            foreach (var item in invoice.Items)
            {
                // Each item object passed in is changed to carry the invoice's Id before it is
                // inserted.
                item.SaleInvoiceId = invoice.Id;
                const string insertItemSql = @"
                        INSERT INTO SaleItems
                        (SaleInvoiceId, ItemName, HUIDCode, Purity, GrossWeight, LessWeight, NetWeight,
                         PurityPercentage, FineWeight, RatePerGram, MakingCharges, TotalAmount)
                        VALUES
                        (@SaleInvoiceId, @ItemName, @HUIDCode, @Purity, @GrossWeight, @LessWeight, @NetWeight,
                         @PurityPercentage, @FineWeight, @RatePerGram, @MakingCharges, @TotalAmount);";

                conn.Execute(insertItemSql, item, transaction);
            }

            // The commit happens only after the header and every item are written, so a failure in
            // any item leaves no partial invoice.
            transaction.Commit();
            return invoice.Id;
        }
        catch
        {
            // Any exception rolls back all writes made in this call and then rethrows the original
            // error to the caller.
            transaction.Rollback();
            throw;
        }
    }
}

/*
 * Lists customer cards, newest first, and inserts new cards. Saving always adds a row and returns
 * its generated Id, with no update path.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;

namespace LanleRen.Services.Services;

public class CardService
{
    public List<CustomerCard> GetAllCards()
    {
        using var conn = DatabaseContext.GetConnection();
        return conn.Query<CustomerCard>("SELECT * FROM CustomerCards ORDER BY Id DESC").ToList();
    }

    public int SaveCard(CustomerCard card)
    {
        using var conn = DatabaseContext.GetConnection();
        const string sql = @"
                INSERT INTO CustomerCards
                (CardNumber, CustomerName, CustomerMobile, PurchaseDate, ItemDetails, HUIDCode, NetWeight, PurityGrade, GuaranteeYears)
                VALUES
                (@CardNumber, @CustomerName, @CustomerMobile, @PurchaseDate, @ItemDetails, @HUIDCode, @NetWeight, @PurityGrade, @GuaranteeYears) RETURNING Id";

        // The card object is not given the returned Id, so callers must take it from the return
        // value.
        return conn.ExecuteScalar<int>(sql, card);
    }
}

/*
 * Stores the shop's company profile. Reading returns the row with the highest Id, or null when the
 * table is empty. Saving inserts when the profile's Id is 0 and returns the new Id. Otherwise it
 * updates the row with that Id and returns the same Id.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;

namespace LanleRen.Services.Services;

public class CompanyService
{
    public CompanyProfile? GetCompanyProfile()
    {
        using var conn = DatabaseContext.GetConnection();
        // Older rows may remain in the table, but only the most recent one is returned.
        return conn.Query<CompanyProfile>("SELECT * FROM CompanyProfiles ORDER BY Id DESC LIMIT 1").FirstOrDefault();
    }

    public int SaveCompanyProfile(CompanyProfile company)
    {
        using var conn = DatabaseContext.GetConnection();
        if (company.Id == 0)
        {
            const string sql = @"
                    INSERT INTO CompanyProfiles
                    (CompanyName, OwnerName, HallmarkLicenseNo, Address, Mobile, Email, GSTIN, StateName, HomeStateCode, FinancialYear, CurrencySymbol, BankName, BankBranch, BankAccountNo, BankIFSCCode, LogoPath)
                    VALUES
                    (@CompanyName, @OwnerName, @HallmarkLicenseNo, @Address, @Mobile, @Email, @GSTIN, @StateName, @HomeStateCode, @FinancialYear, @CurrencySymbol, @BankName, @BankBranch, @BankAccountNo, @BankIFSCCode, @LogoPath) RETURNING Id";

            // The profile's Id is not set here, so a second save of the same object with Id 0
            // would insert another row.
            return conn.ExecuteScalar<int>(sql, company);
        }
        else
        {
            const string sql = @"
                    UPDATE CompanyProfiles SET
                    CompanyName = @CompanyName, OwnerName = @OwnerName, HallmarkLicenseNo = @HallmarkLicenseNo, Address = @Address,
                    Mobile = @Mobile, Email = @Email, GSTIN = @GSTIN, StateName = @StateName,
                    HomeStateCode = @HomeStateCode, FinancialYear = @FinancialYear, CurrencySymbol = @CurrencySymbol,
                    BankName = @BankName, BankBranch = @BankBranch, BankAccountNo = @BankAccountNo, BankIFSCCode = @BankIFSCCode, LogoPath = @LogoPath
                    WHERE Id = @Id;";

            // The affected-row count is not checked, so an Id with no matching row changes nothing
            // and is still returned.
            conn.Execute(sql, company);
            return company.Id;
        }
    }
}

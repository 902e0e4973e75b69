/*
 * Exercises local user accounts, the master password, cloud role permissions, edition module
 * switches and licence activation failures. The user and password tests work on the AppUsers and
 * AppSecuritySettings rows that initialization seeds. The cloud and edition tests change static
 * configuration shared by the whole process, so each one restores it in finally. Refused calls are
 * checked by their exact exception or error message, and several are followed by a read showing
 * that the stored data did not change.
 */
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Core.Security;
using LanleRen.Services.Services;
using Xunit;

namespace LanleRen.Tests;

public class SecurityTests
{
    public SecurityTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public void Users_RefuseBadInput_VerifyPasswords_AndKeepOwnerRole()
    {
        var service = new AppUserService();
        // Each call breaks one rule: the first has a valid role but no password, and the second
        // has a password but the unknown role Admin.
        Assert.Equal("Enter a password for the new user.", Assert.Throws<InvalidOperationException>(() => service.SaveUser("front-desk", AppUserService.Reception, null)).Message);
        Assert.Equal("Choose a valid role.", Assert.Throws<InvalidOperationException>(() => service.SaveUser("front-desk", "Admin", "desk123")).Message);

        service.SaveUser("accounts-clerk", AppUserService.Accounts, "ledger#42");
        // User names match without regard to case: Accounts-Clerk finds the row saved as
        // accounts-clerk.
        Assert.True(service.Verify("Accounts-Clerk", "ledger#42", out var user));
        Assert.Equal(AppUserService.Accounts, user!.Role);
        Assert.False(service.Verify("accounts-clerk", "ledger#43", out _));
        service.SaveUser("exchange-desk", AppUserService.Exchange, "ledger#42");
        Assert.True(service.Verify("exchange-desk", "ledger#42", out _));
        // Two users with the same password get different stored hashes, so the hash depends on
        // more than the password alone.
        Assert.NotEqual(TestDatabase.Scalar<string>("SELECT PasswordHash FROM AppUsers WHERE UserName='accounts-clerk'"), TestDatabase.Scalar<string>("SELECT PasswordHash FROM AppUsers WHERE UserName='exchange-desk'"));
        TestDatabase.Execute("UPDATE AppUsers SET IsActive=0 WHERE UserName=@name", new { name = "accounts-clerk" });
        // An inactive user is refused even with the right password.
        Assert.False(service.Verify("accounts-clerk", "ledger#42", out _));

        // Saving Owner with another role throws, and the stored role stays Owner.
        Assert.Equal("Owner role cannot be changed.", Assert.Throws<InvalidOperationException>(() => service.SaveUser("Owner", AppUserService.Reception, null)).Message);
        Assert.Equal(AppUserService.Owner, TestDatabase.Scalar<string>("SELECT Role FROM AppUsers WHERE UserName='Owner'"));
    }

    [Fact]
    public void MasterPassword_VerifiesAndChangesOnlyWithValidInput()
    {
        var service = new MasterSecurityService();
        // A hash stored before salting, as plain SHA-256 hex, still verifies.
        TestDatabase.Execute("UPDATE AppSecuritySettings SET MasterPasswordHash=@hash WHERE Id=1", new { hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("Master#2026"u8)).ToLowerInvariant() });
        Assert.True(service.Verify("Master#2026"));
        // The same password stored in the AppUserService.Hash format also verifies, so Verify
        // accepts both forms.
        TestDatabase.Execute("UPDATE AppSecuritySettings SET MasterPasswordHash=@hash WHERE Id=1", new { hash = AppUserService.Hash("Master#2026") });
        Assert.True(service.Verify("Master#2026"));
        // The comparison is case-sensitive: master#2026 differs from the real password only in its
        // first letter.
        Assert.False(service.Verify("master#2026"));

        Assert.Equal("Current master password is incorrect.", Assert.Throws<InvalidOperationException>(() => service.ChangeMasterPassword("wrong", "Vault#77", "Vault#77")).Message);
        // Five characters is one short of the minimum of 6, so 12345 is refused even with the
        // correct current password.
        Assert.Equal("New password must contain at least 6 characters.", Assert.Throws<InvalidOperationException>(() => service.ChangeMasterPassword("Master#2026", "12345", "12345")).Message);
        Assert.Equal("New password and confirmation do not match.", Assert.Throws<InvalidOperationException>(() => service.ChangeMasterPassword("Master#2026", "Vault#77", "vault#77")).Message);
        // None of the three refused changes may alter the stored password.
        Assert.True(service.Verify("Master#2026"));

        // After a valid change, only the new password verifies.
        service.ChangeMasterPassword("Master#2026", "Vault#77", "Vault#77");
        Assert.True(service.Verify("Vault#77"));
        Assert.False(service.Verify("Master#2026"));
    }

    [Fact]
    public void CloudRoles_GateWritesAndQueueMetalEntries()
    {
        try
        {
            CloudAccessConfig.CurrentRole = CloudRole.Operator;
            // Before the switch to Cloud mode, an Operator still holds ManageUsers; in Cloud mode
            // below, the role limits apply.
            Assert.True(CloudAccessConfig.HasPermission(CloudPermission.ManageUsers));

            CloudAccessConfig.CurrentDataMode = DataMode.Cloud;
            CloudAccessConfig.TenantId = Guid.NewGuid();
            CloudAccessConfig.CurrentRole = CloudRole.Owner;
            Assert.True(CloudAccessConfig.HasPermission(CloudPermission.ManageUsers));
            CloudAccessConfig.CurrentRole = CloudRole.Accountant;
            Assert.True(CloudAccessConfig.HasPermission(CloudPermission.SetRates));
            Assert.False(CloudAccessConfig.HasPermission(CloudPermission.ManageBookings));
            CloudAccessConfig.CurrentRole = null;
            // With no role set in Cloud mode, even ViewDashboard is denied.
            Assert.False(CloudAccessConfig.HasPermission(CloudPermission.ViewDashboard));
            CloudAccessConfig.CurrentRole = CloudRole.Operator;
            Assert.True(CloudAccessConfig.HasPermission(CloudPermission.ManageRefinery));
            Assert.False(CloudAccessConfig.HasPermission(CloudPermission.EditTransactions));

            var service = new MetalExchangeService();
            var record = new GoldExchangeRecord { TokenNo = "CLOUD-1", CustomerName = "Cloud Walk-in", TransactionType = "Sale", FinePaid = 2m, Amount = 14600m };
            int id = service.SaveRecord(record);
            Assert.True(id > 0);
            // Saving in Cloud mode queues one outbox row whose Payload is JSON carrying the
            // record's property names and values.
            Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM CloudSyncOutbox WHERE EntityType='MetalExchangeEntry' AND LocalId=@id", new { id }));
            var payload = TestDatabase.Scalar<string>("SELECT Payload FROM CloudSyncOutbox WHERE EntityType='MetalExchangeEntry' AND LocalId=@id", new { id });
            Assert.Contains("\"TokenNo\":\"CLOUD-1\"", payload);
            Assert.Contains("\"CustomerName\":\"Cloud Walk-in\"", payload);

            record.Amount = 1m;
            // Operator, which lacks EditTransactions, gets UnauthorizedAccessException on update,
            // and the stored Amount stays 14600.
            Assert.Throws<UnauthorizedAccessException>(() => service.UpdateRecord(record));
            Assert.Equal(14600d, TestDatabase.Scalar<double>("SELECT Amount FROM MetalExchangeEntries WHERE Id=@id", new { id }));
        }
        finally
        {
            // These static settings are shared by every test in the process, so they go back to
            // offline with no tenant or role whatever the outcome.
            CloudAccessConfig.CurrentDataMode = DataMode.Offline;
            CloudAccessConfig.TenantId = null;
            CloudAccessConfig.CurrentRole = null;
        }
    }

    [Fact]
    public void Editions_SwitchModulesAndBadges()
    {
        try
        {
            ModuleLicenseConfig.CurrentEdition = SoftwareEdition.Basic;
            Assert.True(ModuleLicenseConfig.IsExchangeEnabled && ModuleLicenseConfig.IsTunchEnabled);
            Assert.False(ModuleLicenseConfig.IsHuidEnabled || ModuleLicenseConfig.IsCustomerManagementEnabled || ModuleLicenseConfig.IsLiveMcxEnabled || ModuleLicenseConfig.IsWhatsAppConnectorEnabled);
            Assert.Equal("BASIC Edition", ModuleLicenseConfig.EditionBadgeName);

            ModuleLicenseConfig.CurrentEdition = SoftwareEdition.Standard;
            // Standard is not a superset of Basic: it turns exchange off while adding HUID,
            // billing, tags, cards and the connector.
            Assert.False(ModuleLicenseConfig.IsExchangeEnabled || ModuleLicenseConfig.IsReportsEnabled || ModuleLicenseConfig.IsWhatsAppEnabled);
            Assert.True(ModuleLicenseConfig.IsHuidEnabled && ModuleLicenseConfig.IsBillingEnabled && ModuleLicenseConfig.IsTagsEnabled && ModuleLicenseConfig.IsCardsEnabled && ModuleLicenseConfig.IsWhatsAppConnectorEnabled);
            Assert.Equal("STANDARD Edition", ModuleLicenseConfig.EditionBadgeName);

            ModuleLicenseConfig.CurrentEdition = SoftwareEdition.Pro;
            Assert.True(ModuleLicenseConfig.IsExchangeEnabled && ModuleLicenseConfig.IsCustomerManagementEnabled && ModuleLicenseConfig.IsReportsEnabled && ModuleLicenseConfig.IsLiveMcxEnabled && ModuleLicenseConfig.IsWhatsAppConnectorEnabled);
            // Pro also leaves out HUID and tags, so each edition is its own module set rather than
            // a tier above the last one.
            Assert.False(ModuleLicenseConfig.IsHuidEnabled || ModuleLicenseConfig.IsTagsEnabled);
            Assert.Equal("PRO Edition", ModuleLicenseConfig.EditionBadgeName);
        }
        finally
        {
            // The edition is process-wide, so it is left at Pro for the tests that follow.
            ModuleLicenseConfig.CurrentEdition = SoftwareEdition.Pro;
        }
    }

    [Fact]
    public void Licence_IsRefusedWithoutCodeServerOrSavedActivation()
    {
        // A code of only whitespace counts as empty and yields no payload.
        Assert.False(ActivationLicenseService.TryActivate("  ", out var none, out var emptyError));
        Assert.Null(none);
        Assert.Equal("Please enter activation code.", emptyError);

        // A non-empty code needs the licence server; the test expects that server to be
        // unreachable, so activation is refused.
        Assert.False(ActivationLicenseService.TryActivate("ABCD-1234", out var payload, out var error));
        Assert.Null(payload);
        Assert.Equal("License server is unreachable. Internet is required for activation.", error);

        // With no saved activation on this device, loading a licence fails with its own message.
        Assert.False(ActivationLicenseService.TryLoadActiveLicense(out _, out var loadError));
        Assert.Equal("Software is not activated on this device.", loadError);
    }
}

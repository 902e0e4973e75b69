/*
 * Declares the value sets for data storage mode, product edition tier, cloud user role and cloud
 * permission, with no logic attached.
 */
namespace LanleRen.Core.Security;

public enum DataMode
{
    Offline,
    Cloud
}

public enum SoftwareEdition
{
    Basic,
    Standard,
    Pro
}

public enum CloudRole
{
    Owner,
    Operator,
    Accountant
}

public enum CloudPermission
{
    /// <summary>
    /// The explicit numbers keep each permission's integer value fixed even if members are
    /// reordered or new ones are inserted.
    /// </summary>
    ViewDashboard = 0,
    ViewReports = 1,
    ViewRegister = 2,
    ViewBankStatement = 3,
    ExportReports = 4,
    CreateTransactions = 5,
    EditTransactions = 6,
    SetOpeningBalances = 7,
    SetRates = 8,
    ManageBookings = 9,
    ManageRefinery = 10,
    ManageUsers = 11,
    ManageDevices = 12,
    ManageSettings = 13
}

/*
 * Holds the process-wide data mode, tenant and role, and answers permission checks from them;
 * ApplyEdition sets the mode and tenant from the license.
 */
namespace LanleRen.Core.Security;
public static class CloudAccessConfig
{
    public static DataMode CurrentDataMode { get; set; } = DataMode.Offline;
    public static Guid? TenantId { get; set; } = null;
    public static CloudRole? CurrentRole { get; set; }
    public static bool IsCloudEnabled => CurrentDataMode == DataMode.Cloud && TenantId.HasValue;
    /// <summary>
    /// Outside cloud mode, every permission is granted. In cloud mode, Owner gets all of them,
    /// Operator gets the seven listed, Accountant gets those whose enum value is at or below
    /// SetRates, and a null or other role gets none.
    /// </summary>
    public static bool HasPermission(CloudPermission permission) => !IsCloudEnabled || CurrentRole switch
    {
        CloudRole.Owner => true,
        CloudRole.Operator => permission is CloudPermission.ViewDashboard or CloudPermission.ViewRegister or CloudPermission.CreateTransactions
            or CloudPermission.SetOpeningBalances or CloudPermission.SetRates or CloudPermission.ManageBookings or CloudPermission.ManageRefinery,
        CloudRole.Accountant => permission <= CloudPermission.SetRates,
        _ => false
    };
}

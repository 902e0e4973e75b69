/*
 * Holds the current edition in one static property, which ActivationLicenseService sets from the
 * license. From it, derives which modules are available, plus the badge and title text.
 */
namespace LanleRen.Core.Security;

public class ModuleLicenseConfig
{
    public static SoftwareEdition CurrentEdition { get; set; } = SoftwareEdition.Pro;

    public static bool IsExchangeEnabled
    {
        get
        {
            // Exchange, and Tunch with it, are on for every edition except Standard.
            return CurrentEdition != SoftwareEdition.Standard;
        }
    }

    public static bool IsTunchEnabled => IsExchangeEnabled;

    public static bool IsHuidEnabled
    {
        get
        {
            // HUID, and billing, tags and cards with it, are on only for Standard, so Pro does not
            // get them.
            return CurrentEdition == SoftwareEdition.Standard;
        }
    }

    public static bool IsBillingEnabled => IsHuidEnabled;

    public static bool IsCustomerManagementEnabled
    {
        get
        {
            // Customer management, reports, live MCX and WhatsApp are each on only for Pro.
            return CurrentEdition == SoftwareEdition.Pro;
        }
    }

    public static bool IsReportsEnabled
    {
        get
        {
            return CurrentEdition == SoftwareEdition.Pro;
        }
    }

    public static bool IsLiveMcxEnabled
    {
        get
        {
            return CurrentEdition == SoftwareEdition.Pro;
        }
    }

    public static bool IsTagsEnabled
    {
        get
        {
            return CurrentEdition == SoftwareEdition.Standard;
        }
    }

    public static bool IsCardsEnabled
    {
        get
        {
            return CurrentEdition == SoftwareEdition.Standard;
        }
    }

    public static bool IsHuidWhatsAppEnabled
    {
        get
        {
            return IsHuidEnabled;
        }
    }

    public static bool IsWhatsAppConnectorEnabled
    {
        get
        {
            // On when either Standard's HUID messaging or Pro's WhatsApp is on, so it is on for
            // both of those and off for Basic.
            return IsHuidWhatsAppEnabled || IsWhatsAppEnabled;
        }
    }

    public static bool IsWhatsAppEnabled
    {
        get
        {
            return CurrentEdition == SoftwareEdition.Pro;
        }
    }

    /// <summary>
    /// Any unlisted edition value shows the Pro text, in line with the Pro default of
    /// CurrentEdition.
    /// </summary>
    public static string EditionBadgeName => CurrentEdition switch
    {
        SoftwareEdition.Basic => "BASIC Edition",
        SoftwareEdition.Standard => "STANDARD Edition",
        SoftwareEdition.Pro => "PRO Edition",
        _ => "PRO Edition"
    };

    public static string EditionFullTitle => CurrentEdition switch
    {
        SoftwareEdition.Basic => "BASIC (Gold Exchange + Refinery)",
        SoftwareEdition.Standard => "STANDARD (HUID Department)",
        SoftwareEdition.Pro => "PRO (All-In-One Enterprise)",
        _ => "PRO (All-In-One Enterprise)"
    };
}

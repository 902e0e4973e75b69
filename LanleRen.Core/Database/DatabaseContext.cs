/*
 * Finds the folder for the SQLite database file, then creates or upgrades the file's schema. The
 * folder is worked out once, the first time the class is used, and kept in a static field. DbPath
 * builds the file path under that folder, ConnectionString wraps the path, and GetConnection opens
 * a new connection with it. InitializeDatabase uses one such connection to create missing tables,
 * add newer columns, fill in derived values and install triggers that record changes to some
 * tables in a sync outbox. Its statements are written to run again safely: tables use IF NOT
 * EXISTS, seed rows use INSERT OR IGNORE, and column additions swallow the error raised when the
 * column already exists.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper; 
using LanleRen.Core.Models;

namespace LanleRen.Core.Database;


/// <summary>
/// A static class with no instances: its only state is the cached data folder, so every caller in
/// the process shares one database file.
/// </summary>
public static class DatabaseContext
{
    /// <summary>
    /// This is set once, when the type is first used. If the environment variable or the pointer
    /// file changes later, the new value is only picked up after the process restarts.
    /// </summary>
    private static readonly string DataDirectory = ResolveDataDirectory(); 

    /// <summary>
    /// Each read calls Directory.CreateDirectory, which does nothing when the folder already
    /// exists. Callers can therefore open the file without creating its folder first. If the folder
    /// cannot be created, this getter throws instead of returning a path.
    /// </summary>
    public static string DbPath
    {
        get
        {
            Directory.CreateDirectory(DataDirectory);
            return Path.Combine(DataDirectory, "melnoro.db");
        }
    }

    /// <summary>
    /// The data folder is chosen in this order: the MELNORO_DATA_PATH variable, then the pointer
    /// file next to the executable, then the first ready fixed drive other than the system drive,
    /// then the user's Documents folder.
    /// </summary>
    private static string ResolveDataDirectory()
    {
        // The value is returned as it stands, without trimming or rooting. A relative value is
        // therefore resolved later by the file APIs against the process's current directory, not
        // the executable's.
        string? envPath = Environment.GetEnvironmentVariable("MELNORO_DATA_PATH");
        if (!string.IsNullOrWhiteSpace(envPath)) return envPath;

        string pointerFile = Path.Combine(AppContext.BaseDirectory, "melnoro-data-path.txt");
        // Any exception while checking or reading the pointer file is swallowed by the empty
        // catch. Resolution then falls through to the drive scan, so a bad pointer file never
        // stops startup.
        try
        {
            if (File.Exists(pointerFile))
            {
                string configPath = File.ReadAllText(pointerFile).Trim();
                if (!string.IsNullOrWhiteSpace(configPath))
                {
                    // A relative path in the pointer file is anchored to the executable's folder.
                    // For example, a base of C:\App\ and a file containing ..\Data combine to
                    // C:\App\..\Data, which GetFullPath reduces to C:\Data.
                    return Path.IsPathRooted(configPath) ? configPath : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, configPath));
                }
            }
        }
        catch { }

        // If GetPathRoot returns null, the literal C:\ is used, so the drive filter below always
        // has a root to exclude.
        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        // The first match in the order DriveInfo.GetDrives lists the drives is taken. For example,
        // with system drive C:\ and fixed, ready drives C:\ and D:\, D:\ is chosen. The comparison
        // ignores case, so a root reported as c:\ is still excluded.
        var secondaryDrive = DriveInfo.GetDrives().FirstOrDefault(d =>
            d.IsReady && d.DriveType == DriveType.Fixed &&
            !string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase));

        if (secondaryDrive != null)
        {
            return Path.Combine(secondaryDrive.RootDirectory.FullName, "NorteVia", "Data");
        }

        // This path is reached only when no other fixed, ready drive exists, for example on a
        // machine with a single disk.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "NorteVia", "Data");
    }

    /// <summary>
    /// Each read goes through DbPath, so building the connection string also makes sure the data
    /// folder exists.
    /// </summary>
    public static string ConnectionString => $"Data Source={DbPath}";

    /// <summary>
    /// The connection is returned already open, and the caller owns it and must dispose it, as
    /// InitializeDatabase does with using. Open throws if the database file cannot be created or
    /// opened at the resolved path.
    /// </summary>
    public static SqliteConnection GetConnection()
    {
        var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Order matters here. Each table is created before any ALTER or UPDATE that touches it, the
    /// outbox table comes before the triggers that write to it, and the CloudClientId columns are
    /// added before the triggers that read NEW.CloudClientId. Every ALTER sits in its own try with
    /// an empty catch. The catch skips the duplicate-column error on databases that were already
    /// upgraded, but it also hides any other failure, leaving that column absent with no error
    /// shown.
    /// </summary>
    public static void InitializeDatabase()
    {
        using var conn = GetConnection();

        // UNIQUE(EntityType, LocalId) allows only one outbox row per entity row, which the
        // triggers below rely on to merge repeated changes. The index on (Status, Id) covers
        // lookups by status in Id order.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CloudSyncOutbox (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EntityType TEXT NOT NULL,
                    LocalId INTEGER NOT NULL,
                    ClientId TEXT NOT NULL,
                    Operation TEXT NOT NULL,
                    Payload TEXT NOT NULL,
                    Status TEXT NOT NULL DEFAULT 'Pending',
                    Attempts INTEGER NOT NULL DEFAULT 0,
                    LastError TEXT NOT NULL DEFAULT '',
                    CreatedAt TEXT NOT NULL,
                    UpdatedAt TEXT NOT NULL,
                    UNIQUE(EntityType, LocalId)
                );
                CREATE INDEX IF NOT EXISTS IX_CloudSyncOutbox_Status ON CloudSyncOutbox(Status, Id);
            ");
        // On a database created before this column existed, SQLite fills the NOT NULL column with
        // its default '' for every existing outbox row.
        try { conn.Execute("ALTER TABLE CloudSyncOutbox ADD COLUMN CloudTokenNo TEXT NOT NULL DEFAULT '';"); } catch { }

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CompanyProfiles (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CompanyName TEXT NOT NULL,
                    OwnerName TEXT,
                    HallmarkLicenseNo TEXT,
                    Address TEXT,
                    Mobile TEXT,
                    Email TEXT,
                    GSTIN TEXT,
                    StateName TEXT,
                    HomeStateCode TEXT,
                    FinancialYear TEXT,
                    CurrencySymbol TEXT
                );
            ");
        // OwnerName is already in the CREATE statement, so this ALTER only changes tables created
        // before the column was added. On newer tables it fails and the error is swallowed.
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN OwnerName TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN BankName TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN BankBranch TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN BankAccountNo TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN BankIFSCCode TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CompanyProfiles ADD COLUMN LogoPath TEXT;"); } catch { }

        // The CHECK(Id=1) allows only one settings row. INSERT OR IGNORE adds that row only when
        // it is missing, so saved settings are never reset on later starts.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS WhatsAppSettings (
                    Id INTEGER PRIMARY KEY CHECK(Id=1),
                    SendMessageByDefault INTEGER NOT NULL DEFAULT 1,
                    IsConnected INTEGER NOT NULL DEFAULT 0,
                    LinkedNumber TEXT,
                    LastStatus TEXT
                );
                INSERT OR IGNORE INTO WhatsAppSettings (Id, SendMessageByDefault, IsConnected, LastStatus)
                VALUES (1, 1, 0, 'WhatsApp Web connector is not connected.');
            ");

        // COLLATE NOCASE together with UNIQUE makes user names unique regardless of case: Owner
        // and owner would conflict.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS AppUsers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    UserName TEXT NOT NULL COLLATE NOCASE UNIQUE,
                    Role TEXT NOT NULL,
                    PasswordHash TEXT NOT NULL,
                    IsActive INTEGER NOT NULL DEFAULT 1
                );
            ");
        // The Owner account is seeded with a fixed hash. Because of the case-insensitive unique
        // name, this insert is skipped whenever any user named Owner, in any casing, already
        // exists, so an existing Owner row keeps its password and role.
        conn.Execute(@"INSERT OR IGNORE INTO AppUsers (UserName, Role, PasswordHash, IsActive) VALUES ('Owner', 'Owner', 'e4ad03c9bd265ad5e41403817fbbad01e9119bcfdc2a9b16f1ba39f672444a18', 1);");

        // This is a single-row table. The seed only runs when row 1 is missing, so a master
        // password hash that has since been changed is not overwritten on later starts.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS AppSecuritySettings (
                    Id INTEGER PRIMARY KEY CHECK(Id=1),
                    MasterPasswordHash TEXT NOT NULL
                );
                INSERT OR IGNORE INTO AppSecuritySettings (Id, MasterPasswordHash)
                VALUES (1, 'e4ad03c9bd265ad5e41403817fbbad01e9119bcfdc2a9b16f1ba39f672444a18');
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CustomerLedgers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LedgerName TEXT NOT NULL,
                    Mobile TEXT,
                    GSTIN TEXT,
                    Address TEXT,
                    StateName TEXT,
                    StateCode TEXT,
                    ClosingBalance REAL,
                    BalanceType TEXT
                );
            ");
        try { conn.Execute("ALTER TABLE CustomerLedgers ADD COLUMN HallmarkLicenseNo TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE CustomerLedgers ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }
        // The unique index is partial: it ignores rows with the default empty CloudClientId. Many
        // ledgers without a cloud id can share '', while any two non-empty ids must differ.
        try { conn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS IX_CustomerLedgers_CloudClientId ON CustomerLedgers(CloudClientId) WHERE CloudClientId<>'';"); } catch { }
        // Codes saved from an older state list (Andhra Pradesh 28, Ladakh 37) are brought in line
        // with StatesMaster by state name, so the party's state still selects and prints its code.
        conn.Execute("UPDATE CustomerLedgers SET StateCode=@StateCode WHERE StateName=@StateName AND StateCode<>@StateCode;", StatesMaster.AllStates);
        // The same name-to-code mapping is applied to the company's HomeStateCode. Rows with a
        // NULL code are not matched, because NULL <> value is not true in SQLite, so those rows
        // stay NULL. Once the triggers below exist, the ledger UPDATE above fires
        // TR_Cloud_Ledger_Update, but only for rows whose code actually changed.
        conn.Execute("UPDATE CompanyProfiles SET HomeStateCode=@StateCode WHERE StateName=@StateName AND HomeStateCode<>@StateCode;", StatesMaster.AllStates);

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS HuidReceivingRecords (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ReceivedAt TEXT NOT NULL,
                    LedgerId INTEGER NOT NULL,
                    PartyName TEXT NOT NULL,
                    PartyLicenseNo TEXT,
                    Weight REAL NOT NULL DEFAULT 0,
                    BroughtBy TEXT,
                    Remarks TEXT
                );
            ");
        // SQLite needs a non-null default to add a NOT NULL column. Every existing receiving
        // record therefore starts with DeliveryStatus 'Pending'.
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveryStatus TEXT NOT NULL DEFAULT 'Pending';"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveredAt TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveredTo TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN JewelleryType TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN Purity TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveredTo TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveryStatus TEXT NOT NULL DEFAULT 'Pending';"); } catch { }
        try { conn.Execute("ALTER TABLE HuidReceivingRecords ADD COLUMN DeliveredAt TEXT;"); } catch { }

        // This is a single-row settings table. A new database gets a staff copy delay of 5
        // seconds, and an existing row keeps its own value.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS HuidSettings (
                    Id INTEGER PRIMARY KEY CHECK(Id=1),
                    StaffCopyDelaySeconds INTEGER NOT NULL DEFAULT 5
                );
                INSERT OR IGNORE INTO HuidSettings (Id, StaffCopyDelaySeconds) VALUES (1, 5);
            ");
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN ReceivingWhatsAppTemplate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN DeliveryWhatsAppTemplate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN PrintTemplate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN ExchangePrintTemplate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN ExchangeWhatsAppTemplate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN AutoSendInvoicePdf INTEGER NOT NULL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN PrintInvoiceOnLetterhead INTEGER NOT NULL DEFAULT 0;"); } catch { }
        // Settings rows that already exist receive these defaults when the columns are added:
        // paper size '58mm' and 32 characters per line.
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN ExchangePaperSize TEXT NOT NULL DEFAULT '58mm';"); } catch { }
        try { conn.Execute("ALTER TABLE HuidSettings ADD COLUMN ExchangeCharactersPerLine INTEGER NOT NULL DEFAULT 32;"); } catch { }

        // The invoice, item and payment tables are created in one call. Items and payments point
        // to their invoice through HuidInvoiceId with ON DELETE CASCADE. InvoiceNo and ReceiptNo
        // are UNIQUE, so inserting a duplicate number fails.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS HuidInvoices (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    InvoiceNo TEXT NOT NULL UNIQUE,
                    InvoiceDate TEXT NOT NULL,
                    LedgerId INTEGER NOT NULL,
                    PartyName TEXT NOT NULL,
                    PartyLicenseNo TEXT,
                    PartyAddress TEXT,
                    PartyGSTIN TEXT,
                    PartyStateCode TEXT,
                    RequestNo TEXT,
                    SacCode TEXT,
                    GrossWeight REAL DEFAULT 0,
                    SampleWeight REAL DEFAULT 0,
                    JewelleryReturnWeight REAL DEFAULT 0,
                    CornetWeight REAL DEFAULT 0,
                    TotalPieces INTEGER DEFAULT 0,
                    TaxableAmount REAL DEFAULT 0,
                    CGSTAmount REAL DEFAULT 0,
                    SGSTAmount REAL DEFAULT 0,
                    IGSTAmount REAL DEFAULT 0,
                    GrandTotal REAL DEFAULT 0,
                    ReceivedAmount REAL DEFAULT 0,
                    DueAmount REAL DEFAULT 0,
                    PaymentStatus TEXT DEFAULT 'UNPAID',
                    CreatedAt TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS HuidInvoiceItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    HuidInvoiceId INTEGER NOT NULL,
                    Description TEXT,
                    HmPieces INTEGER DEFAULT 0,
                    NotHmPieces INTEGER DEFAULT 0,
                    CutPieces INTEGER DEFAULT 0,
                    RejectPieces INTEGER DEFAULT 0,
                    ReceivedPieces INTEGER DEFAULT 0,
                    Purity TEXT,
                    Rate REAL DEFAULT 0,
                    Amount REAL DEFAULT 0,
                    FOREIGN KEY(HuidInvoiceId) REFERENCES HuidInvoices(Id) ON DELETE CASCADE
                );
                CREATE TABLE IF NOT EXISTS HuidInvoicePayments (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    HuidInvoiceId INTEGER NOT NULL,
                    LedgerId INTEGER NOT NULL,
                    PaymentDate TEXT NOT NULL,
                    Amount REAL NOT NULL,
                    PaymentMode TEXT NOT NULL,
                    ReferenceNo TEXT,
                    ReceiptNo TEXT NOT NULL UNIQUE,
                    CreatedAt TEXT NOT NULL,
                    FOREIGN KEY(HuidInvoiceId) REFERENCES HuidInvoices(Id) ON DELETE CASCADE
                );
            ");
        // The added REAL columns default to 0, so invoices and items saved before this upgrade
        // read as having no round-off and zero item weights, not NULL.
        try { conn.Execute("ALTER TABLE HuidInvoices ADD COLUMN RoundOffAmount REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidInvoiceItems ADD COLUMN GrossWeight REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidInvoiceItems ADD COLUMN SampleWeight REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidInvoiceItems ADD COLUMN JewelleryReturnWeight REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE HuidInvoiceItems ADD COLUMN CornetWeight REAL DEFAULT 0;"); } catch { }

        // SourceMetalEntryId is UNIQUE, so each metal exchange entry can have at most one ledger
        // transaction. SQLite still allows many rows where it is NULL.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CustomerLedgerTransactions (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LedgerId INTEGER NOT NULL,
                    SourceMetalEntryId INTEGER UNIQUE,
                    TransactionDate TEXT NOT NULL,
                    TokenNo TEXT,
                    Particulars TEXT,
                    IsSilver INTEGER DEFAULT 0,
                    IsSettled INTEGER DEFAULT 1,
                    FineDr REAL DEFAULT 0,
                    FineCr REAL DEFAULT 0,
                    CashReceived REAL DEFAULT 0,
                    CashPaid REAL DEFAULT 0,
                    BankReceived REAL DEFAULT 0,
                    BankPaid REAL DEFAULT 0,
                    OutstandingFineDelta REAL DEFAULT 0,
                    OutstandingCashDelta REAL DEFAULT 0
                );
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS SaleInvoices (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    InvoiceNumber TEXT NOT NULL,
                    RequestNumber TEXT,
                    InvoiceDate TEXT NOT NULL,
                    CustomerName TEXT,
                    CustomerMobile TEXT,
                    CustomerGstin TEXT,
                    TotalPcs INTEGER,
                    TotalFailedPcs INTEGER,
                    TotalGrossWeight REAL,
                    TotalLessWeight REAL,
                    TotalNetWeight REAL,
                    TotalFineWeight REAL,
                    TaxableAmount REAL,
                    CGSTAmount REAL,
                    SGSTAmount REAL,
                    IGSTAmount REAL,
                    GrandTotal REAL,
                    InvoiceType TEXT,
                    PaymentStatus TEXT
                );
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS SaleItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    SaleInvoiceId INTEGER,
                    ItemName TEXT,
                    HUIDCode TEXT,
                    Purity TEXT,
                    GrossWeight REAL,
                    LessWeight REAL,
                    NetWeight REAL,
                    Pcs INTEGER,
                    FailedPcs INTEGER,
                    RatePerPc REAL,
                    TotalAmount REAL,
                    FOREIGN KEY(SaleInvoiceId) REFERENCES SaleInvoices(Id) ON DELETE CASCADE
                );
            ");
        try { conn.Execute("ALTER TABLE SaleItems ADD COLUMN PurityPercentage REAL;"); } catch { }
        try { conn.Execute("ALTER TABLE SaleItems ADD COLUMN FineWeight REAL;"); } catch { }
        try { conn.Execute("ALTER TABLE SaleItems ADD COLUMN RatePerGram REAL;"); } catch { }
        try { conn.Execute("ALTER TABLE SaleItems ADD COLUMN MakingCharges REAL;"); } catch { }

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS TunchEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TunchSlipNo TEXT NOT NULL,
                    TestDate TEXT NOT NULL,
                    CustomerName TEXT,
                    CustomerMobile TEXT,
                    ItemDescription TEXT,
                    SampleWeight REAL,
                    PurityPercentage REAL,
                    KaratPurity TEXT,
                    FineMetalWeight REAL,
                    TestingFee REAL,
                    Remarks TEXT,
                    Status TEXT
                );
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS JewelryTags (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ItemCode TEXT,
                    ItemName TEXT,
                    HUIDCode TEXT,
                    Purity TEXT,
                    GrossWeight REAL,
                    LessWeight REAL,
                    NetWeight REAL,
                    StoneWeight REAL,
                    BarcodeValue TEXT,
                    QRCodeValue TEXT,
                    CreatedDate TEXT
                );
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CustomerCards (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CardNumber TEXT,
                    CustomerName TEXT,
                    CustomerMobile TEXT,
                    PurchaseDate TEXT,
                    ItemDetails TEXT,
                    HUIDCode TEXT,
                    NetWeight REAL,
                    PurityGrade TEXT,
                    GuaranteeYears TEXT
                );
            ");

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS MetalExchangeEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    TokenNo TEXT,
                    CustomerName TEXT,
                    HandledBy TEXT DEFAULT '',
                    TransactionType TEXT,
                    RawWeight REAL,
                    TunchPercent REAL,
                    FineGold REAL,
                    FinePaid REAL,
                    GoldRate REAL,
                    Amount REAL,
                    Charges REAL,
                    TotalPaidCash REAL,
                    PaymentMode TEXT,
                    IsSilver INTEGER,
                    IsDispatchedToRefinery INTEGER DEFAULT 0,
                    EntryDate TEXT,
                    EntryTime TEXT
                );
            ");

        // EntryDate and HandledBy are already in the CREATE statement above, so these ALTERs only
        // matter for tables created before those columns existed.
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN EntryDate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN BankAmount REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN LedgerId INTEGER DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN AdvanceAdjusted REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN BookingReference TEXT DEFAULT '';"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN HandledBy TEXT DEFAULT '';"); } catch { }
        // Rate and FineWeight must exist before the backfill below reads and writes them.
        // Otherwise that UPDATE fails and its error is swallowed.
        try { conn.Execute("ALTER TABLE CustomerLedgerTransactions ADD COLUMN Rate REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE CustomerLedgerTransactions ADD COLUMN FineWeight REAL DEFAULT 0;"); } catch { }
        // This runs on every start and overwrites Rate and FineWeight on every ledger transaction
        // from its source metal entry. FineWeight takes ABS(FinePaid) when it is non-zero,
        // otherwise ABS(FineGold). For example, FinePaid -2.5 and FineGold 3 gives 2.5. Rows with
        // no matching SourceMetalEntryId, such as manual entries, keep their own values.
        try { conn.Execute("UPDATE CustomerLedgerTransactions SET Rate = COALESCE((SELECT GoldRate FROM MetalExchangeEntries WHERE MetalExchangeEntries.Id = CustomerLedgerTransactions.SourceMetalEntryId), 0), FineWeight = COALESCE((SELECT CASE WHEN ABS(FinePaid) > 0 THEN ABS(FinePaid) ELSE ABS(FineGold) END FROM MetalExchangeEntries WHERE MetalExchangeEntries.Id = CustomerLedgerTransactions.SourceMetalEntryId), 0) WHERE SourceMetalEntryId IN (SELECT Id FROM MetalExchangeEntries);"); } catch { }
        // This fills Rate only where it is still NULL or 0, which covers transactions without a
        // matching metal entry. For those, the subquery returns NULL and COALESCE turns it into 0,
        // so such rows end with Rate 0 rather than NULL.
        try { conn.Execute("UPDATE CustomerLedgerTransactions SET Rate = COALESCE((SELECT GoldRate FROM MetalExchangeEntries WHERE MetalExchangeEntries.Id = CustomerLedgerTransactions.SourceMetalEntryId), 0) WHERE Rate IS NULL OR Rate = 0;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN EntryTime TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE MetalExchangeEntries ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }
        try { conn.Execute("CREATE UNIQUE INDEX IF NOT EXISTS IX_MetalExchangeEntries_CloudClientId ON MetalExchangeEntries(CloudClientId) WHERE CloudClientId <> '';"); } catch { }
        // Today's date and the current time are taken from the local clock, formatted as
        // yyyy-MM-dd and yyyy-MM-dd HH:mm:ss.
        string today = DateTime.Today.ToString("yyyy-MM-dd");
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Entries with no date or time are stamped with the values taken at this startup, not
        // their real entry moment. After this they are no longer empty, so later starts leave them
        // alone. EntryTime was added earlier in this method, so its column exists before this
        // UPDATE runs.
        try { conn.Execute("UPDATE MetalExchangeEntries SET EntryDate = @today WHERE EntryDate IS NULL OR EntryDate = '';", new { today }); } catch { }
        try { conn.Execute("UPDATE MetalExchangeEntries SET EntryTime = @now WHERE EntryTime IS NULL OR EntryTime = '';", new { now }); } catch { }

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS RefineryBatches (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BatchNo TEXT NOT NULL,
                    RefineryName TEXT NOT NULL,
                    DispatchDate TEXT NOT NULL,
                    DispatchedRawWeight REAL,
                    ExpectedFineWeight REAL,
                    ReceivedFineWeight REAL,
                    MeltingLossWeight REAL,
                    MeltingFee REAL,
                    Status TEXT,
                    IsSilver INTEGER
                );
            ");
        try { conn.Execute("ALTER TABLE RefineryBatches ADD COLUMN ReturnDate TEXT;"); } catch { }
        try { conn.Execute("ALTER TABLE RefineryBatches ADD COLUMN ProfitLossWeight REAL DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE RefineryBatches ADD COLUMN ReturnMetalEntryId INTEGER DEFAULT 0;"); } catch { }
        try { conn.Execute("ALTER TABLE RefineryBatches ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }

        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS OpeningBalances (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BalanceDate TEXT NOT NULL,
                    CashBalance REAL,
                    FineGoldStock REAL,
                    FineSilverStock REAL,
                    RawGoldStock REAL,
                    RawGoldFine REAL,
                    RawSilverStock REAL,
                    RawSilverFine REAL
                );
            ");
        try { conn.Execute("ALTER TABLE OpeningBalances ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }

        // This is the single current-rates row. It is seeded once with zero rates and an empty
        // UpdatedDate, and later starts leave the saved rates as they are.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS CurrentMasterRates (
                    Id INTEGER PRIMARY KEY CHECK(Id=1),
                    GoldPurchaseRate REAL,
                    GoldSaleRate REAL,
                    SilverPurchaseRate REAL,
                    SilverSaleRate REAL,
                    UpdatedDate TEXT
                );
                INSERT OR IGNORE INTO CurrentMasterRates (Id, GoldPurchaseRate, GoldSaleRate, SilverPurchaseRate, SilverSaleRate, UpdatedDate)
                VALUES (1, 0, 0, 0, 0, '');
            ");
        // The row's CloudClientId starts as ''. The rates trigger below copies it into the outbox
        // whenever row 1 is updated.
        try { conn.Execute("ALTER TABLE CurrentMasterRates ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }

        // The single live-rates settings row: the chosen MCX contracts, live (1) or fixed (0)
        // pricing, the premiums and the last fetched prices. New databases start in fixed mode.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS LiveRateSettings (
                    Id INTEGER PRIMARY KEY CHECK(Id=1),
                    GoldExpiry TEXT NOT NULL DEFAULT '',
                    SilverExpiry TEXT NOT NULL DEFAULT '',
                    UseLivePricing INTEGER NOT NULL DEFAULT 0,
                    GoldLastPrice REAL NOT NULL DEFAULT 0,
                    SilverLastPrice REAL NOT NULL DEFAULT 0,
                    GoldPurchasePremium REAL NOT NULL DEFAULT 0,
                    GoldSalePremium REAL NOT NULL DEFAULT 0,
                    SilverPurchasePremium REAL NOT NULL DEFAULT 0,
                    SilverSalePremium REAL NOT NULL DEFAULT 0
                );
                INSERT OR IGNORE INTO LiveRateSettings (Id) VALUES (1);
            ");

        // Unlike CurrentMasterRates, this table has an autoincrement key and no single-row check,
        // so it can hold any number of rate rows.
        conn.Execute(@"
                CREATE TABLE IF NOT EXISTS MasterRates (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    GoldPurchaseRate REAL,
                    GoldSaleRate REAL,
                    SilverPurchaseRate REAL,
                    SilverSaleRate REAL,
                    UpdatedDate TEXT
                );
            ");

        // BookingNo is UNIQUE. Status defaults to 'Pending', and AdvanceAmount,
        // AdvanceAppliedAmount and AdvanceVoucherId default to 0 when an insert leaves them out.
        conn.Execute(@"CREATE TABLE IF NOT EXISTS BhavBookings (
                Id INTEGER PRIMARY KEY AUTOINCREMENT, BookingNo TEXT NOT NULL UNIQUE, LedgerId INTEGER NOT NULL,
                CustomerName TEXT NOT NULL, Direction TEXT NOT NULL, Metal TEXT NOT NULL, BookingBasis TEXT NOT NULL,
                BookedRate REAL NOT NULL, BookedWeight REAL NOT NULL, BookedAmount REAL NOT NULL,
                RemainingWeight REAL NOT NULL, RemainingAmount REAL NOT NULL, AdvanceAmount REAL NOT NULL DEFAULT 0,
                AdvanceAppliedAmount REAL NOT NULL DEFAULT 0, AdvanceVoucherId INTEGER NOT NULL DEFAULT 0,
                BookingDate TEXT NOT NULL, ExpiryDate TEXT, Status TEXT NOT NULL DEFAULT 'Pending', Remarks TEXT,
                CloudClientId TEXT NOT NULL DEFAULT '');");
        // Newer tables already have CloudClientId from the CREATE statement, so this ALTER only
        // adds it to booking tables created without it.
        try { conn.Execute("ALTER TABLE BhavBookings ADD COLUMN CloudClientId TEXT NOT NULL DEFAULT '';"); } catch { }
        // Each trigger inserts or refreshes one outbox row keyed by entity type and row id, with
        // operation 'Upsert' and an empty payload. When the row already exists, only Status goes
        // back to 'Pending', Attempts to 0 and UpdatedAt changes; ClientId, LastError and
        // CreatedAt keep their earlier values. For example, inserting ledger 7 and then updating
        // it twice leaves a single Pending row with Attempts 0. The times come from
        // datetime('now'), which is UTC, unlike the local-time values used above. Rates are queued
        // only on update, always with LocalId 1.
        conn.Execute(@"
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Ledger_Insert AFTER INSERT ON CustomerLedgers BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('CustomerLedger',NEW.Id,'','Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Ledger_Update AFTER UPDATE ON CustomerLedgers BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('CustomerLedger',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Opening_Insert AFTER INSERT ON OpeningBalances BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('OpeningBalance',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Rates_Update AFTER UPDATE ON CurrentMasterRates BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('CurrentRates',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Booking_Insert AFTER INSERT ON BhavBookings BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('BhavBooking',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Booking_Update AFTER UPDATE ON BhavBookings BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('BhavBooking',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Refinery_Insert AFTER INSERT ON RefineryBatches BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('RefineryBatch',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
                CREATE TRIGGER IF NOT EXISTS TR_Cloud_Refinery_Update AFTER UPDATE ON RefineryBatches BEGIN INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt) VALUES('RefineryBatch',NEW.Id,NEW.CloudClientId,'Upsert','','Pending',0,'',datetime('now'),datetime('now')) ON CONFLICT(EntityType,LocalId) DO UPDATE SET Status='Pending',Attempts=0,UpdatedAt=datetime('now'); END;
            ");
    }
}

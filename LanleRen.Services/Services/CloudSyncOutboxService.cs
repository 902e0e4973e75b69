/*
 * Queues saved metal exchange records for cloud sync in the CloudSyncOutbox table. Each record
 * becomes a JSON payload under a client id derived from this machine's code, an entity name and
 * the local Id. The id is therefore the same on every re-queue of the same record from the same
 * machine. Queuing the same record again replaces its pending row and resets its sync state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Core.Security;

namespace LanleRen.Services.Services;

public sealed class CloudSyncOutboxService
{
    public void QueueMetalEntry(GoldExchangeRecord record, string operation)
    {
        // Unsaved records (Id 0 or less) are skipped because the local Id keys both the outbox row
        // and the client id.
        if (!CloudAccessConfig.IsCloudEnabled || record.Id <= 0) return;
        try
        {
            var clientId = CreateStableClientId("MetalExchangeEntries", record.Id);
            var payload = JsonSerializer.Serialize(new
            {
                ClientId = clientId,
                EntryDate = record.EntryDate.ToString("yyyy-MM-dd"),
                record.CustomerName,
                record.HandledBy,
                record.TransactionType,
                record.IsSilver,
                record.RawWeight,
                record.TunchPercent,
                record.FineGold,
                record.FinePaid,
                record.GoldRate,
                record.Amount,
                record.Charges,
                record.TotalPaidCash,
                record.BankAmount,
                record.AdvanceAdjusted,
                record.BookingReference,
                record.PaymentMode,
                record.IsDispatchedToRefinery,
                record.TokenNo,
                EntryTime = record.EntryTime.ToString("O")
            });
            // One UTC timestamp fills both CreatedAt and UpdatedAt on insert. The conflict branch
            // leaves CreatedAt as first written.
            var now = DateTime.UtcNow.ToString("O");
            using var conn = DatabaseContext.GetConnection();
            // The upsert needs a unique key on (EntityType, LocalId). A conflict overwrites the
            // operation and payload and sets Status back to Pending, Attempts to 0 and LastError
            // to empty.
            conn.Execute(@"INSERT INTO CloudSyncOutbox(EntityType,LocalId,ClientId,Operation,Payload,Status,Attempts,LastError,CreatedAt,UpdatedAt)
                VALUES('MetalExchangeEntry',@localId,@clientId,@operation,@payload,'Pending',0,'',@now,@now)
                ON CONFLICT(EntityType,LocalId) DO UPDATE SET Operation=excluded.Operation,Payload=excluded.Payload,Status='Pending',Attempts=0,LastError='',UpdatedAt=excluded.UpdatedAt",
                new { localId = record.Id, clientId, operation, payload, now });
        }
        catch
        {
            // Offline sync must never block a valid local metal transaction.
        }
    }

    private static string CreateStableClientId(string entityType, int localId)
    {
        var raw = $"{ActivationLicenseService.GetMachineCode()}|{entityType}|{localId}";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Only the first 16 bytes of the SHA-256 digest are kept, because a Guid is exactly 16
        // bytes.
        return new Guid(bytes.AsSpan(0, 16)).ToString("D");
    }
}

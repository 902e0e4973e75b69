/*
 * Saves a dispatched refinery batch and reads it back with a raw Dapper query sorted by dispatch
 * date. It also checks that the save queued exactly one cloud sync outbox row for the batch.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Services.Services;
using Xunit;

namespace LanleRen.Tests;

public class RefineryBatchTests
{
    public RefineryBatchTests() => DatabaseContext.InitializeDatabase();

    [Fact]
    public void DispatchedBatch_IsReadByTheRefineryReport_AndQueuedForSync()
    {
        int id = new RefineryService().SaveRefineryBatch(new RefineryBatch
        {
            BatchNo = "RB-2026-001",
            RefineryName = "IN-HOUSE REFINERY",
            DispatchedRawWeight = 120.5m,
            ExpectedFineWeight = 110.25m,
            Status = "IN REFINERY",
            IsSilver = true
        });

        using var conn = DatabaseContext.GetConnection();
        var row = conn.Query("SELECT * FROM RefineryBatches ORDER BY DispatchDate DESC, Id DESC").Single(r => (long)r.Id == id);
        // SQLite hands integers back as Int64, so Id and IsSilver are cast to long, and true is
        // stored as 1.
        Assert.Equal(("RB-2026-001", "IN-HOUSE REFINERY", "IN REFINERY", 1L), ((string)row.BatchNo, (string)row.RefineryName, (string)row.Status, (long?)row.IsSilver));
        Assert.Equal((120.5m, 110.25m), ((decimal?)row.DispatchedRawWeight, (decimal?)row.ExpectedFineWeight));
        // The save fills DispatchDate even though the object never set it.
        Assert.False(string.IsNullOrWhiteSpace((string)row.DispatchDate));
        Assert.Equal(1L, TestDatabase.Scalar<long>("SELECT COUNT(*) FROM CloudSyncOutbox WHERE EntityType='RefineryBatch' AND LocalId=@id", new { id }));
    }
}

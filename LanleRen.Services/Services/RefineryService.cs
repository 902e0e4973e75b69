/*
 * Reads and writes refinery records, meaning tunch test entries and dispatched batches, through
 * Dapper on connections from DatabaseContext. Each method opens its own connection, and the using
 * declaration disposes it when the method returns, so calls share no state and need no set order.
 * The inserts bind model properties by name to the @ parameters and read the new row's Id back
 * from RETURNING Id.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using System.Collections.Generic;

namespace LanleRen.Services.Services
{
    public class RefineryService
    {
        public List<TunchEntry> GetAllTunchEntries()
        {
            using var connection = DatabaseContext.GetConnection();
            // Ordering by Id descending lists the newest entries first. An empty table yields an
            // empty list, not null.
            return connection.Query<TunchEntry>("SELECT * FROM TunchEntries ORDER BY Id DESC").AsList();
        }

        public int SaveTunchEntry(TunchEntry entry)
        {
            using var connection = DatabaseContext.GetConnection();
            string sql = @"
                INSERT INTO TunchEntries 
                (TunchSlipNo, TestDate, CustomerName, CustomerMobile, ItemDescription, SampleWeight,
                 PurityPercentage, KaratPurity, FineMetalWeight, TestingFee, Remarks, Status)
                VALUES
                (@TunchSlipNo, @TestDate, @CustomerName, @CustomerMobile, @ItemDescription, @SampleWeight,
                 @PurityPercentage, @KaratPurity, @FineMetalWeight, @TestingFee, @Remarks, @Status) RETURNING Id";
            // ExecuteScalar<int> reads the single Id value produced by RETURNING. Each @ name
            // needs a TunchEntry property of the same name to supply its value.
            return connection.ExecuteScalar<int>(sql, entry);
        }

        /// <summary>
        /// Stores a dispatched refinery batch and returns its generated Id. The insert trigger
        /// queues the row for cloud sync.
        /// </summary>
        public int SaveRefineryBatch(RefineryBatch batch)
        {
            using var connection = DatabaseContext.GetConnection();
            // Weights are stored exactly as passed. Nothing here derives ExpectedFineWeight or
            // MeltingLossWeight from the other weights, so the caller must supply consistent
            // values.
            return connection.ExecuteScalar<int>(@"
                INSERT INTO RefineryBatches
                (BatchNo, RefineryName, DispatchDate, DispatchedRawWeight, ExpectedFineWeight, ReceivedFineWeight, MeltingLossWeight, MeltingFee, Status, IsSilver)
                VALUES
                (@BatchNo, @RefineryName, @DispatchDate, @DispatchedRawWeight, @ExpectedFineWeight, @ReceivedFineWeight, @MeltingLossWeight, @MeltingFee, @Status, @IsSilver) RETURNING Id", batch);
        }
    }
}

/*
 * Stores and reads gold and silver exchange entries in the MetalExchangeEntries table, with one
 * integer flag column telling the two metals apart. Reads turn loosely typed database rows into
 * GoldExchangeRecord objects and fill defaults for missing values. Saving and editing first check
 * a Cloud permission, then write the row, then post or refresh the customer ledger entry, then
 * queue the record for cloud sync, in that order. Reading and dispatch marking swallow errors and
 * return an empty list or do nothing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using LanleRen.Core.Security;

namespace LanleRen.Services.Services
{
    public class MetalExchangeService
    {
        /// <summary>
        /// Returns the entries of one metal in ascending id order. Any database or mapping failure
        /// gives an empty list, so a caller cannot tell an error from an empty register.
        /// </summary>
        public List<GoldExchangeRecord> GetAllRecords(bool isSilver = false)
        {
            try
            {
                using (var conn = DatabaseContext.GetConnection())
                {
                    // IsSilver is stored as the integer 0 or 1, so the bool is converted by hand.
                    // SaveRecord and MarkTokenAsDispatched use the same mapping.
                    var rows = conn.Query("SELECT * FROM MetalExchangeEntries WHERE IsSilver = @IsSilver ORDER BY Id ASC", new { IsSilver = isSilver ? 1 : 0 });
                    var list = new List<GoldExchangeRecord>();
                    foreach (var r in rows)
                    {
                        // SQLite returns integer columns as long, so ids and flags are cast
                        // through long? before narrowing to int or comparing with 1. Real columns
                        // arrive as double and are cast to decimal, with null becoming 0. Missing
                        // text takes an empty string, or "Exchange" and "Cash" for the type and
                        // payment mode.
                        var record = new GoldExchangeRecord
                        {
                            Id = (int)((long?)r.Id).GetValueOrDefault(),
                            LedgerId = (int)((long?)r.LedgerId).GetValueOrDefault(),
                            TokenNo = r.TokenNo ?? string.Empty,
                            CustomerName = r.CustomerName ?? string.Empty,
                            HandledBy = r.HandledBy ?? string.Empty,
                            TransactionType = r.TransactionType ?? "Exchange",
                            RawWeight = (decimal)(r.RawWeight ?? 0.0),
                            TunchPercent = (decimal)(r.TunchPercent ?? 0.0),
                            FineGold = (decimal)(r.FineGold ?? 0.0),
                            FinePaid = (decimal)(r.FinePaid ?? 0.0),
                            GoldRate = (decimal)(r.GoldRate ?? 0.0),
                            Amount = (decimal)(r.Amount ?? 0.0),
                            Charges = (decimal)(r.Charges ?? 0.0),
                            TotalPaidCash = (decimal)(r.TotalPaidCash ?? 0.0),
                            BankAmount = (decimal)(r.BankAmount ?? 0.0),
                            AdvanceAdjusted = (decimal)(r.AdvanceAdjusted ?? 0.0),
                            BookingReference = r.BookingReference ?? string.Empty,
                            PaymentMode = r.PaymentMode ?? "Cash",
                            IsSilver = ((long?)r.IsSilver).GetValueOrDefault() == 1L,
                            IsDispatchedToRefinery = ((long?)r.IsDispatchedToRefinery).GetValueOrDefault() == 1L
                        };
                        // SaveRecord and UpdateRecord write dates as text, and `as string` gives
                        // null for any non-text value, which makes TryParse fail. A missing or
                        // unreadable date becomes today. A missing or unreadable time becomes that
                        // date at midnight, so if both are unreadable, both show today at
                        // midnight.
                        if (!DateTime.TryParse(r.EntryDate as string, out var date)) date = DateTime.Today;
                        if (!DateTime.TryParse(r.EntryTime as string, out var time)) time = date;
                        record.EntryDate = date;
                        record.EntryTime = time;
                        list.Add(record);
                    }
                    return list;
                }
            }
            catch
            {
                return new List<GoldExchangeRecord>();
            }
        }

        /// <summary>
        /// Needs CreateTransactions, while editing needs EditTransactions, so a role may be able to
        /// add entries but not change them. Returns the new id, or 0 if the insert, posting or
        /// queuing throws. When a later step fails, the inserted row and its ledger entry are
        /// removed again and the record's Id goes back to 0, so a retry saves it only once.
        /// </summary>
        public int SaveRecord(GoldExchangeRecord record, bool isSilver = false)
        {
            // The check sits outside the try, so the UnauthorizedAccessException reaches the
            // caller instead of turning into a 0 return.
            if (!CloudAccessConfig.HasPermission(CloudPermission.CreateTransactions))
                throw new UnauthorizedAccessException("This Cloud role has read-only register access.");
            // Declared outside the try so the catch can tell whether the insert already created a
            // row that must be removed.
            int newId = 0;
            try
            {
                using (var conn = DatabaseContext.GetConnection())
                {
                    // RETURNING Id gives back the new row's id from the same statement. The
                    // isSilver argument, not record.IsSilver, decides which metal the row belongs
                    // to.
                    newId = conn.ExecuteScalar<int>(@"INSERT INTO MetalExchangeEntries (TokenNo, CustomerName, HandledBy, LedgerId, TransactionType, RawWeight, TunchPercent, FineGold, FinePaid, GoldRate, Amount, Charges, TotalPaidCash, BankAmount, AdvanceAdjusted, BookingReference, PaymentMode, IsSilver, IsDispatchedToRefinery, EntryDate, EntryTime)
VALUES (@TokenNo, @CustomerName, @HandledBy, @LedgerId, @TransactionType, @RawWeight, @TunchPercent, @FineGold, @FinePaid, @GoldRate, @Amount, @Charges, @TotalPaidCash, @BankAmount, @AdvanceAdjusted, @BookingReference, @PaymentMode, @IsSilver, @IsDispatchedToRefinery, @EntryDate, @EntryTime) RETURNING Id", new
                    {
                        record.TokenNo,
                        record.CustomerName,
                        record.HandledBy,
                        record.LedgerId,
                        record.TransactionType,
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
                        IsSilver = isSilver ? 1 : 0,
                        IsDispatchedToRefinery = record.IsDispatchedToRefinery ? 1 : 0,
                        EntryDate = record.EntryDate.ToString("yyyy-MM-dd"),
                        EntryTime = record.EntryTime.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                    // The stored id and metal are copied onto the record before posting, because
                    // the ledger entry and the outbox item are built from this record.
                    record.Id = newId;
                    record.IsSilver = isSilver;
                    new LedgerService().PostMetalRecord(record, newId);
                    new CloudSyncOutboxService().QueueMetalEntry(record, "Upsert");
                    return newId;
                }
            }
            catch
            {
                if (newId > 0)
                {
                    record.Id = 0;
                    using var conn = DatabaseContext.GetConnection();
                    // Ledger rows linked through SourceMetalEntryId are deleted before the entry
                    // itself, and both statements go in one call. If this cleanup throws, the
                    // exception leaves the catch and reaches the caller.
                    conn.Execute("DELETE FROM CustomerLedgerTransactions WHERE SourceMetalEntryId=@newId; DELETE FROM MetalExchangeEntries WHERE Id=@newId;", new { newId });
                }
                return 0;
            }
        }

        /// <summary>
        /// Returns false when the id is not positive, when no row has that id, or when any step
        /// throws, but throws when the permission is missing. IsSilver and IsDispatchedToRefinery
        /// are not in the UPDATE, so an edit never moves an entry to the other metal or changes its
        /// dispatch state.
        /// </summary>
        public bool UpdateRecord(GoldExchangeRecord record)
        {
            if (!CloudAccessConfig.HasPermission(CloudPermission.EditTransactions))
                throw new UnauthorizedAccessException("This Cloud role cannot edit transactions.");
            if (record.Id <= 0) return false;
            try
            {
                using (var conn = DatabaseContext.GetConnection())
                {
                    int affected = conn.Execute(@"UPDATE MetalExchangeEntries SET TokenNo=@TokenNo, CustomerName=@CustomerName, HandledBy=@HandledBy, LedgerId=@LedgerId, TransactionType=@TransactionType, RawWeight=@RawWeight, TunchPercent=@TunchPercent, FineGold=@FineGold, FinePaid=@FinePaid, GoldRate=@GoldRate, Amount=@Amount, Charges=@Charges, TotalPaidCash=@TotalPaidCash, BankAmount=@BankAmount, AdvanceAdjusted=@AdvanceAdjusted, BookingReference=@BookingReference, PaymentMode=@PaymentMode, EntryDate=@EntryDate, EntryTime=@EntryTime WHERE Id=@Id", new
                    {
                        record.Id,
                        record.TokenNo,
                        record.CustomerName,
                        record.HandledBy,
                        record.LedgerId,
                        record.TransactionType,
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
                        EntryDate = record.EntryDate.ToString("yyyy-MM-dd"),
                        EntryTime = record.EntryTime.ToString("yyyy-MM-dd HH:mm:ss")
                    });
                    // Zero affected rows means no entry has this id. The ledger refresh and sync
                    // queuing are then skipped.
                    if (affected == 0)
                        return false;
                    // Unlike SaveRecord, a failure here or in queuing keeps the updated row and
                    // still returns false. The ledger and the sync queue can then lag behind the
                    // table.
                    new LedgerService().RefreshMetalRecord(record);
                    new CloudSyncOutboxService().QueueMetalEntry(record, "Upsert");
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the dispatch flag on every entry of the given metal that carries this token number,
        /// which may be several rows or none. No permission check, ledger step or sync queuing
        /// happens here. Errors are ignored and the caller gets no result.
        /// </summary>
        public void MarkTokenAsDispatched(string tokenNo, bool isSilver = false)
        {
            try
            {
                using (var conn = DatabaseContext.GetConnection())
                {
                    conn.Execute("UPDATE MetalExchangeEntries SET IsDispatchedToRefinery = 1 WHERE TokenNo = @TokenNo AND IsSilver = @IsSilver", new { TokenNo = tokenNo, IsSilver = isSilver ? 1 : 0 });
                }
            }
            catch
            {
            }
        }
    }
}

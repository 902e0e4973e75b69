/*
 * Lists and stores jewelry tag records, with each call opening and disposing its own connection
 * from DatabaseContext. Tags come back newest first, and SaveTag returns the Id the database
 * assigns.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;
using System.Collections.Generic;

namespace LanleRen.Services.Services
{
    public class TagPrinterService
    {
        public List<JewelryTag> GetAllTags()
        {
            using var connection = DatabaseContext.GetConnection();
            return connection.Query<JewelryTag>("SELECT * FROM JewelryTags ORDER BY Id DESC").AsList();
        }

        public int SaveTag(JewelryTag tag)
        {
            using var connection = DatabaseContext.GetConnection();
            string sql = @"
                INSERT INTO JewelryTags
                (ItemCode, ItemName, HUIDCode, Purity, GrossWeight, LessWeight, NetWeight, StoneWeight, BarcodeValue, QRCodeValue, CreatedDate)
                VALUES
                (@ItemCode, @ItemName, @HUIDCode, @Purity, @GrossWeight, @LessWeight, @NetWeight, @StoneWeight, @BarcodeValue, @QRCodeValue, @CreatedDate) RETURNING Id";
            // NetWeight is saved as given rather than computed from GrossWeight and LessWeight, so
            // the caller keeps these values consistent.
            return connection.ExecuteScalar<int>(sql, tag);
        }
    }
}

/*
 * Keeps a single settings row with Id 1, which Get reads and Save overwrites in place.
 */
using Dapper;
using LanleRen.Core.Database;
using LanleRen.Core.Models;

namespace LanleRen.Services.Services
{
    public class WhatsAppSettingsService
    {
        public WhatsAppSettings Get()
        {
            using var connection = DatabaseContext.GetConnection();
            // A missing row 1 yields a default-constructed object rather than null.
            return connection.QueryFirstOrDefault<WhatsAppSettings>("SELECT * FROM WhatsAppSettings WHERE Id=1") ?? new WhatsAppSettings();
        }

        public void Save(WhatsAppSettings settings)
        {
            using var connection = DatabaseContext.GetConnection();
            string sql = "UPDATE WhatsAppSettings SET SendMessageByDefault=@SendMessageByDefault, IsConnected=@IsConnected, LinkedNumber=@LinkedNumber, LastStatus=@LastStatus WHERE Id=1";
            // This only updates, so if row 1 does not exist, no row changes and Get keeps
            // returning defaults.
            connection.Execute(sql, settings);
        }
    }
}

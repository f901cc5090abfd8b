/*
 * Holds the mail delivery settings as properties, filling them from the delivery table when
 * constructed and writing them back when UpdateAsync is called. The property initializers are the
 * values kept when the table returns no row. Reading happens synchronously inside the constructor,
 * so the connection must already be open when the service is created. Callers change properties in
 * memory and then call UpdateAsync to save them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
   public class DeliveryService : IDeliveryService
   {
      private readonly SqliteConnection conn;
      private readonly ILogger<DeliveryService> logger;

      public bool Enable { get; set; }
      public int NextAttempt { get; set; } = 10;
      public int DeliveryQueuePeriod { get; set; } = 3;
      public int MaxDeliveryThreads { get; set; } = 3;
      public int MaxDeliveryAttempts { get; set; } = 10;
      public int MaxMailbagDeliveryAttempts { get; set; } = 50;
      public string BindIpAddress { get; set; } = string.Empty;

      public DeliveryService(ILogger<DeliveryService> logger, SqliteConnection connection)
      {
         conn = connection;
         this.logger = logger;
         Load();
      }

      private void Load()
      {
         using var cmd = conn.CreateCommand();
         cmd.CommandText = "SELECT Enable, NextAttempt, DeliveryQueuePeriod, MaxDeliveryThreads, MaxDeliveryAttempts, MaxMailbagDeliveryAttempts, BindIpAddress FROM delivery";
         using var reader = cmd.ExecuteReader();
         // Only the first returned row is read, and with no row the property defaults stay in
         // place. Columns are read by position, so the order of the SELECT list must match these
         // indexes.
         if (reader.Read())
         {
            Enable = reader.GetBoolean(0);
            NextAttempt = reader.GetInt32(1);
            DeliveryQueuePeriod = reader.GetInt32(2);
            MaxDeliveryThreads = reader.GetInt32(3);
            MaxDeliveryAttempts = reader.GetInt32(4);
            MaxMailbagDeliveryAttempts = reader.GetInt32(5);
            // A NULL address becomes an empty string, which is the same value UpdateAsync turns
            // back into NULL, so a load followed by a save keeps the column NULL.
            BindIpAddress = reader.IsDBNull(6) ? string.Empty : reader.GetString(6);
         }
      }

      public async Task UpdateAsync()
      {
         try
         {
            using var cmd = conn.CreateCommand();
            // Writes only the row with RecNo 1; if that row does not exist, no row changes and no
            // error is raised.
            cmd.CommandText = @"UPDATE delivery SET Enable=@enable, NextAttempt=@nextAttempt,
                DeliveryQueuePeriod=@deliveryQueuePeriod, MaxDeliveryThreads=@maxDeliveryThreads, 
                MaxDeliveryAttempts=@maxDeliveryAttempts, MaxMailbagDeliveryAttempts=@maxMailbagDeliveryAttempts,
                BindIpAddress=@BindIpAddress WHERE RecNo=1";
            cmd.Parameters.AddWithValue("@enable", Enable);
            cmd.Parameters.AddWithValue("@nextAttempt", NextAttempt);
            cmd.Parameters.AddWithValue("@deliveryQueuePeriod", DeliveryQueuePeriod);
            cmd.Parameters.AddWithValue("@maxDeliveryThreads", MaxDeliveryThreads);
            cmd.Parameters.AddWithValue("@maxDeliveryAttempts", MaxDeliveryAttempts);
            cmd.Parameters.AddWithValue("@maxMailbagDeliveryAttempts", MaxMailbagDeliveryAttempts);
            cmd.Parameters.AddWithValue("@BindIpAddress", string.IsNullOrEmpty(BindIpAddress) ? (object)DBNull.Value : BindIpAddress);
            await cmd.ExecuteNonQueryAsync();
         }
         catch (Exception ex)
         {
            logger.LogError(ex, "Error updating delivery service configuration");
            // Rethrowing after logging lets the caller see that the save failed instead of
            // assuming the settings were stored.
            throw;
         }
      }
   }
}

/*
 * Keeps delivery counters (total, local, remote, bounced, failed) and the time they were last
 * reset in the DeliveryStats row whose RecNo is 1. The constructor blocks on LoadAsync to fill the
 * properties once. Each Increment method then adds one to its column directly in the database and
 * leaves the in-memory properties as they were, so those show new counts only after LoadAsync runs
 * again. ResetAsync is the one method that updates both the row and the properties.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
   public class DeliveryStats : IDeliveryStats
   {
      private readonly SqliteConnection conn;
      private readonly ILogger<IDeliveryStats> logger;

      public int Total { get; set; }
      public int Local { get; set; }
      public int Remote { get; set; }
      public int Bounced { get; set; }
      public int Failed { get; set; }
      public DateTime LastReset { get; set; } = DateTime.Now;

      public DeliveryStats(ILogger<IDeliveryStats> logger, SqliteConnection conn)
      {
         this.conn = conn ?? throw new ArgumentNullException(nameof(conn));
         this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
         // Blocking here makes the object usable as soon as it is constructed; GetResult rethrows
         // a load failure as the original exception rather than wrapping it in an
         // AggregateException.
         LoadAsync().GetAwaiter().GetResult();
      }

      public async Task LoadAsync()
      {
         logger.LogDebug("Loading delivery stats from database");

         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "SELECT Total, Local, Remote, Bounced, Failed, LastReset FROM DeliveryStats WHERE RecNo=1";
         await using var reader = await cmd.ExecuteReaderAsync();

         // Without a matching row every value is reset rather than kept, so a reload after the row
         // is gone shows zero counts and the current time.
         if (await reader.ReadAsync())
         {
            Total = reader.GetInt32(0);
            Local = reader.GetInt32(1);
            Remote = reader.GetInt32(2);
            Bounced = reader.GetInt32(3);
            Failed = reader.GetInt32(4);
            LastReset = reader.GetDateTime(5);
         }
         else
         {
            // Initialize defaults if no record exists
            Total = 0;
            Local = 0;
            Remote = 0;
            Bounced = 0;
            Failed = 0;
            LastReset = DateTime.Now;
         }
      }

      public async Task IncrementTotalAsync()
      {
         await using var cmd = conn.CreateCommand();
         // Adding one inside the UPDATE needs no prior read, so the new value is built from the
         // stored count rather than the in-memory property. If the RecNo 1 row is missing, nothing
         // is written. The other Increment methods follow the same pattern.
         cmd.CommandText = "UPDATE DeliveryStats SET Total = Total + 1 WHERE RecNo=1";
         await cmd.ExecuteNonQueryAsync();
      }

      public async Task IncrementLocalAsync()
      {
         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "UPDATE DeliveryStats SET Local = Local + 1 WHERE RecNo=1";
         await cmd.ExecuteNonQueryAsync();
      }

      public async Task IncrementRemoteAsync()
      {
         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "UPDATE DeliveryStats SET Remote = Remote + 1 WHERE RecNo=1";
         await cmd.ExecuteNonQueryAsync();
      }

      public async Task IncrementBouncedAsync()
      {
         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "UPDATE DeliveryStats SET Bounced = Bounced + 1 WHERE RecNo=1";
         await cmd.ExecuteNonQueryAsync();
      }

      public async Task IncrementFailedAsync()
      {
         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "UPDATE DeliveryStats SET Failed = Failed + 1 WHERE RecNo=1";
         await cmd.ExecuteNonQueryAsync();
      }

      public async Task ResetAsync()
      {
         await using var cmd = conn.CreateCommand();
         cmd.CommandText = "UPDATE DeliveryStats SET Total = 0, Local = 0, Remote = 0, " +
                          "Bounced = 0, Failed = 0, LastReset = @lastReset WHERE RecNo=1";
         cmd.Parameters.AddWithValue("@lastReset", DateTime.Now);
         await cmd.ExecuteNonQueryAsync();

         // The in-memory counters are cleared only after the database write completes, so a failed
         // write leaves them unchanged.
         Total = 0;
         Local = 0;
         Remote = 0;
         Bounced = 0;
         Failed = 0;
         LastReset = DateTime.Now;
      }
   }
}

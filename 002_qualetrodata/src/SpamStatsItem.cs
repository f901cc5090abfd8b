using Microsoft.Data.Sqlite;
using System;
using System.Threading.Tasks;

namespace qualetro.data
{
	/// <summary>
	/// A class for a server stats item.
	/// </summary>
	public class SpamStatsItem
	{
		/// <summary>
		/// Connection string only; each call opens and disposes its own connection, so an instance
		/// holds no open handle between calls.
		/// </summary>
		private readonly string connString;
		/// <summary>
		/// Local time, not UTC; the same value is written to the row on insert and reset.
		/// </summary>
		public DateTime LastResetDateTime { get; set; } = DateTime.Now;
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// Create a server stats item and make sure it exists in the database.
		/// </summary>
		/// <param name="name">The name to give this item.</param>
		/// <param name="connString">The database connection string.</param>
		public SpamStatsItem(string name, string connString)
		{
			Name = name;
			// Set before Initialize so a newly inserted row gets this instance's creation time as
			// its reset time.
			LastResetDateTime = DateTime.Now;
			this.connString = connString;
			// Runs synchronously in the constructor, so creating an item blocks on database I/O
			// and throws if the spamstats table is missing.
			Initialize();
		}

		/// <summary>
		/// The number of messages processed.
		/// </summary>
		public async Task<int> GetProcessedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			// Reported is left out of the total, so a reported message does not count as
			// processed. For example Passed 5, Rejected 2, Quarantined 1, Error 1, Reported 3
			// gives 9.
			cmd.CommandText = "SELECT Passed + Rejected + Quarantined + Error FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			// A missing row gives a null scalar and yields 0. Values above int range make
			// Convert.ToInt32 throw.
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// Increment the number of good messages received.
		/// </summary>
		public async Task IncrementPassedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			// The increment happens inside SQLite in one statement, so concurrent callers do not
			// lose counts. If no row has this name, nothing is updated and nothing is reported.
			cmd.CommandText = "UPDATE spamstats SET Passed = Passed + 1 WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// The number of good messages received.
		/// </summary>
		public async Task<int> GetPassedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Passed FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// The number of rejected messages received.
		/// </summary>
		public async Task<int> GetRejectedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Rejected FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// Increment the number of rejected messages processed.
		/// </summary>
		public async Task IncrementRejectedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "UPDATE spamstats SET Rejected = Rejected + 1 WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteScalarAsync();
		}

		/// <summary>
		/// The number of quarantined messages received.
		/// </summary>
		public async Task<int> GetQuarantinedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Quarantined FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// Increment the number of quarantined messages processed.
		/// </summary>
		public async Task IncrementQuarantinedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "UPDATE spamstats SET Quarantined = Quarantined + 1 WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteScalarAsync();
		}

		/// <summary>
		/// The number of reported messages received.
		/// </summary>
		public async Task<int> GetReportedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Reported FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// Increment the number of reported messages processed.
		/// </summary>
		public async Task IncrementReportedAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "UPDATE spamstats SET Reported = Reported + 1 WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// The number of messages that failed with an error.
		/// </summary>
		public async Task<int> GetErrorAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT Error FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			return result != null ? Convert.ToInt32(result) : 0;
		}

		/// <summary>
		/// Increment the number of messages that failed with an error.
		/// </summary>
		public async Task IncrementErrorAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "UPDATE spamstats SET Error = Error + 1 WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// The date and time that stats were last reset.
		/// </summary>
		public async Task<DateTime> GetLastResetDateTimeAsync()
		{
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = "SELECT LastResetDateTime FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var result = await cmd.ExecuteScalarAsync();
			// DateTime.MinValue means no row was found for this name.
			return result != null ? Convert.ToDateTime(result) : DateTime.MinValue;
		}

		/// <summary>
		/// Reset the statistics.
		/// </summary>
		public async Task ResetAsync()
		{
			// The in-memory value and the stored value are set from the same timestamp, so they
			// stay equal after a reset.
			LastResetDateTime = DateTime.Now;
			using SqliteConnection conn = new(connString);
			await conn.OpenAsync();
			using SqliteCommand cmd = conn.CreateCommand();
			// Reported is cleared here too, even though it is not part of the processed total.
			cmd.CommandText = "UPDATE spamstats SET Passed = 0, Rejected = 0, Quarantined= 0, Reported = 0, Error = 0, LastResetDateTime = @lastReset WHERE Name = @name";
			cmd.Parameters.AddWithValue("@lastReset", LastResetDateTime);
			cmd.Parameters.AddWithValue("@name", Name);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Check if record exists in database.
		/// </summary>
		/// <param name="conn">The sqlite connection to use.</param>
		/// <returns>True if record exists, false otherwise.</returns>
		private bool RecordExists(SqliteConnection conn)
		{
			using SqliteCommand cmd = conn.CreateCommand();
			// Duplicate rows with the same name would give a count above 1. This method still
			// returns true, and every UPDATE would then touch all of them.
			cmd.CommandText = "SELECT Count() FROM spamstats WHERE Name = @name";
			cmd.Parameters.AddWithValue("@name", Name);
			var count = cmd.ExecuteScalar();
			return count != null && Convert.ToInt32(count) > 0;
		}

		/// <summary>
		/// Initialize item in database, if it does not exists.
		/// </summary>
		private void Initialize()
		{
			using SqliteConnection conn = new(connString);
			conn.Open();
			// Check and insert are two separate statements without a transaction. Two items
			// created at the same moment with the same name can both insert.
			if (!RecordExists(conn))
			{
				using SqliteCommand cmd = conn.CreateCommand();
				cmd.CommandText = "INSERT INTO spamstats (Name, Passed, Rejected, Quarantined, Reported, Error, LastResetDateTime) VALUES (@name, 0, 0, 0, 0, 0, @lastReset)";
				cmd.Parameters.AddWithValue("@name", Name);
				cmd.Parameters.AddWithValue("@lastReset", LastResetDateTime);
				cmd.ExecuteNonQuery();
			}
		}
	}
}

/*
 * Tracks repeated offenses per IP address in the SQLite autolockout table and turns them into
 * timed lockouts. HandleAutoLockout is called on each offense. It inserts a record on the first
 * one and counts later ones inside a window of TimePeriod minutes that starts at FirstOffense.
 * Once the count reaches ErrorCount it sets a lock lasting LockOutFor days and can report the
 * address to AbuseIPDB. IsLocked is the read side and updates the shared AutoLockout spam
 * statistics, while CleanUpAsync prunes stale rows at most once per resetDays, keeping its last
 * run date through the helpers. Every public method returns early, doing nothing, when the feature
 * is disabled.
 */
using qualetro.abuseipdb;
using qualetro.data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace qualetro.services
{
    /// <summary>
    /// Contains methods for <see cref="AutoLockout"/>
    /// </summary>
    public class AutoLockout :IAutoLockout
    {
        private readonly ILogger<IAutoLockout> _logger;
   
        private readonly IHelpers? _helpers;

        private readonly IAutoLockoutSettings _autoLockoutSettings;

        private readonly IAbuseIPDBHandler _abuseipDBHandler;

        private readonly IAbuseIPDbSettings _abSettings;

        /// <summary>
        /// Single connection shared by every query in this class; no method here opens or closes
        /// it, so it must already be open when any of them runs.
        /// </summary>
        private readonly SqliteConnection? _conn;

        /// <summary>
        /// Statistics entry looked up under the "AutoLockout" key once, at construction; only
        /// IsLocked updates it.
        /// </summary>
        private readonly SpamStatsItem spamStatsItem;

        /// <summary>
        /// Minimum number of days between two cleanups run by CleanUpAsync, fixed at 4 in the
        /// constructor.
        /// </summary>
        private readonly int resetDays;


        /// <summary>
        /// Constructor for <see cref="AutoLockout"/>
        /// </summary>
        public AutoLockout(ILogger<IAutoLockout> logger, IHelpers helpers, IAutoLockoutSettings autoLockoutSettings, IAbuseIPDBHandler abuseipDBHandler, IAbuseIPDbSettings abSettings, IServerStats serverStats, SqliteConnection conn)
        {
            _logger = logger;

            _helpers = helpers;

            _autoLockoutSettings = autoLockoutSettings;

            _abuseipDBHandler = abuseipDBHandler;

            _abSettings = abSettings;

            _conn = conn;

            spamStatsItem = serverStats.SpamStats["AutoLockout"];

            resetDays = 4;
        }

        /// <summary>
        /// Method for <see cref="AutoLockout"/>
        /// </summary>
        public async Task CleanUpAsync()
        {
          
            if (!_autoLockoutSettings.Enable)
            {
                _logger.LogInformation("Autolockout is not enabled");
                return;
            }

            DateTime lastResetDate = await _helpers.GetLastAutolockoutCleanupDateAsync();

            // Example: a last cleanup on day 10 at 09:00 with resetDays 4 means any call before
            // day 14 at 09:00 only logs the next allowed date and returns.
            if (lastResetDate.AddDays(resetDays) > DateTime.Now)
            {
                _logger.LogInformation("Last Autolockout reset was done on {LastReset}. Next - after {nextDate}.", lastResetDate, lastResetDate.AddDays(resetDays));
                return;
            }

            _logger.LogInformation("Cleaning AutoLockout database");


            using SqliteCommand cmd = _conn.CreateCommand();
            // A row is removed when its lock has expired, or when it is unlocked and its counting
            // window has run out. With TimePeriod 10, an unlocked record whose first offense is
            // more than ten minutes old goes, while a row whose lock is still in force stays.
            cmd.CommandText = "DELETE FROM autolockout WHERE (LockedOut=1 AND LockExpires<@CurrentDateTime) OR (LockedOut=0 AND FirstOffense<@ExpiredTime)";
            cmd.Parameters.AddWithValue("@CurrentDateTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@ExpiredTime", DateTime.Now.AddMinutes(-_autoLockoutSettings.TimePeriod));

            var rows = await cmd.ExecuteNonQueryAsync();

            _logger.LogInformation("Deleted {count} Autolockout records", rows);

            // The date is stored only after the delete returns, so if the delete throws, the next
            // call is still free to try again.
            await _helpers.SetLastAutolockoutCleanupDateAsync(DateTime.Now);
        }

        /// <summary>
        /// Method for <see cref="AutoLockout"/>
        /// </summary>
        public bool HandleAutoLockout(string ipAddress, string category = "15", string comment = "", bool report = true)
        {
            // Placeholder expiry for records that carry no lock; because it lies in the past,
            // IsLocked treats it as no lock.
            DateTime endDate = new(1980, 1, 1);

            if (!_autoLockoutSettings.Enable)
            {
                return false;
            }

            _logger.LogDebug("Handling AutoLockout for IP address {ipAddress}", ipAddress);

            //! Get the lockout record for this IP address

            AutoLockoutRec? autoLockoutRec = GetAutoLockoutRec(ipAddress);

            // A first offense is stored with count 1 and never locks at once, even when ErrorCount
            // is 1; the lock can come at the earliest on the second call.
            if (autoLockoutRec == null)
            {
                // Record not found.  Create a new one
                _logger.LogDebug("Record for the IP address {ipAddress} was not found. Will be inserting", ipAddress);
                autoLockoutRec = new AutoLockoutRec
                {
                    IPAddress = ipAddress,
                    FirstOffense = DateTime.Now,
                    OffenseCount = 1,
                    LockedOut = false,
                    LockExpires = endDate
                };

                InsertAutoLockoutRec(autoLockoutRec);

                return false;
            }

            bool lockedOut = false;

            // The window is measured from FirstOffense, not from the latest offense, so it does
            // not move forward as offenses arrive.
            if (autoLockoutRec.FirstOffense.AddMinutes(_autoLockoutSettings.TimePeriod) > DateTime.Now)
            {
                // Within period
                _logger.LogDebug("Within the offense period.  First offense {firstOffence}, now {now}, timePeriod {timePeriod}", autoLockoutRec.FirstOffense.ToString(), DateTime.Now.ToString(), _autoLockoutSettings.TimePeriod);

                autoLockoutRec.OffenseCount++;

                // Example with ErrorCount 3 and TimePeriod 10: an offense at 12:00 inserts count
                // 1, one at 12:03 gives count 2 and no lock, one at 12:05 gives 3 and locks. The
                // clamp holds the stored count at ErrorCount, so each further offense inside the
                // window re-enters the lock branch and pushes LockExpires forward from now.
                if (autoLockoutRec.OffenseCount > _autoLockoutSettings.ErrorCount)
                {
                    autoLockoutRec.OffenseCount = _autoLockoutSettings.ErrorCount;
                }

                _logger.LogDebug("Offenses: {offenses}", autoLockoutRec.OffenseCount);

                if (autoLockoutRec.OffenseCount >= _autoLockoutSettings.ErrorCount)
                {
                    // Lock
                    autoLockoutRec.LockedOut = true;

                    autoLockoutRec.LockExpires = DateTime.Now.AddDays(_autoLockoutSettings.LockOutFor);

                    _logger.LogDebug("Locking out until {lockedOut}", autoLockoutRec.LockExpires);

                    // A report needs report set, AbuseIPDB enabled and a category other than
                    // exactly "0", so passing "0" locks without reporting. The call is waited on
                    // synchronously, so this method does not return until the report completes,
                    // and a null response only skips the success log.
                    if ((report) && (_abSettings.Enable) && (string.Compare(category, "0") != 0))
                    {
                        _logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", ipAddress, category);

                        ReportResponse? resp = _abuseipDBHandler.ReportAddress(ipAddress, category, comment).Result;

                        if (resp != null)
                        {
                            _logger.LogDebug("Reporting to AbuseIPDB was successful {response}", resp.ToString());
                        }
                    }

                    lockedOut = true;
                }
                else
                {
                    _logger.LogDebug("{ipAddress} Offenses: {offenseCount} allowed {errorCount}", autoLockoutRec.IPAddress, autoLockoutRec.OffenseCount, _autoLockoutSettings.ErrorCount);
                }

                // Both the count-only outcome and the locking outcome are written back to the same
                // row by RecNo.
                UpdateAutoLockoutRec(autoLockoutRec);
            }
            else if (autoLockoutRec.LockExpires <= DateTime.Now)
            {
                // Information, but not a spammer.  Reset
                _logger.LogDebug("Not within a period.  Will be resetting the record for IP address {ipAddress}", ipAddress);

                // Outside the window, and with no lock in force, the record restarts as a fresh
                // first offense. This also clears an expired lock not yet removed by cleanup.
                autoLockoutRec.FirstOffense = DateTime.Now;

                autoLockoutRec.OffenseCount = 1;

                autoLockoutRec.LockedOut = false;

                autoLockoutRec.LockExpires = endDate;

                UpdateAutoLockoutRec(autoLockoutRec);
            }
            // True only on a call that sets or renews a lock. When the window has passed but a
            // lock is still in force, neither branch runs: the record stays unchanged and false is
            // returned until the lock runs out.
            return lockedOut;
        }

        /// <summary>
        /// Method for <see cref="AutoLockout"/>
        /// </summary>
        public bool IsLocked(string ipAddress, out DateTime lockExpires)
        {
            // Assigned before any return so the out value is always set; callers get this
            // placeholder when the feature is disabled or the address has no record.
            lockExpires = new(1980, 1, 1);

            if (!_autoLockoutSettings.Enable)
            {
                return false;
            }

            AutoLockoutRec? autoLockoutRec = GetAutoLockoutRec(ipAddress);

            if (autoLockoutRec == null)
            {
                // An unknown address counts as passed; Wait blocks until the counter update
                // finishes.
                spamStatsItem.IncrementPassedAsync().Wait();

                return false;
            }

            // The stored expiry is handed out even when it lies in the past, for example the 1980
            // placeholder of an unlocked record.
            lockExpires = autoLockoutRec.LockExpires;

            // Only LockExpires decides here; the LockedOut flag is not read. An existing record
            // without a lock in force increments neither counter.
            if (autoLockoutRec.LockExpires > DateTime.Now)
            {
                spamStatsItem.IncrementRejectedAsync().Wait();

                return true;
            }

            return false;
        }

        private AutoLockoutRec? GetAutoLockoutRec(string ipAddress)
        {
            using SqliteCommand cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT RecNo,IPAddress,FirstOffense,OffenseCount,LockedOut,LockExpires FROM autolockout WHERE IPAddress=@IpAddress";
            cmd.Parameters.AddWithValue("@IpAddress", ipAddress);

            using SqliteDataReader reader = cmd.ExecuteReader();
            // Only the first matching row is read, and any other row with the same address is
            // ignored. The stored address is trimmed of surrounding whitespace.
            if (reader.Read())
            {
                return new AutoLockoutRec
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    IPAddress = reader["IPAddress"].ToString().Trim(),
                    FirstOffense = Convert.ToDateTime(reader["FirstOffense"]),
                    OffenseCount = Convert.ToInt32(reader["OffenseCount"]),
                    LockedOut = Convert.ToBoolean(reader["LockedOut"]),
                    LockExpires = Convert.ToDateTime(reader["LockExpires"])
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Overwrites every column of the row identified by RecNo, so rec must carry the RecNo it
        /// was read with by GetAutoLockoutRec.
        /// </summary>
        private void UpdateAutoLockoutRec(AutoLockoutRec rec)
        {
            _logger.LogDebug("Updating record for {ipAddress}", rec.IPAddress);

            using SqliteCommand cmd = _conn.CreateCommand();
            cmd.CommandText = "UPDATE autolockout SET IPAddress=@IpAddress,FirstOffense=@FirstOffense,OffenseCount=@OffenseCount,LockedOut=@LockedOut,LockExpires=@LockExpires WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@IpAddress", rec.IPAddress);
            cmd.Parameters.AddWithValue("@FirstOffense", rec.FirstOffense);
            cmd.Parameters.AddWithValue("@OffenseCount", rec.OffenseCount);
            cmd.Parameters.AddWithValue("@LockedOut", rec.LockedOut);
            cmd.Parameters.AddWithValue("@LockExpires", rec.LockExpires);
            cmd.Parameters.AddWithValue("@RecNo", rec.RecNo);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// RecNo is left out of the insert and not read back, so rec keeps its default RecNo
        /// afterwards.
        /// </summary>
        private void InsertAutoLockoutRec(AutoLockoutRec rec)
        {
            using SqliteCommand cmd = _conn.CreateCommand();
            cmd.CommandText = "INSERT INTO autolockout (IPAddress,FirstOffense,OffenseCount,LockedOut,LockExpires) VALUES (@IpAddress,@FirstOffense,@OffenseCount,@LockedOut,@LockExpires)";
            cmd.Parameters.AddWithValue("@IpAddress", rec.IPAddress);
            cmd.Parameters.AddWithValue("@FirstOffense", rec.FirstOffense);
            cmd.Parameters.AddWithValue("@OffenseCount", rec.OffenseCount);
            cmd.Parameters.AddWithValue("@LockedOut", rec.LockedOut);
            cmd.Parameters.AddWithValue("@LockExpires", rec.LockExpires);

            cmd.ExecuteNonQuery();
        }

        public async Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync(string? filter = null)
        {
            if (!_autoLockoutSettings.Enable)
            {
                return new List<LockedOutIpAddress>();
            }

            _logger.LogDebug("Getting locked out IP addresses");

            var result = new List<LockedOutIpAddress>();

            using (var cmd = _conn.CreateCommand())
            {
                // The filter is bound to LIKE as given, without added wildcards, so callers supply
                // % or _ themselves; for example "192.168.%" matches every address starting with
                // 192.168. A null or empty filter drops the condition.
                string f = string.IsNullOrEmpty(filter) ? "" : "AND IPAddress LIKE @Filter"; 

                // Rows come back ordered by expiry, the soonest first.
                cmd.CommandText = $"SELECT RecNo,IPAddress,LockExpires FROM autolockout WHERE LockedOut=1 AND LockExpires>Date() {f} ORDER BY LockExpires";
                if (!string.IsNullOrEmpty(filter))
                {
                    cmd.Parameters.AddWithValue("@Filter", filter);
                }
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        result.Add(new LockedOutIpAddress
                        {
                            RecNo = Convert.ToInt32(reader["RecNo"]),
                            IPAddress = reader["IPAddress"].ToString().Trim(),
                            LockExpires = Convert.ToDateTime(reader["LockExpires"])
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the row whatever its lock state; an unknown RecNo deletes nothing.
        /// </summary>
        public async Task DeleteLockedOutIpAddressAsync(int recNo)
        {
            if (!_autoLockoutSettings.Enable)
            {
                return;
            }

            _logger.LogDebug("Deleting locked out IP address with RecNo {recNo}", recNo);

            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DELETE FROM autolockout WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);

            await cmd.ExecuteNonQueryAsync();
        }

        public async Task DeleteLockedOutIpAddressesAsync(List<int> recNos)
        {
            if (!_autoLockoutSettings.Enable)
            {
                return;
            }

            if (recNos == null || recNos.Count == 0)
            {
                return;
            }

            _logger.LogDebug("Deleting locked out IP addresses with RecNos {recNos}", string.Join(", ", recNos));

            using var cmd = _conn.CreateCommand();

            // One named parameter per id keeps the values out of the SQL text. Example: [5, 9]
            // gives "IN (@RecNo0, @RecNo1)" with 5 and 9 bound to those names; a null or empty
            // list has already returned without deleting.
            var idList = string.Join(", ", recNos.Select((r, i) => $"@RecNo{i}"));
            cmd.CommandText = $"DELETE FROM autolockout WHERE RecNo IN ({idList})";

            for (int i = 0; i < recNos.Count; i++)
            {
                cmd.Parameters.AddWithValue($"@RecNo{i}", recNos[i]);
            }

            await cmd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Row of the autolockout table as read and written by AutoLockout; RecNo is the key used for
    /// updates.
    /// </summary>
    internal class AutoLockoutRec
    {
        public int RecNo { get; set; }

        public DateTime FirstOffense { get; set; }

        public string IPAddress { get; set; }

        public int OffenseCount { get; set; }

        public bool LockedOut { get; set; }

        public DateTime LockExpires { get; set; }
    }

    /// <summary>
    /// Projection returned by GetLockedOutIpAddressesAsync; its RecNo is the value the delete
    /// methods expect.
    /// </summary>
    public class LockedOutIpAddress
    {
        public int RecNo { get; set; }

        public string IPAddress { get; set; }

        public DateTime LockExpires { get; set; }
    }
}

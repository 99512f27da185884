/*
 * Keeps a local SQLite record of VPN sessions, a single saved plan row and key/value settings, all
 * in usage_history.db under the user's local application data folder. One shared instance opens a
 * fresh connection for each operation and serializes database work with _dbLock. Writes from
 * EndSession, SavePlanInfo and SaveAppSetting run on thread-pool threads, while loads run on the
 * caller's thread. StartSession must come before EndSession, which turns the elapsed time and byte
 * totals into a usage row; after that the Records list is reloaded newest first and RecordsChanged
 * fires. If setup fails, the path is left empty and every database method quietly does nothing or
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace PQCvpn
{
    /// <summary>
    /// One stored session row; the Formatted properties derive display text from the raw numbers
    /// and never change them.
    /// </summary>
    public class UsageRecord
    {
        public long Id { get; set; }
        public long DurationSeconds { get; set; }
        public long BytesIn { get; set; }
        public long BytesOut { get; set; }
        public long TotalBytes { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Splits the seconds into whole hours, minutes and seconds and leaves out leading zero
        /// units: 3725 gives "1h 2m 5s", 125 gives "2m 5s" and 0 gives "0s".
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                long hours = DurationSeconds / 3600;
                long minutes = (DurationSeconds % 3600) / 60;
                long seconds = DurationSeconds % 60;

                if (hours > 0)
                {
                    return $"{hours}h {minutes}m {seconds}s";
                }
                else if (minutes > 0)
                {
                    return $"{minutes}m {seconds}s";
                }
                else
                {
                    return $"{seconds}s";
                }
            }
        }

        public string FormattedBytesIn
        {
            get
            {
                return FormatBytes(BytesIn);
            }
        }

        public string FormattedBytesOut
        {
            get
            {
                return FormatBytes(BytesOut);
            }
        }

        public string FormattedTotalBytes
        {
            get
            {
                return FormatBytes(TotalBytes);
            }
        }

        public string FormattedDate
        {
            get
            {
                // "g" is the current culture's short date plus short time, so the text varies with
                // the machine's locale.
                return CreatedAt.ToString("g");
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, then cuts (not rounds)
        /// to two decimals. 1536 gives "1.50 KB", 1023 stays "1023 B" with no decimals, and a value
        /// past 1024 TB stays in TB, such as "2048.00 TB". The decimal separator follows the
        /// current culture. Negative input never enters the loop and prints as whole bytes.
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            double truncated = Math.Truncate(len * 100) / 100;
            return order == 0 ? $"{(int)len} {sizes[order]}" : $"{truncated:F2} {sizes[order]}";
        }
    }

    public class UsageHistoryManager
    {
        private static readonly object _lock = new object();
        private static UsageHistoryManager? _instance;
        /// <summary>
        /// Builds the single instance on first use. The second null check inside the lock stops two
        /// threads that both saw null from each running the constructor.
        /// </summary>
        public static UsageHistoryManager Shared
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new UsageHistoryManager();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Replaced as a whole on every successful LoadRecords rather than edited in place, so a
        /// list a caller already holds keeps its old contents.
        /// </summary>
        public List<UsageRecord> Records { get; private set; } = new List<UsageRecord>();
        public event EventHandler? RecordsChanged;

        /// <summary>
        /// Empty when construction failed; each public database method checks this first and
        /// returns early.
        /// </summary>
        private readonly string _dbPath;
        private readonly object _dbLock = new object();
        /// <summary>
        /// Set by StartSession and cleared by EndSession, so null means no session is open and an
        /// EndSession without a StartSession records nothing. A second StartSession before
        /// EndSession moves the start time forward.
        /// </summary>
        private DateTime? _sessionStartTime;

        private UsageHistoryManager()
        {
            try
            {
                // Sets up the native SQLite provider used by Microsoft.Data.Sqlite; it has to run
                // before any SqliteConnection below is opened.
                SQLitePCL.Batteries_V2.Init();

                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string pqcVpnDir = Path.Combine(appDataPath, "PQCvpn");
                Directory.CreateDirectory(pqcVpnDir);
                _dbPath = Path.Combine(pqcVpnDir, "usage_history.db");

                // Order matters: the tables must exist before LoadRecords selects from
                // usage_history. No handler can be attached yet, so the RecordsChanged raised here
                // reaches nobody.
                OpenDatabase();
                CreateTable();
                LoadRecords();
            }
            catch (Exception)
            {
                // Any setup failure leaves the manager usable but inert: the empty path disables
                // storage and Records stays an empty list.
                _dbPath = string.Empty;
                Records = new List<UsageRecord>();
            }
        }

        private void OpenDatabase()
        {
            try
            {
                // Opening with this connection string creates the database file if it is missing;
                // the connection is closed again straight away.
                using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    connection.Open();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// IF NOT EXISTS lets each statement run on every start without touching existing tables or
        /// rows. A failure here is swallowed, so later queries against a missing table fail and are
        /// swallowed in turn.
        /// </summary>
        private void CreateTable()
        {
            try
            {
                using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    // created_at and updated_at hold Unix seconds written by this class.
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS usage_history (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        duration_seconds INTEGER NOT NULL,
                        bytes_in INTEGER NOT NULL,
                        bytes_out INTEGER NOT NULL,
                        total_bytes INTEGER NOT NULL,
                        created_at REAL NOT NULL
                    );
                ";
                    command.ExecuteNonQuery();

                    // Create user_plan table for storing plan info
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS user_plan (
                        id INTEGER PRIMARY KEY,
                        plan_name TEXT NOT NULL,
                        product_tier TEXT NOT NULL,
                        is_premium INTEGER NOT NULL DEFAULT 0,
                        daily_bytes_limit INTEGER NOT NULL,
                        daily_time_limit_seconds INTEGER NOT NULL,
                        updated_at REAL NOT NULL
                    );
                ";
                    command.ExecuteNonQuery();

                    // Create app_settings table for storing generic app settings
                    command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS app_settings (
                        key TEXT PRIMARY KEY,
                        value TEXT NOT NULL,
                        updated_at REAL NOT NULL
                    );
                ";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception) { }
        }

        public void StartSession()
        {
            _sessionStartTime = DateTime.Now;
        }

        /// <summary>
        /// The byte counts are the session's final totals as given by the caller. A row is written
        /// only when at least one whole second has passed, because TotalSeconds is cut to a whole
        /// number: 0.9 s gives 0 and is dropped, while 61.7 s is stored as 61.
        /// </summary>
        public void EndSession(ulong finalBytesIn, ulong finalBytesOut)
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return;
            }
            if (!_sessionStartTime.HasValue)
            {
                return;
            }

            DateTime endTime = DateTime.Now;
            long durationSeconds = (long)(endTime - _sessionStartTime.Value).TotalSeconds;
            long bytesIn = (long)finalBytesIn;
            long bytesOut = (long)finalBytesOut;
            long totalBytes = bytesIn + bytesOut;
            // Cleared before the write is queued, so a repeated EndSession call for the same
            // session stops at the check above.
            _sessionStartTime = null;

            if (durationSeconds > 0)
            {
                // The insert runs on a thread-pool thread, so EndSession returns before the row
                // exists, and RecordsChanged later fires on that background thread.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    InsertRecord(durationSeconds, bytesIn, bytesOut, totalBytes, endTime);
                });
            }
        }

        /// <summary>
        /// Reached only from EndSession, after its path check. createdAt is cast to DateTimeOffset,
        /// which uses the machine's current offset for a local DateTime, and is stored as Unix
        /// seconds; LoadRecords turns it back into local time.
        /// </summary>
        private void InsertRecord(long durationSeconds, long bytesIn, long bytesOut, long totalBytes, DateTime createdAt)
        {
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = @"
                        INSERT INTO usage_history (duration_seconds, bytes_in, bytes_out, total_bytes, created_at)
                        VALUES ($duration, $bytesIn, $bytesOut, $totalBytes, $createdAt);
                    ";
                        command.Parameters.AddWithValue("$duration", durationSeconds);
                        command.Parameters.AddWithValue("$bytesIn", bytesIn);
                        command.Parameters.AddWithValue("$bytesOut", bytesOut);
                        command.Parameters.AddWithValue("$totalBytes", totalBytes);
                        command.Parameters.AddWithValue("$createdAt", ((DateTimeOffset)createdAt).ToUnixTimeSeconds());
                        command.ExecuteNonQuery();

                        // Called while _dbLock is held. A C# lock is reentrant for the same
                        // thread, so the lock inside LoadRecords does not block here.
                        LoadRecords();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Rebuilds the whole list from disk, newest first; rows that share the same created_at
        /// second have no set order. Records and the event change only after every row reads
        /// without error, so an exception keeps the old list and raises nothing.
        /// </summary>
        public void LoadRecords()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return;
            }
            lock (_dbLock)
            {
                try
                {
                    var newRecords = new List<UsageRecord>();
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = @"
                        SELECT id, duration_seconds, bytes_in, bytes_out, total_bytes, created_at
                        FROM usage_history
                        ORDER BY created_at DESC;
                    ";

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var record = new UsageRecord
                                {
                                    Id = reader.GetInt64(0),
                                    DurationSeconds = reader.GetInt64(1),
                                    BytesIn = reader.GetInt64(2),
                                    BytesOut = reader.GetInt64(3),
                                    TotalBytes = reader.GetInt64(4),
                                    CreatedAt = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(5)).LocalDateTime
                                };
                                newRecords.Add(record);
                            }
                            Records = newRecords;
                            // Raised inside _dbLock on whichever thread called, which is a pool
                            // thread after an insert.
                            RecordsChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// An id that does not exist changes no row, but the list is still reloaded and
        /// RecordsChanged still fires.
        /// </summary>
        public void DeleteRecord(long id)
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return;
            }
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = "DELETE FROM usage_history WHERE id = $id;";
                        command.Parameters.AddWithValue("$id", id);
                        command.ExecuteNonQuery();
                        LoadRecords();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Empties only the session table; the plan row and the app settings stay.
        /// </summary>
        public void ClearAllRecords()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return;
            }
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = "DELETE FROM usage_history;";
                        command.ExecuteNonQuery();
                        LoadRecords();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Built from the in-memory Records, not the database, so it reflects the last successful
        /// load, newest first. Dates use the round-trip "o" format with offset, and the numbers are
        /// raw seconds and bytes, not the formatted strings. With no records it returns just the
        /// header line.
        /// </summary>
        public string ExportToCSV()
        {
            string csv = "Date,Duration,Bytes In,Bytes Out,Total Bytes\n";
            foreach (var r in Records)
            {
                string date = r.CreatedAt.ToString("o");
                csv += $"{date},{r.DurationSeconds},{r.BytesIn},{r.BytesOut},{r.TotalBytes}\n";
            }
            return csv;
        }

        /// <summary>
        /// Both totals are summed over Records on every read, so they follow the last load and take
        /// a pass over the list each time.
        /// </summary>
        public long TotalUsageBytes => Records.Sum(r => r.TotalBytes);
        public long TotalDurationSeconds => Records.Sum(r => r.DurationSeconds);

        public string FormattedTotalUsage
        {
            get
            {
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                double len = TotalUsageBytes;
                int order = 0;
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len /= 1024;
                }
                // Truncates like FormatBytes, so 1023.999 KB shows as 1023.99 KB.
                return order == 0 ? $"{(int)len} {sizes[order]}" : $"{Math.Truncate(len * 100) / 100:F2} {sizes[order]}";
            }
        }

        /// <summary>
        /// Seconds are dropped and there is no seconds unit: 3725 total seconds gives "1h 2m", and
        /// anything under a minute gives "0m".
        /// </summary>
        public string FormattedTotalDuration
        {
            get
            {
                long hours = TotalDurationSeconds / 3600;
                long minutes = (TotalDurationSeconds % 3600) / 60;
                return hours > 0 ? $"{hours}h {minutes}m" : $"{minutes}m";
            }
        }

        // MARK: - Plan Persistence

        public void SavePlanInfo(UsageLimitsData data)
        {
            // Returns without writing when storage is disabled or the response lacked plan or
            // limits. Otherwise the write is queued, so a LoadPlanInfo call right after may still
            // read the previous row.
            if (string.IsNullOrEmpty(_dbPath) || data.Plan == null || data.Limits == null)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_dbLock)
                {
                    try
                    {
                        using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                        {
                            connection.Open();
                            var command = connection.CreateCommand();
                            // The fixed id 1 with INSERT OR REPLACE keeps user_plan at a single
                            // row, which each save overwrites.
                            command.CommandText = @"
                            INSERT OR REPLACE INTO user_plan (id, plan_name, product_tier, is_premium, daily_bytes_limit, daily_time_limit_seconds, updated_at)
                            VALUES (1, $planName, $productTier, $isPremium, $bytesLimit, $timeLimit, $updatedAt);
                        ";
                            command.Parameters.AddWithValue("$planName", data.Plan.Name);
                            command.Parameters.AddWithValue("$productTier", data.Plan.ProductTier);
                            command.Parameters.AddWithValue("$isPremium", data.Plan.IsPremium ? 1 : 0);
                            command.Parameters.AddWithValue("$bytesLimit", data.Limits.DailyBytesLimit);
                            command.Parameters.AddWithValue("$timeLimit", data.Limits.DailyTimeLimitSeconds);
                            command.Parameters.AddWithValue("$updatedAt", DateTimeOffset.Now.ToUnixTimeSeconds());
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Reads that single row on the caller's thread. Null means storage is disabled, nothing
        /// has been saved yet, or the read failed. is_premium is stored as 0 or 1 and read back as
        /// a bool.
        /// </summary>
        public (string Name, string ProductTier, bool IsPremium, long DailyBytesLimit, long DailyTimeLimitSeconds)? LoadPlanInfo()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return null;
            }
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = "SELECT plan_name, product_tier, is_premium, daily_bytes_limit, daily_time_limit_seconds FROM user_plan WHERE id = 1;";

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string name = reader.GetString(0);
                                string tier = reader.GetString(1);
                                bool isPremium = reader.GetInt32(2) == 1;
                                long bytesLimit = reader.GetInt64(3);
                                long timeLimit = reader.GetInt64(4);
                                return (name, tier, isPremium, bytesLimit, timeLimit);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Upsert queued to the thread pool: key is the primary key, so saving an existing key
        /// replaces its value. Queued saves are serialized by _dbLock but run in whatever order the
        /// pool picks them up.
        /// </summary>
        public void SaveAppSetting(string key, string value)
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (_dbLock)
                {
                    try
                    {
                        using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                        {
                            connection.Open();
                            var command = connection.CreateCommand();
                            command.CommandText = @"
                            INSERT OR REPLACE INTO app_settings (key, value, updated_at)
                            VALUES ($key, $value, $updatedAt);
                        ";
                            command.Parameters.AddWithValue("$key", key);
                            command.Parameters.AddWithValue("$value", value);
                            command.Parameters.AddWithValue("$updatedAt", DateTimeOffset.Now.ToUnixTimeSeconds());
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Runs on the caller's thread and returns null for disabled storage, an unknown key or a
        /// failed read.
        /// </summary>
        public string? LoadAppSetting(string key)
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                return null;
            }
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SqliteConnection($"Data Source={_dbPath}"))
                    {
                        connection.Open();
                        var command = connection.CreateCommand();
                        command.CommandText = "SELECT value FROM app_settings WHERE key = $key;";
                        command.Parameters.AddWithValue("$key", key);

                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return reader.GetString(0);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Stored as Unix seconds text. A DateTime of Utc kind converts directly, while Local or
        /// Unspecified is read with the machine's local offset. Fractions of a second are lost.
        /// </summary>
        public void SaveCertExpiration(DateTime date)
        {
            string dateString = ((DateTimeOffset)date).ToUnixTimeSeconds().ToString();
            SaveAppSetting("cert_expires_at", dateString);
        }

        /// <summary>
        /// Returns local time, or null when the setting is missing, empty or not a whole number.
        /// </summary>
        public DateTime? GetCertExpiration()
        {
            string? dateString = LoadAppSetting("cert_expires_at");
            if (string.IsNullOrEmpty(dateString))
            {
                return null;
            }
            if (long.TryParse(dateString, out long seconds))
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
            }
            return null;
        }

        /// <summary>
        /// Stored under the "tos_content" key, queued like any other SaveAppSetting call, so
        /// GetToSContent straight after may return the old text.
        /// </summary>
        public void SaveToSContent(string content)
        {
            SaveAppSetting("tos_content", content);
        }

        public string? GetToSContent()
        {
            return LoadAppSetting("tos_content");
        }
    }
}

/*
 * Keeps a queue of DisplayQueueItem records in a SQLite file with one row per MessageId, and
 * offers batch insert, update, delete, read-all and existence checks over it. The constructor only
 * fixes the file path and creates its folder. Initialize must run before the data methods, because
 * it creates the file and the DisplayQueue table. Each data method opens its own short-lived
 * connection inside a lock on _dbLock, and logs most database failures, returning false or an
 * empty or partial list instead of throwing. Dispose waits briefly for that lock, then clears
 * SQLite connection pools so the file handle can be let go.
 */
namespace Evritra.MessagingPlugin.Providers
{
    using global::PluginUtilities;
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// _dbLock belongs to each instance, so two providers pointed at the same file are not
    /// serialized against each other; only calls on one instance are.
    /// </summary>
    public class MessageDataProvider : IDataProvider<DisplayQueueItem>, IDisposable
    {
        /// <summary>
        /// Full path to messagedata.db, fixed in the constructor and used for the folder check,
        /// file creation and the connection string.
        /// </summary>
        private readonly string _databasePath;
        /// <summary>
        /// Shared by every method; Version=3 selects the SQLite 3 file format, and each call opens
        /// a new connection from it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Lets Dispose(bool) run its work once; a second Dispose call finds it set and returns at
        /// once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Monitor lock around all database work; Monitor is reentrant, so WriteItems can call
        /// ItemExists while already holding it without blocking itself.
        /// </summary>
        private readonly object _dbLock = new object();

        /// <summary>
        /// A null or empty dataDirectory selects
        /// LocalApplicationData\Evritra\UDC\plugin-data\&lt;plugin GUID&gt;; either way the file
        /// name is messagedata.db. No database I/O happens here.
        /// </summary>
        public MessageDataProvider(string dataDirectory = null)
        {
            if (string.IsNullOrEmpty(dataDirectory))
            {
                var appDataPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evritra", "UDC", "plugin-data", MessagingPlugin.MessagePluginGuid);

                _databasePath = Path.Combine(appDataPath, "messagedata.db");
            }
            else
            {
                _databasePath = Path.Combine(dataDirectory, "messagedata.db");
            }

            _connectionString = $"Data Source={_databasePath};Version=3;";
            // The folder must exist before Initialize calls CreateFile; if creating it fails, that
            // is only logged and Initialize later returns false.
            EnsureDirectoryExists();
        }

        /// <summary>
        /// CreateDirectory also builds any missing parent folders; exceptions such as access errors
        /// are logged and swallowed, so the constructor never throws from here.
        /// </summary>
        private void EnsureDirectoryExists()
        {
            try
            {
                var directory = Path.GetDirectoryName(_databasePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    PluginHostSingleton.LogDebug($"Created directory for database: {directory}", nameof(EnsureDirectoryExists));
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError($"Failed to create directory: {ex.Message}", nameof(EnsureDirectoryExists));
            }
        }

        /// <summary>
        /// Can be called more than once: the file is created only when absent and the table only if
        /// it does not exist, so existing rows are kept. Returns false after logging on any
        /// failure.
        /// </summary>
        public bool Initialize()
        {
            lock (_dbLock)
            {
                try
                {
                    if (!File.Exists(_databasePath))
                    {
                        SQLiteConnection.CreateFile(_databasePath);
                        PluginHostSingleton.LogDebug($"Created database file: {_databasePath}", nameof(Initialize));
                    }

                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        // MessageId is both UNIQUE and the primary key, so each id has at most one
                        // row, which INSERT OR REPLACE in WriteItems relies on. AddedToQueueTime
                        // is the only nullable column and is stored as text; DelayedByPolicyLogged
                        // defaults to 0.
                        using (var command = new SQLiteCommand(@"
                            CREATE TABLE IF NOT EXISTS DisplayQueue (
                                MessageId TEXT NOT NULL UNIQUE,
                                Priority INTEGER NOT NULL,
                                Category TEXT NOT NULL,
                                Score INTEGER NOT NULL,
                                DelayedByPolicyLogged INTEGER DEFAULT 0,
                                AddedToQueueTime TEXT,
                                PRIMARY KEY (MessageId)
                            )", connection))
                        {
                            command.ExecuteNonQuery();
                        }

                        PluginHostSingleton.LogDebug("Database initialized successfully", nameof(Initialize));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to initialize database: {ex.Message}", nameof(Initialize));
                    return false;
                }
            }
        }

        /// <summary>
        /// Null or empty input counts as success with nothing written. The sequence is enumerated
        /// several times (Any, two Count calls and the foreach), so a lazily built sequence is
        /// evaluated again each time.
        /// </summary>
        public virtual bool WriteItems(IEnumerable<DisplayQueueItem> items)
        {
            if (items == null || !items.Any())
            {
                PluginHostSingleton.LogDebug("No items to write", nameof(WriteItems));
                return true;
            }

            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        PluginHostSingleton.LogDebug($"Writing {items.Count()} items to DisplayQueue (batch)", nameof(WriteItems));

                        // All inserts share one transaction: either every new row of the batch is
                        // committed or none is.
                        using (var transaction = connection.BeginTransaction())
                        {
                            try
                            {
                                var query = @"
                                    INSERT OR REPLACE INTO DisplayQueue 
                                    (MessageId, Priority, Category, Score, DelayedByPolicyLogged, AddedToQueueTime)
                                    VALUES (@MessageId, @Priority, @Category, @Score, @DelayedByPolicyLogged, @AddedToQueueTime)";

                                // Items with a null or empty MessageId are skipped without a log;
                                // a null element throws when MessageId is read, which rolls back
                                // the whole batch and yields false.
                                foreach (var item in items)
                                {
                                    if (!string.IsNullOrEmpty(item.MessageId))
                                    {
                                        // ItemExists opens its own connection, so it only sees
                                        // rows committed before this batch; ids already stored are
                                        // left untouched rather than overwritten. An id repeated
                                        // inside one batch passes this check both times, so for a
                                        // batch [A, A'] with A absent, A is inserted and then
                                        // replaced by A'.
                                        if (ItemExists(item.MessageId))
                                        {
                                            PluginHostSingleton.LogDebug($"Item {item.MessageId} already exists in DisplayQueue, skipping.", nameof(WriteItems));

                                            continue;
                                        }

                                        using (var command = new SQLiteCommand(query, connection))
                                        {
                                            command.Parameters.AddWithValue("@MessageId", item.MessageId);
                                            command.Parameters.AddWithValue("@Priority", item.Priority);
                                            // Category is NOT NULL in the table, so a null value
                                            // is stored as an empty string.
                                            command.Parameters.AddWithValue("@Category", item.Category ?? string.Empty);
                                            command.Parameters.AddWithValue("@Score", item.Score);
                                            command.Parameters.AddWithValue("@DelayedByPolicyLogged", item.DelayedByPolicyLogged);
                                            // A missing time becomes the current UTC time in ISO
                                            // 8601 form with milliseconds and a trailing Z; the
                                            // invariant culture keeps digits and separators
                                            // independent of the machine locale.
                                            command.Parameters.AddWithValue("@AddedToQueueTime", item.AddedToQueueTime ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
                                            command.ExecuteNonQuery();
                                        }
                                    }
                                }

                                transaction.Commit();
                                PluginHostSingleton.LogDebug($"Wrote {items.Count()} items to DisplayQueue", nameof(WriteItems));
                                return true;
                            }
                            catch
                            {
                                // Rolls back, then rethrows so the outer catch logs the error and
                                // returns false.
                                transaction.Rollback();
                                throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to write items: {ex.Message}", nameof(WriteItems));
                    return false;
                }
            }
        }

        /// <summary>
        /// Overwrites all five columns of an existing row and never inserts. Returns true only when
        /// a row matched; a missing row, an invalid item and a database error all return false, so
        /// callers cannot tell them apart.
        /// </summary>
        public bool UpdateItem(DisplayQueueItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.MessageId))
            {
                PluginHostSingleton.LogError("Cannot update with null messageId or item", nameof(UpdateItem));
                return false;
            }

            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        PluginHostSingleton.LogDebug($"Attempting to update item: {item.MessageId}", nameof(UpdateItem));

                        var query = @"
                            UPDATE DisplayQueue 
                            SET Priority = @Priority, 
                                Category = @Category, 
                                Score = @Score, 
                                DelayedByPolicyLogged = @DelayedByPolicyLogged,
                                AddedToQueueTime = @AddedToQueueTime
                            WHERE MessageId = @MessageId";

                        using (var command = new SQLiteCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@MessageId", item.MessageId);
                            command.Parameters.AddWithValue("@Priority", item.Priority);
                            command.Parameters.AddWithValue("@Category", item.Category ?? string.Empty);
                            command.Parameters.AddWithValue("@Score", item.Score);
                            command.Parameters.AddWithValue("@DelayedByPolicyLogged", item.DelayedByPolicyLogged);
                            // A null AddedToQueueTime here replaces the stored time with now, so a
                            // caller wanting to keep the original queue time must pass it back,
                            // for example from ReadAllItems.
                            command.Parameters.AddWithValue("@AddedToQueueTime", item.AddedToQueueTime ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));

                            var rowsAffected = command.ExecuteNonQuery();
                            if (rowsAffected > 0)
                            {
                                PluginHostSingleton.LogDebug($"Updated item in DisplayQueue: {item.MessageId}", nameof(UpdateItem));

                                return true;
                            }
                            else
                            {
                                PluginHostSingleton.LogDebug($"No item found to update: {item.MessageId}", nameof(UpdateItem));

                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to update item: {ex.Message}", nameof(UpdateItem));
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true only when a row was removed; an unknown id returns false and logs at debug
        /// level, not as an error.
        /// </summary>
        public virtual bool DeleteItem(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                PluginHostSingleton.LogError("Cannot delete with null or empty messageId", nameof(DeleteItem));
                return false;
            }

            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        PluginHostSingleton.LogDebug($"Attempting to delete item: {messageId}", nameof(DeleteItem));

                        var query = "DELETE FROM DisplayQueue WHERE MessageId = @MessageId";
                        using (var command = new SQLiteCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@MessageId", messageId);

                            var rowsAffected = command.ExecuteNonQuery();
                            if (rowsAffected > 0)
                            {
                                PluginHostSingleton.LogDebug($"Deleted item from DisplayQueue: {messageId}", nameof(DeleteItem));
                                return true;
                            }
                            else
                            {
                                PluginHostSingleton.LogDebug($"No item found to delete: {messageId}", nameof(DeleteItem));
                                return false;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to delete item: {ex.Message}", nameof(DeleteItem));
                    return false;
                }
            }
        }

        /// <summary>
        /// Removes every row but keeps the table; returns true even when it was already empty
        /// (rowsAffected is 0).
        /// </summary>
        public virtual bool DeleteAllItems()
        {
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        PluginHostSingleton.LogDebug("Attempting to delete all items from DisplayQueue", nameof(DeleteAllItems));

                        var query = "DELETE FROM DisplayQueue";
                        using (var command = new SQLiteCommand(query, connection))
                        {
                            var rowsAffected = command.ExecuteNonQuery();

                            PluginHostSingleton.LogDebug($"Deleted all {rowsAffected} items from DisplayQueue", nameof(DeleteAllItems));

                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to delete all items: {ex.Message}", nameof(DeleteAllItems));
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns rows ordered by Score ascending, so the lowest score comes first; rows with
        /// equal scores come back in no guaranteed order.
        /// </summary>
        public virtual IEnumerable<DisplayQueueItem> ReadAllItems()
        {
            lock (_dbLock)
            {
                // The list is created before the try, so a failure partway through returns the
                // rows read so far, and a failure before reading returns an empty list; the result
                // is never null.
                var items = new List<DisplayQueueItem>();

                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        PluginHostSingleton.LogDebug("Reading all items from DisplayQueue", nameof(ReadAllItems));

                        var query = "SELECT MessageId, Priority, Category, Score, DelayedByPolicyLogged, AddedToQueueTime FROM DisplayQueue ORDER BY Score ASC";
                        using (var command = new SQLiteCommand(query, connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only column 5 is checked for DBNull because it is the only
                                // nullable column; Category is NOT NULL, so GetString on it does
                                // not meet a null. Integer columns are read as Int32.
                                items.Add(new DisplayQueueItem
                                {
                                    MessageId = reader.GetString(0),
                                    Priority = reader.GetInt32(1),
                                    Category = reader.GetString(2),
                                    Score = reader.GetInt32(3),
                                    DelayedByPolicyLogged = reader.GetInt32(4),
                                    AddedToQueueTime = reader.IsDBNull(5) ? null : reader.GetString(5)
                                });
                            }
                        }
                    }

                    PluginHostSingleton.LogDebug($"Read {items.Count} items from DisplayQueue", nameof(ReadAllItems));
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to read all items: {ex.Message}", nameof(ReadAllItems));
                }

                return items;
            }
        }

        /// <summary>
        /// An empty id returns false without a query; database errors also return false, so false
        /// means either absent or not known.
        /// </summary>
        public bool ItemExists(string messageId)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return false;
            }
            lock (_dbLock)
            {
                try
                {
                    using (var connection = new SQLiteConnection(_connectionString))
                    {
                        connection.Open();

                        var query = "SELECT COUNT(*) FROM DisplayQueue WHERE MessageId = @MessageId";
                        using (var command = new SQLiteCommand(query, connection))
                        {
                            command.Parameters.AddWithValue("@MessageId", messageId);

                            // SQLite returns COUNT(*) as a 64-bit integer, which arrives boxed as
                            // long, so the unboxing cast must be to long and not int.
                            var count = (long)command.ExecuteScalar();
                            return count > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginHostSingleton.LogError($"Failed to check if item exists: {ex.Message}", nameof(ItemExists));
                    return false;
                }
            }
        }

        /// <summary>
        /// Same as Dispose; provided as a second name for shutting the provider down.
        /// </summary>
        public void Close()
        {
            Dispose();
        }

        /// <summary>
        /// Finalization is suppressed because the managed cleanup has already run.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup runs only when disposing is true; on the finalizer path only the flag is set,
        /// since logging and pool clearing touch other objects that may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        PluginHostSingleton.LogDebug("MessageDataProvider: Initiating shutdown", nameof(Dispose));

                        // Give any ongoing operations a chance to complete
                        var lockTaken = false;
                        try
                        {
                            // Waits up to five seconds for a call holding _dbLock to finish, then
                            // continues either way. The lock is released at once, so it does not
                            // stop later calls from starting.
                            lockTaken = Monitor.TryEnter(_dbLock, TimeSpan.FromSeconds(5));
                            if (lockTaken)
                            {
                                PluginHostSingleton.LogDebug("MessageDataProvider: All database operations completed", nameof(Dispose));
                            }
                            else
                            {
                                PluginHostSingleton.LogDebug("MessageDataProvider: Timeout waiting for database operations to complete", nameof(Dispose));
                            }
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(_dbLock);
                            }
                        }

                        // Force SQLite to release all connections and file handles
                        try
                        {
                            // ClearAllPools is static and closes pooled connections for every
                            // SQLite connection string in the process, not just this provider's
                            // file.
                            SQLiteConnection.ClearAllPools();
                            PluginHostSingleton.LogDebug("MessageDataProvider: Cleared all SQLite connection pools", nameof(Dispose));
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"MessageDataProvider: Exception clearing connection pools: {ex.Message}", nameof(Dispose));
                        }

                        // Wait for pending finalizers so remaining SQLite connections are closed
                        try
                        {
                            // Blocks until objects already queued for finalization have run their
                            // finalizers, letting any SQLite connections among them close their
                            // handles; it does not itself start a collection.
                            GC.WaitForPendingFinalizers();

                            PluginHostSingleton.LogDebug("MessageDataProvider: Forced GC collection to finalize SQLite connections", nameof(Dispose));
                        }
                        catch (Exception ex)
                        {
                            PluginHostSingleton.LogError($"MessageDataProvider: Exception during GC collection: {ex.Message}", nameof(Dispose));
                        }

                        PluginHostSingleton.LogDebug("MessageDataProvider disposed successfully", nameof(Dispose));
                    }
                    catch (Exception ex)
                    {
                        PluginHostSingleton.LogError($"Error during MessageDataProvider disposal: {ex.Message}", nameof(Dispose));
                    }
                }

                // Set on both the disposing and finalizer paths.
                _disposed = true;
            }
        }

        /// <summary>
        /// Exceptions are swallowed because one escaping a finalizer would end the process;
        /// Dispose(false) only sets the flag.
        /// </summary>
        ~MessageDataProvider()
        {
            try
            {
                Dispose(false);
            }
            catch
            {
            }
        }
    }
}

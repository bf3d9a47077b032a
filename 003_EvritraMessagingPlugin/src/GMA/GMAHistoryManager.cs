/*
 * Copies a SQLite message-history database and an XML config from one folder under the per-user
 * local application-data directory into a second folder, then answers questions from those copies.
 * It reports how often a given marketing message was displayed, which marketing messages were
 * displayed inside a time window, and whether a message id sits in the config's revoked list.
 * CopyGMAFiles has to run first for the readers to find anything. Each reader logs and returns 0,
 * an empty list or false when its copy is missing or its read fails. GetGMATimeStamps builds on
 * the windowed query, and the displayed-count and latest-timestamp methods build on
 * GetGMATimeStamps.
 */
using PluginUtilities;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.XPath;
using Evritra.MessagingPlugin.Utils;
using Evritra.MessagingPlugin.Providers;

namespace Evritra.MessagingPlugin.GMA
{
    public class GMAHistoryManager
    {
        /// <summary>
        /// All four paths below are relative and are joined to this folder at each use, so the
        /// source files and their copies share the same per-user root.
        /// </summary>
        private readonly string _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private readonly string _gmaHistoryFilePath = @"Evritra\Vantage\AddinData\GenericMessagingAddin\db\MessagingHistory.sqlite";
        private readonly string _gmaConfigFilePath = @"Evritra\Vantage\AddinData\GenericMessagingAddin\Msgs\Digest\config.xml";
        /// <summary>
        /// The two target paths are the only locations the reader methods open; the source paths
        /// are used only as copy sources.
        /// </summary>
        private readonly string _gmaHistoryTargetFilePath = @"Evritra\UDC\46C44A27-EAAD-4593-9AA0-8FA0F87BF955\GMAMessagingHistory.sqlite";
        private readonly string _gmaConfigTargetFilePath = @"Evritra\UDC\46C44A27-EAAD-4593-9AA0-8FA0F87BF955\GMAConfig.xml";

        public void CopyGMAFiles()
        {
            PluginHostSingleton.LogDebug("Copying the GMA Files", nameof(CopyGMAFiles));

            // The database and the config are copied by two separate calls, database first, each
            // from its source path to its target path.
            FileWrapper.GetInstance().CopyFileWithRollback(Path.Combine(_localAppData, _gmaHistoryFilePath), Path.Combine(_localAppData, _gmaHistoryTargetFilePath));
            FileWrapper.GetInstance().CopyFileWithRollback(Path.Combine(_localAppData, _gmaConfigFilePath), Path.Combine(_localAppData, _gmaConfigTargetFilePath));
        }

        /// <summary>
        /// Counts history rows where the given id was 'Displayed' and its information row has
        /// PreferenceType 'Marketing', and records any positive count through
        /// MessagingRegistryManager. For example, three Displayed rows for one id return 3 and
        /// record 3, while an unknown id, a missing database or a failing query returns 0 and
        /// records nothing.
        /// </summary>
        public virtual int GetDisplayedCount(string messageId)
        {
            PluginHostSingleton.LogDebug("Getting the GMA Display count for " + messageId, nameof(GetDisplayedCount));
            int displayedCount = 0;
            
            string databaseFile = Path.Combine(_localAppData, _gmaHistoryTargetFilePath);
            if (!FileWrapper.Instance.Exists(databaseFile))
            {
                PluginHostSingleton.LogError($"Database file not found at {databaseFile}", nameof(GetDisplayedCount));
                return displayedCount;
            }
            // Version=3 selects the SQLite 3 format in the System.Data.SQLite connection string.
            string connectionString = $@"Data Source={databaseFile};Version=3;";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    string query = @"SELECT count(mh.MessageID)
                                        FROM MessageHistory mh
                                        INNER JOIN MessageInformation mi ON mh.MessageId = mi.MessageId
                                        WHERE mh.ActionType = 'Displayed' 
                                        AND mh.MessageId = @MessageId
                                        AND mi.PreferenceType = 'Marketing'";

                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        // The id is bound as a parameter instead of being concatenated into the
                        // SQL text.
                        cmd.Parameters.AddWithValue("@MessageId", messageId);
                        // ExecuteScalar yields the single count value, which SQLite returns as a
                        // 64-bit integer, and Convert.ToInt32 narrows it to int.
                        displayedCount = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("An error occurred in Get GMA DisplayedCount: " + ex.Message, nameof(GetDisplayedCount));
            }

            // Recording has its own try block, so a registry failure is logged without touching
            // the count already read, and a zero count, including one left by a query error, is
            // never recorded.
            try
            {
                MessagingRegistryManager msgRegistryManager = UtilityProvider.Instance.Get<MessagingRegistryManager>();
                if (displayedCount > 0)
                {
                    msgRegistryManager.RecordGMAToastDisplayCount(messageId, displayedCount);
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("An error occurred while saving GMA History: " + ex.Message, nameof(GetDisplayedCount));
            }

            PluginHostSingleton.LogDebug($"GMA DisplayedCount for {messageId} is {displayedCount}", nameof(GetDisplayedCount));
            return displayedCount;
        }

        /// <summary>
        /// Returns (id, raw occurrence text) pairs for displayed marketing rows whose occurrence
        /// parses as a date at or after now minus days. The query fetches every such row and the
        /// window is applied in code, and rows whose text does not parse are dropped without a log
        /// entry. With days = 7, a row from two days ago is kept and one from ten days ago is
        /// dropped. An id appears once per displayed row, so repeats are possible.
        /// </summary>
        public virtual List<(string MessageId, string Occurrence)> GetDisplayedGMAMarketingMessages(double days)
        {
            var gmaMessageIds = new List<(string, string)>();

            string databaseFile = Path.Combine(_localAppData, _gmaHistoryTargetFilePath);
            if (!File.Exists(databaseFile))
            {
                PluginHostSingleton.LogError($"Database file not found at {databaseFile}", nameof(GetDisplayedGMAMarketingMessages));
                return gmaMessageIds;
            }

            string connectionString = $@"Data Source={databaseFile};Version=3;";
            string query = @"SELECT mh.MessageId, mh.Occurance
                                FROM MessageHistory mh
                                INNER JOIN MessageInformation mi ON mh.MessageId = mi.MessageId
                                WHERE mh.ActionType = 'Displayed'
                                AND mi.PreferenceType = 'Marketing'";

            try
            {
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand(query, conn))
                    {
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            // The cutoff is computed once, before any row is read, so every row is
                            // compared with the same instant.
                            DateTime utcCutoff = DateTime.UtcNow.AddDays(-days);
                            if (!reader.HasRows)
                            {
                                PluginHostSingleton.LogDebug("Query returned no rows.", nameof(GetDisplayedGMAMarketingMessages));
                            }
                            while (reader.Read())
                            {
                                string messageId = reader["MessageId"].ToString();
                                string occurrence = reader["Occurance"].ToString();

                                if (DateTime.TryParse(occurrence, out DateTime occurrenceTime)
                                    && occurrenceTime >= utcCutoff)
                                {
                                    gmaMessageIds.Add((messageId, occurrence));
                                }
                            }
                            foreach (var item in gmaMessageIds)
                            {
                                PluginHostSingleton.LogDebug($"MessageId: {item.Item1}, Occurrence: {item.Item2}", nameof(GetDisplayedGMAMarketingMessages));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an error the method still returns the pairs collected before the failure.
                PluginHostSingleton.LogError("An error occurred: " + ex.Message, nameof(GetDisplayedGMAMarketingMessages));
            }
            return gmaMessageIds;
        }

        /// <summary>
        /// Looks inside every RevokedItemList element of the copied config for an Item child whose
        /// id attribute equals messageId, ignoring case. Element names are matched by local name,
        /// so namespaces on them do not matter, but the attribute must be named exactly id. A
        /// missing file, XML that fails to load, or no match all return false.
        /// </summary>
        public virtual bool IsMessageIdRevoked(string messageId)
        {
            PluginHostSingleton.LogDebug("Checking if messageId " + messageId + " is revoked by GMA", nameof(IsMessageIdRevoked));

            string configFilePath = Path.Combine(_localAppData, _gmaConfigTargetFilePath);
            try
            {
                if (!File.Exists(configFilePath))
                {
                    PluginHostSingleton.LogDebug("Config XML file not found.", nameof(IsMessageIdRevoked));
                    return false;
                }
                PluginHostSingleton.LogDebug("Config XML file found", nameof(IsMessageIdRevoked));

                XDocument xmlDoc = XDocument.Load(configFilePath);

                var revokedItems = xmlDoc.Descendants()
                                         .Where(e => e.Name.LocalName == "RevokedItemList")
                                         .SelectMany(list => list.Elements().Where(e => e.Name.LocalName == "Item"));

                foreach (var item in revokedItems)
                {
                    var idAttr = item.Attribute("id");
                    if (idAttr != null && idAttr.Value.Equals(messageId, StringComparison.OrdinalIgnoreCase))
                    {
                        PluginHostSingleton.LogDebug($"MessageId {messageId} is revoked by GMA.", nameof(IsMessageIdRevoked));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginHostSingleton.LogError("An error occurred in IsMessageIdRevoked: " + ex.Message, nameof(IsMessageIdRevoked));
            }
            PluginHostSingleton.LogDebug($"MessageId {messageId} is not revoked by GMA.", nameof(IsMessageIdRevoked));
            return false;
        }

        /// <summary>
        /// Turns the windowed marketing-display pairs into parsed dates, one per displayed row, in
        /// the order the query returned them.
        /// </summary>
        public virtual List<DateTime> GetGMATimeStamps(TimeSpan windowPeriod)
        {
            // Fractional days are kept, e.g. 36 hours gives a 1.5-day window.
            double days = windowPeriod.TotalDays;
            var gmaMessageTimeStamps = GetDisplayedGMAMarketingMessages(days);
            var timeStamps = new List<DateTime>();

            foreach (var messageIdAndTimeStamp in gmaMessageTimeStamps)
            {
                PluginHostSingleton.LogDebug($"{MethodBase.GetCurrentMethod().Name}::GMA message Id: {messageIdAndTimeStamp.Item1}" +
                    $" time stamp : {messageIdAndTimeStamp.Item2}", nameof(GetGMATimeStamps));

                // The occurrence strings are parsed a second time here, as
                // GetDisplayedGMAMarketingMessages parsed them, so every entry it kept is returned
                // with the same date.
                if (DateTime.TryParse(messageIdAndTimeStamp.Item2, out DateTime result))
                {
                    timeStamps.Add(result);
                }
            }
            return timeStamps;
        }

        /// <summary>
        /// Counts displayed rows, not distinct messages: two displays of one id inside the window
        /// give 2.
        /// </summary>
        public int GetGMAMessageDisplayedCount(TimeSpan windowPeriod)
        {
            List<DateTime> timeStamps = GetGMATimeStamps(windowPeriod);
            PluginHostSingleton.LogDebug($"{MethodBase.GetCurrentMethod().Name}::GMA message displayed count : {timeStamps.Count}" +
                $" in window period : {windowPeriod}", nameof(GetGMAMessageDisplayedCount));
            return timeStamps.Count;
        }

        /// <summary>
        /// Gives the most recent display time inside the window, or null when the window holds
        /// none.
        /// </summary>
        public DateTime? GetGMALatestTimestamp(TimeSpan windowPeriod)
        {
            List<DateTime> timeStamps = GetGMATimeStamps(windowPeriod);
            if (timeStamps == null || timeStamps.Count == 0)
            {
                return null;
            }
            // Sorting with b.CompareTo(a) orders newest first, so 09:00, 17:00, 12:00 becomes
            // 17:00, 12:00, 09:00 and index 0 is the latest.
            timeStamps.Sort((a, b) => b.CompareTo(a));
            return timeStamps[0];
        }
    }
}

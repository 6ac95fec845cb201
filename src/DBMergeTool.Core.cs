/*
 * Merges selected databases from a source device backup into a target backup, one database type at
 * a time. CopyDBWhileMergeData walks the chosen types and calls MergeDBRecords for each, then
 * raises MergeDataResultEvent with the outcome. MergeDBRecords picks the source and target file
 * names for the type and the two iOS versions, and opens both SQLite files. It runs the
 * type-specific merge inside one transaction on the target and commits only if that merge reported
 * no error. For bookmarks, the helpers below insert rows first and then refresh folder_ancestors,
 * the root num_children and generations on the same target command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;
using ToolsHelper.SysLog;
namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// File names inside a backup folder, joined to the source or target backup path with
        /// Path.Combine to reach each SQLite database.
        /// </summary>
        private const string MESSAGE_DB_NAME = "3d0d7e5fb2ce288813306e4d4636395e047a3d28";
        private const string CONTACT_DB_NAME = "31bb7ba8914766d4ba40d6dfb6113c8b614be442";
        private const string CONTACT_HEADER_DB_NAME = "cd6702cea29fe89cf280a76794405adb17f9a0ee";
        private const string NOTE_DB_NAME = "ca3bc056d4da0bbf88b5fb3be254f3b7147e639c";
        private const string NEW_NOTE_DB_NAME = "4f98687d8ab0d6d1a371110e6b7300f6e465bef2";
        private const string OLD_CALLHISTORY_DB_NAME = "2b2b0084a1bc3a5ac8c27afdf14afb42c61a19ca";
        private const string NEW_CALLHISTORY_DB_NAME = "5a4935c78a5255723f707230a451d79c540d2741";
        private const string CALENDAR_DB_NAME = "2041457d5fe04d39d0ab481178355df6781e6858";
        private const string VOICE_DB_NAME = "992df473bbb9e132f4b3b6e4d33f72171e97bc7a";
        private const string BOOKMARK_DB_NAME = "d1f062e2da26192a6625d968274bfda8d07821e4";
        /// <summary>
        /// Major-version thresholds. Comparisons append ".0" because System.Version rejects a
        /// single-component string such as "9".
        /// </summary>
        private const string MIN_IOS9_VERSION = "9";
        private const string MIN_IOS8_VERSION = "8";
        private const string MIN_IOS7_VERSION = "7";
        private const string MIN_IOS6_VERSION = "6";
        private const string MIN_IOS5_VERSION = "5";
        /// <summary>
        /// Static copies of the last versions passed to MergeDBRecords. They are shared by every
        /// instance and overwritten on each call.
        /// </summary>
        private static string sIOSVersion;
        private static string tIOSVersion;

        #region 消息通知

        public event MessageNotificationHandler MessageNotificationEvent;

        public event MergeDataResultHandler MergeDataResultEvent;

        #endregion

        /// <summary>
        /// Each selected type gets its own merge call and its own result event, so one failing type
        /// does not stop the others. After the loop, voice mail and message records are handled
        /// again through overloads keyed on the first character of the source version. That happens
        /// whatever types were selected.
        /// </summary>
        public void CopyDBWhileMergeData(CloneBaseModel mergeBaseModel)
        {
            LogMessager.WriteInfo("SelectedBackupDBs Count:" + mergeBaseModel.SelectedBackupDBs.Count().ToString());
            foreach (BackupDataBaseEnum tableType in mergeBaseModel.SelectedBackupDBs)
            {
                try
                {
                    // A new empty key list for every type, so keys gathered while merging one
                    // database do not carry into the next.
                    sourceTableKeyList = new List<int>();
                    bool isSuc = MergeDBRecords(sourceTableKeyList, mergeBaseModel.SourceBackupPath, mergeBaseModel.TargetBackupPath, mergeBaseModel.SourceIOSVersion, mergeBaseModel.TargetIOSVersion, tableType);

                    if (MergeDataResultEvent != null)
                    {
                        MergeDataResultEvent(tableType, isSuc);
                    }
                }
                catch (Exception ex)
                {
                    // Anything MergeDBRecords throws, such as a failure to open a file, ends up
                    // here and is reported as a failed merge for this type only.
                    LogMessager.WriteInfo("MergeDBRecordsMethod Ocured Errow!" + string.Format("{0}，{1}", ex.StackTrace.ToString(), ex.Message));
                    if (MergeDataResultEvent != null)
                    {
                        MergeDataResultEvent(tableType, false);
                    }
                }

            }
            MergeVoiceMailRecords(mergeBaseModel.SourceIOSVersion.Substring(0, 1), mergeBaseModel.SourceBackupPath);
            CopyMessageRecords(mergeBaseModel.SourceIOSVersion.Substring(0, 1), mergeBaseModel.SourceBackupPath, mergeBaseModel.TargetBackupPath);
        }

        /// <summary>
        /// Returns false when the type-specific merge throws; in that case the target transaction
        /// is not committed. Exceptions raised while choosing paths or opening connections are not
        /// caught here and reach the caller. Both version strings must parse as System.Version with
        /// at least major.minor, or the comparisons throw.
        /// </summary>
        public static bool MergeDBRecords(List<int> sourceTableKeyList, string sourceBackupPath, string targetBackupPath, string sourceIOSVersion, string targetIOSVersion, BackupDataBaseEnum backupDatabaseType)
        {
            string minIosVersion = "";
            string sourceDatabaseFilePath = "";
            string targetDatabaseFilePath = "";
            string targetDBName = "";
            LogMessager.WriteInfo("----Step----:Merge start");
            bool resultStats = true;
            sIOSVersion = sourceIOSVersion;
            tIOSVersion = targetIOSVersion;
            // The whole versions are compared, but only the first character of the lower one is
            // kept. For example, source "8.4" and target "9.1" give Version 8.4 < 9.1, so
            // minIosVersion becomes "8".
            if (new Version(sIOSVersion) < new Version(tIOSVersion))
            {
                minIosVersion = sIOSVersion.Substring(0, 1);
            }
            else
            {
                minIosVersion = tIOSVersion.Substring(0, 1);
            }

            switch (backupDatabaseType)
            {
                case BackupDataBaseEnum.Message:
                    sourceDatabaseFilePath = Path.Combine(sourceBackupPath, MESSAGE_DB_NAME);
                    targetDatabaseFilePath = Path.Combine(targetBackupPath, MESSAGE_DB_NAME);
                    targetDBName = MESSAGE_DB_NAME;
                    break;
                case BackupDataBaseEnum.Contacts:
                    sourceDatabaseFilePath = Path.Combine(sourceBackupPath, CONTACT_DB_NAME);
                    targetDatabaseFilePath = Path.Combine(targetBackupPath, CONTACT_DB_NAME);
                    targetDBName = CONTACT_DB_NAME;
                    break;
                // From version 9.0 on, notes may be in either of two files. The newer file is
                // opened and VerifyIsUpgrade decides whether it is used; otherwise the older notes
                // file is used. The same test is done separately for source and target, so they
                // can end up with different files.
                case BackupDataBaseEnum.Notes:
                    if (new Version(sourceIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                    {
                        sourceDatabaseFilePath = Path.Combine(sourceBackupPath, NEW_NOTE_DB_NAME);
                        string strConn = "Data Source=" + sourceDatabaseFilePath + ";Version=3;Foreign Keys=False;";
                        bool isUpgrade = false;
                        using (SQLiteConnection conn = new SQLiteConnection(strConn))
                        {
                            conn.Open();

                            using (SQLiteCommand cmd = new SQLiteCommand(conn))
                            {
                                isUpgrade = VerifyIsUpgrade(cmd);
                            }

                            conn.Close();
                        }

                        if (!isUpgrade)
                        {
                            sourceDatabaseFilePath = Path.Combine(sourceBackupPath, NOTE_DB_NAME);
                        }
                    }
                    else
                    {
                        sourceDatabaseFilePath = Path.Combine(sourceBackupPath, NOTE_DB_NAME);
                    }

                    // targetDBName follows whichever notes file is finally chosen, because it is
                    // used after the transaction to name the file passed to
                    // UpdateTargetBackupItemMBDBFile.
                    if (new Version(targetIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                    {
                        targetDatabaseFilePath = Path.Combine(targetBackupPath, NEW_NOTE_DB_NAME);
                        targetDBName = NEW_NOTE_DB_NAME;

                        bool isUpgrade = false;
                        string strConn = "Data Source=" + targetDatabaseFilePath + ";Version=3;Foreign Keys=False;";
                        using (SQLiteConnection conn = new SQLiteConnection(strConn))
                        {
                            conn.Open();

                            using (SQLiteCommand cmd = new SQLiteCommand(conn))
                            {
                                isUpgrade = VerifyIsUpgrade(cmd);
                            }

                            conn.Close();
                        }

                        if (!isUpgrade)
                        {
                            targetDatabaseFilePath = Path.Combine(targetBackupPath, NOTE_DB_NAME);
                            targetDBName = NOTE_DB_NAME;
                        }
                    }
                    else
                    {
                        targetDatabaseFilePath = Path.Combine(targetBackupPath, NOTE_DB_NAME);
                        targetDBName = NOTE_DB_NAME;
                    }
                    break;
                // Call history uses one file name before 8.0 and another from 8.0 on, chosen
                // independently for source and target. For example, a 7.1 source paired with an
                // 8.2 target reads the old file and writes the new one.
                case BackupDataBaseEnum.CallHistory:
                    if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                    {
                        sourceDatabaseFilePath = Path.Combine(sourceBackupPath, NEW_CALLHISTORY_DB_NAME);
                    }
                    else
                    {
                        sourceDatabaseFilePath = Path.Combine(sourceBackupPath, OLD_CALLHISTORY_DB_NAME);
                    }

                    if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                    {
                        targetDatabaseFilePath = Path.Combine(targetBackupPath, NEW_CALLHISTORY_DB_NAME);
                        targetDBName = NEW_CALLHISTORY_DB_NAME;
                    }
                    else
                    {
                        targetDatabaseFilePath = Path.Combine(targetBackupPath, OLD_CALLHISTORY_DB_NAME);
                        targetDBName = OLD_CALLHISTORY_DB_NAME;
                    }
                    break;
                case BackupDataBaseEnum.Calendar:
                    sourceDatabaseFilePath = Path.Combine(sourceBackupPath, CALENDAR_DB_NAME);
                    targetDatabaseFilePath = Path.Combine(targetBackupPath, CALENDAR_DB_NAME);
                    targetDBName = CALENDAR_DB_NAME;
                    break;
                case BackupDataBaseEnum.VoiceMail:
                    sourceDatabaseFilePath = Path.Combine(sourceBackupPath, VOICE_DB_NAME);
                    targetDatabaseFilePath = Path.Combine(targetBackupPath, VOICE_DB_NAME);
                    targetDBName = VOICE_DB_NAME;
                    break;
                case BackupDataBaseEnum.Bookmarks:
                    sourceDatabaseFilePath = Path.Combine(sourceBackupPath, BOOKMARK_DB_NAME);
                    targetDatabaseFilePath = Path.Combine(targetBackupPath, BOOKMARK_DB_NAME);
                    targetDBName = BOOKMARK_DB_NAME;
                    break;
            }

            // Foreign keys are turned off on both connections, so inserts are not blocked by
            // references that cannot be resolved yet while merging.
            string sourceConnStr = "Data Source=" + sourceDatabaseFilePath + ";Version=3;Foreign Keys=False;";
            string targetConnStr = "Data Source=" + targetDatabaseFilePath + ";Version=3;Foreign Keys=False;";
            LogMessager.WriteInfo("source conn str:" + sourceConnStr);
            LogMessager.WriteInfo("target conn str:" + targetConnStr);
            LogMessager.WriteInfo("min ios version:" + minIosVersion);
            using (SQLiteConnection sourceConn = new SQLiteConnection(sourceConnStr))
            {
                sourceConn.Open();

                using (SQLiteConnection targetConn = new SQLiteConnection(targetConnStr))
                {
                    targetConn.Open();

                    // The transaction covers only the target connection. If resultStats is false,
                    // the transaction is disposed without Commit, and the inserts made by the
                    // merge are rolled back.
                    using (SQLiteTransaction trans = targetConn.BeginTransaction())
                    {
                        switch (backupDatabaseType)
                        {
                            case BackupDataBaseEnum.Message:
                                // Message merging receives the first character of each version on
                                // its own, as well as the lowest version, since it takes the
                                // source and target versions separately.
                                string sourceIosVersionNum = sourceIOSVersion.Substring(0, 1);
                                string targetIosVersionNum = targetIOSVersion.Substring(0, 1);
                                try
                                {
                                    DBMergeTool.MergeSMSRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion, sourceBackupPath, targetBackupPath, sourceIosVersionNum, targetIosVersionNum);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer Message DB ex:" + ex.StackTrace.ToString() + ex.Message);
                                }
                                break;
                            case BackupDataBaseEnum.Contacts:
                                
                                try
                                {
                                    // The int map returned by the contact merge is passed on to
                                    // MergeContactHeaders. Then the contact header file is passed
                                    // to UpdateTargetBackupItemMBDBFile, separately from the file
                                    // updated after the transaction.
                                    Dictionary<int, int> siblingIDOriginalNewMapping = DBMergeTool.MergeContactRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion);
                                    DBMergeTool.MergeContactHeaders(siblingIDOriginalNewMapping, sourceBackupPath, targetBackupPath, minIosVersion);
                                    UpdateTargetBackupItemMBDBFile(targetBackupPath, CONTACT_HEADER_DB_NAME);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer Contact DB ex:" + ex.StackTrace.ToString() + ex.Message);

                                }
                                break;
                            case BackupDataBaseEnum.Notes:
                                try
                                {
                                    DBMergeTool.MergeNoteRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion, sourceBackupPath, targetBackupPath);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer Note DB ex:" + ex.StackTrace.ToString() + ex.Message);

                                }
                                break;
                            case BackupDataBaseEnum.CallHistory:

                                try
                                {
                                    DBMergeTool.MergeCallHistoryRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion, sourceIOSVersion, targetIOSVersion, sourceBackupPath, targetBackupPath);
                                    UpdateTargetBackupItemMBDBFile(targetBackupPath, CONTACT_DB_NAME);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer CallHistory DB ex:" + ex.StackTrace.ToString() + ex.Message);

                                }
                                break;
                            case BackupDataBaseEnum.Calendar:
                                
                                try
                                {
                                    DBMergeTool.MergeCalendarRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer Calendar DB ex:" + ex.StackTrace.ToString() + ex.Message);

                                }
                                break;
                            case BackupDataBaseEnum.VoiceMail:
                                
                                try
                                {
                                    DBMergeTool.MergeVoiceMailRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer VoiceMail DB ex:" + ex.StackTrace.ToString() + ex.Message);
                                }
                                break;
                            case BackupDataBaseEnum.Bookmarks:
                                try
                                {
                                    DBMergeTool.MergeBookmarkRecords(sourceTableKeyList, sourceConn, targetConn, minIosVersion);
                                }
                                catch (Exception ex)
                                {
                                    resultStats = false;
                                    LogMessager.WriteInfo("-----Error-----:Merge transfer Bookmark DB ex:" + ex.StackTrace.ToString() + ex.Message);

                                }
                                break;
                        }
                        // Every case catches its own exception and only clears resultStats, so
                        // control always reaches this point after a merge step.
                        if (resultStats)
                        {
                            trans.Commit();
                        }
                    }
                }
            }

            // This runs whether or not the merge committed, using the target file name picked in
            // the first switch. For a type not listed in that switch, it gets an empty name.
            UpdateTargetBackupItemMBDBFile(targetBackupPath, targetDBName);
            return resultStats;
        }

        /// <summary>
        /// Does nothing when the key list is null. InsertBookmarkRecord starts from id 0. The
        /// folder, child-count and generation updates run only when it returns a non-empty map.
        /// Errors are logged and rethrown so that MergeDBRecords marks the bookmark merge as failed
        /// and skips the commit.
        /// </summary>
        private static void MergeBookmarkRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            if (sourceTableKeyList != null)
            {
                LogMessager.WriteInfo("----Step----:Merge bookmark start");
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        try
                        {
                            // The returned map pairs ints, and its keys are later looked up as ids
                            // in the target bookmarks table.
                            Dictionary<int, int> sourceTargetBookmarkIDs = InsertBookmarkRecord(0, sourceCmd, targetCmd, minIosVersion);
                            if (sourceTargetBookmarkIDs != null && sourceTargetBookmarkIDs.Count > 0)
                            {
                                InsertFolder_ancestorRecords(sourceTargetBookmarkIDs, targetCmd);
                                UpdateBookmarkNumChildrenColumn(targetCmd);
                                UpdateGenerationTable(targetCmd);
                            }
                        }
                        catch (Exception e)
                        {
                            LogMessager.WriteInfo("----error----:Merge bookmark error:" + e.StackTrace.ToString() + e.Message);
                            throw;
                        }

                    }
                }
                LogMessager.WriteInfo("----Step----:Merge Bookmark finished");
            }
        }

        /// <summary>
        /// Copies every title word row of source bookmark item to the target under newID. One
        /// insert runs per source row, in the order the reader returns them. It replaces the
        /// CommandText of both shared commands, so callers must set their own text again before
        /// reusing them.
        /// </summary>
        private static void InsertBookmarkTitleWordsRecord(int item, int newID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            sourceCmd.CommandText = "SELECT word, word_index FROM bookmark_title_words where bookmark_id=@bookmark_id;";
            targetCmd.CommandText = @"insert into bookmark_title_words(bookmark_id,word,word_index)values(@bookmark_id,@word,@word_index)";

            sourceCmd.Parameters.AddWithValue("@bookmark_id", item);
            using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@bookmark_id", newID);
                    targetCmd.Parameters.AddWithValue("@word", sourceReader["word"]);
                    targetCmd.Parameters.AddWithValue("@word_index", sourceReader["word_index"]);
                    targetCmd.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Sets every row of generations to the highest bookmark id in the target. For example, if
        /// ids run up to 57, generation becomes 57. On an empty bookmarks table, max(id) returns
        /// NULL, which arrives as DBNull, and no update is made.
        /// </summary>
        private static void UpdateGenerationTable(SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "select max(id) from bookmarks";
            object val = targetCmd.ExecuteScalar();
            // The update text is set before the null check, so on an empty table the command is
            // left holding this statement without running it.
            targetCmd.CommandText = "update generations set generation=@generation";
            if (val != DBNull.Value)
            {
                targetCmd.Parameters.AddWithValue("@generation", Convert.ToInt32(val));
                targetCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// For each key in the map, reads that bookmark row from the target. Rows whose type is 1
        /// are collected as id to parent, with a NULL id or parent stored as 0. One
        /// folder_ancestors row is then inserted per collected pair. For example, a type 1 row with
        /// id 42 and parent 5 becomes the pair (42, 5).
        /// </summary>
        private static void InsertFolder_ancestorRecords(Dictionary<int, int> sourceTargetBookmarkIDs, SQLiteCommand targetCmd)
        {
            if (sourceTargetBookmarkIDs != null && sourceTargetBookmarkIDs.Count == 0)
            {
                return;
            }
            Dictionary<int, int> sourceTargetFolder_ancestorIDs = new Dictionary<int, int>();
            foreach (KeyValuePair<int, int> kvp in sourceTargetBookmarkIDs)
            {
                targetCmd.CommandText = "select id,parent,type from bookmarks where id=@id";
                targetCmd.Parameters.AddWithValue("@id", kvp.Key);
                using (SQLiteDataReader reader = targetCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (Convert.ToInt32(reader["type"]) == 1)
                        {
                            int id = reader["id"] == DBNull.Value ? 0 : Convert.ToInt32(reader["id"]);
                            int parent = reader["parent"] == DBNull.Value ? 0 : Convert.ToInt32(reader["parent"]);
                            // Each lookup is by a single id key, so the same id is collected at
                            // most once and Add does not meet a duplicate key.
                            sourceTargetFolder_ancestorIDs.Add(id, parent);
                        }
                    }
                }
            }

            // When no looked-up row has type 1, no folder_ancestors rows are written.
            if (sourceTargetFolder_ancestorIDs.Count > 0)
            {
                targetCmd.CommandText = "insert into folder_ancestors(folder_id,ancestor_id)values(@folder_id,@ancestor_id)";
                foreach (KeyValuePair<int, int> item in sourceTargetFolder_ancestorIDs)
                {
                    targetCmd.Parameters.AddWithValue("@folder_id", item.Key);
                    targetCmd.Parameters.AddWithValue("@ancestor_id", item.Value);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sets num_children of the row with id 0 to the number of rows whose parent is 0, minus 2.
        /// For example, seven such rows give 5. It runs after the inserts, so it counts the rows
        /// just merged.
        /// </summary>
        private static void UpdateBookmarkNumChildrenColumn(SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "update bookmarks set num_children=(select count(id)-2 from bookmarks where parent=0) where id=0";
            targetCmd.ExecuteNonQuery();
        }
    }
}

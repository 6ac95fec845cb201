/*
 * Copies iOS backup databases into the application data folder and merges voicemail and calendar
 * rows from a source SQLite database into a target one. The file-copy methods put the source
 * voicemail database and both message databases under a Backup folder in the application data
 * path. The voicemail merge first collects the source rowids, then re-reads each row and inserts
 * it into the target inside one transaction. The calendar merge first copies or maps the shared
 * Identity, Store, Calendar and Category tables. Then, for each source CalendarItem, it inserts
 * the item and rewrites that item's dependent rows so they point at the new target rowid. All
 * insert helpers share the two command objects passed in and set CommandText before each use, so
 * they run strictly one after another, and the iOS version strings choose which column layout is
 * read and written.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.IO;
using ToolsHelper.Tool;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// 备份语音邮件数据库至APP路径
        /// </summary>
        /// <param name="sourceIosVersion">源ios版本号</param>
        /// <param name="sourceBackupPath">源备份路径</param>
        private static void MergeVoiceMailRecords(string sourceIosVersion, string sourceBackupPath)
        {
           // The copy runs only for the two listed version strings; any other value returns
           // without touching the file system.
           if ((sourceIosVersion == MIN_IOS8_VERSION) || (sourceIosVersion == MIN_IOS9_VERSION))
            { 
                // The source database path is the backup folder joined with VOICE_DB_NAME; when
                // that file is absent, no folder is created and nothing is copied.
                string voiceMailDBName=System.IO.Path.Combine( sourceBackupPath,VOICE_DB_NAME);
                if(File.Exists(voiceMailDBName))
                {
                    // The copy destination is built under the application data path as
                    // Backup\VoiceMail\voicemail.db, one folder level at a time.
                    string appPath = CommonTools.GetAPPDATAPath();
                    string backPath = "";
                    backPath = Path.Combine(appPath, "Backup");
                    // The Exists check only skips the call; each level must exist before the next
                    // one and the file copy can succeed.
                    if (!Directory.Exists(backPath))
                    {
                        Directory.CreateDirectory(backPath);
                    }
                    string voiceMailPath = System.IO.Path.Combine(backPath,"VoiceMail");
                    if (!Directory.Exists(voiceMailPath))
                    {
                        Directory.CreateDirectory(voiceMailPath);
                    }
                    string sFile = System.IO.Path.Combine(voiceMailPath, "voicemail.db");
                    // Overwrite is true, so a voicemail.db left by an earlier run is replaced
                    // instead of raising an IOException.
                    System.IO.File.Copy(voiceMailDBName, sFile, true);
                }
            }
        }
        /// <summary>
        /// 短信备份，将源和目标短信数据库备份到app路径下
        /// </summary>
        /// <param name="sourceIosVersion"></param>
        /// <param name="sourceBackupPath"></param>
        /// <param name="targetBackupPath"></param>
        private static void CopyMessageRecords(string sourceIosVersion, string sourceBackupPath, string targetBackupPath)
        {
            // Source and target databases share the file name MESSAGE_DB_NAME and differ only by
            // the backup folder they live in.
            string sourceDBName = System.IO.Path.Combine(sourceBackupPath, MESSAGE_DB_NAME);//源数据库
            string targetDBName = System.IO.Path.Combine(targetBackupPath, MESSAGE_DB_NAME);//目标数据库
            //源数据库路径
            string appPath = CommonTools.GetAPPDATAPath();
            // Both copies go into the same Backup\Message folder under the application data path,
            // which is created if missing.
            string sPath = "";
            sPath = Path.Combine(appPath, "Backup");
            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
            string messageSourcePath = System.IO.Path.Combine(sPath, "Message");
            if (!Directory.Exists(messageSourcePath))
            {
                Directory.CreateDirectory(messageSourcePath);
            }
            // The source copy is named sms.db and the target copy targetsms.db, so the two can sit
            // in one folder without one replacing the other.
            string sourceFile = System.IO.Path.Combine(messageSourcePath, "sms.db");

            //目标数据库路径
            string targetFile = System.IO.Path.Combine(messageSourcePath, "targetsms.db");
            //备份源数据库至APP路径
            if (File.Exists(sourceDBName))
            {
                // Each copy is independent: if only one of the two databases exists, only that one
                // is copied, and an earlier copy with the same name is overwritten.
                System.IO.File.Copy(sourceDBName, sourceFile, true);
            }
            if (File.Exists(targetDBName))
            {
                System.IO.File.Copy(targetDBName, targetFile, true);
            }
        }
        /// <summary>
        /// 语音邮件数据合并
        /// </summary>
        /// <param name="sourceTableKeyList"></param>
        /// <param name="sourceConn"></param>
        /// <param name="targetConn"></param>
        /// <param name="minIosVersion">当前高版本ios版本号</param>
        private static void MergeVoiceMailRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            // A null list skips the whole merge, including both log lines; a non-null list is
            // appended to, so any keys the caller already put in it are processed too.
            if (sourceTableKeyList != null)
            {
                using (SQLiteCommand sourceGetAllRowIDCmd = new SQLiteCommand(sourceConn))
                {
                    // All rowids are read up front and this reader is closed before the per-row
                    // loop, so the loop's own readers never overlap with it.
                    sourceGetAllRowIDCmd.CommandText = "select rowid from voicemail";
                    using (SQLiteDataReader reader = sourceGetAllRowIDCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sourceTableKeyList.Add(reader.GetInt32(0));
                        }
                    }
                }
                LogMessager.WriteInfo("----Step----:Merge voice mail start");
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        // One transaction on the target connection covers every inserted voicemail
                        // row: either all of them are committed at the end, or all are rolled back
                        // on the first failure.
                        using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                        {

                            foreach (int item in sourceTableKeyList)
                            {
                                try
                                {
                                    // Each row is fetched by its rowid on its own; a rowid that
                                    // yields no row is simply skipped.
                                    sourceCmd.CommandText = "SELECT ROWID, remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags FROM voicemail where rowid=@rowid;";
                                    sourceCmd.Parameters.AddWithValue("@rowid", item);
                                    //通过Reader 读取源表出全部记录 
                                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            // ROWID is selected but left out of the insert, so the
                                            // target assigns a fresh rowid and existing target
                                            // rows keep theirs. For example, source rowid 3 may
                                            // become target rowid 41.
                                            targetCmd.CommandText = "insert into voicemail( remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags )\r\n                                        values( @remote_uid, @date, @token, @sender, @callback_num, @duration, @expiration, @trashed_date, @flags )";
                                            // Column values are passed through exactly as read,
                                            // including DBNull for null columns.
                                            targetCmd.Parameters.AddWithValue("@remote_uid", reader["remote_uid"]);
                                            targetCmd.Parameters.AddWithValue("@date", reader["date"]);
                                            targetCmd.Parameters.AddWithValue("@token", reader["token"]);
                                            targetCmd.Parameters.AddWithValue("@sender", reader["sender"]);
                                            targetCmd.Parameters.AddWithValue("@callback_num", reader["callback_num"]);
                                            targetCmd.Parameters.AddWithValue("@duration", reader["duration"]);
                                            targetCmd.Parameters.AddWithValue("@expiration", reader["expiration"]);
                                            targetCmd.Parameters.AddWithValue("@trashed_date", reader["trashed_date"]);
                                            targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                                            targetCmd.ExecuteNonQuery();

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogMessager.WriteInfo("----error----:Merge voice mail error:" + ex.StackTrace.ToString() + ex.Message);
                                    // Rollback discards the rows inserted earlier in this loop,
                                    // and the rethrow hands the error to the caller.
                                    transaction.Rollback();
                                    //insert voice mail record error
                                    throw;
                                }
                            }
                            // Commit is reached only when no row threw, and it makes all the
                            // inserted voicemail rows visible together.
                            transaction.Commit();
                        }
                    }
                }
                LogMessager.WriteInfo("----Step----:Merge VoiceMail finished");
            }

        }
        /// <summary>
        /// 合并日历记录
        /// </summary>
        /// <param name="sourceTableKeyList"></param>
        /// <param name="sourceConn"></param>
        /// <param name="targetConn"></param>
        /// <param name="minIosVersion"></param>
        private static void MergeCalendarRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            // sourceTableKeyList must be non-null here because Add is called on it; every
            // CalendarItem rowid of the source is appended to it.
            using (SQLiteCommand sourceGetAllRowIDCmd = new SQLiteCommand(sourceConn))
            {
                sourceGetAllRowIDCmd.CommandText = "select rowid from CalendarItem";
                using (SQLiteDataReader reader = sourceGetAllRowIDCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        sourceTableKeyList.Add(reader.GetInt32(0));
                    }
                }
            }
            LogMessager.WriteInfo("----Step----:Merge calendar start");
            //insert calendar item record
            if (sourceTableKeyList != null)
            {
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        //insert Identity Record
                        if (minIosVersion != MIN_IOS5_VERSION)
                        {
                            InsertIdentityTable(sourceCmd, targetCmd);
                        }
                        //insert Store Record
                        Dictionary<int, int> sourceTargetStoreIDs = InsertStoreTable(sourceCmd, targetCmd, minIosVersion);
                        //insert Calendar Record
                        Dictionary<int, int> sourceTargetCalendarIDs = InsertCalendarTable(sourceCmd, targetCmd, sourceTargetStoreIDs, minIosVersion);
                        //insert Category Record
                        Dictionary<int, int> sourceTargetCategoryIDs = InsertCategoryTable(sourceCmd, targetCmd);
                        //insert calendarItem
                        foreach (int item in sourceTableKeyList)
                        {
                            try
                            {
                                int targetItemID = InsertCalendarItemRecord(item, sourceTargetCalendarIDs, sourceCmd, targetCmd, minIosVersion);
                                // ScheduledTaskCache rows are copied only for the iOS 7, 8 and 9
                                // version strings.
                                if ((minIosVersion == MIN_IOS7_VERSION) || (minIosVersion == MIN_IOS8_VERSION) || (minIosVersion == MIN_IOS9_VERSION))
                                {
                                    InsertScheduledTaskCacheRecord(item, targetItemID, sourceCmd, targetCmd);
                                }
                                // This call comes after the item insert because the occurrence and
                                // alarm helpers look up the target calendar through the newly
                                // inserted CalendarItem row.
                                InsertOccurrenceCacheRecord(item, targetItemID, sourceTargetCalendarIDs, sourceTargetStoreIDs, sourceCmd, targetCmd);
                                InsertRecurrenceRecord(item, targetItemID, sourceCmd, targetCmd);
                                InsertLocationRecord(item, targetItemID, sourceCmd, targetCmd, minIosVersion);
                                InsertAlarmRecord(item, targetItemID, sourceCmd, targetCmd, minIosVersion);
                                InsertCategoryLinkRecord(item, targetItemID, sourceCmd, targetCmd, sourceTargetCategoryIDs);
                                InsertExceptionDateRecord(item, targetItemID, sourceCmd, targetCmd);

                            }
                            catch (Exception ex)
                            {
                                // A failing item is logged and the loop continues with the next
                                // key. No transaction wraps this loop, so rows already inserted
                                // for that item before the failure stay in the target.
                                LogMessager.WriteInfo("----error----:Merge insert calendar error:" + ex.StackTrace.ToString() + ex.Message);

                            }
                        }
                    }
                }
                LogMessager.WriteInfo("----Step----:Merge Calendar finished");
            }


        }
        /// <summary>
        /// 插入ExceptionDate记录
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private static void InsertExceptionDateRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Exception dates are read by the source item id and written with newItemID as their
            // owner.
            sourceCmd.CommandText = "SELECT date, sync_order FROM ExceptionDate where owner_id=@owner_id;";
            sourceCmd.Parameters.AddWithValue("@owner_id", item);
 
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    targetCmd.CommandText = "insert into ExceptionDate (owner_id,date, sync_order)values(@owner_id,@date, @sync_order)";
                    targetCmd.Parameters.AddWithValue("@owner_id", newItemID);
                    double date = reader.GetDouble(0);
                    // Only positive dates are copied; a row whose date is 0 or negative hits
                    // continue and skips the insert. For example, 0 is skipped and 12.5 is
                    // inserted.
                    if (date > 0 )
                    {
                        targetCmd.Parameters.AddWithValue("@date", date);
                        targetCmd.Parameters.AddWithValue("@sync_order", reader["sync_order"]);
                    }
                    else
                    {
                        continue;
                    }
                    // The insert is reached only for rows that passed the positive-date check.
                    targetCmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 插入Identity记录
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private static void InsertIdentityTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Identity rows are not tied to an item; they are copied once, before the item loop.
            sourceCmd.CommandText = "SELECT display_name, address, first_name, last_name FROM Identity;";
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The address is the duplicate check: a source identity is inserted only when
                    // no target row has the same address, so running the merge again adds no
                    // second copy.
                    targetCmd.CommandText = "SELECT count(address) FROM Identity where address=@address;";
                    targetCmd.Parameters.AddWithValue("@address", reader["address"]);
                    object count = targetCmd.ExecuteScalar();
                    // A null scalar leaves the row uninserted, and a count of 1 or more skips it
                    // as well.
                    if (count != null && Convert.ToInt32(count) <= 0)
                    {
                        targetCmd.CommandText = "insert into Identity( display_name, address, first_name, last_name) values(@display_name, @address, @first_name, @last_name)";
                        targetCmd.Parameters.AddWithValue("@display_name", reader["display_name"]);
                        targetCmd.Parameters.AddWithValue("@address", reader["address"]);
                        targetCmd.Parameters.AddWithValue("@first_name", reader["first_name"]);
                        targetCmd.Parameters.AddWithValue("@last_name", reader["last_name"]);
                        targetCmd.ExecuteNonQuery();

                    }
                }
            }
        }
        /// <summary>
        /// 插入OccurrenceCacheRecord
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceTargetCalendarIDs"></param>
        /// <param name="sourceTargetStoreIDs"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private static void InsertOccurrenceCacheRecord(int item, int newItemID, Dictionary<int, int> sourceTargetCalendarIDs, Dictionary<int, int> sourceTargetStoreIDs, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Source occurrences are matched by event_id equal to the source item rowid.
            sourceCmd.CommandText = "SELECT day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date FROM OccurrenceCache where event_id=@event_id;";
            sourceCmd.Parameters.AddWithValue("@event_id", item);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Both ids stay -1 when the lookup below finds no calendar, and -1 is then
                    // written into the inserted row.
                    int storeID = -1;
                    int calendarID = -1;
                    // The target calendar and store ids come from the calendar that the new target
                    // CalendarItem points to, not from the source row's calendar_id and store_id
                    // columns.
                    targetCmd.CommandText = "select rowid,store_id from calendar where rowid in (select calendar_id from CalendarItem where rowid=@rowid)";
                    targetCmd.Parameters.AddWithValue("@rowid", newItemID);
                    using (SQLiteDataReader readerTemp = targetCmd.ExecuteReader())
                    {
                        if (readerTemp.Read())
                        {
                            calendarID = readerTemp.GetInt32(0);
                            storeID = readerTemp.GetInt32(1);
                        }
                    }

                    targetCmd.CommandText = "insert into OccurrenceCache(day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date) values(@day, @event_id, @calendar_id, @store_id, @occurrence_date, @occurrence_start_date, @occurrence_end_date)";
                    // The ternary keeps DBNull as it is and otherwise reads the column as a
                    // double, so a stored integer such as 5 is bound as the double 5.0.
                    targetCmd.Parameters.AddWithValue("@day", (DBNull.Value == reader.GetValue(0)) ? reader.GetValue(0) : reader.GetDouble(0));
                    targetCmd.Parameters.AddWithValue("@event_id", newItemID);
                    targetCmd.Parameters.AddWithValue("@calendar_id", calendarID);
                    targetCmd.Parameters.AddWithValue("@store_id", storeID);
                    targetCmd.Parameters.AddWithValue("@occurrence_date", (DBNull.Value == reader.GetValue(4)) ? reader.GetValue(4) : reader.GetDouble(4));
                    targetCmd.Parameters.AddWithValue("@occurrence_start_date", (DBNull.Value == reader.GetValue(5)) ? reader.GetValue(5) : reader.GetDouble(5));
                    targetCmd.Parameters.AddWithValue("@occurrence_end_date", (DBNull.Value == reader.GetValue(6)) ? reader.GetValue(6) : reader.GetDouble(6));


                    targetCmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 插入scheduledTaskCache
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private static void InsertScheduledTaskCacheRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // The source rows for the task are read only when the target has no cache rows for
            // newItemID yet.
            sourceCmd.CommandText = "SELECT day, date_for_sorting, completed, task_id, count FROM ScheduledTaskCache where task_id=@task_id;";
            sourceCmd.Parameters.AddWithValue("@task_id", item);

            // For example, if the target already holds 2 rows with task_id equal to newItemID,
            // iCount is 2 and nothing is copied; with 0 rows, each source row for the task is
            // inserted.
            targetCmd.CommandText = "SELECT Count(day) FROM ScheduledTaskCache where task_id=@task_id";
            targetCmd.Parameters.AddWithValue("@task_id",newItemID);
            object count = targetCmd.ExecuteScalar();
            if (count!=null)
            {
                int iCount=Convert.ToInt32(count);
                if (iCount==0)
                {
                    // The source reader opens only after the target count query has finished, so
                    // targetCmd is free to run the inserts.
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.CommandText = "insert into ScheduledTaskCache(day, date_for_sorting, completed, task_id, count) values(@day, @date_for_sorting, @completed, @task_id, @count)";
                            targetCmd.Parameters.AddWithValue("@day", (DBNull.Value == reader.GetValue(0)) ? reader.GetValue(0) : reader.GetDouble(0));
                            targetCmd.Parameters.AddWithValue("@date_for_sorting", (DBNull.Value == reader.GetValue(1)) ? reader.GetValue(1) : reader.GetDouble(1));
                            targetCmd.Parameters.AddWithValue("@completed", reader["completed"]);
                            targetCmd.Parameters.AddWithValue("@task_id", newItemID);
                            targetCmd.Parameters.AddWithValue("@count", reader["count"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 插入categoryLinkRecord
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <param name="sourceTargetCategoryIDs"></param>
        private static void InsertCategoryLinkRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, Dictionary<int, int> sourceTargetCategoryIDs)
        {
            // Each link is given newItemID as its owner, and its category_id is translated through
            // the map built by InsertCategoryTable.
            sourceCmd.CommandText = "SELECT ROWID, owner_id, category_id FROM CategoryLink where owner_id=@owner_id;";
            sourceCmd.Parameters.AddWithValue("@owner_id", item);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    targetCmd.CommandText = "insert into CategoryLink( owner_id, category_id) values( @owner_id, @category_id )";
                    targetCmd.Parameters.AddWithValue("@owner_id", newItemID);
                    // The indexer throws KeyNotFoundException when a source category_id has no
                    // entry in the map. That exception reaches the item loop's catch in
                    // MergeCalendarRecords, which logs it and moves on to the next item.
                    targetCmd.Parameters.AddWithValue("@category_id", sourceTargetCategoryIDs[Convert.ToInt32(reader["category_id"])]);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// 插入category record 记录
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <returns></returns>
        private static Dictionary<int, int> InsertCategoryTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // The map's keys are source Category rowids and its values the matching target
            // Category rowids.
            Dictionary<int, int> sourceTargetCategoryIDs = new Dictionary<int, int>();
            sourceCmd.CommandText = "SELECT ROWID, name, entity_type, hidden FROM Category;";
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    //判断当前目标是否存在
                    targetCmd.CommandText = "select rowid from category where name=@name and entity_type=@entity_type";
                    // A category counts as already present when both name and entity_type match;
                    // hidden is not compared.
                    targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                    targetCmd.Parameters.AddWithValue("@entity_type", reader["entity_type"]);
                    object existingID = targetCmd.ExecuteScalar();
                    // A match reuses the target rowid instead of inserting. For example, source
                    // rowid 2 matching target rowid 7 adds the pair 2 → 7.
                    if (existingID != null)
                    {
                        // Dictionary.Add throws on a duplicate key, but rowids are unique within
                        // the source table, so each key arrives once.
                        sourceTargetCategoryIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(existingID));
                        continue;
                    }
                    //插入目标表category record记录
                    targetCmd.CommandText = "insert into Category( name, entity_type, hidden) values( @name, @entity_type, @hidden )";
                    targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                    targetCmd.Parameters.AddWithValue("@entity_type", reader["entity_type"]);
                    // hidden is taken from the source only for newly inserted categories; matched
                    // categories keep the target's own value.
                    targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                    targetCmd.ExecuteNonQuery();

                    //select category id
                    targetCmd.CommandText = "select rowid from Category where name=@name and entity_type=@entity_type";
                    targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                    targetCmd.Parameters.AddWithValue("entity_type", reader["entity_type"]);
                    // The new rowid is fetched by querying again on the same name and entity_type
                    // pair that was just inserted.
                    object id = targetCmd.ExecuteScalar();

                    sourceTargetCategoryIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(id));
                }
            }
            return sourceTargetCategoryIDs;
        }
        /// <summary>
        /// 插入alarm record
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <param name="minIosVersion"></param>
        private static void InsertAlarmRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // The three query and insert pairs cover three Alarm layouts. The ios5 strings lack
            // acknowledgedDate, default_alarm and orig_alarm_id, the ios6_ios8 strings add them,
            // and the ios9 strings replace owner_id with calendar_owner_id and
            // calendaritem_owner_id.
            string sql_ios9_more = "SELECT ROWID, trigger_date, trigger_interval, type, calendar_owner_id,calendaritem_owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id FROM Alarm where calendaritem_owner_id=@owner_id;";
            string sql_ios6_ios8 = "SELECT ROWID, trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id FROM Alarm where owner_id=@owner_id;";
            string sql_ios5 = "SELECT ROWID, trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id FROM Alarm where owner_id=@owner_id;";

            string alarm_ios9_more = "insert into Alarm ( trigger_date, trigger_interval, type, calendar_owner_id,calendaritem_owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id)\r\n                                        values( @trigger_date, @trigger_interval, @type, @calendar_owner_id, @calendaritem_owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep,@UUID, @proximity, @disabled, @location_id, @acknowledgedDate, @default_alarm, @orig_alarm_id )";
            string alarm_ios6_ios8 = "insert into Alarm ( trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id)\r\n                                        values( @trigger_date, @trigger_interval, @type, @owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep,\r\n                                        @UUID, @proximity, @disabled, @location_id, @acknowledgedDate, @default_alarm, @orig_alarm_id )";
            string alarm_ios5 = "insert into Alarm ( trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id)\r\n                                        values( @trigger_date, @trigger_interval, @type, @owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep,\r\n                                        @UUID, @proximity, @disabled, @location_id)";

            // minIosVersion picks the source query layout first.
            if (minIosVersion == MIN_IOS5_VERSION)
            {
                sourceCmd.CommandText = sql_ios5;
                sourceCmd.Parameters.AddWithValue("@owner_id", item);
            }
            else if (minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sql_ios9_more;
            }
            else
            {
                sourceCmd.CommandText = sql_ios6_ios8;
                sourceCmd.Parameters.AddWithValue("@owner_id", item);
            }
            // When the first character of sIOSVersion equals MIN_IOS9_VERSION, the source query is
            // switched to the ios9 layout whatever the branch above chose, and the @owner_id
            // parameter is added here.
            if ((sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION))
            {
                sourceCmd.CommandText = sql_ios9_more;
                sourceCmd.Parameters.AddWithValue("@owner_id", item);
            }
            int calendarID = -1;
            // The target calendar rowid of the new item is looked up once, before the loop.
            // calendarID stays -1 if nothing is found, and it is used only for calendar_owner_id.
            targetCmd.CommandText = "select rowid,store_id from calendar where rowid in (select calendar_id from CalendarItem where rowid=@rowid)";
            targetCmd.Parameters.AddWithValue("@rowid", newItemID);
            using (SQLiteDataReader reader = targetCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    calendarID = reader.GetInt32(0);
                }
            }

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // The insert layout comes from minIosVersion for iOS 5; otherwise the first
                    // character of tIOSVersion chooses between the split-owner form and the single
                    // owner_id form.
                    if (minIosVersion == MIN_IOS5_VERSION)
                    {
                        targetCmd.CommandText = alarm_ios5;
                    }
                    else if (tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                    {
                        targetCmd.CommandText = alarm_ios9_more;
                    }
                    else
                    {
                        targetCmd.CommandText = alarm_ios6_ios8;
                    }

                    // trigger_date sits at index 1 in all three source queries, so a fixed ordinal
                    // works here.
                    targetCmd.Parameters.AddWithValue("@trigger_date", (DBNull.Value == reader.GetValue(1)) ? reader.GetValue(1) : reader.GetDouble(1));
                    targetCmd.Parameters.AddWithValue("@trigger_interval", reader["trigger_interval"]);
                    targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                    // In the ios9 insert form, calendar_owner_id gets the looked-up target
                    // calendar and calendaritem_owner_id gets the new item rowid; otherwise
                    // owner_id gets the new item rowid.
                    if (tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                    {
                        targetCmd.Parameters.AddWithValue("@calendar_owner_id", calendarID);
                        targetCmd.Parameters.AddWithValue("@calendaritem_owner_id", newItemID);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@owner_id", newItemID);
                    }
                    targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                    targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                    targetCmd.Parameters.AddWithValue("@external_id_tag", reader["external_id_tag"]);
                    targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                    targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                    targetCmd.Parameters.AddWithValue("@proximity", reader["proximity"]);
                    targetCmd.Parameters.AddWithValue("@disabled", reader["disabled"]);
                    targetCmd.Parameters.AddWithValue("@location_id", reader["location_id"]);
                    //此表主要扩展IOS6以及以上部分
                    if (minIosVersion != MIN_IOS5_VERSION)
                    {
                        // acknowledgedDate is located by name because its position differs between
                        // the queries: index 14 in the ios9 query and 13 in the ios6_ios8 query.
                        int acknowledgedDateIndex = reader.GetOrdinal("acknowledgedDate");
                        targetCmd.Parameters.AddWithValue("@acknowledgedDate", (DBNull.Value == reader.GetValue(acknowledgedDateIndex)) ? reader.GetValue(acknowledgedDateIndex) : reader.GetDouble(acknowledgedDateIndex));
                        targetCmd.Parameters.AddWithValue("@default_alarm", reader["default_alarm"]);
                        targetCmd.Parameters.AddWithValue("@default_alarm", reader["default_alarm"]);
                        targetCmd.Parameters.AddWithValue("@orig_alarm_id", reader["orig_alarm_id"]);
                    }
                    // An alarm whose insert fails is logged and skipped, and the item's remaining
                    // alarms are still processed.
                    try
                    {
                        targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo(ex.StackTrace + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 插入location record
        /// </summary>
        /// <param name="item"></param>
        /// <param name="newItemID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <param name="minIOSVersion"></param>
        private static void InsertLocationRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIOSVersion)
        {
            // The three source layouts differ by version: the ios7 string adds address, and the
            // ios8_9 string also adds routing.
            string sql_ios8_9 = "SELECT ROWID, title, address, latitude, longitude, address_book_id, radius,routing, item_owner_id, alarm_owner_id FROM Location where item_owner_id=@item_owner_id;";
            string sql_ios7 = "SELECT ROWID, title, address, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id FROM Location where item_owner_id=@item_owner_id;";
            string sql_ios5_ios6 = "SELECT ROWID, title, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id FROM Location where item_owner_id=@item_owner_id;";
            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sql_ios8_9;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = sql_ios7;
            }
            if (minIOSVersion == MIN_IOS5_VERSION || minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sql_ios5_ios6;
            }

            string location_ios8_9 = "insert into Location( title, address, latitude, longitude, address_book_id, radius,routing, item_owner_id, alarm_owner_id) values( @title, @address, @latitude, @longitude, @address_book_id, @radius,@routing, @item_owner_id, @alarm_owner_id)";
            string location_ios7 = "insert into Location( title, address, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id) values( @title, @address, @latitude, @longitude, @address_book_id, @radius, @item_owner_id, @alarm_owner_id)";
            string location_ios5_ios6 = "insert into Location( title,  latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id) values( @title, @latitude, @longitude, @address_book_id, @radius, @item_owner_id, @alarm_owner_id)";

            // The parameter is bound once, after the query has been chosen, because all three
            // queries filter on @item_owner_id.
            sourceCmd.Parameters.AddWithValue("@item_owner_id", item);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                // Only the first Location row of the item is copied because Read is called once;
                // when the item has no location, nothing is inserted and the update below is
                // skipped.
                if (reader.Read())
                {

                    if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                    {
                        targetCmd.CommandText = location_ios8_9;
                    }
                    if (minIOSVersion == MIN_IOS7_VERSION)
                    {
                        targetCmd.CommandText = location_ios7;
                    }
                    if (minIOSVersion == MIN_IOS5_VERSION || minIOSVersion == MIN_IOS6_VERSION)
                    {
                        targetCmd.CommandText = location_ios5_ios6;
                    }
                    targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                    // address and routing are bound only for the versions whose insert strings
                    // name those columns.
                    if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                    {
                        targetCmd.Parameters.AddWithValue("@address", reader["address"]);
                    }
                    targetCmd.Parameters.AddWithValue("@latitude", reader["latitude"]);
                    targetCmd.Parameters.AddWithValue("@longitude", reader["longitude"]);
                    targetCmd.Parameters.AddWithValue("@address_book_id", reader["address_book_id"]);
                    targetCmd.Parameters.AddWithValue("@radius", reader["radius"]);
                    if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                    {
                        targetCmd.Parameters.AddWithValue("@routing", reader["routing"]);
                    }
                    targetCmd.Parameters.AddWithValue("@item_owner_id", newItemID);
                    // alarm_owner_id keeps its source value and is not translated to a target id.
                    targetCmd.Parameters.AddWithValue("@alarm_owner_id", reader["alarm_owner_id"]);
                    targetCmd.ExecuteNonQuery();
                    // last_insert_rowid() returns the rowid of the Location row just inserted on
                    // this connection. The update changes the new CalendarItem only where its
                    // location_id still equals the source Location's ROWID, pointing it at the new
                    // target row; any other value matches no row and nothing changes.
                    targetCmd.CommandText = "update CalendarItem set location_id=last_insert_rowid() where rowid=@item_owner_id and location_id=@source_location_id";
                    targetCmd.Parameters.AddWithValue("@source_location_id", reader["ROWID"]);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }
    }
}

/*
 * Supports merging databases into a backup with SQL and file helpers. Two methods drop or recreate
 * SQLite triggers on chat_message_join that keep message.cache_roomnames in step with chat
 * membership; each returns the ExecuteNonQuery count, or -1 after logging a failure.
 * ModifyChatMessage deletes chats, messages and handles that chat_handle_join doesn't reach. The
 * UpdateTargetBackupItemMBDBFile overloads refresh DataHash on records whose files exist in the
 * target backup, then write the record list back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data.SQLite;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// Per-instance list, unlike the static fields below, which every DBMergeTool instance
        /// shares.
        /// </summary>
        private List<int> sourceTableKeyList = new List<int>();

        /// <summary>
        /// Callback reporting, per data kind, whether a merge succeeded.
        /// </summary>
        public delegate void MergeDataResultHandler(BackupDataBaseEnum cloneEnum, bool isSuccess);

        public delegate void MessageNotificationHandler(BackupDataBaseEnum cloneEnum);

        /// <summary>
        /// isRemove true drops the trigger and false creates it. Dropping a trigger that doesn't
        /// exist, or creating one that already does, throws inside ExecuteNonQuery, which yields
        /// -1.
        /// </summary>
        private static int Update_message_roomname_cache_delete_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sb = new StringBuilder();
            if (isRemove)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo("Drop trigger update_message_roomname_cache_delete");
                sb.Append("DROP TRIGGER update_message_roomname_cache_delete");
                targetCmd.CommandText = sb.ToString();
            }
            else
            {
                // After a join row is deleted, the message's cache_roomnames is rebuilt from the
                // chats it still belongs to. With rooms a and b left it becomes a,b; with none
                // left, group_concat gives NULL.
                sb.Append("CREATE TRIGGER update_message_roomname_cache_delete AFTER DELETE ON chat_message_join BEGIN " +
                    "    UPDATE message SET cache_roomnames = " +
                    "(SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = old.message_id ) " +
                    "WHERE message.ROWID = old.message_id; END;");
                targetCmd.CommandText = sb.ToString();
            }
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return result;
        }

        private static int Update_message_roomname_cache_insert_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sb = new StringBuilder();
            if (isRemove)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo("Drop trigger update_message_roomname_cache_insert");
                sb.Append("DROP TRIGGER update_message_roomname_cache_insert");
                targetCmd.CommandText = sb.ToString();
            }
            else
            {
                // Same recomputation on insert. A message already in room a that is added to room
                // c ends up with a and c comma-joined.
                sb.Append("CREATE TRIGGER update_message_roomname_cache_insert AFTER INSERT ON chat_message_join BEGIN " +
                    "    UPDATE message SET cache_roomnames = " +
                    "(SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = new.message_id) " +
                    "WHERE message.ROWID = new.message_id; END;");
                targetCmd.CommandText = sb.ToString();
            }
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return result;
        }

        /// <summary>
        /// Deletes chats with no chat_handle_join row, then messages whose nonzero handle_id has no
        /// such row, then unreferenced handles; messages with handle_id 0 are kept. Errors aren't
        /// caught here, so a failing statement propagates to the caller, and deletes already run in
        /// this method are not undone by it.
        /// </summary>
        private static void ModifyChatMessage(SQLiteCommand sourceCmd)
        {
            sourceCmd.CommandText = "delete from chat where rowid not in (select chat_id from chat_handle_join)";
            sourceCmd.ExecuteNonQuery();
            sourceCmd.CommandText = "delete from message where handle_id!=0 and handle_id not in (select handle_id from chat_handle_join)";
            sourceCmd.ExecuteNonQuery();
            sourceCmd.CommandText = "delete from handle where rowid not in (select handle_id from chat_handle_join)";
            sourceCmd.ExecuteNonQuery();
        }

        #region	update mbdb file
        /// <summary>
        /// Reads every record of the target backup's manifest. It updates DataHash on the first
        /// record whose key equals dbKey when a file named dbKey exists in the backup folder, then
        /// rewrites the full list even if nothing matched.
        /// </summary>
        private static void UpdateTargetBackupItemMBDBFile(string targetBackupPath, string dbKey)
        {
            List<MBFileRecord> listMBRecord = mbdb.ReadMBDB(targetBackupPath);
            MBFileRecord tmpModel = listMBRecord.Find((p) =>
            {
                return p.key == dbKey;
            });
            if (tmpModel != null)
            {
                string backupItemPath = Path.Combine(targetBackupPath, dbKey);
                if (File.Exists(backupItemPath))
                {
                    tmpModel.DataHash = mbdb.UpdateMBDBContentFileInfo(backupItemPath, tmpModel);
                }
            }
            WriteNewBackupItemMbdbFiles(listMBRecord, targetBackupPath);
        }

        /// <summary>
        /// Each record's key doubles as its file name in the backup folder, and records whose file
        /// is missing keep their DataHash. The list is written back even when empty; a null list
        /// throws on Count.
        /// </summary>
        private static void UpdateTargetBackupItemMBDBFile(string targetBackupPath, List<MBFileRecord> appFileRecordKeys)
        {
            if (appFileRecordKeys.Count > 0)
            {                
                foreach (MBFileRecord tmpRecord in appFileRecordKeys)
                {
                    string backupItemPath = Path.Combine(targetBackupPath, tmpRecord.key);
                    if (File.Exists(backupItemPath))
                    {
                        tmpRecord.DataHash = mbdb.UpdateMBDBContentFileInfo(backupItemPath, tmpRecord);
                    }
                }
            }
            WriteNewBackupItemMbdbFiles(appFileRecordKeys, targetBackupPath);
        }
        #endregion

        /// <summary>
        /// Static, so their contents persist across calls and across instances until something
        /// resets them.
        /// </summary>
        private static Dictionary<int, string> targetNameDic = new Dictionary<int, string>();
        private static Dictionary<int, string> targetPhoneNumDic = new Dictionary<int, string>();
        private static int sourceId = -1;
        private static int targetId = -1;
        private static int addNum_child = 0;
        private static Dictionary<int, int> sameNameIDsDic = new Dictionary<int, int>();
    }
}

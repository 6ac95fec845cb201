/*
 * Copies Messages chat and attachment rows from a source SQLite database into a target one. It
 * also carries the matching attachment files, for messages and for notes, between two backup
 * folders and updates the target's manifest record list. It also creates or drops the triggers on
 * the target's attachment and chat_message_join tables. TransferAttachmentTable returns the
 * non-empty filename values it reads, which is the list shape TransferAttachmentFiles takes; that
 * method expands each path into its parent directories with GetUniquePath, copies the files stored
 * under the matching records' keys and writes the reordered record list back. The table and
 * trigger methods overwrite CommandText on the commands they are given, so a caller reusing a
 * command gets its text replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.IO;
using System.Data.Common;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// 互相传chat表数据
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferChatTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // The chat copy runs in a fixed order: empty the target table, reset its counter,
            // choose the SQL pair by version, then stream every source row into the target inside
            // one transaction.
            ToolsHelper.SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message DB handle table");
            // The iOS 7–9 statements have one more column, display_name, than the iOS 6 ones. The
            // select and insert of each pair list the same columns in the same order.
            string ios7_9SelectSql = "SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name FROM chat;";
            string ios6SelectSql = "SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle FROM chat;";
            string ios7_9InsertSql = @"insert into chat(ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name) 
                                                    values(@ROWID, @guid, @style, @state, @account_id, @properties, @chat_identifier, @service_name, @room_name, @account_login, @is_archived, @last_addressed_handle, @display_name)";
            string ios6InsertSql = @"insert into chat(ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle) 
                                                    values(@ROWID, @guid, @style, @state, @account_id, @properties, @chat_identifier, @service_name, @room_name, @account_login, @is_archived, @last_addressed_handle)";
            //Clear table before clone
            ClearTable(targetCmd, "chat");
            //reset chat table's ID
            ResetAutoIncrementValue(targetCmd, "chat", 0);
            // A statement pair is chosen only by an exact string match against the version
            // constants. The two checks are separate ifs, and at most one of them applies to a
            // given value.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios7_9SelectSql;
                targetCmd.CommandText = ios7_9InsertSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = ios6SelectSql;
                targetCmd.CommandText = ios6InsertSql;
            }
            //execute transfer
            using (SQLiteTransaction tsfTrans = targetCmd.Connection.BeginTransaction())
            {
                // The reader runs on the source command and the inserts run on the target command,
                // so both are open at the same time and each keeps its own CommandText.
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each parameter is bound by name from the reader column of the same name.
                        // SQL NULL arrives as DBNull and is bound as NULL.
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        targetCmd.Parameters.AddWithValue("@style", reader["style"]);
                        targetCmd.Parameters.AddWithValue("@state", reader["state"]);
                        targetCmd.Parameters.AddWithValue("@account_id", reader["account_id"]);
                        targetCmd.Parameters.AddWithValue("@properties", reader["properties"]);
                        targetCmd.Parameters.AddWithValue("@chat_identifier", reader["chat_identifier"]);
                        targetCmd.Parameters.AddWithValue("@service_name", reader["service_name"]);
                        targetCmd.Parameters.AddWithValue("@room_name", reader["room_name"]);
                        targetCmd.Parameters.AddWithValue("@account_login", reader["account_login"]);
                        targetCmd.Parameters.AddWithValue("@is_archived", reader["is_archived"]);
                        targetCmd.Parameters.AddWithValue("@last_addressed_handle", reader["last_addressed_handle"]);
                        // Convert.ToInt32 expects minIosVersion to be a whole-number string. A
                        // value of 7 or more binds display_name, which matches the column list of
                        // the iOS 7–9 insert chosen above.
                        if (Convert.ToInt32(minIosVersion) >= 7)
                        {
                            targetCmd.Parameters.AddWithValue("@display_name", reader["display_name"]);
                        }
                        try
                        {
                            // When an insert raises a SQLiteException, it is logged and that row
                            // is skipped. The loop carries on, and the rows that did insert are
                            // still committed.
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            ToolsHelper.SysLog.LogMessager.WriteInfo("insert to chat table fail:" + ex.StackTrace.ToString() + ex.Message);
                            continue;
                        }
                    }
                }
                // The commit happens once, after the reader is exhausted. If ExecuteReader or Read
                // throws, disposing the uncommitted transaction rolls back every insert made in
                // it.
                tsfTrans.Commit();
            }
        }
        /// <summary>
        /// 需要的附件为txt doc zip rar等word打开的文件
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <returns>需要传送的附件路径</returns>
        private List<string> TransferAttachmentTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Unlike the chat copy, this method empties the attachment table but does not reset
            // its counter. Rows keep their source ROWID because it is inserted explicitly.
            ToolsHelper.SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message attachment table");
            List<string> attachmentFiles = new List<string>();

            //Clear table before clone
            ClearTable(targetCmd, "attachment");
            // The iOS 6 select reads nine columns. The iOS 7–9 select adds user_info,
            // transfer_name and total_bytes, and these are bound further down only for versions 7
            // and up.
            string ios7_9SelectSql = "SELECT ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes FROM attachment;";
            string ios6SelectSql = "SELECT ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing FROM attachment;";
            string ios7_9InsertSql = @"Insert into attachment(ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes) 
                                                        values(@ROWID,@guid,@created_date,@start_date,@filename,@uti,@mime_type,@transfer_state,@is_outgoing,@user_info,@transfer_name,@total_bytes)";
            string ios6InsertSql = @"Insert into attachment(ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing) 
                                                        values(@ROWID,@guid,@created_date,@start_date,@filename,@uti,@mime_type,@transfer_state,@is_outgoing)";
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios7_9SelectSql;
                targetCmd.CommandText = ios7_9InsertSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = ios6SelectSql;
                targetCmd.CommandText = ios6InsertSql;
            }
            using (SQLiteTransaction tsfTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        targetCmd.Parameters.AddWithValue("@created_date", reader["created_date"]);
                        targetCmd.Parameters.AddWithValue("@start_date", reader["start_date"]);
                        targetCmd.Parameters.AddWithValue("@filename", reader["filename"]);
                        // The filename is collected before the insert runs, so a row whose insert
                        // fails still puts its file on the returned list. DBNull becomes an empty
                        // string here and is skipped. The same path can appear more than once.
                        string tmpFile = reader["filename"].ToString();
                        if (!string.IsNullOrEmpty(tmpFile))
                        {
                            attachmentFiles.Add(tmpFile);
                        }

                        targetCmd.Parameters.AddWithValue("@uti", reader["uti"]);
                        targetCmd.Parameters.AddWithValue("@mime_type", reader["mime_type"]);
                        targetCmd.Parameters.AddWithValue("@transfer_state", reader["transfer_state"]);
                        targetCmd.Parameters.AddWithValue("@is_outgoing", reader["is_outgoing"]);
                        // Same version rule as the chat copy: the three extra columns are bound
                        // only when the number is 7 or more, matching the longer insert.
                        if (Convert.ToInt32(minIosVersion) >= 7)
                        {
                            targetCmd.Parameters.AddWithValue("@user_info", reader["user_info"]);
                            targetCmd.Parameters.AddWithValue("@transfer_name", reader["transfer_name"]);
                            targetCmd.Parameters.AddWithValue("@total_bytes", reader["total_bytes"]);
                        }
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            ToolsHelper.SysLog.LogMessager.WriteInfo("insert to attachment table fail:" + ex.StackTrace.ToString() + ex.Message);
                            continue;
                        }
                    }
                }
                tsfTrans.Commit();
            }
            // The list is in source read order. It holds stored filenames, not backup keys;
            // TransferAttachmentFiles resolves them against manifest paths.
            return attachmentFiles;
        }
        /// <summary>
        /// To get the path need to transfer
        /// </summary>
        /// <param name="uniquePathDict"></param>
        /// <param name="filePath"></param>
        /// <param name="isNoteAttach">whether note attachemtn</param>
        private void GetUniquePath(List<string> uniquePathDict, string filePath, bool isNoteAttach = false)
        {
            // The list is both the output and the record of what has been seen. The starting path
            // is added without a duplicate check, and then each parent is added by cutting the
            // path at its last '/' and recursing.
            uniquePathDict.Add(filePath);
            int lastSlash = filePath.LastIndexOf('/');
            if (isNoteAttach)
            {
                // Note paths climb until no '/' is left, so "a/b/c.png" yields "a/b/c.png", "a/b"
                // and "a". A leading '/' makes an empty string the last entry.
                if (lastSlash != -1)
                {
                    filePath = filePath.Substring(0, lastSlash);

                    // Stopping at the first parent already listed is enough, because when that
                    // parent was added its own ancestors were climbed and listed too.
                    if (!uniquePathDict.Contains(filePath))
                    {
                        GetUniquePath(uniquePathDict, filePath, true);
                    }
                }
            }
            else
            {
                // Message paths stop climbing once the last '/' is at index 16 or lower. For
                // example, "Library/SMS/Attachments/ab/01/IMG_1.jpg" adds itself, ".../ab/01",
                // ".../ab" and "Library/SMS/Attachments" (slash at 23), but not "Library/SMS"
                // (slash at 11).
                if (lastSlash > 16)
                {
                    filePath = filePath.Substring(0, lastSlash);
                    if (!uniquePathDict.Contains(filePath))
                    {
                        GetUniquePath(uniquePathDict, filePath, false);
                    }
                }
            }
        }

        /// <summary>
        /// 传送附件文件
        /// </summary>
        /// <param name="attachmentFiles">需要传送附件路径</param>
        /// <param name="sourceBackupPath">源设备备份路径</param>
        /// <param name="targetBackupPath">目标设备备份路径</param>
        private void TransferAttachmentFiles(List<string> attachmentFiles, string sourceBackupPath, string targetBackupPath)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message copy attachement files");
            List<string> addedFiles = new List<string>();
            //empty return
            if (attachmentFiles == null || attachmentFiles.Count == 0)
            {
                // A null or empty list returns before either manifest is read, so the target
                // backup is left untouched.
                ToolsHelper.SysLog.LogMessager.WriteInfo("----Error----:no attachement");
                return;
            }
            // The record lists of both backups are read up front. Records are added to and removed
            // from the target list in memory, and the list is written back only at the end.
            List<MBFileRecord> sourceMbdbFiles = mbdb.ReadMBDB(sourceBackupPath);
            List<MBFileRecord> targetMbdbFiles = mbdb.ReadMBDB(targetBackupPath);

            if (sourceMbdbFiles != null)
            {
                List<string> uniqueList = new List<string>();
                foreach (var item in attachmentFiles)
                {
                    // Substring(2) drops the first two characters of each stored filename before
                    // climbing, so the remaining text is compared against the manifest's relative
                    // Path values.
                    GetUniquePath(uniqueList, item.Substring(2));
                }

                // Sorting puts each directory ahead of the longer paths that begin with it, so
                // records are appended to the target list with parents first.
                List<string> tmpResList = uniqueList.OrderBy(p => p).ToList();

                foreach (var item in tmpResList)
                {
                    // A record is taken only when its Path equals the listed path exactly and its
                    // Domain is MediaDomain. A path with no such record is passed over without a
                    // log line.
                    foreach (var extractFile in sourceMbdbFiles.FindAll(p =>
                        (item == p.Path && p.Domain == "MediaDomain")))
                    {
                        if (extractFile != null)
                        {
                            // Backup files are stored under the record's key, so the source and
                            // target paths differ only in their root folder.
                            string sourcePath = Path.Combine(sourceBackupPath, extractFile.key);

                            string targetPath = Path.Combine(targetBackupPath, extractFile.key);
                            //if file already exist in target device,skip copy step
                            if (File.Exists(targetPath))
                            {
                                // If a file already exists under this key in the target, both the
                                // file and the manifest entry are left as they are. The key is not
                                // counted in addedFiles, so this case alone never causes a
                                // rewrite.
                                ToolsHelper.SysLog.LogMessager.WriteInfo("target device has already exist the attachement.");
                                continue;
                            }

                            // addedFiles is read only through its Count. That Count decides
                            // whether the manifest is rewritten at the end, and it includes keys
                            // whose copy later fails or whose source file is missing.
                            if (!addedFiles.Contains(extractFile.key))
                            {
                                addedFiles.Add(extractFile.key);
                            }
                            // The source record is added only if the target has no record with the
                            // same Path and Domain, so an existing target record is kept rather
                            // than replaced.
                            var tmpTargetFile = targetMbdbFiles.Find(t => t.Path == extractFile.Path && t.Domain == extractFile.Domain);
                            if (tmpTargetFile == null)
                            {
                                targetMbdbFiles.Add(extractFile);
                            }
                            try
                            {
                                //Copying the files to the extracted location
                                if (File.Exists(sourcePath))
                                    File.Copy(sourcePath, targetPath);
                                else
                                    ToolsHelper.SysLog.LogMessager.WriteInfo(" message attachment not in Source device backup. ");
                            }
                            catch (IOException ex)
                            {
                                // File.Copy does not overwrite, and the target was checked for a
                                // file just above. On an IOException, the source record appended
                                // above is taken out again; a target record that already existed
                                // stays.
                                ToolsHelper.SysLog.LogMessager.WriteInfo("copy message attachment fail:" + ex.StackTrace.ToString() + ex.Message);
                                targetMbdbFiles.Remove(extractFile);
                            }
                        }
                    }
                }

                // Once any key has reached the copy step, every MediaDomain record whose path
                // contains "SMS" is pulled out and re-appended in path order. The rewritten list
                // therefore ends with those records sorted.
                if (addedFiles.Count > 0)
                {
                    var tmpMediaFiles = targetMbdbFiles.FindAll(t => t.Domain == "MediaDomain" && t.Path.Contains("SMS"));
                    var tmpMediaSortFiles = tmpMediaFiles.OrderBy(s => s.Path).ToList();
                    for (int j = 0; j < tmpMediaSortFiles.Count; j++)
                    {
                        // These records are removed first and re-added below. This moves them to
                        // the end of the list rather than duplicating them.
                        targetMbdbFiles.Remove(tmpMediaSortFiles[j]);
                    }
                    foreach (var item in tmpMediaSortFiles)
                    {
                        var tmpAttachPath = Path.Combine(targetBackupPath, item.key);
                        if (File.Exists(tmpAttachPath))
                        {
                            // The hash is recomputed from the file actually present in the target
                            // for each such record. Records with no file under their key keep the
                            // hash they had.
                            var tmpDataHash = mbdb.UpdateMBDBContentFileInfo(tmpAttachPath, item);
                            if (item.DataHash != tmpDataHash)
                            {
                                item.DataHash = tmpDataHash;
                            }
                        }

                        // A record is appended only if no record with its key is in the list yet,
                        // so of two sorted records sharing a key only the first survives.
                        var addfileItem = targetMbdbFiles.Find(t => t.key == item.key);
                        if (addfileItem == null)
                        {
                            targetMbdbFiles.Add(item);
                        }

                    }

                    //update target mbdb file
                    WriteNewBackupItemMbdbFiles(targetMbdbFiles, targetBackupPath);
                }
            }
        }
        /// <summary>
        /// 传送note附件文件
        /// </summary>
        /// <param name="attachmentFiles"></param>
        /// <param name="sourceBackupPath"></param>
        /// <param name="targetBackupPath"></param>
        private void TransferNoteAttachment(List<string> attachmentFiles, string sourceBackupPath, string targetBackupPath)
        {
            // Follows the same flow as the message copy, with three differences. Paths are used as
            // stored, parents are climbed to the top, and an existing target file is replaced
            // instead of skipped.
            ToolsHelper.SysLog.LogMessager.WriteInfo("-----Step-----:Clone Note copy attachement files");
            List<string> addedFiles = new List<string>();
            //empty return
            if (attachmentFiles == null || attachmentFiles.Count == 0)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo("----Error----:no attachement");
                return;
            }
            ToolsHelper.SysLog.LogMessager.WriteInfo("Get sourcebackup mbdb file.");

            List<MBFileRecord> sourceMbdbFiles = mbdb.ReadMBDB(sourceBackupPath);
            ToolsHelper.SysLog.LogMessager.WriteInfo("Get targeBackup mbdb file.");
            List<MBFileRecord> targetMbdbFiles = mbdb.ReadMBDB(targetBackupPath);

            if (sourceMbdbFiles != null)
            {
                //Get Transfer file path array
                List<string> uniqueList = new List<string>();
                foreach (var item in attachmentFiles)
                {
                    // With isNoteAttach set, every ancestor directory down to the first path
                    // segment is listed, so directory records at each level are carried along with
                    // the files.
                    GetUniquePath(uniqueList, item, true);
                }

                List<string> tmpResList = uniqueList.OrderBy(p => p).ToList();

                foreach (var item in tmpResList)
                {
                    // Only records in the notes app group domain whose Path matches exactly are
                    // copied.
                    foreach (var extractFile in sourceMbdbFiles.FindAll(p =>
                        (item == p.Path && p.Domain == "AppDomainGroup-group.com.apple.notes")))
                    {
                        if (extractFile != null)
                        {
                            string sourcePath = Path.Combine(sourceBackupPath, extractFile.key);
                            string targetPath = Path.Combine(targetBackupPath, extractFile.key);
                            //delete exist files
                            if (File.Exists(targetPath) && File.Exists(sourcePath))
                            {
                                // File.Copy below does not overwrite, so the old target file is
                                // deleted first, but only when a source file exists to replace it.
                                // If the source file is missing, the target file is kept and the
                                // copy is skipped without a log line.
                                File.Delete(targetPath);
                            }
                            if (!addedFiles.Contains(extractFile.key))
                            {
                                addedFiles.Add(extractFile.key);
                            }

                            // As in the message copy, an existing target record with the same Path
                            // and Domain is kept, and the source record is appended only when
                            // there is none.
                            var tmpTargetFile = targetMbdbFiles.Find(t => t.Path == extractFile.Path && t.Domain == extractFile.Domain);
                            if (tmpTargetFile == null)
                            {
                                targetMbdbFiles.Add(extractFile);
                            }

                            try
                            {
                                //Copying the files to the extracted location
                                if (File.Exists(sourcePath))
                                    File.Copy(sourcePath, targetPath);
                            }
                            catch (IOException ex)
                            {
                                ToolsHelper.SysLog.LogMessager.WriteInfo("copy note attachment fail:" + ex.StackTrace.ToString() + ex.Message);
                                // Remove takes out only the source record appended above. Because
                                // the target file was already deleted, a failed copy can leave
                                // this key with no file in the target.
                                targetMbdbFiles.Remove(extractFile);
                            }

                        }
                    }
                }
                if (addedFiles.Count > 0)
                {
                    // The notes domain records whose path contains "Media" or "Previews" are
                    // pulled out and re-appended in path order, the same way the message copy
                    // treats its "SMS" records.
                    var tmpMediaFiles = targetMbdbFiles.FindAll(t => t.Domain == "AppDomainGroup-group.com.apple.notes" && (t.Path.Contains("Media") || t.Path.Contains("Previews")));
                    var tmpMediaSortFiles = tmpMediaFiles.OrderBy(s => s.Path).ToList();
                    for (int j = 0; j < tmpMediaSortFiles.Count; j++)
                    {
                        targetMbdbFiles.Remove(tmpMediaSortFiles[j]);
                    }
                    try
                    {
                        // If hashing or a lookup throws partway through, the records already
                        // handled keep their updated hashes and stay re-appended.
                        foreach (var item in tmpMediaSortFiles)
                        {
                            var tmpAttachPath = Path.Combine(targetBackupPath, item.key);
                            if (File.Exists(tmpAttachPath))
                            {
                                var tmpDataHash = mbdb.UpdateMBDBContentFileInfo(tmpAttachPath, item);
                                if (item.DataHash != tmpDataHash)
                                {
                                    item.DataHash = tmpDataHash;
                                }
                            }

                            var addfileItem = targetMbdbFiles.Find(t => t.key == item.key);
                            if (addfileItem == null)
                            {
                                targetMbdbFiles.Add(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The put-back matches by key and appends records in sorted order after
                        // the ones the loop already re-added. The manifest is still written below
                        // despite the exception.
                        ToolsHelper.SysLog.LogMessager.WriteInfo("Transfer note attachment failed.Message:" + ex.ToString());
                        //put back the records the loop has not reached
                        targetMbdbFiles.AddRange(tmpMediaSortFiles.FindAll(item => !targetMbdbFiles.Exists(t => t.key == item.key)));
                    }

                    //update target mbdb file
                    WriteNewBackupItemMbdbFiles(targetMbdbFiles, targetBackupPath);
                }
            }
        }
        /// <summary>
        /// 删除或创建delete_attachment_files触发器
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int Delete_attachment_files_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // Drops or creates the trigger that runs after an attachment row is deleted and passes
            // that row's filename to delete_attachment_path. That is not a built-in SQLite
            // function, so it must be available on the connection when a delete fires the trigger.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER delete_attachment_files");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                innerbuilder.Append(@"CREATE TRIGGER delete_attachment_files AFTER DELETE ON attachment BEGIN SELECT delete_attachment_path(old.filename); END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                // The method returns what ExecuteNonQuery reports. It returns -1 after logging
                // when the statement fails, for example when dropping a trigger that does not
                // exist (no IF EXISTS) or creating one that already does.
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
        /// <summary>
        /// 删除或创建before_delete_attachment_files触发器
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int Before_delete_attachment_files_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // Drops or creates a trigger that runs before each attachment row is deleted, while
            // the row is still present. It passes the row's ROWID and guid to
            // before_delete_attachment_path, which is not a built-in SQLite function either.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER before_delete_attachment_files");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                innerbuilder.Append(@"CREATE TRIGGER before_delete_attachment_files BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(old.ROWID, old.guid); END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Failures are handled the same way as in the other trigger methods: log with the
                // stack trace and return -1 instead of throwing.
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
        /// <summary>
        /// 删除或创建before_delete_on_attachment触发器
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int Before_delete_on_attachment_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // Uses the same body as before_delete_attachment_files under a different name. If both
            // exist, before_delete_attachment_path runs twice for each deleted row.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER before_delete_on_attachment");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                innerbuilder.Append(@"CREATE TRIGGER before_delete_on_attachment BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(OLD.ROWID, OLD.guid); END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
        /// <summary>
        /// 删除和创建 after_delete_on_attachment
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int After_delete_on_attachment_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // Uses the same body as delete_attachment_files under a different name, with OLD
            // written in upper case, which SQLite treats the same.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER after_delete_on_attachment");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                innerbuilder.Append(@"CREATE TRIGGER after_delete_on_attachment AFTER DELETE ON attachment BEGIN   SELECT delete_attachment_path(OLD.filename); END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
        /// <summary>
        /// 删除 after_delete_on_chat_message_join 和创建
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int After_delete_on_chat_message_join_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // After a join row is deleted, the trigger first sets the message's cache_roomnames to
            // the room names of the chats still joined to it. It then deletes the message if no
            // join row for it remains.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER after_delete_on_chat_message_join");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                // For example, a message joined to chats A and B that loses its join to A keeps
                // B's room name and stays. When the join to B goes too, group_concat over no rows
                // sets the cache to NULL, and then the message row is deleted.
                innerbuilder.Append(@"CREATE TRIGGER after_delete_on_chat_message_join AFTER DELETE ON chat_message_join BEGIN  UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c  INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = OLD.message_id ) WHERE  message.ROWID = OLD.message_id;  DELETE FROM message WHERE message.ROWID = OLD.message_id AND OLD.message_id NOT IN (SELECT chat_message_join.message_id from chat_message_join WHERE chat_message_join.message_id = OLD.message_id LIMIT 1); END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
        /// <summary>
        /// 删除 after_insert_on_chat_message_join 和创建
        /// </summary>
        /// <param name="targetCmd"></param>
        /// <param name="isRemove"></param>
        /// <returns></returns>
        static int After_insert_on_chat_message_join_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // After a join row is inserted, the trigger recomputes the message's cache_roomnames
            // from every chat it is now joined to, including the new one. group_concat joins the
            // names with commas in no guaranteed order and skips NULL room names.
            int rowCount = 0;
            StringBuilder innerbuilder = new StringBuilder();
            if (isRemove)
            {
                innerbuilder.Append(@"DROP TRIGGER after_insert_on_chat_message_join");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            else
            {
                innerbuilder.Append(@"CREATE TRIGGER after_insert_on_chat_message_join  AFTER INSERT ON chat_message_join BEGIN     UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = NEW.message_id ) WHERE message.ROWID = NEW.message_id; END;");
                targetCmd.CommandText = innerbuilder.ToString();
            }
            try
            {
                rowCount = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                rowCount = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
            }
            return rowCount;
        }
    }
}

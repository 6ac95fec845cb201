/*
 * Merges attachment data from one iOS backup into another. InsertAttachmentTable copies the
 * attachment rows of already mapped source messages into the target message database and returns
 * their stored file names. TransferAttachmentFiles and TransferNoteAttachment take such name
 * lists, match them, with their parent directories from GetUniquePath, against source manifest
 * records, copy the files into the target backup folder, and finish by having
 * WriteNewBackupItemMbdbFiles write a new Manifest.mbdb while keeping the old one under a copy
 * name. Each trigger method drops or recreates one named trigger on the target database through
 * the command it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolsHelper.SysLog;
using System.IO;
using System.Data;
using System.Data.SQLite;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {


        /// <summary>
        /// insert the attachment rows of the source messages into the target attachment table and collect their file names.
        /// </summary>
        private static List<string> InsertAttachmentTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, Dictionary<int, int> sourceTargetMsgDic, out Dictionary<int, int> attachmentMessageIDDict, string minIOSVersion)
        {
            List<string> attachmentFiles = new List<string>();
            attachmentMessageIDDict = new Dictionary<int, int>();
            // The two SELECTs find a source message's attachment rows through
            // message_attachment_join; only the iOS 7 form reads user_info, transfer_name and
            // total_bytes, which only the matching INSERT writes.
            string sourceCmdText_ios_7 = @"SELECT ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes FROM attachment where ROWID in(select attachment_id from message_attachment_join where message_id=@messageid);";
            string sourceCmdText_ios_6 = @"SELECT ROWID, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing FROM attachment where ROWID in(select attachment_id from message_attachment_join where message_id=@messageid);";
            string targetCmdText_ios_7 = @"Insert into attachment(guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes) 
                                                        values(@guid,@created_date,@start_date,@filename,@uti,@mime_type,@transfer_state,@is_outgoing,@user_info,@transfer_name,@total_bytes)";
            string targetCmdText_ios_6 = @"Insert into attachment(guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing) 
                                                        values(@guid,@created_date,@start_date,@filename,@uti,@mime_type,@transfer_state,@is_outgoing)";
            string insertCmdText = "";
            // The iOS 7, 8 and 9 schemas share the longer column set and the iOS 6 schema uses the
            // shorter one; the same version test decides below which extra parameters get bound
            // for each row.
            if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sourceCmdText_ios_7;
                insertCmdText = targetCmdText_ios_7;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sourceCmdText_ios_6;
                insertCmdText = targetCmdText_ios_6;
            }

            // Keys of sourceTargetMsgDic are source message ids, each selecting its attachments;
            // the value is the target message id that new attachment rows are recorded against in
            // attachmentMessageIDDict.
            foreach (int item in sourceTargetMsgDic.Keys)
            {
                sourceCmd.Parameters.AddWithValue("@messageid", item);
                // The reader is disposed before the next message id, so the source command can run
                // again on the same connection.
                using (var sourceCmdReader = sourceCmd.ExecuteReader())
                {
                    while (sourceCmdReader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@guid", sourceCmdReader["guid"]);
                        targetCmd.Parameters.AddWithValue("@created_date", sourceCmdReader["created_date"]);
                        targetCmd.Parameters.AddWithValue("@start_date", sourceCmdReader["start_date"]);
                        targetCmd.Parameters.AddWithValue("@filename", sourceCmdReader["filename"]);
                        // ToString turns a DBNull filename into an empty string, so rows without a
                        // file name are not collected.
                        string fileName = sourceCmdReader["filename"].ToString();
                        //Collect filename
                        if (!string.IsNullOrEmpty(fileName))
                        {
                            // Names are collected even for rows skipped below because their guid
                            // already exists in the target.
                            attachmentFiles.Add(fileName);
                        }
                        targetCmd.Parameters.AddWithValue("@uti", sourceCmdReader["uti"]);
                        targetCmd.Parameters.AddWithValue("@mime_type", sourceCmdReader["mime_type"]);
                        targetCmd.Parameters.AddWithValue("@transfer_state", sourceCmdReader["transfer_state"]);
                        targetCmd.Parameters.AddWithValue("@is_outgoing", sourceCmdReader["is_outgoing"]);
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@user_info", sourceCmdReader["user_info"]);
                            targetCmd.Parameters.AddWithValue("@transfer_name", sourceCmdReader["transfer_name"]);
                            targetCmd.Parameters.AddWithValue("@total_bytes", sourceCmdReader["total_bytes"]);
                        }
                        //if this guid data is exits,not add
                        try
                        {
                            // The same command first looks up the guid bound above; an existing
                            // row leaves rowid non-zero and no insert happens, so merging the same
                            // messages twice does not duplicate attachment rows.
                            targetCmd.CommandText = "select rowid from attachment where guid = @guid";
                            int rowid = 0;
                            using (var exitsGuid = targetCmd.ExecuteReader())
                            {
                                if (exitsGuid.Read())
                                {
                                    // A NULL rowid counts the same as no match.
                                    rowid = (exitsGuid["rowid"] != DBNull.Value) ? Convert.ToInt32(exitsGuid["rowid"]) : 0;
                                }
                            }
                            if (rowid == 0)
                            {
                                // Swapping CommandText reuses the parameters already bound for the
                                // lookup, so every value has to be bound before the lookup and the
                                // insert has to follow it.
                                targetCmd.CommandText = insertCmdText;
                                int result = targetCmd.ExecuteNonQuery();
                                if (result > 0)
                                {
                                    // LAST_INSERT_ROWID is kept per connection, so this returns
                                    // the ROWID from the insert just run on targetCmd's
                                    // connection.
                                    targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                                    object insertRowID = targetCmd.ExecuteScalar();
                                    if (insertRowID != null)
                                    {
                                        // Example: source message 12 mapped to target message 340,
                                        // with its attachment inserted as ROWID 57, gives the
                                        // entry 57 → 340; skipped rows and failed inserts add no
                                        // entry.
                                        attachmentMessageIDDict.Add(Convert.ToInt32(insertRowID), sourceTargetMsgDic[item]);
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are logged per row and the loop goes on, so one bad
                            // attachment does not stop the remaining rows.
                            LogMessager.WriteInfo("SMS Attachment Exception StackTrace:" + ex.StackTrace + "\r\n Message:" + ex.Message);
                        }
                    }
                }
            }
            return attachmentFiles;
        }

        /// <summary>
        /// Copy attachment files from sourceiphone's attachment directory to targetiphone's attachment directory.
        /// </summary>
        /// <param name="sourceBackupPath">sourceiphone's itunes backupPath such as "c:/appData/apple/itunes/backup/sourceiphoneID"</param>
        /// <param name="targetBackupPath">targetiphone's itunes backupPath such as "c:/appData/apple/itunes/backup/targetiphoneID"</param>
        private static void TransferAttachmentFiles(List<string> attachmentFiles, string sourceBackupPath, string targetBackupPath)
        {
            // Keys of matched records whose file was missing in the target; used only to decide
            // whether the manifest gets rewritten.
            List<string> addedFiles = new List<string>();
            //read sourceIphone mbdb file
            List<MBFileRecord> allMbFileRecords = mbdb.ReadMBDB(sourceBackupPath);
            //read targetIphone mbdb file
            List<MBFileRecord> targetMbFileRecords = mbdb.ReadMBDB(targetBackupPath);

            // If the source records are null, nothing is copied and the target manifest is left as
            // it is.
            if (allMbFileRecords != null)
            {
                List<string> uniquePaths = new List<string>();
                foreach (string attachmentFile in attachmentFiles)
                {
                    // Two leading characters are dropped from each stored name so that what
                    // remains can be compared with manifest record paths; each name therefore has
                    // to be at least two characters long.
                    GetUniquePath(uniquePaths, attachmentFile.Substring(2));
                }
                // Sorting puts each directory path before the paths beneath it, so directory
                // records reach the target list before the files inside them.
                var orderedPaths = uniquePaths.OrderBy(p => p).ToList();
                foreach (var relaPath in orderedPaths)
                {
                    //match fileName
                    List<MBFileRecord> mbFileRecords = allMbFileRecords.FindAll(p => p.Domain == "MediaDomain" && relaPath == p.Path);
                    if (mbFileRecords != null)
                    {
                        foreach (MBFileRecord mbFileRecord in mbFileRecords)
                        {
                            if (mbFileRecord != null)
                            {
                                // A record's key names its file in both backup folders, so the
                                // same key gives the source and the target path.
                                string sourcePath = Path.Combine(sourceBackupPath, mbFileRecord.key);
                                string targetPath = Path.Combine(targetBackupPath, mbFileRecord.key);
                                // A file already in the target folder is left alone, and its
                                // record is not added or counted here.
                                if (!File.Exists(targetPath))
                                {
                                    if (!addedFiles.Contains(mbFileRecord.key))
                                    {
                                        addedFiles.Add(mbFileRecord.key);
                                    }
                                    // A record is added only when the target has none with the
                                    // same path and domain, so an already indexed path keeps the
                                    // target's own record.
                                    if (targetMbFileRecords.Find(t => t.Path == mbFileRecord.Path && t.Domain == mbFileRecord.Domain) == null)
                                    {
                                        targetMbFileRecords.Add(mbFileRecord);
                                    }
                                    //copy sourceAttachFile,if file exsits.
                                    try
                                    {
                                        // A record whose source file is missing is still added and
                                        // counted, but no file is copied for it.
                                        if (File.Exists(sourcePath))
                                        {
                                            File.Copy(sourcePath, targetPath);
                                        }
                                    }
                                    catch (IOException ex)
                                    {
                                        LogMessager.WriteInfo("copy message attachment fail:" + ex.StackTrace.ToString() + ex.Message);
                                        // Removing the record after a failed copy keeps the new
                                        // manifest from listing, through this record, a file that
                                        // is not in the target folder.
                                        targetMbFileRecords.Remove(mbFileRecord);
                                    }
                                }
                            }
                        }
                    }
                }

                // The rewrite runs once at least one matched file was missing from the target,
                // even if its copy then failed.
                if (addedFiles.Count > 0)
                {
                    // All MediaDomain records with SMS in their path, old and new, are taken out
                    // and appended again in path order, so the written manifest holds them grouped
                    // and sorted at the end.
                    var writeBackRecords = targetMbFileRecords.FindAll(t => t.Domain == "MediaDomain" && t.Path.Contains("SMS"));
                    List<MBFileRecord> sortedWriteBackRecords = writeBackRecords.OrderBy(s => s.Path).ToList();
                    for (int i = 0; i < sortedWriteBackRecords.Count; i++)
                    {
                        targetMbFileRecords.Remove(sortedWriteBackRecords[i]);
                    }
                    foreach (var item in sortedWriteBackRecords)
                    {
                        //writeback mbFileRecordes.
                        string writebackFilePath = Path.Combine(targetBackupPath, item.key);
                        if (File.Exists(writebackFilePath))
                        {
                            // For a file present in the target folder, the record is refreshed
                            // from that file and the returned hash is kept on it; records whose
                            // file is absent keep their old values.
                            string newHash = mbdb.UpdateMBDBContentFileInfo(writebackFilePath, item);
                            if (item.DataHash != newHash)
                            {
                                item.DataHash = newHash;
                            }
                        }
                        // A record is re-added only if no remaining record has the same key, so no
                        // key is listed twice.
                        var existingRecord = targetMbFileRecords.Find(t => t.key == item.key);
                        if (existingRecord == null)
                        {
                            targetMbFileRecords.Add(item);
                        }
                    }
                    //write back new mbdb file. original file need to rename
                    WriteNewBackupItemMbdbFiles(targetMbFileRecords, targetBackupPath);

                }
            }
        }


        /// <summary>
        /// Notes counterpart of TransferAttachmentFiles: names are matched whole against notes
        /// group records, existing target files are replaced rather than skipped, and the regrouped
        /// records are those with Media or Previews in their path.
        /// </summary>
        private static void TransferNoteAttachment(List<string> attachmentFiles, string sourceBackupPath, string targetBackupPath)
        {
            LogMessager.WriteInfo("-----Step-----:Merge Note copy attachement files");
            List<string> addedFiles = new List<string>();
            // A null or empty list returns before either manifest is read, so no manifest is
            // rewritten.
            if (attachmentFiles == null || attachmentFiles.Count == 0)
            {
                LogMessager.WriteInfo("----Error----:no attachement");
                return;
            }
            //read sourceIphone mbdb file
            LogMessager.WriteInfo("Get sourcebackup mbdb file.");
            List<MBFileRecord> allMbFileRecords = mbdb.ReadMBDB(sourceBackupPath);
            //read targetIphone mbdb file
            LogMessager.WriteInfo("Get targeBackup mbdb file.");
            List<MBFileRecord> targetMbFileRecords = mbdb.ReadMBDB(targetBackupPath);
            if (allMbFileRecords != null)
            {
                List<string> uniquePaths = new List<string>();
                foreach (string attachmentFile in attachmentFiles)
                {
                    // Names are used unchanged and every ancestor directory is added; e.g.
                    // "Accounts/a1/Media/f.png" also adds "Accounts/a1/Media", "Accounts/a1" and
                    // "Accounts".
                    GetUniquePath(uniquePaths, attachmentFile, true);
                }
                var orderedPaths = uniquePaths.OrderBy(p => p).ToList();
                foreach (var relaPath in orderedPaths)
                {
                    //match fileName
                    List<MBFileRecord> mbFileRecords = allMbFileRecords.FindAll(p => relaPath == p.Path && p.Domain == "AppDomainGroup-group.com.apple.notes");
                    if (mbFileRecords != null)
                    {
                        foreach (MBFileRecord mbFileRecord in mbFileRecords)
                        {
                            if (mbFileRecord != null)
                            {
                                string sourcePath = Path.Combine(sourceBackupPath, mbFileRecord.key);
                                string targetPath = Path.Combine(targetBackupPath, mbFileRecord.key);
                                // The target file is deleted only when the source exists, because
                                // File.Copy without overwrite would throw on an existing target;
                                // with no source file the old target file stays.
                                if (File.Exists(targetPath) && File.Exists(sourcePath))
                                {
                                    File.Delete(targetPath);
                                }
                                //addedFiles.Contains Unique
                                if (!addedFiles.Contains(mbFileRecord.key))
                                {
                                    addedFiles.Add(mbFileRecord.key);
                                }
                                // As in the SMS path, an already indexed path keeps the target's
                                // own record.
                                if (targetMbFileRecords.Find(t => t.Path == mbFileRecord.Path && t.Domain == mbFileRecord.Domain) == null)
                                {
                                    targetMbFileRecords.Add(mbFileRecord);
                                }
                                //copy sourceAttachFile,if file exsits.
                                try
                                {
                                    if (File.Exists(sourcePath))
                                    {
                                        File.Copy(sourcePath, targetPath);
                                    }

                                }
                                catch (IOException ex)
                                {
                                    LogMessager.WriteInfo("copy note attachment fail:" + ex.StackTrace.ToString() + ex.Message);
                                    // A failed copy takes the record out again, so the new
                                    // manifest does not list it through this record.
                                    targetMbFileRecords.Remove(mbFileRecord);
                                }
                            }
                        }
                    }
                }

                if (addedFiles.Count > 0)
                {
                    // Notes records whose path contains Media or Previews are moved to the end in
                    // path order, the same regrouping as the SMS path.
                    var writeBackRecords = targetMbFileRecords.FindAll(t => t.Domain == "AppDomainGroup-group.com.apple.notes" && (t.Path.Contains("Media") || t.Path.Contains("Previews")));
                    List<MBFileRecord> sortedWriteBackRecords = writeBackRecords.OrderBy(s => s.Path).ToList();
                    for (int i = 0; i < sortedWriteBackRecords.Count; i++)
                    {
                        targetMbFileRecords.Remove(sortedWriteBackRecords[i]);
                    }
                    // A failure while refreshing hashes is logged and the manifest is still
                    // written; records not yet re-added at that point are not in the list that
                    // gets written.
                    try
                    {
                        foreach (var item in sortedWriteBackRecords)
                        {
                            //writeback mbFileRecordes.
                            string writebackFilePath = Path.Combine(targetBackupPath, item.key);
                            if (File.Exists(writebackFilePath))
                            {
                                string newHash = mbdb.UpdateMBDBContentFileInfo(writebackFilePath, item);
                                if (item.DataHash != newHash)
                                {
                                    item.DataHash = newHash;
                                }
                            }
                            var existingRecord = targetMbFileRecords.Find(t => t.key == item.key);
                            if (existingRecord == null)
                            {
                                targetMbFileRecords.Add(item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo("Transfer note attachment failed.Message:" + ex.ToString());
                    }
                    //write back new mbdb file. original file need to rename
                    WriteNewBackupItemMbdbFiles(targetMbFileRecords, targetBackupPath);

                }
            }
        }

        /// <summary>
        /// write the new mbdb records to the mbdb index file
        /// </summary>
        private static void WriteNewBackupItemMbdbFiles(List<MBFileRecord> targetMbFileRecords, string targetBackupItemFolder)
        {
            // Picks the first free temp name: with Manifest.mbdb and Manifest-1.mbdb present, the
            // loop tries Manifest-1 and then Manifest-2 and writes to Manifest-2.mbdb.
            string tempMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest.mbdb");
            int i = 1;
            while (File.Exists(tempMbFilePath))
            {
                string bkFileName = "Manifest-" + i.ToString() + ".mbdb";
                tempMbFilePath = Path.Combine(targetBackupItemFolder, bkFileName);
                i++;
            }
            string mbFilePath = Path.Combine(targetBackupItemFolder, "Manifest.mbdb");

            // Both the live and the temp path are passed; the live manifest is swapped for the
            // temp file by the moves below.
            mbdb.WriteMBDB(targetMbFileRecords, mbFilePath, tempMbFilePath);

            // The old manifest is kept under the first free name out of Manifest-Copy.mbdb,
            // Manifest-copy-1.mbdb, Manifest-copy-2.mbdb and so on, so an earlier copy is not
            // overwritten.
            string oldMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest-Copy.mbdb");
            int j = 1;
            while (File.Exists(oldMbFilePath))
            {
                string bkFileName = "Manifest-copy-" + j.ToString() + ".mbdb";
                oldMbFilePath = Path.Combine(targetBackupItemFolder, bkFileName);
                j++;
            }
            try
            {
                // Order matters: the live manifest has to be moved aside before the temp file can
                // take its name, since File.Move fails when the destination exists.
                File.Move(mbFilePath, oldMbFilePath);
                File.Move(tempMbFilePath, mbFilePath);
            }
            catch (IOException ex)
            {
                LogMessager.WriteInfo("move MBFile.mbdb fail" + ex.StackTrace.ToString() + ex.Message);
                // If the first move worked and the second failed, the live name is now free, so
                // the old manifest is moved back and the temp file stays beside it.
                if (!File.Exists(mbFilePath))
                    File.Move(oldMbFilePath, mbFilePath);
            }


        }

        /// <summary>
        /// Adds filePath, then walks up one directory at a time and adds each parent not yet
        /// listed; a parent that is already listed ends the walk because its own parents were added
        /// with it. For SMS paths the walk stops once the last slash is at index 19 or below:
        /// "Library/SMS/Attachments/x/y.jpg" adds "Library/SMS/Attachments/x" (slash at 25) and
        /// "Library/SMS/Attachments" (slash at 23), then stops at the slash at 11.
        /// </summary>
        private static void GetUniquePath(List<string> uniquePathDict, string filePath, bool isNoteAttach = false)
        {
            // The path itself is added without a check, so a name passed twice is listed twice and
            // its records are matched twice.
            uniquePathDict.Add(filePath);

            int lastSlash = filePath.LastIndexOf('/');
            if (isNoteAttach)
            {
                // A name with no slash adds nothing beyond itself.
                if (lastSlash < 0)
                {
                    return;
                }
                filePath = filePath.Substring(0, lastSlash);
                if (!uniquePathDict.Contains(filePath))
                {
                    GetUniquePath(uniquePathDict, filePath, true);
                }
            }
            else if (lastSlash > 19)  //Minimumlen
            {
                filePath = filePath.Substring(0, lastSlash);
                if (!uniquePathDict.Contains(filePath))
                {
                    GetUniquePath(uniquePathDict, filePath);
                }
            }
        }

        #region Trigger

        /// <summary>
        /// CREATE TRIGGER delete_attachment_files AFTER DELETE ON attachment BEGIN SELECT delete_attachment_path(old.filename); END;
        /// </summary>
        static int Delete_attachment_files_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            // isRemove true drops the trigger and false creates it with the statement in the
            // summary; with no IF EXISTS or IF NOT EXISTS, dropping a missing trigger or creating
            // an existing one fails and returns -1.
            if (isRemove)
            {
                LogMessager.WriteInfo("Drop trigger delete_attachment_files");
                commandText.Append("DROP TRIGGER delete_attachment_files");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // While the trigger exists, each row deleted from attachment calls
                // delete_attachment_path with its filename, a SQL function the connection has to
                // have registered for such deletes to succeed.
                commandText.Append("CREATE TRIGGER delete_attachment_files AFTER DELETE ON attachment BEGIN SELECT delete_attachment_path(old.filename); END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure is logged as an error and reported as -1, so callers can tell
                // failure from a normal result without catching an exception.
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        /// <summary>
        /// CREATE TRIGGER before_delete_attachment_files BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(old.ROWID, old.guid); END;
        /// </summary>
        static int Before_delete_attachment_files_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            if (isRemove)
            {
                // Drops are logged before they run; creates are not.
                LogMessager.WriteInfo("Drop trigger before_delete_attachment_files");
                commandText.Append("DROP TRIGGER before_delete_attachment_files");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // Fires before each attachment delete with the row's ROWID and guid.
                commandText.Append("CREATE TRIGGER before_delete_attachment_files BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(old.ROWID, old.guid); END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Same failure handling as the other trigger methods: logged as an error, returned
                // as -1.
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        /// <summary>
        /// CREATE TRIGGER before_delete_on_attachment BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(OLD.ROWID, OLD.guid); END;
        /// </summary>
        static int Before_delete_on_attachment_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            if (isRemove)
            {
                LogMessager.WriteInfo("Drop trigger before_delete_on_attachment");
                commandText.Append("DROP TRIGGER before_delete_on_attachment");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // Same body as before_delete_attachment_files under another name, so dropping or
                // creating one leaves the other as it is.
                commandText.Append("CREATE TRIGGER before_delete_on_attachment BEFORE DELETE ON attachment BEGIN   SELECT before_delete_attachment_path(OLD.ROWID, OLD.guid); END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        /// <summary>
        /// CREATE TRIGGER after_delete_on_attachment AFTER DELETE ON attachment BEGIN   SELECT delete_attachment_path(OLD.filename); END;
        /// </summary>
        static int After_delete_on_attachment_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            if (isRemove)
            {
                LogMessager.WriteInfo("Drop trigger after_delete_on_attachment");
                commandText.Append("DROP TRIGGER after_delete_on_attachment");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // Same body as delete_attachment_files under another name; each is dropped or
                // created on its own.
                commandText.Append("CREATE TRIGGER after_delete_on_attachment AFTER DELETE ON attachment BEGIN   SELECT delete_attachment_path(OLD.filename); END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        /// <summary>
        /// CREATE TRIGGER after_delete_on_chat_message_join AFTER DELETE ON chat_message_join BEGIN  UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c  INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = OLD.message_id ) WHERE  message.ROWID = OLD.message_id;  DELETE FROM message WHERE message.ROWID = OLD.message_id AND OLD.message_id NOT IN (SELECT chat_message_join.message_id from chat_message_join WHERE chat_message_join.message_id = OLD.message_id LIMIT 1); END;
        /// </summary>
        static int After_delete_on_chat_message_join_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            if (isRemove)
            {
                LogMessager.WriteInfo("Drop trigger after_delete_on_chat_message_join");
                commandText.Append("DROP TRIGGER after_delete_on_chat_message_join");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // After a join row is deleted, the message's cache_roomnames is rebuilt from the
                // room names of the chats it is still joined to, and the message is deleted once
                // no join row refers to it; e.g. a message in chats 3 and 5 that loses its join to
                // 3 keeps only chat 5's room name.
                commandText.Append("CREATE TRIGGER after_delete_on_chat_message_join AFTER DELETE ON chat_message_join BEGIN  UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c  INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = OLD.message_id ) WHERE  message.ROWID = OLD.message_id;  DELETE FROM message WHERE message.ROWID = OLD.message_id AND OLD.message_id NOT IN (SELECT chat_message_join.message_id from chat_message_join WHERE chat_message_join.message_id = OLD.message_id LIMIT 1); END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        /// <summary>
        /// CREATE TRIGGER after_insert_on_chat_message_join  AFTER INSERT ON chat_message_join BEGIN     UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = NEW.message_id ) WHERE message.ROWID = NEW.message_id; END;
        /// </summary>
        static int After_insert_on_chat_message_join_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder commandText = new StringBuilder();
            if (isRemove)
            {
                LogMessager.WriteInfo("Drop trigger after_insert_on_chat_message_join");
                commandText.Append("DROP TRIGGER after_insert_on_chat_message_join");
                targetCmd.CommandText = commandText.ToString();
            }
            else
            {
                // After each join insert, the message's cache_roomnames becomes group_concat of
                // the room names of all chats it joins, so a message joined to two chats gets both
                // names, comma separated.
                commandText.Append("CREATE TRIGGER after_insert_on_chat_message_join  AFTER INSERT ON chat_message_join BEGIN     UPDATE message SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = NEW.message_id ) WHERE message.ROWID = NEW.message_id; END;");
                targetCmd.CommandText = commandText.ToString();
            }

            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;

        }

        #endregion




    }
}

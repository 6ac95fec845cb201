/*
 * Copies contact-group, contact-image and message tables from a source SQLite database into a
 * target one, row by row. Each Transfer method empties its target table through ClearTable. It
 * then points a shared source command at a SELECT and a shared target command at a matching
 * parameterized INSERT, streams the reader into the insert inside one transaction on the target
 * connection, and commits. TransferContactHeaderTables and TransferMessageDbTables create the
 * command pair themselves and call the per-table methods in a fixed order, and every per-table
 * method overwrites the CommandText it is handed. Column lists for ABGroup and ABAccount depend on
 * the class field sIOSVersion. TransferMessageDbTables wraps its copies in paired trigger-helper
 * calls and copies attachment files on disk afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Data.SQLite;
using ToolsHelper;
using SysLog = ToolsHelper.SysLog;



namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// Copies every ABGroupChanges row with the same four columns on both sides and no schema
        /// branch.
        /// </summary>
        private void TransferABGroupChanges(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("----Step----:Clone Contact ABGroupChanges table");
            // The target table is emptied first, so the copy replaces the target's rows instead of
            // merging with them. ClearTable is handed targetCmd, so the INSERT text is assigned
            // only after it returns.
            ClearTable(targetCmd, "ABGroupChanges");
            // The SELECT names its columns explicitly, so extra columns in the source table are
            // ignored and the order matches the INSERT list.
            sourceCmd.CommandText = @"SELECT record, type, ExternalIdentifier, StoreID FROM ABGroupChanges;";

            targetCmd.CommandText = @"insert into ABGroupChanges(record, type, ExternalIdentifier, StoreID) 
                                                            values(@record, @type, @ExternalIdentifier, @StoreID )";
            // All inserts of this step share one transaction on the target connection. If an
            // insert throws, control leaves the using block before Commit, and disposing the
            // uncommitted transaction rolls back the rows this step inserted.
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {


                // The reader runs on the source connection while inserts run on the target
                // connection, so reading and writing happen in the same loop without buffering
                // rows.
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // reader[...] returns DBNull for NULL source values, and AddWithValue
                        // binds that as NULL, so NULLs are copied as NULLs.
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@ExternalIdentifier", reader["ExternalIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@StoreID", reader["StoreID"]);
                        // One insert runs per source row. An empty source table leaves the target
                        // empty, but the transaction still commits.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies ABGroup, choosing between an eight-column layout that includes guid and a
        /// seven-column layout without it.
        /// </summary>
        private void TransferABGroupTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("----Step----:Clone Contact ABGroup table");
            // sSql/tSql carry the guid column and sSql2/tSql2 omit it. Each pair is used together
            // so the parameter names in the INSERT match what is bound below.
            string sSql = @"SELECT ROWID, Name, ExternalIdentifier, StoreID, ExternalModificationTag, ExternalRepresentation, ExternalUUID,guid FROM ABGroup";
            string sSql2 = @"SELECT ROWID, Name, ExternalIdentifier, StoreID, ExternalModificationTag, ExternalRepresentation, ExternalUUID FROM ABGroup";

            string tSql = @"insert into ABGroup(ROWID, Name, ExternalIdentifier, StoreID, ExternalModificationTag, ExternalRepresentation, ExternalUUID,guid) 
                                                        values(@ROWID, @Name, @ExternalIdentifier, @StoreID, @ExternalModificationTag, @ExternalRepresentation, @ExternalUUID, @guid)";
            string tSql2 = @"insert into ABGroup(ROWID, Name, ExternalIdentifier, StoreID, ExternalModificationTag, ExternalRepresentation, ExternalUUID) 
                                                        values(@ROWID, @Name, @ExternalIdentifier, @StoreID, @ExternalModificationTag, @ExternalRepresentation, @ExternalUUID )";

            ClearTable(targetCmd, "ABGroup");
            // The layout is chosen from the class field sIOSVersion, compared through
            // System.Version with MIN_IOS9_VERSION plus ".0". If either string does not parse as a
            // version, the constructor throws after ABGroup has already been cleared and before
            // any transaction starts.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                sourceCmd.CommandText = sSql;
            }
            else
            {
                sourceCmd.CommandText = sSql2;
            }
            // The same comparison picks the INSERT, so the source and target column lists either
            // both include guid or both omit it.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                targetCmd.CommandText = tSql;
            }
            else
            {
                targetCmd.CommandText = tSql2;
            }
            // A failing insert in this step is not caught here, so it rolls back this step's rows
            // and propagates to the caller.
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@Name", reader["Name"]);
                        targetCmd.Parameters.AddWithValue("@ExternalIdentifier", reader["ExternalIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@StoreID", reader["StoreID"]);
                        targetCmd.Parameters.AddWithValue("@ExternalModificationTag", reader["ExternalModificationTag"]);
                        targetCmd.Parameters.AddWithValue("@ExternalRepresentation", reader["ExternalRepresentation"]);
                        targetCmd.Parameters.AddWithValue("@ExternalUUID", reader["ExternalUUID"]);
                        // The comparison is repeated for each row with fresh Version objects.
                        // Because it is the same test used above, @guid is bound exactly when the
                        // guid-bearing statements were chosen.
                        if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        }
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies ABAccount with the same version split as TransferABGroupTable: guid is read and
        /// written only in the newer layout.
        /// </summary>
        private void TransferABAccountTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("----Step----:Clone Contact ABAcount table");
            // Four columns are always copied, plus guid when the version test passes.
            string sSql = @"SELECT ROWID, AccountIdentifier, Flags, DefaultSourceID,guid FROM ABAccount";
            string sSql2 = @"SELECT ROWID, AccountIdentifier, Flags, DefaultSourceID FROM ABAccount";

            string tSql = @"insert into ABAccount(ROWID, AccountIdentifier, Flags, DefaultSourceID,guid) 
                                                    values(@ROWID, @AccountIdentifier, @Flags, @DefaultSourceID,@guid )";
            string tSql2 = @"insert into ABAccount(ROWID, AccountIdentifier, Flags, DefaultSourceID) 
                                                    values(@ROWID, @AccountIdentifier, @Flags, @DefaultSourceID)";

            ClearTable(targetCmd, "ABAccount");
            // If sIOSVersion or the constant fails to parse here, the exception comes after
            // ABAccount has been cleared.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                sourceCmd.CommandText = sSql;
            }
            else
            {
                sourceCmd.CommandText = sSql2;
            }
            // This repeats the test above so the INSERT column list matches the SELECT column
            // list.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                targetCmd.CommandText = tSql;
            }
            else
            {
                targetCmd.CommandText = tSql2;
            }
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@AccountIdentifier", reader["AccountIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@Flags", reader["Flags"]);
                        targetCmd.Parameters.AddWithValue("@DefaultSourceID", reader["DefaultSourceID"]);
                        // @guid is bound only when tSql, which names @guid, was chosen as the
                        // target text.
                        if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        }
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Creates one command per connection and runs the two image copies in sequence with them.
        /// Both commands are disposed when this returns. The connections must already be open,
        /// because each step calls BeginTransaction on the target connection.
        /// </summary>
        private void TransferContactHeaderTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    // Full-size images are copied before thumbnails. Each step sets the
                    // CommandText of both shared commands itself, so no query text carries over
                    // from one step to the next.
                    TransferABFullSizeImage(sourceCmd, targetCmd, minIosVersion);
                    TransferABThumbnailImage(sourceCmd, targetCmd, minIosVersion);
                }
            }
        }

        /// <summary>
        /// Copies ABThumbnailImage, including its data column, with no version branch and no step
        /// log entry.
        /// </summary>
        private void TransferABThumbnailImage(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ClearTable(targetCmd, "ABThumbnailImage");
            // data is read through the reader's indexer as an object and bound unchanged, so the
            // stored value is written back as it was read.
            sourceCmd.CommandText = @"SELECT ROWID, record_id, format, derived_from_format, data FROM ABThumbnailImage;";

            targetCmd.CommandText = @"insert into ABThumbnailImage(ROWID, record_id, format, derived_from_format, data ) values(@ROWID, @record_id, @format, @derived_from_format, @data )";
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@record_id", reader["record_id"]);
                        targetCmd.Parameters.AddWithValue("@format", reader["format"]);
                        targetCmd.Parameters.AddWithValue("@derived_from_format", reader["derived_from_format"]);
                        targetCmd.Parameters.AddWithValue("@data", reader["data"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies ABFullSizeImage with its crop values and image data as stored, with no version
        /// branch and no step log entry.
        /// </summary>
        private void TransferABFullSizeImage(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ClearTable(targetCmd, "ABFullSizeImage");
            // Six columns are read here and the same six are bound, one parameter for each column
            // in the INSERT.
            sourceCmd.CommandText = @"SELECT ROWID, record_id, crop_x, crop_y, crop_width, data FROM ABFullSizeImage;";

            targetCmd.CommandText = @"insert into ABFullSizeImage(ROWID, record_id, crop_x, crop_y, crop_width, data) values(@ROWID, @record_id, @crop_x, @crop_y, @crop_width, @data)";
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@record_id", reader["record_id"]);
                        targetCmd.Parameters.AddWithValue("@crop_x", reader["crop_x"]);
                        targetCmd.Parameters.AddWithValue("@crop_y", reader["crop_y"]);
                        targetCmd.Parameters.AddWithValue("@crop_width", reader["crop_width"]);
                        targetCmd.Parameters.AddWithValue("@data", reader["data"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }

        }

        /// <summary>
        /// Copies the message-database tables, then the files listed by the attachment step.
        /// success and failed go by reference to TransferMessageTable, which resets and fills them,
        /// so on return they describe the message table only.
        /// </summary>
        private void TransferMessageDbTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, string sourceBackupPath, string targetBackupPath, ref int success, ref int failed)
        {
            List<string> lstFiles = null;
            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    SysLog.LogMessager.WriteInfo("-----Step-----:Clone transfer Message DB");
                    // Each trigger helper is called with true before any table is copied, and its
                    // int result is kept. A result of zero or more later causes the same helper to
                    // be called again with false; a negative result skips that second call.
                    int deleteAttachmentFilesTrigger = Delete_attachment_files_Trigger(targetCmd, true);
                    int beforeDeleteAttachmentFilesTrigger = Before_delete_attachment_files_Trigger(targetCmd, true);
                    int beforeDeleteOnAttachmentTrigger = Before_delete_on_attachment_Trigger(targetCmd, true);
                    int afterDeleteOnAttachmentTrigger = After_delete_on_attachment_Trigger(targetCmd, true);
                    int afterDeleteOnChatMessageJoinTrigger = After_delete_on_chat_message_join_Trigger(targetCmd, true);
                    int afterInsertOnChatMessageJoinTrigger = After_insert_on_chat_message_join_Trigger(targetCmd, true);
                    int roomnameCacheDeleteTrigger = Update_message_roomname_cache_delete_Trigger(targetCmd, true);
                    int roomnameCacheInsertTrigger = Update_message_roomname_cache_insert_Trigger(targetCmd, true);

                    // Tables are copied in this fixed order: chat_handle_join, handle, chat,
                    // chat_message_join, message, message_attachment_join, attachment. If a step
                    // throws, the later steps and the calls with false are not reached, and the
                    // exception leaves this method.
                    TransferChat_handle_joinTable(sourceCmd, targetCmd, minIosVersion);
                    TransferHandleTable(sourceCmd, targetCmd, minIosVersion);
                    TransferChatTable(sourceCmd, targetCmd, minIosVersion);
                    TransferChat_message_joinTable(sourceCmd, targetCmd, minIosVersion);
                    TransferMessageTable(sourceCmd, targetCmd, minIosVersion, ref success, ref failed);
                    TransferMessageAttachmentJoinTable(sourceCmd, targetCmd, minIosVersion);
                    // TransferAttachmentTable is the only step here that returns data. Its list is
                    // held until both commands have been disposed.
                    lstFiles = TransferAttachmentTable(sourceCmd, targetCmd, minIosVersion);

                    // The calls with false run in the same order as the calls with true, each
                    // gated on its own saved result.
                    if (deleteAttachmentFilesTrigger >= 0) { Delete_attachment_files_Trigger(targetCmd, false); }
                    if (beforeDeleteAttachmentFilesTrigger >= 0) { Before_delete_attachment_files_Trigger(targetCmd, false); }
                    if (beforeDeleteOnAttachmentTrigger >= 0) { Before_delete_on_attachment_Trigger(targetCmd, false); }
                    if (afterDeleteOnAttachmentTrigger >= 0) { After_delete_on_attachment_Trigger(targetCmd, false); }
                    if (afterDeleteOnChatMessageJoinTrigger >= 0) { After_delete_on_chat_message_join_Trigger(targetCmd, false); }
                    if (afterInsertOnChatMessageJoinTrigger >= 0) { After_insert_on_chat_message_join_Trigger(targetCmd, false); }
                    if (roomnameCacheDeleteTrigger >= 0) { Update_message_roomname_cache_delete_Trigger(targetCmd, false); }
                    if (roomnameCacheInsertTrigger >= 0) { Update_message_roomname_cache_insert_Trigger(targetCmd, false); }
                }
            }

            // Files are copied only when the list is non-null and has at least one entry. A null
            // list or an empty attachment table means no file work at all.
            if (lstFiles != null && lstFiles.Count > 0)
            {
                TransferAttachmentFiles(lstFiles, sourceBackupPath, targetBackupPath);
            }
        }

        /// <summary>
        /// Copies message_attachment_join link rows. Unlike the contact tables, a rejected row does
        /// not stop this step.
        /// </summary>
        private void TransferMessageAttachmentJoinTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message MessageAttachmentJoin table");
            ClearTable(targetCmd, "message_attachment_join");
            sourceCmd.CommandText = @"SELECT message_id, attachment_id FROM message_attachment_join;";

            // The target command is reused for every row, with only the two link ids bound each
            // time.
            targetCmd.CommandText = @"insert into message_attachment_join(message_id, attachment_id ) values(@message_id, @attachment_id )";
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@message_id", reader["message_id"]);
                        targetCmd.Parameters.AddWithValue("@attachment_id", reader["attachment_id"]);
                        // A SQLiteException on one row is logged with its stack trace and message,
                        // and the loop moves on. The commit below then keeps every row that did
                        // insert, while other exception types still propagate.
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            SysLog.LogMessager.WriteInfo("insert to message_attachment_join table fail:" + ex.StackTrace.ToString() + ex.Message);
                        }
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies the message table and reports the outcome of each row through success and failed.
        /// </summary>
        private void TransferMessageTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion, ref int success, ref int failed)
        {
            SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message DB message table");

            // Both counters start at 0 whatever the caller passed in. For example, 100 source rows
            // with 3 rejected inserts end with success 97 and failed 3.
            success = 0;
            failed = 0;
            // The SELECT and the INSERT each list the same 38 columns in the same order, and the
            // loop below binds one parameter for each of them.
            string sSQL_Select_messageTable = @"SELECT ROWID, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated FROM message;";
            string sSQL_Insert_messageTable = @"insert into message (ROWID, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated)
                                            values(@ROWID, @guid, @text, @replace, @service_center, @handle_id, @subject, @country, @attributedBody, @version, @type,
                                            @service, @account, @account_guid, @error, @date, @date_read, @date_delivered, @is_delivered, @is_finished,@is_emote, @is_from_me, @is_empty,
                                            @is_delayed, @is_auto_reply, @is_prepared, @is_read, @is_system_message, @is_sent, @has_dd_results, @is_service_message, @is_forward, @was_downgraded, 
                                            @is_archive, @cache_has_attachments, @cache_roomnames, @was_data_detected, @was_deduplicated)";
            // After clearing, ResetAutoIncrementValue is called with 0 for message. ROWID is still
            // copied explicitly from the source, so inserted rows keep their source ids.
            ClearTable(targetCmd, "message");
            ResetAutoIncrementValue(targetCmd, "message", 0);
            // The four recognised values, MIN_IOS6_VERSION through MIN_IOS9_VERSION, all assign
            // the same SELECT and INSERT pair. The two branches differ only in which constants
            // they test.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION) //ios7 ios8 ios9
            {
                sourceCmd.CommandText = sSQL_Select_messageTable;
                targetCmd.CommandText = sSQL_Insert_messageTable;
            }
            if (minIosVersion == MIN_IOS6_VERSION) //ios6
            {
                sourceCmd.CommandText = sSQL_Select_messageTable;
                targetCmd.CommandText = sSQL_Insert_messageTable;
            }

            // Unlike the other steps, Commit here is called inside the reader's using block, so
            // the source reader is still open when the target transaction commits.
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        targetCmd.Parameters.AddWithValue("@text", reader["text"]);
                        targetCmd.Parameters.AddWithValue("@replace", reader["replace"]);
                        targetCmd.Parameters.AddWithValue("@service_center", reader["service_center"]);
                        targetCmd.Parameters.AddWithValue("@handle_id", reader["handle_id"]);
                        targetCmd.Parameters.AddWithValue("@subject", reader["subject"]);
                        targetCmd.Parameters.AddWithValue("@country", reader["country"]);
                        targetCmd.Parameters.AddWithValue("@attributedBody", reader["attributedBody"]);
                        targetCmd.Parameters.AddWithValue("@version", reader["version"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@service", reader["service"]);
                        targetCmd.Parameters.AddWithValue("@account", reader["account"]);
                        targetCmd.Parameters.AddWithValue("@account_guid", reader["account_guid"]);
                        targetCmd.Parameters.AddWithValue("@error", reader["error"]);
                        targetCmd.Parameters.AddWithValue("@date", reader["date"]);
                        targetCmd.Parameters.AddWithValue("@date_read", reader["date_read"]);
                        targetCmd.Parameters.AddWithValue("@date_delivered", reader["date_delivered"]);
                        targetCmd.Parameters.AddWithValue("@is_delivered", reader["is_delivered"]);
                        targetCmd.Parameters.AddWithValue("@is_finished", reader["is_finished"]);
                        targetCmd.Parameters.AddWithValue("@is_emote", reader["is_emote"]);
                        targetCmd.Parameters.AddWithValue("@is_from_me", reader["is_from_me"]);
                        targetCmd.Parameters.AddWithValue("@is_empty", reader["is_empty"]);
                        targetCmd.Parameters.AddWithValue("@is_delayed", reader["is_delayed"]);
                        targetCmd.Parameters.AddWithValue("@is_auto_reply", reader["is_auto_reply"]);
                        targetCmd.Parameters.AddWithValue("@is_prepared", reader["is_prepared"]);
                        targetCmd.Parameters.AddWithValue("@is_read", reader["is_read"]);
                        targetCmd.Parameters.AddWithValue("@is_system_message", reader["is_system_message"]);
                        targetCmd.Parameters.AddWithValue("@is_sent", reader["is_sent"]);
                        targetCmd.Parameters.AddWithValue("@has_dd_results", reader["has_dd_results"]);
                        targetCmd.Parameters.AddWithValue("@is_service_message", reader["is_service_message"]);
                        targetCmd.Parameters.AddWithValue("@is_forward", reader["is_forward"]);
                        targetCmd.Parameters.AddWithValue("@was_downgraded", reader["was_downgraded"]);
                        targetCmd.Parameters.AddWithValue("@is_archive", reader["is_archive"]);
                        targetCmd.Parameters.AddWithValue("@cache_has_attachments", reader["cache_has_attachments"]);
                        targetCmd.Parameters.AddWithValue("@cache_roomnames", reader["cache_roomnames"]);
                        targetCmd.Parameters.AddWithValue("@was_data_detected", reader["was_data_detected"]);
                        targetCmd.Parameters.AddWithValue("@was_deduplicated", reader["was_deduplicated"]);
                        // Any exception from one insert, not just SQLiteException, is swallowed
                        // without a log entry and counted in failed. The loop then continues, and
                        // the transaction commits with the rows that succeeded.
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                            success++;
                        }
                        catch (Exception)
                        {
                            failed++;
                        }
                    }
                    tran.Commit();
                }
            }

        }

        /// <summary>
        /// Copies the handle table's five columns. As with message, ResetAutoIncrementValue is
        /// called with 0 after clearing.
        /// </summary>
        private void TransferHandleTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message DB handle table");

            // ClearTable runs before the transaction below is opened.
            ClearTable(targetCmd, "handle");
            ResetAutoIncrementValue(targetCmd, "handle", 0);

            sourceCmd.CommandText = @"SELECT ROWID, id, country, service, uncanonicalized_id FROM handle;";

            targetCmd.CommandText = @"insert into handle(ROWID, id, country, service, uncanonicalized_id) values(@ROWID, @id, @country, @service, @uncanonicalized_id )";

            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@id", reader["id"]);
                        targetCmd.Parameters.AddWithValue("@country", reader["country"]);
                        targetCmd.Parameters.AddWithValue("@service", reader["service"]);
                        targetCmd.Parameters.AddWithValue("@uncanonicalized_id", reader["uncanonicalized_id"]);
                        // This insert is not wrapped in a try, so one rejected handle row ends
                        // this step and propagates out of TransferMessageDbTables.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies chat_message_join. As in the other join tables, a rejected row is logged and
        /// skipped.
        /// </summary>
        private void TransferChat_message_joinTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message DB Chat_message_join table");

            ClearTable(targetCmd, "chat_message_join");

            // Only the two link columns are copied; the join table gets no ResetAutoIncrementValue
            // call.
            sourceCmd.CommandText = @"SELECT chat_id, message_id FROM chat_message_join;";

            targetCmd.CommandText = @"insert into chat_message_join(chat_id, message_id ) values(@chat_id, @message_id)";
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@chat_id", reader["chat_id"]);
                        targetCmd.Parameters.AddWithValue("@message_id", reader["message_id"]);
                        try
                        {
                            // A SQLiteException here is logged under this table's name and the
                            // next row is tried. Other exception types still end the step.
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            SysLog.LogMessager.WriteInfo("insert to chat_message_join table fail:" + ex.StackTrace.ToString() + ex.Message);
                        }
                    }
                }
                // The commit keeps every link row that inserted, even if some rows were skipped
                // above.
                tran.Commit();
            }
        }

        /// <summary>
        /// Copies chat_handle_join, the first step of the message copy, so it runs before handle
        /// and chat are copied into the target. A rejected row is logged and skipped instead of
        /// aborting the step.
        /// </summary>
        private void TransferChat_handle_joinTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            SysLog.LogMessager.WriteInfo("-----Step-----:Clone Message DB chat_handle_join table");

            ClearTable(targetCmd, "chat_handle_join");

            // Chat and handle ids are copied as stored, without mapping them to new ids.
            sourceCmd.CommandText = @"SELECT chat_id, handle_id FROM chat_handle_join;";

            targetCmd.CommandText = @"insert into chat_handle_join(chat_id, handle_id) values(@chat_id, @handle_id)";
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@chat_id", reader["chat_id"]);
                        targetCmd.Parameters.AddWithValue("@handle_id", reader["handle_id"]);
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (SQLiteException ex)
                        {
                            // The log entry names chat_handle_join, so a skipped row can be traced
                            // to this step.
                            SysLog.LogMessager.WriteInfo("insert to chat_handle_join table fail:" + ex.StackTrace.ToString() + ex.Message);
                        }

                    }
                }
                // The transaction commits even when some rows were skipped, so the target keeps
                // only the link rows that inserted.
                tran.Commit();
            }
        }
    }
}

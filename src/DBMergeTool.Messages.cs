/*
 * Merges chat history from a source SQLite message backup into a target backup by copying rows of
 * the chat, handle and message tables and their join tables, remapping row ids along the way.
 * MergeSMSRecords drives the process. It gathers the source chat ROWIDs and calls the trigger
 * helpers on the target. Then, for each chat, it calls InsertChatRecords,
 * InsertHandleAndJoinTableRecords and InsertMessageAndJoinTableRecords in that order, passing each
 * step's target ids to the next. Rows already in the target are matched by natural keys (chat
 * identifier plus service, handle id plus service, message guid) and reused instead of duplicated.
 * The same two SQLiteCommand objects are shared by every helper, each of which replaces
 * CommandText and adds parameters in turn; attachment files gathered per chat are copied between
 * backup paths after the database work ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data.SQLite;
using ToolsHelper.SysLog;
using ToolsHelper;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        #region Method
        #region Private method

        /// <summary>
        /// Insert chat records to target db
        /// </summary>
        /// <param name="sourceCmd">source backup sqlite db SQLiteCommand</param>
        /// <param name="targetCmd">target backup sqlite db SQLiteCommand</param>
        /// <returns>chat_id</returns>
        private static int InsertChatRecords(int sourceChatId, SQLiteCommand sourceCmd, SQLiteCommand targetCmd,string minIOSVersion)
        {
            // Stays 0 when the source chat row is not found or the target insert affects no rows,
            // so callers get 0 rather than an exception in those cases.
            int chatId = 0;
            // The three select statements differ only in their trailing columns. The
            // MIN_IOS8_VERSION/MIN_IOS9_VERSION form also reads display_name and group_id, the
            // MIN_IOS7_VERSION form adds only display_name, and the MIN_IOS6_VERSION form reads
            // neither.
            string ios8_9SelectSql = @"SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name,group_id 
                                      FROM chat where ROWID=@ROWID";
            string ios7SelectSql = @"SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name 
                                      FROM chat where ROWID=@ROWID";
            string ios6SelectSql = @"SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle  
                                      FROM chat where ROWID=@ROWID";
            // Each version test is a separate if rather than an else chain. When minIOSVersion
            // equals none of the four constants, sourceCmd keeps whatever CommandText it held from
            // its previous use.
            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios8_9SelectSql;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = ios7SelectSql;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = ios6SelectSql;
            }
            
            // The source chat is looked up by its ROWID, which the caller passes as sourceChatId
            // from the list it collected.
            sourceCmd.Parameters.AddWithValue("@ROWID", sourceChatId);
            // Each insert lists the same columns as the select for the same version but leaves out
            // ROWID, so the target database assigns a fresh ROWID to the copied chat.
            string ios8_9InsertSql = @"insert into chat( guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name,group_id) 
                                                    values(@guid, @style, @state, @account_id, @properties, @chat_identifier, @service_name, @room_name, @account_login, @is_archived, @last_addressed_handle, @display_name,@group_id)";
            string ios7InsertSql = @"insert into chat( guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name) 
                                                    values(@guid, @style, @state, @account_id, @properties, @chat_identifier, @service_name, @room_name, @account_login, @is_archived, @last_addressed_handle, @display_name)";
            string ios6InsertSql = @"insert into chat( guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle) 
                                                    values(@guid, @style, @state, @account_id, @properties, @chat_identifier, @service_name, @room_name, @account_login, @is_archived, @last_addressed_handle)";
            // ROWID is the chat table's row key, so this loop normally handles at most one row.
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    //check the target backup db has the chat or not
                    targetCmd.CommandText = "select ROWID from chat where chat_identifier=@chat_identifier and service_name=@service_name";
                    targetCmd.Parameters.AddWithValue("@chat_identifier", reader["chat_identifier"]);
                    targetCmd.Parameters.AddWithValue("@service_name", reader["service_name"]);
                    // ExecuteScalar returns null when no target row matches, and that null is what
                    // selects the insert branch below.
                    object obj = targetCmd.ExecuteScalar();
                    if (obj == null)
                    {
                        //no chat
                        //Insert records to target db
                        if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            // CommandText is switched from the lookup to the insert before
                            // binding. The insert then reads the @chat_identifier and
                            // @service_name values from the same parameter set used by the lookup.
                            targetCmd.CommandText = ios8_9InsertSql;
                        }
                        if (minIOSVersion == MIN_IOS7_VERSION)
                        {
                            targetCmd.CommandText = ios7InsertSql;
                        }
                        if (minIOSVersion == MIN_IOS6_VERSION)
                        {
                            targetCmd.CommandText = ios6InsertSql;
                        }
                        // Values are copied exactly as read from the source, including DBNull, so
                        // columns that are NULL in the source stay NULL in the target.
                        targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        targetCmd.Parameters.AddWithValue("@style",reader["style"]);
                        targetCmd.Parameters.AddWithValue("@state", reader["state"]);
                        targetCmd.Parameters.AddWithValue("@account_id", reader["account_id"]);
                        targetCmd.Parameters.AddWithValue("@properties", reader["properties"]);
                        targetCmd.Parameters.AddWithValue("@chat_identifier", reader["chat_identifier"]);
                        targetCmd.Parameters.AddWithValue("@service_name", reader["service_name"]);
                        targetCmd.Parameters.AddWithValue("@room_name", reader["room_name"]);
                        targetCmd.Parameters.AddWithValue("@account_login", reader["account_login"]);
                        targetCmd.Parameters.AddWithValue("@is_archived", reader["is_archived"]);
                        targetCmd.Parameters.AddWithValue("@last_addressed_handle", reader["last_addressed_handle"]);
                        // display_name is bound only for iOS 7 and later, and group_id only for
                        // iOS 8/9, matching the placeholders present in whichever insert statement
                        // was chosen above.
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@display_name", reader["display_name"]);
                            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@group_id", reader["group_id"]);
                            }
                        }
                        // The affected-row count decides whether the new ROWID is fetched.
                        int insertCount = targetCmd.ExecuteNonQuery();
                        if (insertCount > 0)
                        {
                            // SQLite tracks LAST_INSERT_ROWID per connection, so running it on
                            // targetCmd returns the ROWID just assigned in the target chat table.
                            targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                            obj = targetCmd.ExecuteScalar();
                        }
                        // If the insert affected no rows, obj is still null from the lookup, and
                        // chatId stays 0.
                        if (obj != null)
                        {
                            chatId = Convert.ToInt32(obj);
                        }
                    }
                    else
                    {
                        // The existing target ROWID is reused, so the source chat's handles and
                        // messages are attached to the chat already present in the target.
                        chatId = Convert.ToInt32(obj);
                    }
                } 
            }
            // If the reader yields several rows, the last one processed decides the returned id.
            return chatId;
        }

        /// <summary>
        /// Insert handle and join table records to target db
        /// </summary>
        /// <returns>handle_ids</returns>
        private static Dictionary<int, int> InsertHandleAndJoinTableRecords(int sourceChatId, int targetChatId, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Maps each source handle ROWID to the target handle ROWID.
            // InsertMessageAndJoinTableRecords uses this map to rewrite each message's handle_id.
            Dictionary<int, int> handleIdDict = new Dictionary<int, int>();
            // Selects only the handles linked to this source chat through chat_handle_join.
            string selectSql = "select rowid,id, country, service, uncanonicalized_id from handle,chat_handle_join where handle.rowid= chat_handle_join.handle_id and chat_id = @ROWID";
            string insertSql = @"insert into handle(id,country, service, uncanonicalized_id)
                                                                                values(@id,@country, @service, @uncanonicalized_id)";
            sourceCmd.CommandText = selectSql;
            sourceCmd.Parameters.AddWithValue("@ROWID", sourceChatId);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    int targetRowid = 0;
                    // The source rowid becomes the dictionary key, so it must be read before any
                    // target work.
                    int sourceRowid = Convert.ToInt32(reader["rowid"]);
                    string sourceIdStr = reader["id"].ToString();
                    string sourceService = reader["service"].ToString();
                    // Handles are matched across databases by id plus service, so the same address
                    // on two services yields two separate handles.
                    targetCmd.CommandText = "select rowid from handle where id=@id and service=@service";
                    targetCmd.Parameters.AddWithValue("@id", sourceIdStr);
                    targetCmd.Parameters.AddWithValue("@service", sourceService);
                    using (SQLiteDataReader targetReader = targetCmd.ExecuteReader())
                    {
                        if (targetReader.Read())
                        {
                            // A NULL rowid is treated as no match (value 0), which leads to
                            // inserting a new handle.
                            targetRowid = (targetReader["rowid"] != DBNull.Value) ? Convert.ToInt32(targetReader["rowid"]) : 0;
                        }
                    }
                    // Zero means no target handle matched, so the source handle is copied and
                    // linked to the target chat.
                    if (targetRowid == 0)
                    {
                        //insert records to target db
                        targetCmd.CommandText = insertSql;
                        targetCmd.Parameters.AddWithValue("@id", reader["id"]);
                        targetCmd.Parameters.AddWithValue("@country", reader["country"]);
                        targetCmd.Parameters.AddWithValue("@service", reader["service"]);
                        targetCmd.Parameters.AddWithValue("@uncanonicalized_id", reader["uncanonicalized_id"]);
                        // Stays 0 if the insert affects no rows. In that case no join row and no
                        // dictionary entry are written for this handle, and its messages later get
                        // handle_id 0.
                        int handleInsertId = 0;
                        if (targetCmd.ExecuteNonQuery() > 0)
                        {
                            targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                            handleInsertId = Convert.ToInt32(targetCmd.ExecuteScalar());
                        }
                        //insert chat_handle_join
                        if (handleInsertId > 0)
                        {
                            // Links the newly inserted handle to the target chat id returned by
                            // InsertChatRecords.
                            targetCmd.CommandText = "insert into chat_handle_join values(@chat_id,@handle_id)";
                            targetCmd.Parameters.AddWithValue("@chat_id", targetChatId);
                            targetCmd.Parameters.AddWithValue("@handle_id", handleInsertId);
                            targetCmd.ExecuteNonQuery();  
                            // Example: source handle 3 inserted as target handle 8 adds the pair 3
                            // → 8.
                            handleIdDict.Add(sourceRowid, handleInsertId); 
                        }
                       
                    }
                    else
                    {
                        //check the chat_handle_join table has the targetChatId and targetRowid's record or not
                        targetCmd.CommandText = "select handle_id from chat_handle_join where chat_id=@chat_id and handle_id=@handle_id";
                        targetCmd.Parameters.AddWithValue("@chat_id", targetChatId);
                        targetCmd.Parameters.AddWithValue("@handle_id", targetRowid);
                        int handleId = 0;
                        using (SQLiteDataReader targetReader = targetCmd.ExecuteReader())
                        {
                            if (targetReader.Read())
                            {
                                // A NULL handle_id is read as 0, the same as having no link.
                                handleId = (targetReader["handle_id"] != DBNull.Value) ? Convert.ToInt32(targetReader["handle_id"]) : 0;
                            }
                        }
                        // No link was found: the handle exists in the target but is not yet tied
                        // to this chat.
                        if (handleId == 0)
                        {
                            targetCmd.CommandText = "insert into chat_handle_join values(@chat_id,@handle_id)";
                            targetCmd.Parameters.AddWithValue("@chat_id", targetChatId);
                            targetCmd.Parameters.AddWithValue("@handle_id", targetRowid);
                            targetCmd.ExecuteNonQuery();
                        }
                        // Existing handles are mapped whether or not a new link was written.
                        // Dictionary.Add throws if the same source rowid is read twice for this
                        // chat.
                        handleIdDict.Add(sourceRowid, targetRowid);
                    }
                }
            }
            // The map is empty when the chat has no linked handles, and MergeSMSRecords then skips
            // the chat's messages and attachments.
            return handleIdDict;
        }


        /// <summary>
        /// Insert message and chat_message_join table records
        /// </summary>
        /// <returns>message_ids</returns>
        private static Dictionary<int, int> InsertMessageAndJoinTableRecords(int sourceChatId, int targetChatId,string minIOSVersion, Dictionary<int, int> handleDict, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Maps each source message ROWID to its new target ROWID, but only for messages
            // inserted by this call. Messages the target already holds, matched by guid, are left
            // out.
            Dictionary<int, int> messageList = new Dictionary<int, int>();
            // The iOS 8/9 select adds thirteen columns after was_deduplicated, from
            // is_audio_message to message_source. The iOS 6/7 form stops at was_deduplicated.
            string ios8SelectSql = @"select ROWID, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated,is_audio_message, is_played, date_played, item_type, 
                                            other_handle, group_title, group_action_type, share_status, share_direction, is_expirable, expire_state, message_action_type, message_source from chat_message_join,message where chat_message_join.message_id= message.rowid and chat_message_join.chat_id = @ROWID";
            string ios6_7SelectSql = @"select ROWID, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated from chat_message_join,message where chat_message_join.message_id= message.rowid and chat_message_join.chat_id = @ROWID";
            // Both insert lists leave out ROWID so the target assigns new ids, and each
            // placeholder matches a column read by the select for the same version.
            string ios8InsertSql = @"insert into message ( guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated,is_audio_message, is_played, date_played, item_type, other_handle, group_title, group_action_type, share_status, share_direction, is_expirable, expire_state, message_action_type, message_source)
                                            values( @guid, @text, @replace, @service_center, @handle_id, @subject, @country, @attributedBody, @version, @type,
                                            @service, @account, @account_guid, @error, @date, @date_read, @date_delivered, @is_delivered, @is_finished,@is_emote, @is_from_me, @is_empty,
                                            @is_delayed, @is_auto_reply, @is_prepared, @is_read, @is_system_message, @is_sent, @has_dd_results, @is_service_message, @is_forward, @was_downgraded, 
                                            @is_archive, @cache_has_attachments, @cache_roomnames, @was_data_detected, @was_deduplicated,@is_audio_message, @is_played, @date_played, @item_type, @other_handle, @group_title, @group_action_type, @share_status, @share_direction, @is_expirable, @expire_state, @message_action_type, @message_source)";
            string ios6_7InsertSql = @"insert into message ( guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, 
                                            service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, 
                                            is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, 
                                            is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated)
                                            values( @guid, @text, @replace, @service_center, @handle_id, @subject, @country, @attributedBody, @version, @type,
                                            @service, @account, @account_guid, @error, @date, @date_read, @date_delivered, @is_delivered, @is_finished,@is_emote, @is_from_me, @is_empty,
                                            @is_delayed, @is_auto_reply, @is_prepared, @is_read, @is_system_message, @is_sent, @has_dd_results, @is_service_message, @is_forward, @was_downgraded, 
                                            @is_archive, @cache_has_attachments, @cache_roomnames, @was_data_detected, @was_deduplicated)";
            // Chooses the select and insert pair once before reading, so the target insert text
            // matches the columns the source reader returns.
            if (minIOSVersion==MIN_IOS8_VERSION||minIOSVersion==MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios8SelectSql;
                targetCmd.CommandText = ios8InsertSql;
            }
            if (minIOSVersion == MIN_IOS6_VERSION || minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = ios6_7SelectSql;
                targetCmd.CommandText = ios6_7InsertSql;
            }
            
            // Messages are picked through chat_message_join for this single source chat.
            sourceCmd.Parameters.AddWithValue("@ROWID", sourceChatId);
            // Holds the new target message ids so the chat_message_join rows can be written after
            // the source reader has been read to the end.
            List<int> insertedMessageIdsIntoTargetTable = new List<int>();
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    try
                    {
                        sourceCmd.Parameters.AddWithValue("@ROWID", sourceChatId);
                        int sourceMsgRowId = Convert.ToInt32(reader["ROWID"]);
                        // A NULL handle_id becomes 0 before the lookup in handleDict.
                        int sourceHandleId = Convert.ToInt32(reader["handle_id"] != DBNull.Value ? reader["handle_id"] : 0);
                        //transfer handle_id
                        int targetHandleId = 0;
                        // A source handle missing from handleDict leaves targetHandleId at 0, so
                        // the message is stored with handle_id 0.
                        if (handleDict.ContainsKey(sourceHandleId))
                        {
                            targetHandleId = handleDict[sourceHandleId];
                        }
                        // All parameters, including @guid, are bound before the duplicate check
                        // below, because that guid lookup relies on the @guid parameter from this
                        // same set.
                        targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        targetCmd.Parameters.AddWithValue("@text", reader["text"]);
                        targetCmd.Parameters.AddWithValue("@replace", reader["replace"]);
                        targetCmd.Parameters.AddWithValue("@service_center", reader["service_center"]);
                        // The remapped target handle replaces the source handle_id. For example,
                        // with handleDict {3: 8}, a message whose handle_id is 3 is stored with 8.
                        targetCmd.Parameters.AddWithValue("@handle_id", targetHandleId);
                        targetCmd.Parameters.AddWithValue("@subject",reader["subject"]);
                        targetCmd.Parameters.AddWithValue("@country", reader["country"]);
                        targetCmd.Parameters.AddWithValue("@attributedBody", reader["attributedBody"]);
                        targetCmd.Parameters.AddWithValue("@version", reader["version"]);
                        targetCmd.Parameters.AddWithValue("@type",reader["type"]);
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
                        targetCmd.Parameters.AddWithValue("@is_delayed",reader["is_delayed"]);
                        targetCmd.Parameters.AddWithValue("@is_auto_reply", reader["is_auto_reply"]);
                        targetCmd.Parameters.AddWithValue("@is_prepared", reader["is_prepared"]);
                        targetCmd.Parameters.AddWithValue("@is_read", reader["is_read"]);
                        targetCmd.Parameters.AddWithValue("@is_system_message", reader["is_system_message"]);
                        targetCmd.Parameters.AddWithValue("@is_sent", reader["is_sent"]);
                        targetCmd.Parameters.AddWithValue("@has_dd_results", reader["has_dd_results"]);
                        targetCmd.Parameters.AddWithValue("@is_service_message",reader["is_service_message"]);
                        targetCmd.Parameters.AddWithValue("@is_forward", reader["is_forward"]);
                        targetCmd.Parameters.AddWithValue("@was_downgraded", reader["was_downgraded"]);
                        targetCmd.Parameters.AddWithValue("@is_archive", reader["is_archive"]);
                        targetCmd.Parameters.AddWithValue("@cache_has_attachments", reader["cache_has_attachments"]);
                        targetCmd.Parameters.AddWithValue("@cache_roomnames",reader["cache_roomnames"]);
                        targetCmd.Parameters.AddWithValue("@was_data_detected", reader["was_data_detected"]);
                        targetCmd.Parameters.AddWithValue("@was_deduplicated", reader["was_deduplicated"]);
                        // These extra parameters are bound only for iOS 8/9, the only case where
                        // the insert text names them.
                        if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion==MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@is_audio_message",reader["is_audio_message"]);
                            targetCmd.Parameters.AddWithValue("@is_played", reader["is_played"]);
                            targetCmd.Parameters.AddWithValue("@date_played", reader["date_played"]);
                            targetCmd.Parameters.AddWithValue("@item_type", reader["item_type"]);
                            targetCmd.Parameters.AddWithValue("@other_handle", reader["other_handle"]);
                            targetCmd.Parameters.AddWithValue("@group_title", reader["group_title"]);
                            targetCmd.Parameters.AddWithValue("@group_action_type", reader["group_action_type"]);
                            targetCmd.Parameters.AddWithValue("@share_status", reader["share_status"]);
                            targetCmd.Parameters.AddWithValue("@share_direction", reader["share_direction"]);
                            targetCmd.Parameters.AddWithValue("@is_expirable", reader["is_expirable"]);
                            targetCmd.Parameters.AddWithValue("@expire_state", reader["expire_state"]);
                            targetCmd.Parameters.AddWithValue("@message_action_type", reader["message_action_type"]);
                            targetCmd.Parameters.AddWithValue("@message_source", reader["message_source"]);
                        }
                        try
                        {


                            // A message counts as a duplicate when the target already has a row
                            // with the same guid. Such a message is skipped completely: no new
                            // row, no join to the target chat and no entry in the returned map.
                            targetCmd.CommandText = "select ROWID from message where guid = @guid";
                            int selMsgRowId = 0;
                            using (SQLiteDataReader sqlreader = targetCmd.ExecuteReader())
                            {
                                if (sqlreader.Read())
                                {
                                    // A NULL ROWID is read as 0, the same as not found.
                                    selMsgRowId = sqlreader.IsDBNull(0) ? 0 : sqlreader.GetInt32(0);
                                }
                            }
                            // Still 0 means the lookup read no row, so the message is new to the
                            // target.
                            if (selMsgRowId == 0)
                            {
                                //not has message record,insert it to target db
                                //insert records to target db
                                if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                                {
                                    // CommandText was replaced by the guid lookup, so the
                                    // version's insert text is restored here before the insert
                                    // runs.
                                    sourceCmd.CommandText = ios8SelectSql;
                                    targetCmd.CommandText = ios8InsertSql;
                                }
                                if (minIOSVersion == MIN_IOS6_VERSION || minIOSVersion == MIN_IOS7_VERSION)
                                {
                                    sourceCmd.CommandText = ios6_7SelectSql;
                                    targetCmd.CommandText = ios6_7InsertSql;
                                }
                                // The insert uses the parameters bound earlier for this row.
                                int insertCount = targetCmd.ExecuteNonQuery();

                                if (insertCount > 0)
                                {
                                    //get the lastinsertrowid that is the rowid for target backup db
                                    targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                                    // Same per-connection LAST_INSERT_ROWID as in the chat and
                                    // handle steps, giving the new target ROWID.
                                    object obj = targetCmd.ExecuteScalar();
                                    if (obj != null)
                                    {
                                        // The new id goes to both the join list and the returned
                                        // map. For example, source message 40 inserted as 1201
                                        // yields the entry 40 → 1201.
                                        int lastInsertRowId = Convert.ToInt32(obj);
                                        insertedMessageIdsIntoTargetTable.Add(lastInsertRowId);
                                        messageList.Add(sourceMsgRowId, lastInsertRowId); 
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one message is logged, and the loop moves on to the
                            // next source row, so a chat can end up partly merged.
                            ToolsHelper.SysLog.LogMessager.WriteInfo("Transfer message and chat_message_join table Exception StackTrace:" + ex.StackTrace + "\r\n Message:" + ex.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures while reading or binding a row, such as a conversion error on
                        // ROWID, are logged here and the loop continues.
                        LogMessager.WriteInfo(string.Format("InsertMessageAndJoinTableRecordsMethod Ocured Error!{0},{1}", e.StackTrace, e.Message));
                    }
                   
                }
                //insert chat_message_join table records
                foreach (int messageRowId in insertedMessageIdsIntoTargetTable)
                {
                    // One join row is written per newly inserted message, each pointing at
                    // targetChatId. This happens only after the source reader has been consumed.
                    targetCmd.CommandText = "insert into chat_message_join values(@chat_id,@message_id)";
                    targetCmd.Parameters.AddWithValue("@chat_id", targetChatId);
                    targetCmd.Parameters.AddWithValue("@message_id", messageRowId);
                    targetCmd.ExecuteNonQuery();  
                }
               
            }
            // The map is empty when no message was inserted, and the caller still passes it on to
            // the attachment step.
            return messageList;
        }
        #endregion

        #endregion
        /// <summary>
        /// Runs the whole chat merge from sourceConn into targetConn. sourceTableKeyList is filled
        /// with source chat ROWIDs and then drives the per-chat loop, and minIosVersion selects the
        /// column sets used by every helper.
        /// </summary>
        private static void MergeSMSRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, string sourceBackupPath, string targetBackupPath, string sourceIosVersion, string targetIosVersion)
        {
            // A null list skips the whole merge, including the step log messages.
            if (sourceTableKeyList != null)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sourceConn))
                    {
                        // Every source chat ROWID is appended unless already present, so ids the
                        // caller put in the list beforehand are kept and merged too.
                        cmd.CommandText = "select ROWID from chat";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL ROWID is read as 0.
                                int rowId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                                if (!sourceTableKeyList.Contains(rowId))
                                {
                                    sourceTableKeyList.Add(rowId);
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // A failure while collecting chat ids is logged, and the merge goes on with
                    // whatever ids the list already holds.
                    LogMessager.WriteInfo(ex.StackTrace + "," + ex.Message);
                }

                #region Merge message start
                LogMessager.WriteInfo("----Step----:Merge Message start");
                {
                    // Collects the attachment file names returned for each chat so the files are
                    // copied once, after all database work.
                    List<string> insertedAttachmentFiles = new List<string>();
                    using (SQLiteCommand sourceDbCmd = new SQLiteCommand(sourceConn))
                    {
                        using (SQLiteCommand targetDbCmd = new SQLiteCommand(targetConn))
                        {
                            try
                            {
                               

                                //disable triggers status while insert any data
                                int sel_attach_deleteTrigger = Delete_attachment_files_Trigger(targetDbCmd, true);
                                // Each trigger helper is called with true here, before any
                                // inserts, and returns an int. Only a returned value of 0 or more
                                // leads to the matching call with false after the chat loop.
                                int sel_attach_beforedelTrigger = Before_delete_attachment_files_Trigger(targetDbCmd, true);
                                int sel_attachment_beforedeleteTrigger = Before_delete_on_attachment_Trigger(targetDbCmd, true);
                                int sel_attachment_deleteTrigger = After_delete_on_attachment_Trigger(targetDbCmd, true);
                                int del_chat_msg_joint_deleteTrigger = After_delete_on_chat_message_join_Trigger(targetDbCmd, true);
                                int del_chat_msg_joint_insertTrigger = After_insert_on_chat_message_join_Trigger(targetDbCmd, true);
                                int del_msg_cacheroomnames_deleteTrigger = Update_message_roomname_cache_delete_Trigger(targetDbCmd, true);
                                int del_msg_cacheroomnames_insertTrigger = Update_message_roomname_cache_insert_Trigger(targetDbCmd, true);
                                // Gets only the source command and runs once, before the per-chat
                                // loop begins.
                                ModifyChatMessage(sourceDbCmd);
                                foreach (int key in sourceTableKeyList)
                                {
                                    // When minIosVersion is MIN_IOS5_VERSION every chat is
                                    // skipped, so no rows are merged in that case.
                                    if (minIosVersion != MIN_IOS5_VERSION)
                                    {
                                        try
                                        {
                                            //1.Insert Chat records to target backup db
                                            int chatId = InsertChatRecords(key, sourceDbCmd, targetDbCmd, minIosVersion);

                                            //2.insert handle records to target backup table
                                            //Dictionary key is handle_id, value is rowid
                                            Dictionary<int, int> transHandleList = InsertHandleAndJoinTableRecords(key, chatId, sourceDbCmd, targetDbCmd);
                                            // A chat with no linked handles gets no messages or
                                            // attachments copied, even though its chat row may
                                            // already have been inserted or matched.
                                            if (transHandleList != null && transHandleList.Count > 0)
                                            {
                                                //3.Insert  message records to target backup table
                                                //key is message_id, value is rowid
                                                Dictionary<int, int> messageList = InsertMessageAndJoinTableRecords(key, chatId, minIosVersion, transHandleList, sourceDbCmd, targetDbCmd);
                                                if (messageList.Keys.ToList() != null)
                                                {
                                                    Dictionary<int, int> targetAttachKeyDict = new Dictionary<int, int>();
                                                    // InsertAttachmentTable receives the
                                                    // source-to-target message map and outputs
                                                    // targetAttachKeyDict, which
                                                    // InsertMessage_attachment_JoinTable then uses to
                                                    // link attachments to messages. The returned file
                                                    // list feeds the file copy after the loop.
                                                    List<string> attachmentFiles = InsertAttachmentTable(sourceDbCmd, targetDbCmd, messageList, out targetAttachKeyDict, minIosVersion);
                                                    if (attachmentFiles != null && attachmentFiles.Count > 0)
                                                    {
                                                        // Only non-empty lists are added.
                                                        insertedAttachmentFiles.AddRange(attachmentFiles);
                                                    }
                                                    //insert message_attachment_join table
                                                    InsertMessage_attachment_JoinTable(targetAttachKeyDict, targetDbCmd);
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            LogMessager.WriteInfo("----------------------------error-----------------  merge    message   error:" + e.StackTrace.ToString() + e.Message);
                                            // Rethrowing ends the chat loop. The exception reaches
                                            // the outer catch, so the trigger calls with false
                                            // below are not reached.
                                            throw;
                                        }
                                    }
                                }
                                //enable triggers status while insert any data
                                if (sel_attach_deleteTrigger >= 0)
                                {
                                    Delete_attachment_files_Trigger(targetDbCmd, false);
                                }
                                if (sel_attach_beforedelTrigger >= 0)
                                {
                                    Before_delete_attachment_files_Trigger(targetDbCmd, false);
                                }
                                if (sel_attachment_beforedeleteTrigger >= 0)
                                {
                                    Before_delete_on_attachment_Trigger(targetDbCmd, false);
                                }
                                if (sel_attachment_deleteTrigger >= 0)
                                {
                                    After_delete_on_attachment_Trigger(targetDbCmd, false);
                                }
                                if (del_chat_msg_joint_deleteTrigger >= 0)
                                {
                                    After_delete_on_chat_message_join_Trigger(targetDbCmd, false);
                                }
                                if (del_chat_msg_joint_insertTrigger >= 0)
                                {
                                    After_insert_on_chat_message_join_Trigger(targetDbCmd, false);
                                }
                                if (del_msg_cacheroomnames_deleteTrigger >= 0)
                                {
                                    Update_message_roomname_cache_delete_Trigger(targetDbCmd, false);
                                }
                                if (del_msg_cacheroomnames_insertTrigger >= 0)
                                {
                                    Update_message_roomname_cache_insert_Trigger(targetDbCmd, false);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs the stack trace and message, then rethrows so the caller
                                // sees the failure; the attachment file copy below is then not
                                // reached.
                                LogMessager.WriteInfo("insert message error in merge message:" + ex.StackTrace.ToString() + ex.Message);
                                throw;
                            }
                        }
                    }

                    // Files are copied only after both commands have been disposed, so the copy
                    // runs outside the database work.
                    if (insertedAttachmentFiles != null && insertedAttachmentFiles.Count > 0)
                    {
                        //transfer MMS attachment files to target backup path
                        TransferAttachmentFiles(insertedAttachmentFiles, sourceBackupPath, targetBackupPath);
                    }
                    // Logged only when the database work and file copy finish without an exception
                    // reaching this level.
                    LogMessager.WriteInfo("----Step----:Merge Message finished");
                }
                #endregion
            }
        }
    }
}

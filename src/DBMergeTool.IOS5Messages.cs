/*
 * Copies one conversation from a source database with chat, message, handle and attachment tables
 * into a target database with madrid_chat, group_member, message, msg_group and madrid_attachment
 * tables, through one SQLite command per database. InsertIOS5SMSChat runs first and writes either
 * a group or a madrid_chat row, returning a group id. InsertIOS5SMS takes that id, copies each
 * message of the chat, and creates a msg_group row for each single message. It then copies
 * attachments and writes a per-message attachment blob. Both commands are reused across calls,
 * each step setting CommandText and adding parameters. attachmentFiles is a caller-owned list that
 * the attachment copy appends to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SQLite;
using System.IO;

using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Resources;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {

        /// <summary>
        /// Reads the source chat row with the given ROWID and decides where it goes in the target.
        /// An SMS chat with a room name becomes a group: it takes the next group id and adds a
        /// group_member row for each address in groupMemberDict (key is the address, value the
        /// country) not already present. Any other chat becomes one madrid_chat row. Returns the
        /// new group id in the first case and -1 otherwise, including when no row matches;
        /// InsertIOS5SMS passes this value on to bulk messages.
        /// </summary>
        private static int InsertIOS5SMSChat(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, int sourceChatROWID, Dictionary<string, string> groupMemberDict, byte[] participantBytes)
        {
            sourceCmd.CommandText = @"SELECT ROWID, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle  
                                      FROM chat where ROWID=@ROWID";
            sourceCmd.Parameters.AddWithValue("@ROWID", sourceChatROWID);

            // Stays -1 unless the SMS group branch runs, so callers can tell a group chat from a
            // madrid chat.
            int groupid = -1;

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                // ROWID is unique in SQLite, so the loop body runs at most once.
                while (reader.Read())
                {

                    // Null room and service names become empty strings, so the branch test below
                    // treats such a chat as a non-group chat.
                    string roomName = reader["room_name"] == DBNull.Value ? "" : reader["room_name"].ToString();                    
                    string service_name = reader["service_name"] == DBNull.Value ? "" : reader["service_name"].ToString();

                    int newGroupid = -1;
                    // handle sms bulk message chat, Do not create new chat which have room_name, has been contained in message_group table
                    if (service_name == "SMS" && !string.IsNullOrEmpty(roomName))
                    {
                        //insert group_member
                        targetCmd.CommandText = "select max(group_id) from group_member";
                        // max() over an empty table yields one row holding NULL, which arrives as
                        // DBNull rather than null; that case starts numbering at 1.
                        object temp = targetCmd.ExecuteScalar();

                        if (temp != DBNull.Value)
                        {
                            // Example: an existing maximum of 7 gives the new group id 8.
                            newGroupid = Convert.ToInt32(temp) + 1;

                            groupid = newGroupid;
                        }
                        else
                        {
                            newGroupid = 1;

                            groupid = 1;
                        }
                        
                        foreach (KeyValuePair<string, string> pair in groupMemberDict)
                        {
                            // The lookup covers the whole table, not just this group, so an
                            // address already in any group is not added again under the new id.
                            targetCmd.CommandText = "select rowid from group_member where address=@address";
                            targetCmd.Parameters.AddWithValue("@address", pair.Key);
                            object objRowID = targetCmd.ExecuteScalar();

                            // ExecuteScalar returns null when the select finds no row, and only
                            // that case inserts.
                            if (objRowID == null && newGroupid > 0)
                            {
                                targetCmd.CommandText = "insert into group_member(group_id, address, country) values(@group_id,@address,@country) ;";

                                targetCmd.Parameters.AddWithValue("@group_id", newGroupid);
                                targetCmd.Parameters.AddWithValue("@address", pair.Key);
                                targetCmd.Parameters.AddWithValue("@country", pair.Value);

                                targetCmd.ExecuteNonQuery();
                            }
                        }
                        
                    }
                    else //madrid message chat
                    {
                        // Every chat that is not an SMS group is stored as a madrid chat, whatever
                        // its source service.
                        targetCmd.CommandText = @"insert into madrid_chat(style, state, account_id, properties, chat_identifier, service_name, guid, room_name, account_login, participants)
                                                                             values(@style, @state, @account_id, @properties, @chat_identifier, @service_name, @guid, @room_name, @account_login, @participants);";

                        targetCmd.Parameters.AddWithValue("style", reader["style"]);
                        targetCmd.Parameters.AddWithValue("state", reader["state"]);
                        targetCmd.Parameters.AddWithValue("account_id", reader["account_id"]);
                        targetCmd.Parameters.AddWithValue("properties", reader["properties"]);
                        targetCmd.Parameters.AddWithValue("chat_identifier", reader["chat_identifier"]);
                        // service_name is not copied from the source; it is always written as
                        // "Madrid".
                        targetCmd.Parameters.AddWithValue("service_name", "Madrid");

                        string guid = null;
                        if (reader["guid"] != DBNull.Value)
                        {
                            guid = reader["guid"].ToString();
                            // Removes the separators and service words anywhere in the guid, not
                            // only at the start. Example: "iMessage;-;x" becomes "iMessage-x",
                            // then "-x".
                            guid = guid.Replace(";", "").Replace("SMS", "").Replace("iMessage", "");
                        }

                        // The guid parameter is bound only when something remains after stripping.
                        if (!string.IsNullOrEmpty(guid))
                        {
                            targetCmd.Parameters.AddWithValue("guid", guid);
                        }

                        targetCmd.Parameters.AddWithValue("room_name", reader["room_name"]);
                        targetCmd.Parameters.AddWithValue("account_login", reader["account_login"]);

                        // participants receives the caller's bytes only when they are given.
                        if (participantBytes != null)
                        {
                            targetCmd.Parameters.AddWithValue("participants", participantBytes);
                        }
                        

                        targetCmd.ExecuteNonQuery();
                    }
                }
            }

            return groupid;

        }

        /// <summary>
        /// Copies every message linked to the source chat through chat_message_join. A handle_id of
        /// 0 is fanned out by InsertIOS5BulkSMS to each participant under groupId. Any other handle
        /// becomes one message row plus its own msg_group row. A null handle_id skips the message
        /// entirely, attachments included. Source message ids with cache_has_attachments equal to 1
        /// are gathered; after the reader closes, their attachments are copied, attachmentFiles is
        /// filled and the attachment blobs are written.
        /// </summary>
        private static void InsertIOS5SMS(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, int sourceChatROWID, List<string> participants, int groupId, List<string> attachmentFiles)
        {
            // The left join keeps messages without a matching handle; h.id is then null and
            // becomes an empty madrid_handle below.
            sourceCmd.CommandText = @"select h.id,m.rowid ,m.guid, m.text, m.replace, m.service_center, m.handle_id, m.subject, m.country, m.attributedBody, m.version, m.type, m.service, m.account, m.account_guid, m.error, m.date, m.date_read, m.date_delivered, m.is_delivered, m.is_finished, m.is_emote, m.is_from_me, m.is_empty, m.is_delayed, m.is_auto_reply, m.is_prepared, m.is_read, m.is_system_message, m.is_sent, m.has_dd_results, m.is_service_message, m.is_forward, m.was_downgraded, m.is_archive, m.cache_has_attachments, m.cache_roomnames, m.was_data_detected, m.was_deduplicated, m.is_audio_message, m.is_played, m.date_played, m.item_type, m.other_handle, m.group_title, m.group_action_type, m.share_status, m.share_direction, m.is_expirable, m.expire_state, m.message_action_type, m.message_source 
                                                                  from message as m left join handle as h on m.handle_id=h.rowid 
                                                                  where m.rowid in(select message_id from chat_message_join where chat_id=@rowid)";
            sourceCmd.Parameters.AddWithValue("@rowid", sourceChatROWID);

            // Holds source message rowids, collected while reading and used only after the reader
            // is closed.
            List<int> attachmentItems = new List<int>();

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    object handleID = reader["handle_id"] != DBNull.Value ? reader["handle_id"] : null;
                    if (handleID != null)
                    {
                        // Messages with handle 0 take the bulk path instead of the single-message
                        // insert.
                        if (Convert.ToInt64(handleID) == 0)
                        {
                            InsertIOS5BulkSMS(targetCmd, participants, groupId, reader);
                        }
                        else
                        {
                            targetCmd.CommandText = @"insert into message( date, text, flags, replace, svc_center, group_id, association_id, height,
                                                                            UIFlags, version,  country,read, madrid_attributedBody, madrid_handle, madrid_version, 
                                                                            madrid_guid, madrid_type, madrid_roomname, madrid_service, madrid_account, madrid_account_guid, madrid_flags, 
                                                                            madrid_error, is_madrid, madrid_date_read, madrid_date_delivered)
                                                                        values( @date, @text, @flags, @replace, @svc_center, @group_id, @association_id, @height, 
                                                                            @UIFlags, @version,  @country,@read,  @madrid_attributedBody, @madrid_handle, @madrid_version,
                                                                            @madrid_guid, @madrid_type, @madrid_roomname, @madrid_service, @madrid_account, @madrid_account_guid, @madrid_flags, 
                                                                            @madrid_error, @is_madrid, @madrid_date_read, @madrid_date_delivered);";

                            //insert message table
                            targetCmd.Parameters.AddWithValue("@date", reader["date"]);

                            // A null text is stored as an empty string so the target column always
                            // has a value.
                            targetCmd.Parameters.AddWithValue("@text", reader["text"] == DBNull.Value ? "" : reader["text"]);

                            // is_from_me 1-> 3 0-> 2 else 0

                            int flags = -1;
                            if (reader["is_from_me"] != DBNull.Value)
                            {
                                int isfromme = Convert.ToInt32(reader["is_from_me"]);
                                if (isfromme == 1) //flags-> 3
                                {
                                    flags = 3;
                                }
                                else if (isfromme == 0) //flags-> 2
                                {
                                    flags = 2;
                                }
                            }

                            // Any other outcome, a null is_from_me or a value other than 0 or 1,
                            // leaves the -1 sentinel and ends as 0; InsertMsgGroup then falls back
                            // to the delivery and read dates for that row.
                            if (flags != 2 && flags != 3)
                            {
                                flags = 0;
                            }

                            targetCmd.Parameters.AddWithValue("@flags", flags);


                            // Missing replace and service_center values become 0 and an empty
                            // string.
                            targetCmd.Parameters.AddWithValue("@replace", reader["replace"] == DBNull.Value ? 0 : reader["replace"]);
                            targetCmd.Parameters.AddWithValue("@svc_center", reader["service_center"] == DBNull.Value ? "" : reader["service_center"]);


                            // Single messages get group id 0; the msg_group row created right
                            // after is tied to them only through newest_message.
                            targetCmd.Parameters.AddWithValue("@group_id", 0);

                            targetCmd.Parameters.AddWithValue("@association_id", 0);

                            targetCmd.Parameters.AddWithValue("@height", 0);
                            targetCmd.Parameters.AddWithValue("@UIFlags", 0);
                            targetCmd.Parameters.AddWithValue("@version", 0);
                            targetCmd.Parameters.AddWithValue("@country", reader["country"] == DBNull.Value ? "" : reader["country"]);
                            // A missing is_read counts as read (1), which InsertMsgGroup turns
                            // into an unread count of 0.
                            targetCmd.Parameters.AddWithValue("@read", reader["is_read"] == DBNull.Value ? 1 : reader["is_read"]);


                            targetCmd.Parameters.AddWithValue("@madrid_attributedBody", reader["attributedBody"]);
                            // id comes from the joined handle row, so this is the handle's id
                            // value rather than the numeric handle_id.
                            targetCmd.Parameters.AddWithValue("@madrid_handle", reader["id"] == DBNull.Value ? "" : reader["id"]);
                            targetCmd.Parameters.AddWithValue("@madrid_version", 0);
                            targetCmd.Parameters.AddWithValue("@madrid_guid", reader["guid"] == DBNull.Value ? "" : reader["guid"]);
                            targetCmd.Parameters.AddWithValue("@madrid_type", 1);
                            // cache_roomnames fills madrid_roomname; null becomes an empty string
                            // like the other text columns.
                            targetCmd.Parameters.AddWithValue("@madrid_roomname", reader["cache_roomnames"] == DBNull.Value ? "" : reader["cache_roomnames"]);
                            targetCmd.Parameters.AddWithValue("@madrid_service", "Madrid");
                            targetCmd.Parameters.AddWithValue("@madrid_account", reader["account"] == DBNull.Value ? "" : reader["account"]);
                            targetCmd.Parameters.AddWithValue("@madrid_account_guid", reader["account_guid"] == DBNull.Value ? "" : reader["account_guid"]);
                            // These madrid values are the same for every copied message; direction
                            // is carried only by flags above.
                            targetCmd.Parameters.AddWithValue("@madrid_flags", 12289);
                            targetCmd.Parameters.AddWithValue("@madrid_error", 0);
                            targetCmd.Parameters.AddWithValue("@is_madrid", 1);

                            // Missing read and delivered dates become 0, which is what
                            // InsertMsgGroup compares against when flags is 0.
                            targetCmd.Parameters.AddWithValue("@madrid_date_read", reader["date_read"] == DBNull.Value ? 0 : reader["date_read"]);
                            targetCmd.Parameters.AddWithValue("@madrid_date_delivered", reader["date_delivered"] == DBNull.Value ? 0 : reader["date_delivered"]);

                            targetCmd.ExecuteNonQuery();

                            // Must run right after the insert, because InsertMsgGroup locates the
                            // new message by max(rowid) in message.
                            InsertMsgGroup(targetCmd);

                        }
                        //处理附件内容
                        int attach = Convert.ToInt32(reader["cache_has_attachments"] == DBNull.Value ? 0 : reader["cache_has_attachments"]);
                        if (attach == 1)
                        {
                            attachmentItems.Add(Convert.ToInt32(reader["rowid"]));
                        }
       
                    }
                    
                }
            }

            // Attachments are handled only when at least one message had them; otherwise the
            // triggers are left untouched.
            if (attachmentItems.Count > 0)
            {
                InsertIOS5Attachment(sourceCmd, targetCmd, attachmentItems, attachmentFiles);

                // Both triggers fire AFTER UPDATE ON message and change msg_group.unread_count;
                // dropping them keeps the attachment-info updates below from firing them. The
                // drops have no IF EXISTS, so both triggers must exist in the target or the
                // statement throws.
                targetCmd.CommandText = "drop trigger mark_message_read;";
                targetCmd.ExecuteNonQuery();
                targetCmd.CommandText = "drop trigger mark_message_unread";
                targetCmd.ExecuteNonQuery();

                UpdateIOS5MessageAttachmentInfo(sourceCmd, targetCmd, attachmentItems);

                // Recreates both triggers once the updates are done, so the target keeps its read
                // and unread triggers afterwards.
                targetCmd.CommandText = "CREATE TRIGGER mark_message_read AFTER UPDATE ON message WHEN NOT read(old.flags) AND read(new.flags) BEGIN UPDATE msg_group SET unread_count = (SELECT unread_count FROM msg_group WHERE ROWID = new.group_id) - 1 WHERE ROWID = new.group_id; END;";
                targetCmd.ExecuteNonQuery();
                targetCmd.CommandText = "CREATE TRIGGER mark_message_unread AFTER UPDATE ON message WHEN read(old.flags) AND NOT read(new.flags) BEGIN UPDATE msg_group SET unread_count = (SELECT unread_count FROM msg_group WHERE ROWID = new.group_id) + 1 WHERE ROWID = new.group_id; END;";
                targetCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds one msg_group row for the newest row in the target message table, which is the
        /// message InsertIOS5SMS has just inserted. type comes from flags: 3 gives 1, 2 gives 0,
        /// and 0 is settled from the dates. unread_count is 0 when read is 1 and 1 otherwise; hash
        /// is the text's GetHashCode, or 0 with no text. On an empty message table type,
        /// newest_message and unread_count keep -1 and hash is 0.
        /// </summary>
        private static void InsertMsgGroup(SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "select max(rowid) from message";
            object temp = targetCmd.ExecuteScalar();

            int type = -1;
            int newestMessage = -1;
            int unreadCount = -1;
            int hash = -1;

            // DBNull here means the message table is empty; a msg_group row is still inserted with
            // the default values.
            if (temp != DBNull.Value)
            {
                targetCmd.CommandText = "select rowid,text,flags,read,madrid_date_read,madrid_date_delivered from message where rowid=@rowid";
                targetCmd.Parameters.AddWithValue("@rowid", Convert.ToInt32(temp));

                using (SQLiteDataReader reader = targetCmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        newestMessage = Convert.ToInt32(reader["rowid"]);

                        // Convert.ToInt32 throws on a null flags or read; the single-message
                        // insert in InsertIOS5SMS binds both as non-null values.
                        int flags = Convert.ToInt32(reader["flags"]);

                        unreadCount = Convert.ToInt32(reader["read"]) == 1 ? 0 : 1;

                        if (reader["text"] != DBNull.Value)
                        {
                            string text_str = reader["text"].ToString();
                            hash = text_str.GetHashCode();
                        }

                        if (flags == 3)
                        {
                            type = 1;
                        }

                        if (flags == 2)
                        {
                            type = 0;
                        }

                        // Example: delivered 500 and read 0 gives type 1; read 500 and delivered 0
                        // gives type 0; both nonzero or both 0 leave type at -1.
                        if (flags == 0) //是否已经送达
                        {
                            object tempDelivered = reader["madrid_date_delivered"];
                            object tempDateRead = reader["madrid_date_read"];
                            int deliver = -1;
                            int dateRead = -1;

                            if (tempDelivered != DBNull.Value)
                            {
                                deliver = Convert.ToInt32(tempDelivered);
                            }

                            if (tempDateRead != DBNull.Value)
                            {
                                dateRead = Convert.ToInt32(tempDateRead);
                            }

                            if (deliver > 0 && dateRead == 0)
                            {
                                type = 1;
                            }

                            if (dateRead > 0 && deliver == 0)
                            {
                                type = 0;
                            }
                        }
                    }
                }
            }

            targetCmd.CommandText = "insert into msg_group(type, newest_message, unread_count, hash)values(@type, @newest_message, @unread_count, @hash)";
            targetCmd.Parameters.AddWithValue("@type", type);
            targetCmd.Parameters.AddWithValue("@newest_message", newestMessage);
            targetCmd.Parameters.AddWithValue("@unread_count", unreadCount);
            // The -1 sentinel means no text, so a text whose hash is exactly -1 is also stored as
            // 0.
            if (hash != -1)
            {
                targetCmd.Parameters.AddWithValue("@hash", hash);
            }
            else
            {
                targetCmd.Parameters.AddWithValue("@hash", 0);
            }

            targetCmd.ExecuteNonQuery();
        }


        /// <summary>
        /// For each message id, reads the guids of its attachments from the source and writes one
        /// blob to madrid_attachmentInfo of the target message with the same rowid. The blob is
        /// arrHeader, then each guid as ASCII bytes with spacerRecord between consecutive guids,
        /// then footerRecord. Example with guids A and B: header, A, spacer, B, footer; one guid
        /// gets no spacer; none gives header followed by footer.
        /// </summary>
        private static void UpdateIOS5MessageAttachmentInfo(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, List<int> attachmentItems)
        {
            // Written unchanged as the first part of every message's blob.
            byte[] arrHeader = { 0x04, // start message
	                                0x0B, // 11 chars in the string
	                                0x73, 0x74, 0x72, 0x65, 0x61, 0x6D, // "stream"
	                                0x74, 0x79, 0x70, 0x65, 0x64, 0x81, // "typed"
	                                0xE8, 0x03,
	                                0x84,
	                                0x01, 0x40, 0x84, 0x84, 0x84,
	                                0x0E,   // 14 chars
	                                0x4E, 0x53, 0x4D, 0x75, 0x74, 0x61, //NSMutableArray
	                                0x62, 0x6C, 0x65, 0x41, 0x72, 0x72,
	                                0x61, 0x79, 0x00,
	                                0x84, 0x84,
	                                0x07, 0x4E, 0x53, 0x41, 0x72, 0x72, 0x61, 0x79, //"NSArray"
	                                0x00,
	                                0x84, 0x84,
	                                0x08, 0x4E, 0x53, 0x4F, 0x62, 0x6A, 0x65, 0x63, 0x74, 0x00, // "NSObject"
	                                0x85, 0x84,
	                                0x01, 0x69, 0x01, 0x92,
	                                0x84, 0x84, 0x84, 0x0F, 0x4E, 0x53, 0x4D, 0x75, 0x74, 0x61, // "NSMutableString"
	                                0x62, 0x6C, 0x65, 0x53, 0x74, 0x72, 0x69, 0x6E, 0x67, 0x01,
	                                0x84, 0x84, 0x08, 0x4E, 0x53, 0x53, 0x74, 0x72, 0x69, 0x6E, // "NSString"
	                                0x67, 0x01, 0x95, 0x84, 0x01, 0x2B };
	

            // Placed between two consecutive guids only, never after the last one.
            byte[] spacerRecord = { 0x92, 0x84, 0x97, 0x99 };

            byte[] footerRecord = { 0x8F };

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();

            foreach (int rowid in attachmentItems)
            {
                // A new dictionary per message, so parts of one message never carry into the next.
                // Keys are "header", "f", each guid and "spac-" plus a guid, so a guid repeated
                // within one message makes Add throw.
                Dictionary<string, byte[]> payload = new Dictionary<string, byte[]>();
            

            // Start with the Header
            payload.Add("header", arrHeader);

            sourceCmd.CommandText = @"select guid from attachment where rowid in(select attachment_id from message_attachment_join where message_id=@message_id);";
            sourceCmd.Parameters.AddWithValue("@message_id", rowid);

            List<string> attachmentGuids = new List<string>();

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    attachmentGuids.Add(reader["guid"].ToString());
                }
            }

            for (int i = 0; i < attachmentGuids.Count; i++)
                {
                    payload.Add(attachmentGuids[i], asciiEncoding.GetBytes(attachmentGuids[i]));

                    // With guids A, B and C, spacers follow A and B but not C.
                    if (attachmentGuids.Count > 1)
                    {
                        if (i < attachmentGuids.Count - 1)
                        {
                            payload.Add("spac-" + attachmentGuids[i], spacerRecord);
                        }
                    }
                }

            // Add in the NS* closing stuff
            payload.Add("f", footerRecord);

            byte[] payloadData = null;

            using (MemoryStream msPayload = new MemoryStream())
            {
                // Concatenates the dictionary's values into one byte array that becomes the stored
                // blob.
                foreach (byte[] part in payload.Values)
                {
                    msPayload.Write(part, 0, part.Length);
                }
                payloadData = msPayload.ToArray();
            }

            if (payloadData != null)
            {

                targetCmd.CommandText = "update message set madrid_attachmentInfo=@attachBytes where rowid=@rowid;";
                targetCmd.Parameters.AddWithValue("@attachBytes", payloadData);
                targetCmd.Parameters.AddWithValue("@rowid", rowid);
                targetCmd.ExecuteNonQuery();
            }
        }
        }

        /// <summary>
        /// For each source message id, copies its attachment rows into madrid_attachment with
        /// message_id set to -1, and appends each resolved file path to attachmentFiles. Paths
        /// starting with "~/" are placed under /var/mobile; others are kept as they are.
        /// </summary>
        private static void InsertIOS5Attachment(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, List<int> attachmentItems, List<string> attachmentFiles)
        {
            
            foreach (int rowid in attachmentItems)
            {
                sourceCmd.CommandText = @"SELECT  guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes FROM attachment where rowid in(select attachment_id from message_attachment_join where message_id=@message_id) ;";
                sourceCmd.Parameters.AddWithValue("@message_id", rowid);

                targetCmd.CommandText = @"insert into madrid_attachment( attachment_guid, created_date, start_date, filename, uti_type, mime_type, transfer_state, is_incoming, message_id)
                                                                  values(@attachment_guid, @created_date, @start_date, @filename, @uti_type, @mime_type, @transfer_state, @is_incoming, @message_id)";

                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@attachment_guid", reader["guid"]);

                        targetCmd.Parameters.AddWithValue("@created_date", reader["created_date"]);
                        targetCmd.Parameters.AddWithValue("@start_date", reader["start_date"]);

                        string orgFileName = reader["filename"] != DBNull.Value ? reader["filename"].ToString() : null;

                        string attachmentFile = null;
                        // Substring(1) drops only the tilde and keeps the slash. Example:
                        // "~/Library/a.jpg" becomes "/var/mobile/Library/a.jpg".
                        if (orgFileName != null && orgFileName.StartsWith("~/"))
                        {
                            attachmentFile =  "/var/mobile" + orgFileName.Substring(1);
                        }

                        if (orgFileName != null && !orgFileName.StartsWith("~/"))
                        {
                            attachmentFile = orgFileName;
                        }

                        // A null source filename is stored as an empty string, but null is still
                        // appended to attachmentFiles, so the list gets one entry per copied
                        // attachment row.
                        if (attachmentFile != null)
                        {
                            targetCmd.Parameters.AddWithValue("@filename", attachmentFile);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@filename", "");
                        }

                        attachmentFiles.Add(attachmentFile);

                        targetCmd.Parameters.AddWithValue("@uti_type", reader["uti"]);
                        targetCmd.Parameters.AddWithValue("@mime_type", reader["mime_type"]);
                        targetCmd.Parameters.AddWithValue("@transfer_state", reader["transfer_state"]);
                        // Direction is inverted: "1" gives 0, and anything else, null included
                        // since DBNull prints as an empty string, gives 1.
                        targetCmd.Parameters.AddWithValue("@is_incoming", reader["is_outgoing"].ToString() == "1" ? 0 : 1);
                        // The row is not linked to the new message id; message_id is -1 for every
                        // attachment copied here.
                        targetCmd.Parameters.AddWithValue("@message_id", -1);

                        targetCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Fans one source message out into one target message row per participant address, all
        /// sharing groupId, flags 3, UIFlags 4 and an association_id equal to the message date.
        /// With an empty participants list nothing is written. Nullable source fields are passed
        /// through as read, unlike the single-message path, which substitutes defaults.
        /// </summary>
        private static void InsertIOS5BulkSMS(SQLiteCommand targetCmd,List<string> participants,int groupId, SQLiteDataReader messageReader)
        {
            targetCmd.CommandText = @"insert into message(address, date, text, flags, replace, svc_center, group_id, association_id, height, UIFlags, version, subject, country,read)
                                                                        values(@address, @date, @text, @flags, @replace, @svc_center, @group_id, @association_id, @height, 
                                                                            @UIFlags, @version, @subject, @country, @read);";

            if (participants.Count > 0)
            {
                foreach (string address in participants)
                {
                    targetCmd.Parameters.AddWithValue("@address", address);
                    targetCmd.Parameters.AddWithValue("@date", messageReader["date"]);
                    targetCmd.Parameters.AddWithValue("@text", messageReader["text"]);
                    targetCmd.Parameters.AddWithValue("@flags", 3);
                    targetCmd.Parameters.AddWithValue("@replace", messageReader["replace"]);
                    targetCmd.Parameters.AddWithValue("@svc_center", messageReader["service_center"]);
                  
                    targetCmd.Parameters.AddWithValue("@group_id", groupId);

                    // The cast unboxes, so date must come back as a 64-bit integer; a null or
                    // differently typed date throws InvalidCastException.
                    targetCmd.Parameters.AddWithValue("@association_id", (long)(messageReader["date"]));

                    targetCmd.Parameters.AddWithValue("@height", 0);
                    targetCmd.Parameters.AddWithValue("@UIFlags", 4);
                    targetCmd.Parameters.AddWithValue("@version", 0);
                    targetCmd.Parameters.AddWithValue("@subject", messageReader["subject"]);
                    targetCmd.Parameters.AddWithValue("@country", messageReader["country"]);
                    targetCmd.Parameters.AddWithValue("@read", messageReader["is_read"]);

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one message_attachment_join row per entry, with the dictionary key as attachment
        /// id and the value as message id. The insert has no column list, so it relies on
        /// message_id then attachment_id being the table's column order. An empty dictionary
        /// returns without touching the command.
        /// </summary>
        private static void InsertMessage_attachment_JoinTable(Dictionary<int,int> AttachmentMessageIDDict,SQLiteCommand targetCmd)
        {
            if(AttachmentMessageIDDict.Count==0)
            {
                return;
            }
            foreach (KeyValuePair<int, int> valuepair in AttachmentMessageIDDict)
            {
                targetCmd.CommandText = "insert into message_attachment_join values(@message_id,@attachment_id)";
                targetCmd.Parameters.AddWithValue("@message_id", valuepair.Value);
                targetCmd.Parameters.AddWithValue("@attachment_id", valuepair.Key);

                targetCmd.ExecuteNonQuery();
                
            }
            

            }
    }
}

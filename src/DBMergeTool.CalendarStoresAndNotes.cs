/*
 * Copies calendar stores, calendars and notes from one SQLite database into another, reusing
 * target rows that already match and recording how source row ids map to target ids.
 * InsertStoreTable must run before InsertCalendarTable, because each inserted calendar's store_id
 * is rewritten through the map InsertStoreTable returns. MergeNoteRecords collects the source note
 * keys and reads account, folder and preview-image data where the schemas allow. It then picks one
 * of four merge paths, depending on whether each side is at or above MIN_IOS9_VERSION and holds a
 * ZICCLOUDSYNCINGOBJECT table with a LocalAccount row. Each path reuses one source command and one
 * target command for all its statements, and new Core Data rows go through InsertCoreDataRecord so
 * that Z_PRIMARYKEY stays in step.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using ToolsHelper.SysLog;
using System.Linq;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// Returns a map from source Calendar ROWID to target ROWID, covering both calendars
        /// matched in the target and newly inserted ones. minIOSVersion must equal one of the
        /// MIN_IOS5 to MIN_IOS9 constants, because the select and insert texts are chosen from it
        /// in matching sets and so the columns read always equal the parameters written.
        /// sourceTargetStoreIDs must hold every store_id the source calendars use, or the
        /// dictionary lookup throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, int> InsertCalendarTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, Dictionary<int, int> sourceTargetStoreIDs, string minIOSVersion)
        {
            Dictionary<int, int> sourceTargetCalendarIDs = new Dictionary<int, int>();
            // The select texts grow with the version: the iOS 6 set adds the invitation, sync and
            // identity columns to the iOS 5 set. The 7 to 9 set then adds symbolic_color_name plus
            // notes, bulk_requests, subcal_account_id, push_key and digest.
            string sourceCommandText7_9 = @"SELECT ROWID, store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest FROM Calendar;";
            string sourceCommandText6 = @"SELECT ROWID, store_id, title, flags, color,  color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email FROM Calendar;";
            string sourceCommandText5 = @"SELECT ROWID, store_id, title, flags, color,  color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status FROM Calendar;";
            string commandText7_9 = @"insert into Calendar ( store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest)
                                        values( @store_id, @title, @flags, @color, @symbolic_color_name, @color_is_display, @type, @supported_entity_types, 
                                        @external_id, @external_mod_tag, @external_id_tag, @external_rep, @display_order, @UUID, @shared_owner_name, @shared_owner_email, @sharing_status, 
                                        @sharing_invitation_response, @published_URL, @is_published, @invitation_status, @sync_token, @self_identity_id, @self_identity_email, @owner_identity_id, 
                                        @owner_identity_email, @notes, @bulk_requests, @subcal_account_id, @push_key, @digest)";
            string commandText6 = @"insert into Calendar ( store_id, title, flags, color, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email)
                                        values( @store_id, @title, @flags, @color, @color_is_display, @type, @supported_entity_types, 
                                        @external_id, @external_mod_tag, @external_id_tag, @external_rep, @display_order, @UUID, @shared_owner_name, @shared_owner_email, @sharing_status, 
                                        @sharing_invitation_response, @published_URL, @is_published, @invitation_status, @sync_token, @self_identity_id, @self_identity_email, @owner_identity_id, 
                                        @owner_identity_email)";
            string commandText5 = @"insert into Calendar ( store_id, title, flags, color, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status)
                                        values( @store_id, @title, @flags, @color, @color_is_display, @type, @supported_entity_types, 
                                        @external_id, @external_mod_tag, @external_id_tag, @external_rep, @display_order, @UUID, @shared_owner_name, @shared_owner_email, @sharing_status)";
            // At most one of these checks can match, since each tests different constants; the
            // chosen text stays on sourceCmd for ExecuteReader below.
            if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText7_9;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText6;
            }
            if (minIOSVersion == MIN_IOS5_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText5;
            }
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // A target calendar counts as the same one when both title and flags are
                    // equal. For example, a source row with title "Home" and flags 0 maps to the
                    // target's existing "Home"/0 row, and nothing is inserted for it.
                    targetCmd.CommandText = "select rowid from calendar where title=@title and flags=@flags ";
                    targetCmd.Parameters.AddWithValue("@title",reader["title"]);
                    targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                    // ExecuteScalar returns null when no target row matches, which sends the
                    // source row down the insert branch.
                    object rowid= targetCmd.ExecuteScalar();
                    if (rowid != null)
                    {
                        // Dictionary.Add throws on a repeated key, but each source ROWID is read
                        // only once, so no key repeats.
                        sourceTargetCalendarIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(rowid));
                    }
                    else
                    {
                        // The insert text is chosen by the same rule as the select text, so every
                        // column named in the insert was read from the source.
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.CommandText = commandText7_9;
                        }
                        if (minIOSVersion == MIN_IOS6_VERSION)
                        {
                            targetCmd.CommandText = commandText6;
                        }
                        if (minIOSVersion == MIN_IOS5_VERSION)
                        {
                            targetCmd.CommandText = commandText5;
                        }
                        // The store id is translated rather than copied, so the new calendar
                        // points at the target's copy of its store.
                        int store_id = Convert.ToInt32(reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", sourceTargetStoreIDs[store_id]);
                        targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                        targetCmd.Parameters.AddWithValue("@color", reader["color"]);
                        // symbolic_color_name exists only in the 7 to 9 column set.
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@symbolic_color_name", reader["symbolic_color_name"]);
                        }
                        targetCmd.Parameters.AddWithValue("@color_is_display", reader["color_is_display"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@supported_entity_types", reader["supported_entity_types"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_id_tag", reader["external_id_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@display_order", reader["display_order"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@shared_owner_name", reader["shared_owner_name"]);
                        targetCmd.Parameters.AddWithValue("@shared_owner_email", reader["shared_owner_email"]);
                        targetCmd.Parameters.AddWithValue("@sharing_status", reader["sharing_status"]);
                        // Every version except iOS 5 takes these nine columns, matching both
                        // commandText6 and commandText7_9.
                        if (minIOSVersion != MIN_IOS5_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@sharing_invitation_response", reader["sharing_invitation_response"]);
                            targetCmd.Parameters.AddWithValue("@published_URL", reader["published_URL"]);
                            targetCmd.Parameters.AddWithValue("@is_published", reader["is_published"]);
                            targetCmd.Parameters.AddWithValue("@invitation_status", reader["invitation_status"]);
                            targetCmd.Parameters.AddWithValue("@sync_token", reader["sync_token"]);
                            targetCmd.Parameters.AddWithValue("@self_identity_id", reader["self_identity_id"]);
                            targetCmd.Parameters.AddWithValue("@self_identity_email", reader["self_identity_email"]);
                            targetCmd.Parameters.AddWithValue("@owner_identity_id", reader["owner_identity_id"]);
                            targetCmd.Parameters.AddWithValue("@owner_identity_email", reader["owner_identity_email"]);
                        }
                        // These last five columns belong only to the 7 to 9 set.
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@notes", reader["notes"]);
                            targetCmd.Parameters.AddWithValue("@bulk_requests", reader["bulk_requests"]);
                            targetCmd.Parameters.AddWithValue("@subcal_account_id", reader["subcal_account_id"]);
                            targetCmd.Parameters.AddWithValue("@push_key", reader["push_key"]);
                            targetCmd.Parameters.AddWithValue("@digest", reader["digest"]);

                        }
                        targetCmd.ExecuteNonQuery();
                        // LAST_INSERT_ROWID is tracked per connection, so it gives the ROWID of
                        // the calendar insert just run on targetCmd's connection.
                        targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                        object object_id = targetCmd.ExecuteScalar();
                        if (object_id != null)
                        {
                            sourceTargetCalendarIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(object_id));
                        }

                    }
                }
            }
            return sourceTargetCalendarIDs;
        }
        /// <summary>
        /// Returns a map from source Store ROWID to target ROWID. Stores are matched by name alone,
        /// and the target gets a new row for each store it lacks. The version groups differ from
        /// the calendar ones: the creator columns and external_mod_tag start at iOS 7, the two
        /// event-privacy columns start at iOS 8, and iOS 5 and 6 share one column set.
        /// </summary>
        private static Dictionary<int, int> InsertStoreTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion  )
        {
            string sourceCommandText8_9 = @"SELECT ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag,preferred_event_private_value,strictest_event_private_value FROM Store;";
            string sourceCommandText7 = @"SELECT ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag FROM Store;"; 
            string sourceCommandText5_6 = @"SELECT ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags FROM Store;";            
            string commandText8_9 = @"insert into store( name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag,preferred_event_private_value,strictest_event_private_value) 
                                     values( @name, @default_alarm_offset, @type, @constraint_path, @disabled, @external_id, @persistent_id, @flags, @creator_bundle_id, @creator_code_signing_identity, @only_creator_can_modify, @external_mod_tag ,@preferred_event_private_value,@strictest_event_private_value)";
            string commandText7 = @"insert into store( name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag) 
                                     values( @name, @default_alarm_offset, @type, @constraint_path, @disabled, @external_id, @persistent_id, @flags, @creator_bundle_id, @creator_code_signing_identity, @only_creator_can_modify, @external_mod_tag )";
            string commandText5_6 = @"insert into store( name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags) 
                                     values( @name, @default_alarm_offset, @type, @constraint_path, @disabled, @external_id, @persistent_id, @flags)";
            Dictionary<int, int> sourceToTargetStoreIDs = new Dictionary<int, int>();       
            // iOS 8 and 9 read the two event-privacy columns, iOS 7 adds only the creator columns
            // and external_mod_tag, and iOS 5 and 6 read the base nine columns.
            if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText8_9;
            }
            if (minIosVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText7;
            }
            if (minIosVersion == MIN_IOS5_VERSION || minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sourceCommandText5_6;
            }
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Only the name is compared, so two source stores with the same name both map
                    // to one target row: the first is inserted, and the second then finds it.
                    targetCmd.CommandText = "select rowid from store where name=@name";
                    targetCmd.Parameters.AddWithValue("@name",reader["name"]);
                    object rowid = targetCmd.ExecuteScalar();
                    if (rowid != null)
                    {
                        sourceToTargetStoreIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(rowid));
                    }
                    else
                    {
                        // The insert text follows the same version grouping as the select text
                        // above.
                        if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.CommandText = commandText8_9;
                        }
                        if (minIosVersion == MIN_IOS7_VERSION)
                        {
                            targetCmd.CommandText = commandText7;
                        }
                        if (minIosVersion == MIN_IOS5_VERSION || minIosVersion == MIN_IOS6_VERSION)
                        {
                            targetCmd.CommandText = commandText5_6;
                        }
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@default_alarm_offset", reader["default_alarm_offset"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@constraint_path", reader["constraint_path"]);
                        targetCmd.Parameters.AddWithValue("@disabled", reader["disabled"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@persistent_id", reader["persistent_id"]);
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                        // The nesting mirrors the select texts: iOS 7 adds four columns, and iOS 8
                        // or 9 add two more inside that group.
                        if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@creator_bundle_id", reader["creator_bundle_id"]);
                            targetCmd.Parameters.AddWithValue("@creator_code_signing_identity", reader["creator_code_signing_identity"]);
                            targetCmd.Parameters.AddWithValue("@only_creator_can_modify", reader["only_creator_can_modify"]);
                            targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                            if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@preferred_event_private_value", reader["preferred_event_private_value"]);
                                targetCmd.Parameters.AddWithValue("@strictest_event_private_value", reader["strictest_event_private_value"]);
                            }
                        }                       
                        targetCmd.ExecuteNonQuery();

                        // The new ROWID is found by looking the name up again instead of calling
                        // LAST_INSERT_ROWID. If the target holds several rows with that name,
                        // ExecuteScalar returns the first one the query yields.
                        targetCmd.CommandText = "select rowid from store where name=@name";
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        object oObjectID = targetCmd.ExecuteScalar();
                        if (oObjectID != null)
                        {
                            sourceToTargetStoreIDs.Add(Convert.ToInt32(reader["rowid"]), Convert.ToInt32(oObjectID));
                        }       
                    }
                }
            }
            return sourceToTargetStoreIDs  ;
        }
        /// <summary>
        /// Fills sourceTableKeyList with the source note keys, then merges them into the target
        /// through one of four merge methods. sIOSVersion is tested for the source side and
        /// tIOSVersion for the target side. MIN_IOS9_VERSION gets ".0" appended so that it parses
        /// as a System.Version. A side counts as the newer note schema only when its version
        /// reaches that value and VerifyIsUpgrade returns true for its connection.
        /// </summary>
        private static void MergeNoteRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion,string sourcePath,string targetPath)
        {
            bool is_upgradeDB_source = false;
            bool is_upgradeDB_target = false;
            // The source is checked for the newer schema only from MIN_IOS9_VERSION up; below that
            // it is always read from ZNOTE.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                // VerifyIsUpgrade only needs some command on the connection, and that command is
                // disposed right afterwards.
                using (SQLiteCommand sourceQueryCmd=new SQLiteCommand(sourceConn))
                {

                    is_upgradeDB_source = VerifyIsUpgrade(sourceQueryCmd);

                }
                if(is_upgradeDB_source)
                {
                    // For a target also at or above MIN_IOS9_VERSION, keys with z_ent 4, 8, 5 and
                    // 9 are gathered. An older target gets only the z_ent 9 rows, each of which
                    // InsertAbove9ToZNOTERecords later reads through its ZNOTEDATA join.
                    if (new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                    {                       
                        using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
                        {
                            sourceQueryCmd.CommandText = "SELECT z_pk FROM ZICCLOUDSYNCINGOBJECT where z_ent in(4,8,5,9)";
                            using (SQLiteDataReader reader = sourceQueryCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    sourceTableKeyList.Add(reader.GetInt32(0));
                                }
                            }
                        }
                    }
                    else
                    {
                        using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
                        {
                            sourceQueryCmd.CommandText = "SELECT z_pk FROM ZICCLOUDSYNCINGOBJECT where z_ent=9";
                            using (SQLiteDataReader reader = sourceQueryCmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    sourceTableKeyList.Add(reader.GetInt32(0));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A source at or above MIN_IOS9_VERSION that has no LocalAccount row is read
                    // from ZNOTE, the same way as an older source.
                    using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
                    {
                        sourceQueryCmd.CommandText = "select z_pk from znote";
                        using (SQLiteDataReader reader = sourceQueryCmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                sourceTableKeyList.Add(reader.GetInt32(0));
                            }
                        }
                    }
                }
            }
            else
            {
                using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
                {
                    sourceQueryCmd.CommandText = "select z_pk from znote";
                    using (SQLiteDataReader reader = sourceQueryCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sourceTableKeyList.Add(reader.GetInt32(0));
                        }
                    }
                }
            }
            {
                // Both ids stay 0 unless the target is on the newer schema and holds rows with
                // those ZIDENTIFIER values.
                int localAccountID = 0, defaultfolderID = 0;
                {
                    Dictionary<int, List<int>> attachmentImages = new Dictionary<int, List<int>>();
                    // The target is examined the same way as the source. Below MIN_IOS9_VERSION it
                    // is treated as the older schema, and is_upgradeDB_target stays false.
                    if (new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                    {
                            using (SQLiteCommand targetQueryCmd = new SQLiteCommand(targetConn))
                            {
                                is_upgradeDB_target = VerifyIsUpgrade(targetQueryCmd);

                                
                            }
                            if (is_upgradeDB_target)
                            {
                                // One query fetches both rows, which are told apart by their
                                // ZIDENTIFIER; if several rows share an identifier, the last one
                                // read wins.
                                string localAccountSql = "SELECT Z_PK,ZIDENTIFIER FROM ZICCLOUDSYNCINGOBJECT WHERE ZIDENTIFIER = 'LocalAccount' OR ZIDENTIFIER='DefaultFolder-LocalAccount'";
                                using (SQLiteCommand sqliteCmd = new SQLiteCommand(targetConn))
                                {
                                    sqliteCmd.CommandText = localAccountSql;
                                    using (SQLiteDataReader sqlReader = sqliteCmd.ExecuteReader())
                                    {

                                        while (sqlReader.Read())
                                        {
                                            int z_pk = sqlReader["Z_PK"] != null ? Convert.ToInt32(sqlReader["Z_PK"]) : 0;
                                            string zIDENTIFIER = sqlReader["ZIDENTIFIER"] != null ? sqlReader["ZIDENTIFIER"].ToString() : "";
                                            if (zIDENTIFIER == "LocalAccount")
                                            {
                                                localAccountID = z_pk;
                                            }
                                            else if (zIDENTIFIER == "DefaultFolder-LocalAccount")
                                            {
                                                defaultfolderID = z_pk;
                                            }
                                        }
                                    }
                                }
                                // Preview-image links are read from the source only when both
                                // sides are on the newer schema, since MergeNoteHighToHigh is the
                                // only path that takes attachmentImages.
                                if (is_upgradeDB_source)
                                {      //get pic datas                                   
                                    string attachmentImagesSql = "SELECT Z_4ATTACHMENTS,Z_5PREVIEWIMAGES FROM Z_4PREVIEWIMAGES";
                                    using (SQLiteCommand sqliteCmd = new SQLiteCommand(attachmentImagesSql, sourceConn))
                                    {
                                        using (SQLiteDataReader sqlReader = sqliteCmd.ExecuteReader())
                                        {
                                            if (sqlReader.HasRows)
                                            {
                                                while (sqlReader.Read())
                                                {

                                                    // A NULL in either column reads as 0, and that row
                                                    // is skipped, so only complete pairs are kept. For
                                                    // example, rows (12,30), (12,31) and (13,NULL) give
                                                    // {12: [30, 31]}.
                                                    int attachmentID = sqlReader["Z_4ATTACHMENTS"] != DBNull.Value ? Convert.ToInt32(sqlReader["Z_4ATTACHMENTS"]) : 0;
                                                    int attachmentImageID = sqlReader["Z_5PREVIEWIMAGES"] != DBNull.Value ? Convert.ToInt32(sqlReader["Z_5PREVIEWIMAGES"]) : 0;
                                                    if (attachmentID != 0 && attachmentImageID != 0)
                                                    {
                                                        if (!attachmentImages.Keys.Contains(attachmentID))
                                                        {
                                                            List<int> imageIDList = new List<int>();
                                                            imageIDList.Add(attachmentImageID);
                                                            attachmentImages.Add(attachmentID, imageIDList);
                                                        }
                                                        else
                                                        {
                                                            // An attachment seen before gets the next preview id
                                                            // appended to its list, and the list is then stored
                                                            // again under the same key.
                                                            List<int> imageIDList = attachmentImages[attachmentID];
                                                            imageIDList.Add(attachmentImageID);
                                                            attachmentImages.Remove(attachmentID);
                                                            attachmentImages.Add(attachmentID, imageIDList);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }                         
                                }
                            }
                    }
                    // Every path below gets the same keys, in the order they were read above.
                    if (sourceTableKeyList != null)
                    {
                        LogMessager.WriteInfo("----Step----:Merge Note start");
                        // A newer-schema source goes to MergeNoteHighToHigh when the target is on
                        // the newer schema too, and to MergeNoteHighToLow otherwise. An
                        // older-schema source goes to MergeNoteLowToHigh when the target is on the
                        // newer schema, and to MergeNoteLowToLow otherwise.
                        if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0") && is_upgradeDB_source)
                        {
                            if (new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                            {
                                if (is_upgradeDB_target)
                                {
                                    MergeNoteHighToHigh(sourceConn, targetConn, sourceTableKeyList, localAccountID, defaultfolderID, attachmentImages, sourcePath, targetPath);
                                }
                                else
                                {
                                    MergeNoteHighToLow(sourceConn, targetConn, sourceTableKeyList, minIosVersion);
                                }
                            }
                            else
                            {
                                if(is_upgradeDB_source)
                                {
                                    MergeNoteHighToLow(sourceConn, targetConn, sourceTableKeyList, minIosVersion);
                                }
                                else
                                {
                                    MergeNoteLowToLow(sourceConn, targetConn, sourceTableKeyList, minIosVersion);
                                }
                            }
                        }
                        else
                        {
                            if (new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                            {
                                if(is_upgradeDB_target)
                                {
                                    MergeNoteLowToHigh(sourceConn, targetConn, sourceTableKeyList, minIosVersion, localAccountID, defaultfolderID);
                                }
                                else
                                {
                                    MergeNoteLowToLow(sourceConn, targetConn, sourceTableKeyList, minIosVersion);
                                }
                            }
                            else
                            {
                                MergeNoteLowToLow(sourceConn, targetConn, sourceTableKeyList, minIosVersion);
                            }
                        }
                        LogMessager.WriteInfo("----Step----:Merge Note finished");
                    }
                }
            }
        }
        /// <summary>
        /// Merges newer-schema source notes into a newer-schema target in one transaction. For
        /// every key it passes the account and folder ids, the preview-image map and both paths to
        /// InsertZICCLOUDSYNCINGOBJECTRecords. noteIDList and mediaLists are created once and
        /// passed to every call, so whatever is recorded in them for one key is visible to the keys
        /// after it. An exception skips Commit, and disposing the uncommitted transaction rolls it
        /// back.
        /// </summary>
        private static void MergeNoteHighToHigh(SQLiteConnection sourceConn, SQLiteConnection targetConn, List<int> sourceTableKeyList, int localAccountID, int defaultfolderID, Dictionary<int, List<int>> attachmentImages, string sourcePath, string targetPath)
        {
            Dictionary<int, int> noteIDList = new Dictionary<int, int>();
            Dictionary<int, int> mediaLists = new Dictionary<int, int> ();
            using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn)) 
            {
                using (SQLiteCommand targetUpdateCmd = new SQLiteCommand(targetConn))
                {
                    // The transaction is opened on the target connection, so the statements run
                    // through targetUpdateCmd during the loop are committed together.
                    using (SQLiteTransaction sqliteTransaction = targetUpdateCmd.Connection.BeginTransaction())
                    {
                        foreach (int tableKey in sourceTableKeyList)
                        {
                            InsertZICCLOUDSYNCINGOBJECTRecords(localAccountID, defaultfolderID, tableKey, attachmentImages, noteIDList, mediaLists, sourceQueryCmd, targetUpdateCmd,sourcePath,targetPath);
                        }
                        sqliteTransaction.Commit();
                    }
                }


            }
        }
        /// <summary>
        /// Converts each newer-schema source note into the older ZNOTE and ZNOTEBODY tables of the
        /// target. On the first failure, the stack trace and message are logged, the whole
        /// transaction is rolled back and the exception is rethrown, so no note from this call
        /// stays in the target.
        /// </summary>
        private static void MergeNoteHighToLow(SQLiteConnection sourceConn, SQLiteConnection targetConn, List<int> sourceTableKeyList, string minIosVersion)
        {

            using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetUpdateCmd = new SQLiteCommand(targetConn))
                {

                    using (SQLiteTransaction sqliteTransaction = targetUpdateCmd.Connection.BeginTransaction())
                    {

                        foreach (int tableKey in sourceTableKeyList)
                        {
                            try
                            {
                                
                                InsertAbove9ToZNOTERecords(tableKey, sourceQueryCmd, targetUpdateCmd, minIosVersion);
                            }
                            catch(Exception ex)
                            {
                                LogMessager.WriteInfo("----Error----:Merge insert note error:" + ex.StackTrace.ToString() + ex.Message);
                                // Rollback here also undoes the inserts made for earlier keys, not
                                // just those of the failing one.
                                sqliteTransaction.Rollback();
                                throw;
                            }

                        }
                        sqliteTransaction.Commit();
                    }
                }
            }
        }
        /// <summary>
        /// Turns each older-schema source note into a target ZICCLOUDSYNCINGOBJECT row under
        /// localAccountID. When a row was inserted, it is also linked to defaultfolderID through
        /// Z_12NOTES. A key that is skipped returns 0 and gets no folder link. Any exception leaves
        /// Commit unreached, and the transaction is rolled back when it is disposed.
        /// </summary>
        private static void MergeNoteLowToHigh(SQLiteConnection sourceConn, SQLiteConnection targetConn, List<int> sourceTableKeyList, string minIosVersion, int localAccountID, int defaultfolderID)
        {
            
            using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetUpdateCmd = new SQLiteCommand(targetConn))
                {

                    using (SQLiteTransaction sqliteTransaction = targetUpdateCmd.Connection.BeginTransaction())
                    {
   
                        foreach (int tableKey in sourceTableKeyList)
                        {                           
                            // Each key is a source ZNOTE Z_PK; the returned value is the new
                            // ZICCLOUDSYNCINGOBJECT Z_PK in the target.
                            int insertedkey = InsertLowToZICCLOUDSYNCINGOBJECTRecords(localAccountID, tableKey,sourceQueryCmd, targetUpdateCmd,minIosVersion);
                            if (insertedkey > 0)
                            {
                                Insert12NOTESRecord(defaultfolderID, insertedkey, targetUpdateCmd);
                            }
                        }
                        sqliteTransaction.Commit();
                    }
                }
            }
            
        }
        /// <summary>
        /// Copies older-schema notes between older-schema databases: first the ZNOTE row, then,
        /// when that row was inserted, its ZNOTEBODY, which also sets the note's ZBODY. Failures
        /// are handled as in MergeNoteHighToLow: log, roll back everything, rethrow.
        /// </summary>
        private static void MergeNoteLowToLow(SQLiteConnection sourceConn, SQLiteConnection targetConn, List<int> sourceTableKeyList,string minIosVersion)
        {

            using (SQLiteCommand sourceQueryCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetUpdateCmd = new SQLiteCommand(targetConn))
                {

                    using (SQLiteTransaction sqliteTransaction = targetUpdateCmd.Connection.BeginTransaction())
                    {

                        foreach (int tableKey in sourceTableKeyList)
                        {
                            try
                            {
                                // insertedkey is 0 for a skipped or missing note, so no body is
                                // copied for it.
                                int insertedkey = InsertZNOTERecords(tableKey, sourceQueryCmd, targetUpdateCmd,minIosVersion);
                                if (insertedkey > 0)
                                {
                                    InsertZNOTEBODYRecords(tableKey, insertedkey, sourceQueryCmd, targetUpdateCmd,minIosVersion);
                                }
                            }
                            catch(Exception ex)
                            {
                                LogMessager.WriteInfo("----Error----:Merge insert note error:" + ex.StackTrace.ToString() + ex.Message);
                                sqliteTransaction.Rollback();
                                throw;
                            }

                        }
                        
                        sqliteTransaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// true when the notes file is an iOS 9 NoteStore in use
        /// </summary>
        private static bool VerifyIsUpgrade(SQLiteCommand cmd)
        {
            // The table check comes first because the count query below would fail on a database
            // that has no ZICCLOUDSYNCINGOBJECT table.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='ZICCLOUDSYNCINGOBJECT'";
            if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                return false;
            cmd.CommandText = "SELECT count(*) FROM ZICCLOUDSYNCINGOBJECT WHERE ZIDENTIFIER = 'LocalAccount'";
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// Reads one newer-schema note joined to its ZICNOTEDATA row and writes it to the target as
        /// a ZNOTE plus ZNOTEBODY pair. A note without a note-data row yields no reader row and is
        /// skipped, and so is one whose ZIDENTIFIER already appears as a target zguid.
        /// </summary>
        private static void InsertAbove9ToZNOTERecords(int key, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            sourceCmd.CommandText = "SELECT note.Z_OPT,ZMARKEDFORDELETION,ZDATA,ZCREATIONDATE,ZMODIFICATIONDATE1,ZIDENTIFIER,ZTITLE1 FROM ZICCLOUDSYNCINGOBJECT as note,ZICNOTEDATA as noteData where note.Z_PK=@Z_PK and note.ZNOTEDATA=noteData.Z_PK";
            sourceCmd.Parameters.AddWithValue("@Z_PK", key);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // The note's ZIDENTIFIER is compared with the target's ZGUID; a match means
                    // the note is already present, and nothing is written.
                    targetCmd.CommandText = "select z_pk from znote where zguid=@ZGUID";
                    targetCmd.Parameters.AddWithValue("@ZGUID", reader["ZIDENTIFIER"]);
                    if (targetCmd.ExecuteScalar() != null)
                    {
                        return;
                    }
                    // InsertZNOTERecords uses the same LOCAL_NOTES_STORE lookup, so notes from
                    // both paths land in one store.
                    targetCmd.CommandText = "select Z_PK from ZSTORE where ZNAME='LOCAL_NOTES_STORE'";
                    object localNoteStoreID = targetCmd.ExecuteScalar();
                    // ZBODY starts as 0 because the body row needs the note's key as its ZOWNER;
                    // once both rows exist, the note is updated to point at its body. Z_ENT is
                    // read from the Z_PRIMARYKEY row for the entity name.
                    targetCmd.CommandText = @"insert into ZNOTE( Z_ENT, Z_OPT, ZDELETEDFLAG, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZTITLE)
                                        values( (select Z_ENT from Z_PRIMARYKEY where Z_NAME='Note'), @Z_OPT, @ZDELETEDFLAG, 0, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE, @ZGUID, @ZTITLE )";
                    targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZDELETEDFLAG", reader["ZMARKEDFORDELETION"]);
                    targetCmd.Parameters.AddWithValue("@ZSTORE", localNoteStoreID);
                    targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", GetDate(reader, "ZCREATIONDATE"));
                    targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", GetDate(reader, "ZMODIFICATIONDATE1"));
                    targetCmd.Parameters.AddWithValue("@ZTITLE", reader["ZTITLE1"]);
                    // InsertCoreDataRecord runs the insert and returns the new Z_PK, which becomes
                    // the ZOWNER of the body below.
                    int newNoteID = InsertCoreDataRecord(targetCmd, "Note");
                    targetCmd.CommandText = @"insert into ZNOTEBODY( Z_ENT, Z_OPT, ZOWNER, ZCONTENT)
                                        values( (select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteBody'), @Z_OPT, @ZOWNER, @ZCONTENT)";
                    targetCmd.Parameters.AddWithValue("@ZOWNER", newNoteID);
                    // ZDATA is passed on as a byte array, or as null when the column holds
                    // anything else; the content stored is whatever
                    // NoteDataManager.AnalysisNoteData returns for it.
                    targetCmd.Parameters.AddWithValue("@ZCONTENT", NoteDataManager.AnalysisNoteData(reader["ZDATA"] as byte[], true));
                    int noteBodyID = InsertCoreDataRecord(targetCmd, "NoteBody");
                    // This update replaces the placeholder, so ZBODY of the new note now holds the
                    // body's key.
                    targetCmd.CommandText = "update znote set zbody=@zbody where z_pk=@z_pk";
                    targetCmd.Parameters.AddWithValue("@zbody", noteBodyID);
                    targetCmd.Parameters.AddWithValue("@z_pk", newNoteID);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one older-schema ZNOTE row, together with its ZNOTEBODY content when present, as
        /// a target ZICCLOUDSYNCINGOBJECT row with Z_ENT 9 under localAccountID. It returns the new
        /// Z_PK, or 0 when the source key has no row or the target already has that ZGUID. The left
        /// join keeps notes that have no body; their ZSNIPPET is then NULL.
        /// </summary>
        private static int InsertLowToZICCLOUDSYNCINGOBJECTRecords(int localAccountID, int key, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            int result = 0;
            sourceCmd.CommandText = "SELECT note.Z_OPT,ZDELETEDFLAG,ZCREATIONDATE,ZMODIFICATIONDATE,ZGUID,ZTITLE,ZCONTENT FROM ZNOTE as note left join ZNOTEBODY as body on body.ZOWNER=note.Z_PK where note.Z_PK=@Z_PK";
            sourceCmd.Parameters.AddWithValue("@Z_PK", key);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // The note's ZGUID is matched against ZIDENTIFIER, the same column the insert
                    // below writes it into; a hit leaves result at 0.
                    targetCmd.CommandText = "select z_pk from ZICCLOUDSYNCINGOBJECT where ZIDENTIFIER = @ZIDENTIFIER";
                    targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", reader["ZGUID"]);
                    if (targetCmd.ExecuteScalar() == null)
                    {
                        targetCmd.CommandText = "insert into ZICCLOUDSYNCINGOBJECT (Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZACCOUNT2,ZCREATIONDATE,ZMODIFICATIONDATE1,ZIDENTIFIER,ZSNIPPET,ZTITLE1)values(9,@Z_OPT,@ZMARKEDFORDELETION,@ZACCOUNT2,@ZCREATIONDATE,@ZMODIFICATIONDATE1,@ZIDENTIFIER,@ZSNIPPET,@ZTITLE1)";
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZMARKEDFORDELETION", reader["ZDELETEDFLAG"]);
                        // Every inserted note is assigned to localAccountID, which is 0 when the
                        // target had no LocalAccount row.
                        targetCmd.Parameters.AddWithValue("@ZACCOUNT2", localAccountID);
                        targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", GetDate(reader, "ZCREATIONDATE"));
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE1", GetDate(reader, "ZMODIFICATIONDATE"));
                        // The whole body content goes into ZSNIPPET, with no trimming.
                        targetCmd.Parameters.AddWithValue("@ZSNIPPET", reader["ZCONTENT"]);
                        targetCmd.Parameters.AddWithValue("@ZTITLE1", reader["ZTITLE"]);
                        result = InsertCoreDataRecord(targetCmd, "ICCloudSyncingObject");
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Adds one Z_12NOTES row pairing a folder key with a note key; the pair is not checked for
        /// being new.
        /// </summary>
        private static void Insert12NOTESRecord(int folderId, int noteId, SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "insert into Z_12NOTES (Z_12FOLDERS, Z_9NOTES) values(@Z_12FOLDERS, @Z_9NOTES)";
            targetCmd.Parameters.AddWithValue("@Z_12FOLDERS", folderId);
            targetCmd.Parameters.AddWithValue("@Z_9NOTES", noteId);
            targetCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies one ZNOTE row into the target and returns its new Z_PK, or 0 when the key has no
        /// source row or its ZGUID already exists in the target. Versions 7 to 9 read and write
        /// ZEXTERNALSEQUENCENUMBER; every other value of minIosVersion, iOS 5 included, uses the
        /// version 6 column set. ZBODY is written as 0 here and set later by
        /// InsertZNOTEBODYRecords.
        /// </summary>
        private static int InsertZNOTERecords(int key, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            int result = 0;
            string version7_9_SelectSql = "SELECT Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSEQUENCENUMBER, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE FROM ZNOTE where Z_PK=@Z_PK";
            string version7_9_InsertSql = @"insert into ZNOTE(Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSEQUENCENUMBER, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE)
                                        values((select Z_ENT from Z_PRIMARYKEY where Z_NAME='Note'), @Z_OPT, @ZCONTAINSCJK, @ZCONTENTTYPE, @ZDELETEDFLAG, @ZEXTERNALFLAGS, @ZEXTERNALSEQUENCENUMBER, @ZEXTERNALSERVERINTID,
                                        @ZINTEGERID, @ZISBOOKKEEPINGENTRY, 0, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE, @ZGUID, @ZSERVERID, @ZSUMMARY, @ZTITLE )";
            string version6SelectSql = "SELECT Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE FROM ZNOTE where Z_PK=@Z_PK";
            string version6InsertSql = @"insert into ZNOTE(Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE)
                                        values((select Z_ENT from Z_PRIMARYKEY where Z_NAME='Note'), @Z_OPT, @ZCONTAINSCJK, @ZCONTENTTYPE, @ZDELETEDFLAG, @ZEXTERNALFLAGS, @ZEXTERNALSERVERINTID,
                                        @ZINTEGERID, @ZISBOOKKEEPINGENTRY, 0, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE, @ZGUID, @ZSERVERID, @ZSUMMARY, @ZTITLE )";
            // This one flag decides both the select and the insert text, so the two column sets
            // always match.
            bool isVersion7_9 = minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION;
            sourceCmd.CommandText = isVersion7_9 ? version7_9_SelectSql : version6SelectSql;
            sourceCmd.Parameters.AddWithValue("@Z_PK", key);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    targetCmd.CommandText = "select z_pk from znote where zguid=@ZGUID";
                    targetCmd.Parameters.AddWithValue("@ZGUID", reader["ZGUID"]);
                    if (targetCmd.ExecuteScalar() != null)
                    {
                        return 0;
                    }
                    targetCmd.CommandText = "select Z_PK from ZSTORE where ZNAME='LOCAL_NOTES_STORE'";
                    object localStore = targetCmd.ExecuteScalar();
                    targetCmd.CommandText = isVersion7_9 ? version7_9_InsertSql : version6InsertSql;
                    targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZCONTAINSCJK", reader["ZCONTAINSCJK"]);
                    targetCmd.Parameters.AddWithValue("@ZCONTENTTYPE", reader["ZCONTENTTYPE"]);
                    targetCmd.Parameters.AddWithValue("@ZDELETEDFLAG", reader["ZDELETEDFLAG"]);
                    targetCmd.Parameters.AddWithValue("@ZEXTERNALFLAGS", reader["ZEXTERNALFLAGS"]);
                    if (isVersion7_9)
                    {
                        targetCmd.Parameters.AddWithValue("@ZEXTERNALSEQUENCENUMBER", reader["ZEXTERNALSEQUENCENUMBER"]);
                    }
                    targetCmd.Parameters.AddWithValue("@ZEXTERNALSERVERINTID", reader["ZEXTERNALSERVERINTID"]);
                    targetCmd.Parameters.AddWithValue("@ZINTEGERID", reader["ZINTEGERID"]);
                    targetCmd.Parameters.AddWithValue("@ZISBOOKKEEPINGENTRY", reader["ZISBOOKKEEPINGENTRY"]);
                    targetCmd.Parameters.AddWithValue("@ZSTORE", localStore);
                    targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", GetDate(reader, "ZCREATIONDATE"));
                    targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", GetDate(reader, "ZMODIFICATIONDATE"));
                    targetCmd.Parameters.AddWithValue("@ZSERVERID", reader["ZSERVERID"]);
                    targetCmd.Parameters.AddWithValue("@ZSUMMARY", reader["ZSUMMARY"]);
                    targetCmd.Parameters.AddWithValue("@ZTITLE", reader["ZTITLE"]);
                    result = InsertCoreDataRecord(targetCmd, "Note");
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the ZNOTEBODY row owned by the source note key, then points the new note's ZBODY
        /// at it. If there is no body row, nothing is written and the note keeps ZBODY 0.
        /// </summary>
        private static void InsertZNOTEBODYRecords(int key, int newNoteId, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Only the first body row read is copied, even if the source has more rows with the
            // same owner.
            sourceCmd.CommandText = "SELECT Z_OPT, ZCONTENT, ZEXTERNALCONTENTREF, ZEXTERNALREPRESENTATION FROM ZNOTEBODY where ZOWNER=@ZOWNER";
            sourceCmd.Parameters.AddWithValue("@ZOWNER", key);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // ZOWNER takes the new note key rather than the source key, so the body
                    // belongs to the copy.
                    targetCmd.CommandText = @"insert into ZNOTEBODY(Z_ENT, Z_OPT, ZOWNER, ZCONTENT, ZEXTERNALCONTENTREF, ZEXTERNALREPRESENTATION)
                values((select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteBody'), @Z_OPT, @ZOWNER, @ZCONTENT, @ZEXTERNALCONTENTREF, @ZEXTERNALREPRESENTATION )";
                    targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZOWNER", newNoteId);
                    targetCmd.Parameters.AddWithValue("@ZCONTENT", reader["ZCONTENT"]);
                    targetCmd.Parameters.AddWithValue("@ZEXTERNALCONTENTREF", reader["ZEXTERNALCONTENTREF"]);
                    targetCmd.Parameters.AddWithValue("@ZEXTERNALREPRESENTATION", reader["ZEXTERNALREPRESENTATION"]);
                    int noteBodyID = InsertCoreDataRecord(targetCmd, "NoteBody");
                    targetCmd.CommandText = "update znote set zbody=@zbody where z_pk=@z_pk";
                    targetCmd.Parameters.AddWithValue("@zbody", noteBodyID);
                    targetCmd.Parameters.AddWithValue("@z_pk", newNoteId);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts a ZICCLOUDSTATE row for objectId with Z_OPT 1 and ZINCLOUD 0, and returns the
        /// new Z_PK. Z3_CLOUDSYNCINGOBJECT receives the Z_ENT of that object read from
        /// ZICCLOUDSYNCINGOBJECT, so the object row must already exist or that column gets NULL.
        /// </summary>
        private static int InsertICloudState(SQLiteCommand targetCmd, int objectId)
        {
            targetCmd.CommandText = "insert into ZICCLOUDSTATE (Z_ENT,Z_OPT,ZINCLOUD,ZCLOUDSYNCINGOBJECT,Z3_CLOUDSYNCINGOBJECT)values((select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICCloudState'),1,0,@ZCLOUDSYNCINGOBJECT,(select Z_ENT from ZICCLOUDSYNCINGOBJECT where Z_PK=@ZCLOUDSYNCINGOBJECT))";
            targetCmd.Parameters.AddWithValue("@ZCLOUDSYNCINGOBJECT", objectId);
            return InsertCoreDataRecord(targetCmd, "ICCloudState");
        }

        /// <summary>
        /// Copies the note-data row of source note sourcePk under target note newPk. It then sets
        /// the target note's ZCLOUDSTATE to cloudStateId and its ZNOTEDATA to the new row. The
        /// update runs even when the source has no note data, in which case ZNOTEDATA is set to
        /// NULL because noteDataID keeps its starting DBNull value.
        /// </summary>
        private static void InsertZICNOTEDATARecords(int sourcePk, int newPk, int cloudStateId, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            object noteDataID = DBNull.Value;
            sourceCmd.CommandText = "SELECT noteData.Z_OPT,ZDATA FROM ZICCLOUDSYNCINGOBJECT as note,ZICNOTEDATA as noteData where note.Z_PK=@Z_PK and note.ZNOTEDATA=noteData.Z_PK";
            sourceCmd.Parameters.AddWithValue("@Z_PK", sourcePk);
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    // ZNOTE gets the new target note key, so the note data belongs to the copy
                    // rather than to the source row.
                    targetCmd.CommandText = "insert into ZICNOTEDATA (Z_ENT,Z_OPT,ZNOTE,ZDATA)values((select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICNoteData'),@Z_OPT,@NEWNOTE,@ZDATA)";
                    targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@NEWNOTE", newPk);
                    targetCmd.Parameters.AddWithValue("@ZDATA", reader["ZDATA"]);
                    noteDataID = InsertCoreDataRecord(targetCmd, "ICNoteData");
                }
            }
            targetCmd.CommandText = "update ZICCLOUDSYNCINGOBJECT set ZCLOUDSTATE=@NEWCLOUDSTATE,ZNOTEDATA=@NEWNOTEDATA where Z_PK=@NEWNOTE";
            targetCmd.Parameters.AddWithValue("@NEWCLOUDSTATE", cloudStateId);
            targetCmd.Parameters.AddWithValue("@NEWNOTEDATA", noteDataID);
            targetCmd.Parameters.AddWithValue("@NEWNOTE", newPk);
            targetCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds one Z_4PREVIEWIMAGES row linking an attachment key to a preview-image key, the same
        /// pairing MergeNoteRecords reads into attachmentImages.
        /// </summary>
        private static void Insert4PREVIEWIMAGESRecord(int attachmentId, int previewId, SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "insert into Z_4PREVIEWIMAGES (Z_4ATTACHMENTS, Z_5PREVIEWIMAGES) values(@Z_4ATTACHMENTS, @Z_5PREVIEWIMAGES)";
            targetCmd.Parameters.AddWithValue("@Z_4ATTACHMENTS", attachmentId);
            targetCmd.Parameters.AddWithValue("@Z_5PREVIEWIMAGES", previewId);
            targetCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// a date of a TIMESTAMP column (the reader can't give it as an object), DBNull when there is none
        /// </summary>
        private static object GetDate(SQLiteDataReader reader, string column)
        {
            // A missing column makes GetOrdinal throw, and a value that can't be read as a double
            // makes GetDouble throw; both cases are caught and leave date at 0.
            double date = 0;
            try
            {
                int i = reader.GetOrdinal(column);
                date = reader.IsDBNull(i) ? 0.0 : reader.GetDouble(i);
            }
            catch
            {
            }
            // Any value not above 0 gives DBNull, so 0 or -5.0 is stored as NULL, while 12345.5 is
            // returned as that double.
            if (date > 0.0)
            {
                return date;
            }
            return DBNull.Value;
        }

        /// <summary>
        /// runs the insert in targetCmd; returns the new Z_PK, set as Z_MAX of zName in Z_PRIMARYKEY
        /// </summary>
        private static int InsertCoreDataRecord(SQLiteCommand targetCmd, string zName)
        {
            // The caller must set the insert text and its parameters before calling. The command
            // text is overwritten twice here, so the caller has to set it again before its next
            // statement. For example, an insert that gets ROWID 57 with zName "Note" sets Z_MAX of
            // the Note row to 57 and returns 57.
            targetCmd.ExecuteNonQuery();
            targetCmd.CommandText = "select LAST_INSERT_ROWID()";
            int result = Convert.ToInt32(targetCmd.ExecuteScalar());
            // Z_MAX is set to the new key itself, so afterwards it equals the key just inserted
            // for that entity.
            targetCmd.CommandText = "update Z_PRIMARYKEY set Z_MAX=@Z_MAX WHERE Z_NAME=@Z_NAME";
            targetCmd.Parameters.AddWithValue("@Z_MAX", result);
            targetCmd.Parameters.AddWithValue("@Z_NAME", zName);
            targetCmd.ExecuteNonQuery();
            return result;
        }
    }
}

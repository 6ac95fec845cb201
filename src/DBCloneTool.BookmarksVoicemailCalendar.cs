/*
 * Copies the rows of bookmark, voicemail and calendar SQLite tables from a source database into a
 * target database that already has the same tables. Each table copy follows one pattern:
 * ClearTable empties the target table, a SELECT on the source command is paired with a
 * parameterised INSERT on the target command, every source row is bound and inserted, and the
 * inserts commit in one transaction on the target connection. The voicemail and calendar entry
 * methods create one command per connection and pass the pair through a fixed sequence of table
 * copies, so each copy overwrites CommandText before using it. minIosVersion selects the column
 * set for tables whose columns differ by version, and each sequence ends with sqlite_sequence so
 * the source's autoincrement counters replace whatever the inserts left behind.
 */
using System;
using System.Data.SQLite;
using ToolsHelper.SysLog;

namespace BackupLibrary
{

    public partial class DBCloneTool
    {
        #region 克隆4种数据的公用方法
        /// <summary>
        /// 拷贝书签数据
        /// </summary>
        private void TransferBookmarksTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer bookmarks table");

            // The two SELECT texts differ only in their last two columns, syncable and
            // web_filter_status; the shorter one leaves them out and is paired with the iOS 6
            // constant below.
            string sql_bookmarks_ios9 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status FROM bookmarks;";
            string sql_bookmarks_ios6 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status FROM bookmarks;";

            // Each INSERT text lists the same columns, in the same order, as one of the SELECTs,
            // so the parameters bound in the loop must match whichever pair is chosen. The full
            // pair has 29 columns and the shorter pair has 27.
            string createSql = @"insert into bookmarks(id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status )
                                        values(@id, @special_id, @parent, @type, @title, @url, @num_children, @editable, @deletable, @hidden, 
                                        @hidden_ancestor_count, @order_index, @external_uuid, @read, @last_modified, @server_id, @sync_key, 
                                        @sync_data, @added, @deleted, @extra_attributes, @local_attributes, @fetched_icon, @icon, 
                                        @dav_generation, @locally_added, @archive_status, @syncable, @web_filter_status )";
            string createSql_ios6 = @"insert into bookmarks(id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status )
                                        values(@id, @special_id, @parent, @type, @title, @url, @num_children, @editable, @deletable, @hidden, 
                                        @hidden_ancestor_count, @order_index, @external_uuid, @read, @last_modified, @server_id, @sync_key, 
                                        @sync_data, @added, @deleted, @extra_attributes, @local_attributes, @fetched_icon, @icon, 
                                        @dav_generation, @locally_added, @archive_status)";
            //清空表
            ClearTable(targetCmd, "bookmarks");
            // Only the four MIN_IOS*_VERSION values select SQL here. The iOS 7, 8 and 9 cases all
            // take the full pair. A value that matches none of them leaves both CommandText
            // properties holding whatever text they had before.
            if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sql_bookmarks_ios9;
                targetCmd.CommandText = createSql;
            }
            if (minIosVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = sql_bookmarks_ios9;
                targetCmd.CommandText = createSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sql_bookmarks_ios6;
                targetCmd.CommandText = createSql_ios6;
            }
            // Convert.ToInt32 needs minIosVersion to be a whole-number string. A value such as
            // "9.0" throws FormatException here, before the transaction starts or any row is read.
            int minVersion = Convert.ToInt32(minIosVersion);

            // The transaction covers only the target connection, and the source is read outside
            // it. If an insert throws, Commit is never reached, and disposing the uncommitted
            // transaction rolls back the rows inserted so far. ClearTable has already run by then
            // and is not part of this transaction.
            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    // Every source row is bound field by field into the same target command and
                    // inserted at once. An empty source table inserts nothing and commits an empty
                    // transaction.
                    while (reader.Read())
                    {
                        // The id is copied explicitly, so bookmark ids in the target equal those
                        // in the source. Rows elsewhere that store a bookmark id, such as
                        // bookmark_title_words.bookmark_id, therefore still point at the same
                        // bookmarks.
                        targetCmd.Parameters.AddWithValue("@id", reader["id"]);
                        targetCmd.Parameters.AddWithValue("@special_id", reader["special_id"]);
                        targetCmd.Parameters.AddWithValue("@parent", reader["parent"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                        targetCmd.Parameters.AddWithValue("@url", reader["url"]);
                        targetCmd.Parameters.AddWithValue("@num_children", reader["num_children"]);
                        targetCmd.Parameters.AddWithValue("@editable", reader["editable"]);
                        targetCmd.Parameters.AddWithValue("@deletable", reader["deletable"]);
                        targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                        targetCmd.Parameters.AddWithValue("@hidden_ancestor_count", reader["hidden_ancestor_count"]);
                        targetCmd.Parameters.AddWithValue("@order_index", reader["order_index"]);
                        targetCmd.Parameters.AddWithValue("@external_uuid", reader["external_uuid"]);
                        targetCmd.Parameters.AddWithValue("@read", reader["read"]);
                        targetCmd.Parameters.AddWithValue("@last_modified", reader["last_modified"]);
                        targetCmd.Parameters.AddWithValue("@server_id", reader["server_id"]);
                        targetCmd.Parameters.AddWithValue("@sync_key", reader["sync_key"]);
                        targetCmd.Parameters.AddWithValue("@sync_data", reader["sync_data"]);
                        targetCmd.Parameters.AddWithValue("@added", reader["added"]);
                        targetCmd.Parameters.AddWithValue("@deleted", reader["deleted"]);
                        targetCmd.Parameters.AddWithValue("@extra_attributes", reader["extra_attributes"]);
                        targetCmd.Parameters.AddWithValue("@local_attributes", reader["local_attributes"]);
                        targetCmd.Parameters.AddWithValue("@fetched_icon", reader["fetched_icon"]);
                        targetCmd.Parameters.AddWithValue("@icon", reader["icon"]);
                        targetCmd.Parameters.AddWithValue("@dav_generation", reader["dav_generation"]);
                        targetCmd.Parameters.AddWithValue("@locally_added", reader["locally_added"]);
                        targetCmd.Parameters.AddWithValue("@archive_status", reader["archive_status"]);
                        // The two extra parameters are bound only when the numeric version is at
                        // least the iOS 7 constant, which matches the branches above that choose
                        // the 29-column INSERT. With the iOS 6 pair the reader has no syncable
                        // column, so reading reader["syncable"] would fail. For example, 6 binds
                        // 27 parameters and 9 binds 29.
                        if (minVersion >= Convert.ToInt32(MIN_IOS7_VERSION))
                        {
                            targetCmd.Parameters.AddWithValue("@syncable", reader["syncable"]);
                            targetCmd.Parameters.AddWithValue("@web_filter_status", reader["web_filter_status"]);
                        }
                        // Each row is executed as soon as it is bound. Inside the open transaction
                        // nothing becomes durable until Commit.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝书签标题词数据
        /// </summary>
        private void TransferBookmark_title_wordsTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer bookmark_title_words table");

            //清空表
            ClearTable(targetCmd, "bookmark_title_words");

            sourceCmd.CommandText = "SELECT id, bookmark_id, word, word_index FROM bookmark_title_words;";
            targetCmd.CommandText = @"insert into bookmark_title_words(id, bookmark_id, word, word_index )values(@id, @bookmark_id, @word, @word_index )";

            // This uses the same transaction pattern as the bookmarks copy. A failure rolls back
            // only this table's inserts, while the earlier ClearTable stays in effect.
            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@id", reader["id"]);
                        targetCmd.Parameters.AddWithValue("@bookmark_id", reader["bookmark_id"]);
                        targetCmd.Parameters.AddWithValue("@word", reader["word"]);
                        targetCmd.Parameters.AddWithValue("@word_index", reader["word_index"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }



        #endregion

        #region 克隆VoiceMail

        /// <summary>
        /// 克隆VoiceMail数据
        /// </summary>
        /// <param name="sourceConn"></param>
        /// <param name="targetConn"></param>
        /// <param name="minIosVersion"></param>
        private void TransferVoiceMailTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer VoiceMail DB");

            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    // Both copies share the same two command objects. Each method assigns its own
                    // CommandText before executing, so the order of calls is free as long as
                    // sqlite_sequence comes after the data tables.
                    TransferVoiceMailTable(sourceCmd, targetCmd, minIosVersion);
                    TransferVoiceMailSqlite_sequenceTable(sourceCmd, targetCmd, minIosVersion);
                }
            }
        }

        /// <summary>
        /// 拷贝VoiceMail中的sqlite_sequence表
        /// </summary>
        private void TransferVoiceMailSqlite_sequenceTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer sqlite_sequence table");

            //清空表
            ClearTable(targetCmd, "sqlite_sequence");

            sourceCmd.CommandText = "SELECT name, seq FROM sqlite_sequence;";
            targetCmd.CommandText = @"insert into sqlite_sequence(name, seq)values(@name, @seq)";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@seq", reader["seq"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝VoiceMail数据
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        /// <param name="minIosVersion"></param>
        private void TransferVoiceMailTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer voicemail table");

            //清空表
            ClearTable(targetCmd, "voicemail");

            // ROWID is selected and inserted explicitly, so every voicemail row keeps its source
            // row id instead of receiving a new one from the target.
            sourceCmd.CommandText = "SELECT ROWID, remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags FROM voicemail;";
            targetCmd.CommandText = @"insert into voicemail(ROWID, remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags )
                                        values(@ROWID, @remote_uid, @date, @token, @sender, @callback_num, @duration, @expiration, @trashed_date, @flags )";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@remote_uid", reader["remote_uid"]);
                        targetCmd.Parameters.AddWithValue("@date", reader["date"]);
                        targetCmd.Parameters.AddWithValue("@token", reader["token"]);
                        targetCmd.Parameters.AddWithValue("@sender", reader["sender"]);
                        targetCmd.Parameters.AddWithValue("@callback_num", reader["callback_num"]);
                        targetCmd.Parameters.AddWithValue("@duration", reader["duration"]);
                        targetCmd.Parameters.AddWithValue("@expiration", reader["expiration"]);
                        targetCmd.Parameters.AddWithValue("@trashed_date", reader["trashed_date"]);
                        // All ten values are passed through as the reader returns them, including
                        // DBNull for NULL columns, so NULLs stay NULL in the target.
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);


                        targetCmd.ExecuteNonQuery();

                    }
                }
                transaction.Commit();
            }
        }
        #endregion

        #region 克隆Calendar

        /// <summary>
        /// 克隆日历数据
        /// </summary>
        /// <param name="sourceConn"></param>
        /// <param name="targetConn"></param>
        /// <param name="minIosVersion"></param>
        private void TransferCalendarTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer Calendar DB");
            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    // The starting value of 0 is always replaced by the Calendar copy's return
                    // value before anything reads it.
                    int CalendarID = 0;
                    TransferStoreTable(sourceCmd, targetCmd, minIosVersion);
                    // TransCalendarTable returns the id that is later handed to TransAlarmTable
                    // and TransAlarmChangesTable. The other copies here take only the commands and
                    // the version.
                    CalendarID = TransCalendarTable(sourceCmd, targetCmd, minIosVersion);
                    TransCalendarChanges(sourceCmd, targetCmd, minIosVersion);
                    TransCalendarItemTable(sourceCmd, targetCmd, minIosVersion);
                    TransCalendarItemChangesTable(sourceCmd, targetCmd, minIosVersion);
                    TransferNotificationTable(sourceCmd, targetCmd, minIosVersion);
                    TransferNotificationChangesTable(sourceCmd, targetCmd, minIosVersion);

                    //重构日历4个关联的表
                    TransAlarmTable(CalendarID, sourceCmd, targetCmd, minIosVersion);
                    // Alarm changes follow alarms, and attachment changes follow attachments,
                    // which keeps each changes table after its base table in this sequence.
                    TransAlarmChangesTable(CalendarID, sourceCmd, targetCmd, minIosVersion);
                    TransCalendarAttachmentsTable(sourceCmd, targetCmd, minIosVersion);
                    TransCalendarAttachmentChangesTable(sourceCmd, targetCmd, minIosVersion);

                    TransferCategoryTable(sourceCmd, targetCmd, minIosVersion);
                    TransferCategoryLinkTable(sourceCmd, targetCmd, minIosVersion);
                    TransferEventActionTable(sourceCmd, targetCmd, minIosVersion);
                    TransferEventActionChanges(sourceCmd, targetCmd, minIosVersion);
                    TransferExceptionDateTable(sourceCmd, targetCmd, minIosVersion);
                    TransferIdentityTable(sourceCmd, targetCmd, minIosVersion);
                    TransferLocationTable(sourceCmd, targetCmd, minIosVersion);
                    TransferOccurrenceCacheTable(sourceCmd, targetCmd, minIosVersion);
                    TransferOccurrenceCacheDays(sourceCmd, targetCmd, minIosVersion);
                    TransferParticipantTable(sourceCmd, targetCmd, minIosVersion);
                    TransferParticipantChangesTable(sourceCmd, targetCmd, minIosVersion);
                    TransferRecurrenceTable(sourceCmd, targetCmd, minIosVersion);
                    TransferRecurrenceChangesTable(sourceCmd, targetCmd, minIosVersion);
                    TransferResourceChangesTable(sourceCmd, targetCmd, minIosVersion);
                    // The tIOSVersion field goes to Version unchanged, so it must already have at
                    // least major and minor parts. The constant gets ".0" appended because Version
                    // rejects a single number. For example, the constant "7" becomes "7.0"; a
                    // tIOSVersion of "8.1" copies ScheduledTaskCache, and "6.1" skips it, leaving
                    // that target table untouched.
                    if (new Version(tIOSVersion) >= new Version(MIN_IOS7_VERSION + ".0"))
                    {
                        TransferScheduledTaskCacheTable(sourceCmd, targetCmd, minIosVersion);
                    }

                    TransferShareeTable(sourceCmd, targetCmd, minIosVersion);
                    TransferShareeChangesTable(sourceCmd, targetCmd, minIosVersion);
                    // Runs after every other calendar table, so the counters in sqlite_sequence
                    // end up equal to the source's and are not raised by the explicit ids inserted
                    // above.
                    TransferCalendarSqlite_sequenceTable(sourceCmd, targetCmd, minIosVersion);
                }
            }

        }

        /// <summary>
        /// 拷贝Calendar中的store表
        /// </summary>
        private void TransferStoreTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer store table");

            //清空表
            ClearTable(targetCmd, "store");
            // The iOS 7 texts add four columns to the iOS 6 texts: creator_bundle_id,
            // creator_code_signing_identity, only_creator_can_modify and external_mod_tag. The
            // SELECT reads the table as Store, and the INSERT writes it as store. SQLite table
            // names ignore case, so both refer to the same table.
            string IOS7SelectStoreSql = "SELECT ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag FROM Store;";
            string IOS6SelectStoreSql = "SELECT ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags FROM Store;";
            string IOS7InsertStoreSql = @"insert into store(ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag) values(@ROWID, @name, @default_alarm_offset, @type, @constraint_path, @disabled, @external_id, @persistent_id, @flags, @creator_bundle_id, @creator_code_signing_identity, @only_creator_can_modify, @external_mod_tag )";
            string IOS6InsertStoreSql = @"insert into store(ROWID, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags) values(@ROWID, @name, @default_alarm_offset, @type, @constraint_path, @disabled, @external_id, @persistent_id, @flags )";
            // The iOS 7, 8 and 9 constants all take the 13-column pair, and the iOS 6 constant
            // takes the 9-column pair. Any other value leaves the previous CommandText in place.
            if ((minIosVersion == MIN_IOS7_VERSION) || (minIosVersion == MIN_IOS8_VERSION) || (minIosVersion == MIN_IOS9_VERSION))
            {
                sourceCmd.CommandText = IOS7SelectStoreSql;
                targetCmd.CommandText = IOS7InsertStoreSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = IOS6SelectStoreSql;
                targetCmd.CommandText = IOS6InsertStoreSql;
            }

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ROWID is copied explicitly, so store ids in the target match the source.
                        // This copy runs first in the calendar sequence, ahead of the tables that
                        // are copied after it.
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@default_alarm_offset", reader["default_alarm_offset"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@constraint_path", reader["constraint_path"]);
                        targetCmd.Parameters.AddWithValue("@disabled", reader["disabled"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@persistent_id", reader["persistent_id"]);
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                        // The version is compared here with Version objects, while the SQL above
                        // was chosen by string equality, so the two checks must agree for every
                        // accepted value. For example, "9" becomes 9.0 ≥ 7.0 and binds the four
                        // extra parameters; "6" becomes 6.0 < 7.0 and binds only the nine shared
                        // ones.
                        if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@creator_bundle_id", reader["creator_bundle_id"]);
                            targetCmd.Parameters.AddWithValue("@creator_code_signing_identity", reader["creator_code_signing_identity"]);
                            targetCmd.Parameters.AddWithValue("@only_creator_can_modify", reader["only_creator_can_modify"]);
                            targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        }

                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝Calendar中的sqlite_sequence表
        /// </summary>
        private void TransferCalendarSqlite_sequenceTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer sqlite_sequence table");

            //清空表
            ClearTable(targetCmd, "sqlite_sequence");

            sourceCmd.CommandText = "SELECT name, seq FROM sqlite_sequence;";
            targetCmd.CommandText = @"insert into sqlite_sequence(name, seq) values(@name,@seq)";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@seq", reader["seq"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝Calendar中的ShareeChanges表
        /// </summary>
        private void TransferShareeChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer ShareeChanges table");

            //清空表
            ClearTable(targetCmd, "ShareeChanges");

            // ShareeChanges is copied without ROWID, so the target assigns its own row ids on
            // insert. The record, owner_id, store_id and calendar_id values are copied unchanged.
            sourceCmd.CommandText = "SELECT record, type, owner_id, UUID, status, access_level, display_name, address, store_id, calendar_id, first_name, last_name FROM ShareeChanges;";
            targetCmd.CommandText = @"insert into ShareeChanges(record, type, owner_id, UUID, status, access_level, display_name, address, store_id, calendar_id, first_name, last_name) values(@record, @type, @owner_id, @UUID, @status, @access_level, @display_name, @address, @store_id, @calendar_id, @first_name, @last_name)";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@status", reader["status"]);
                        targetCmd.Parameters.AddWithValue("@access_level", reader["access_level"]);
                        targetCmd.Parameters.AddWithValue("@display_name", reader["display_name"]);
                        targetCmd.Parameters.AddWithValue("@address", reader["address"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@first_name", reader["first_name"]);
                        targetCmd.Parameters.AddWithValue("@last_name", reader["last_name"]);

                        // Each change row is inserted as soon as it is bound, within the
                        // transaction opened above.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝Calendar中的Sharee表
        /// </summary>
        private void TransferShareeTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer Sharee table");

            //清空表
            ClearTable(targetCmd, "Sharee");

            // Sharee keeps its source ROWID. ShareeChanges, copied after it, uses its own column
            // list and is not linked to Sharee by anything in this copy.
            sourceCmd.CommandText = "SELECT ROWID, owner_id, external_id, external_rep, UUID, identity_id, status, access_level FROM Sharee;";
            targetCmd.CommandText = @"insert into Sharee(ROWID, owner_id, external_id, external_rep, UUID, identity_id, status, access_level) values( @ROWID, @owner_id, @external_id, @external_rep, @UUID, @identity_id, @status, @access_level)";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@identity_id", reader["identity_id"]);
                        targetCmd.Parameters.AddWithValue("@status", reader["status"]);
                        targetCmd.Parameters.AddWithValue("@access_level", reader["access_level"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// 拷贝Calendar中的ScheduledTaskCache表
        /// </summary>
        private void TransferScheduledTaskCacheTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer ScheduledTaskCache table");


            //清空表
            ClearTable(targetCmd, "ScheduledTaskCache");

            //删除触发器
            targetCmd.CommandText = "drop trigger update_task_cache_count_after_insert";
            // While the trigger is active, every inserted row fires it and rewrites the per-day
            // summary row with task_id -2, but those summary rows are already among the copied
            // source rows. Dropping it first keeps the counts exactly as in the source. The
            // statement has no IF EXISTS, so a target without this trigger makes ExecuteNonQuery
            // throw after the table has already been cleared.
            targetCmd.ExecuteNonQuery();

            sourceCmd.CommandText = "SELECT day, date_for_sorting, completed, task_id, count FROM ScheduledTaskCache;";
            targetCmd.CommandText = @"insert into ScheduledTaskCache(day, date_for_sorting, completed, task_id, count) values(@day, @date_for_sorting, @completed, @task_id, @count)";

            using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A non-null day is read with GetDouble, so the parameter is bound as a
                        // double rather than as whatever object the indexer returns. A NULL stays
                        // DBNull, because calling GetDouble on it would fail.
                        targetCmd.Parameters.AddWithValue("@day", (DBNull.Value == reader.GetValue(0)) ? reader.GetValue(0) : reader.GetDouble(0));
                        // date_for_sorting follows the same rule as day: a double when present,
                        // and DBNull passed through when NULL.
                        targetCmd.Parameters.AddWithValue("@date_for_sorting", (DBNull.Value == reader.GetValue(1)) ? reader.GetValue(1) : reader.GetDouble(1));
                        targetCmd.Parameters.AddWithValue("@completed", reader["completed"]);
                        targetCmd.Parameters.AddWithValue("@task_id", reader["task_id"]);
                        targetCmd.Parameters.AddWithValue("@count", reader["count"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // The trigger is still dropped at commit, so none of the committed rows were
                // counted by it.
                transaction.Commit();
            }

            //创建触发器
            targetCmd.CommandText = @"CREATE TRIGGER update_task_cache_count_after_insert AFTER INSERT ON ScheduledTaskCache
                                       BEGIN
                                       REPLACE INTO ScheduledTaskCache VALUES (NEW.day, NULL, NULL, -2, 1 + IFNULL((SELECT count FROM ScheduledTaskCache WHERE day = NEW.day AND task_id = -2), 0));
                                    END;";
            // Recreates the trigger after the commit, outside the transaction, so it fires only
            // for inserts made after the copy. For each new row it REPLACEs the day's summary row
            // (task_id -2) with a count one higher than the existing one. If the day has a summary
            // row with count 3, the new count is 4; if the day has none, IFNULL gives 0 and the
            // count starts at 1.
            targetCmd.ExecuteNonQuery();
        }
        #endregion
    }
}

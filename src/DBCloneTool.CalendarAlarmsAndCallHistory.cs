/*
 * Copies calendar, attachment and alarm tables row by row from a source SQLite database into a
 * target one, and passes call-history copying on to TransferCallTable. Each table method first
 * empties the target table. It then picks SELECT and INSERT text for the schema the version
 * strings point to. Rows stream from a reader on the source command into parameterized inserts on
 * the target command, inside one transaction on the target connection that commits after the last
 * row. TransCalendarTable returns the ROWID of the last calendar row it read, and the alarm
 * methods take an int calendarid that fills calendar_owner_id when rows move from an owner_id
 * layout to a split-owner layout; the alarm methods also read the fields sIOSVersion and
 * tIOSVersion, so these must be set before they run.
 */
using System;
using System.Data.SQLite;

using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// Empties the target Calendar table and copies every source Calendar row into it, ROWID
        /// included. It returns the ROWID of the last row read, or 0 when the source is empty or
        /// that ROWID is NULL. minIosVersion picks both the column lists and which extra parameters
        /// are bound. Both commands need open connections, since ExecuteReader and BeginTransaction
        /// are called on them.
        /// </summary>
        private int TransCalendarTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer Calendar table");

            #endregion

            #region SQL
            // Overwritten by each row, so after the loop it holds only the last row's ROWID; it
            // stays 0 if the reader yields no rows.
            int calendarId = 0;
            // Emptying the table first lets the inserts below reuse the source ROWID values
            // without colliding with rows already in the target; the INSERT text is assigned to
            // targetCmd only after this call.
            ClearTable(targetCmd, "Calendar");
            // The IOS70 lists add symbolic_color_name and the trailing notes, bulk_requests,
            // subcal_account_id, push_key and digest columns to the IOS6 lists below. The column
            // names in each SELECT must match the names the loop reads, and each INSERT's
            // parameters must match the ones it binds.
            string IOS70SelectCalendarSql = "SELECT ROWID, store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, " +
                "external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, " +
                "sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id," +
                " self_identity_email, owner_identity_id, owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest FROM Calendar;";
            string IOS70InsertCalendarSql = @"insert into Calendar (ROWID, store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, 
                                        external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, 
                                        sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, 
                                        owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest)
                                        values(@ROWID, @store_id, @title, @flags, @color, @symbolic_color_name, @color_is_display, @type, @supported_entity_types, 
                                        @external_id, @external_mod_tag, @external_id_tag, @external_rep, @display_order, @UUID, @shared_owner_name, @shared_owner_email, @sharing_status, 
                                        @sharing_invitation_response, @published_URL, @is_published, @invitation_status, @sync_token, @self_identity_id, @self_identity_email, @owner_identity_id, 
                                        @owner_identity_email, @notes, @bulk_requests, @subcal_account_id, @push_key, @digest)";
            // The IOS6 lists leave out symbolic_color_name and the five trailing columns, which is
            // why the loop guards those reads with a version test.
            string IOS6SelectCalendarSql = "SELECT ROWID, store_id, title, flags, color, color_is_display, type, supported_entity_types, " +
               "external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, " +
               "sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id," +
               " self_identity_email, owner_identity_id, owner_identity_email FROM Calendar;";
            string IOS6InsertCalendarSql = @"insert into Calendar (ROWID, store_id, title, flags, color,  color_is_display, type, supported_entity_types, 
                                        external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, 
                                        sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, 
                                        owner_identity_email)
                                        values(@ROWID, @store_id, @title, @flags, @color, @color_is_display, @type, @supported_entity_types, 
                                        @external_id, @external_mod_tag, @external_id_tag, @external_rep, @display_order, @UUID, @shared_owner_name, @shared_owner_email, @sharing_status, 
                                        @sharing_invitation_response, @published_URL, @is_published, @invitation_status, @sync_token, @self_identity_id, @self_identity_email, @owner_identity_id, 
                                        @owner_identity_email)";

            // The three-constant branch uses the wider column lists and the MIN_IOS6_VERSION
            // branch the narrower ones. A minIosVersion equal to none of these constants leaves
            // both commands with whatever text they already held.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = IOS70SelectCalendarSql;
                targetCmd.CommandText = IOS70InsertCalendarSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = IOS6SelectCalendarSql;
                targetCmd.CommandText = IOS6InsertCalendarSql;
            }
            #endregion
            // The transaction on the target connection is opened before the reader starts, and
            // every insert in the loop runs while it is open. Leaving the block without reaching
            // Commit, for example when an insert throws, disposes the transaction uncommitted, so
            // the copied rows are rolled back.
            using (SQLiteTransaction sqlTransaction = targetCmd.Connection.BeginTransaction())
            {
                // Rows stream from the source one at a time; the reader stays open on the source
                // connection for the whole loop, while the inserts go to the target connection.
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {

                        // A NULL ROWID maps to 0; otherwise Convert.ToInt32 narrows the SQLite
                        // integer, and a value above int.MaxValue throws OverflowException, which
                        // ends the copy before the commit.
                        calendarId = reader["ROWID"] == DBNull.Value ? 0 : Convert.ToInt32(reader["ROWID"]);
                        // Every value is bound by name with AddWithValue straight from the source
                        // cell, DBNull included, so NULL cells stay NULL in the target.
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                        targetCmd.Parameters.AddWithValue("@color", reader["color"]);
                        // Appending ".0" turns a bare major number such as "8" into "8.0", which
                        // System.Version can parse because it needs at least two parts. The
                        // comparison is numeric, so "10.0" ranks above "8.0". Only versions at or
                        // above MIN_IOS7_VERSION read symbolic_color_name, which only the IOS70
                        // SELECT returns.
                        if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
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
                        targetCmd.Parameters.AddWithValue("@sharing_invitation_response", reader["sharing_invitation_response"]);
                        targetCmd.Parameters.AddWithValue("@published_URL", reader["published_URL"]);
                        targetCmd.Parameters.AddWithValue("@is_published", reader["is_published"]);
                        targetCmd.Parameters.AddWithValue("@invitation_status", reader["invitation_status"]);
                        targetCmd.Parameters.AddWithValue("@sync_token", reader["sync_token"]);
                        targetCmd.Parameters.AddWithValue("@self_identity_id", reader["self_identity_id"]);
                        targetCmd.Parameters.AddWithValue("@self_identity_email", reader["self_identity_email"]);
                        targetCmd.Parameters.AddWithValue("@owner_identity_id", reader["owner_identity_id"]);
                        targetCmd.Parameters.AddWithValue("@owner_identity_email", reader["owner_identity_email"]);
                        // Same version test as above: these five columns appear only in the IOS70
                        // lists, so reading them by name from the IOS6 SELECT result would throw.
                        if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@notes", reader["notes"]);
                            targetCmd.Parameters.AddWithValue("@bulk_requests", reader["bulk_requests"]);
                            targetCmd.Parameters.AddWithValue("@subcal_account_id", reader["subcal_account_id"]);
                            targetCmd.Parameters.AddWithValue("@push_key", reader["push_key"]);
                            targetCmd.Parameters.AddWithValue("@digest", reader["digest"]);
                        }
                       
                        // One INSERT per source row, run inside the open transaction.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Reached only after the reader has been exhausted and disposed, so the whole
                // table lands in a single commit.
                sqlTransaction.Commit();
            }
            return calendarId;
        }

        /// <summary>
        /// Empties the target AttachmentChanges table and copies every source row with one fixed
        /// list of eight columns, whatever the versions. No ROWID is copied, so SQLite assigns the
        /// target rows their own ROWIDs.
        /// </summary>
        private void TransCalendarAttachmentChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer AttachmentChanges table");
            #endregion
            #region SQL
            ClearTable(targetCmd, "AttachmentChanges");
            // The INSERT's column and parameter names match the SELECT below one for one. A column
            // added to one list has to be added to the other and to the binding loop as well.
            targetCmd.CommandText = @"insert into AttachmentChanges(record, type, owner_id, external_id, external_mod_tag, UUID, store_id, calendar_id)
                                                           values(@record, @type, @owner_id, @external_id, @external_mod_tag, @UUID, @store_id, @calendar_id )";

            sourceCmd.CommandText = "SELECT record, type, owner_id, external_id, external_mod_tag, UUID, store_id, calendar_id FROM AttachmentChanges;";

            #endregion
            // Same pattern as the Calendar copy: the inserts run under one target transaction that
            // commits only after every row has been written.
            using (SQLiteTransaction sqliteTransaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Values are read by column name rather than position, so only the names
                        // in the SELECT matter, not their order.
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Not reached if any insert throws; the transaction is then disposed uncommitted
                // and this table's rows roll back.
                sqliteTransaction.Commit();
            }
        }

        /// <summary>
        /// Empties the target Attachment table and copies every source row with a fixed list of 13
        /// columns, ROWID included, so each attachment keeps its source ROWID.
        /// </summary>
        private void TransCalendarAttachmentsTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer Attachment table");
            #endregion
            #region SQL
            ClearTable(targetCmd, "Attachment");
            targetCmd.CommandText = "insert into Attachment(ROWID, owner_id, external_id, external_mod_tag, external_rep, " +
                                "url, UUID, data, format, is_binary, filename, local_url, file_size) " +
                                "values(@ROWID, @owner_id, @external_id, @external_mod_tag, @external_rep, " +
                                "@url, @UUID, @data, @format, @is_binary, @filename, @local_url, @file_size)";


            sourceCmd.CommandText = "SELECT ROWID, owner_id, external_id, external_mod_tag, external_rep, url, UUID, data, format, is_binary, filename, local_url, file_size FROM Attachment;";

            #endregion
            using (SQLiteTransaction sqliteTransaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@url", reader["url"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        // The data cell is bound as whatever object the reader returns for it,
                        // such as a byte array for a BLOB, and goes into the target as that
                        // object.
                        targetCmd.Parameters.AddWithValue("@data", reader["data"]);
                        targetCmd.Parameters.AddWithValue("@format", reader["format"]);
                        targetCmd.Parameters.AddWithValue("@is_binary", reader["is_binary"]);
                        targetCmd.Parameters.AddWithValue("@filename", reader["filename"]);
                        targetCmd.Parameters.AddWithValue("@local_url", reader["local_url"]);
                        targetCmd.Parameters.AddWithValue("@file_size", reader["file_size"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // One commit for the whole table, after the reader is closed.
                sqliteTransaction.Commit();
            }
        }

        /// <summary>
        /// Empties the target AlarmChanges table and copies every source row, translating between
        /// two owner layouts: one with a single owner_id column and one with calendar_owner_id plus
        /// calendaritem_owner_id. The source layout is chosen from sIOSVersion and the target
        /// layout from tIOSVersion. calendarid is the value written to calendar_owner_id when only
        /// the target uses the split layout.
        /// </summary>
        private void TransAlarmChangesTable(int calendarid, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer AlarmChanges table");
            #endregion
            #region SQL
            // selectSql9 and insert9 carry the split owner columns, and selectSql and insert carry
            // owner_id; each branch of the loop reads only the columns that the chosen SELECT
            // returns.
            var selectSql9 = "SELECT record, type, calendar_owner_id,calendaritem_owner_id, external_id, store_id, calendar_id, UUID FROM AlarmChanges";
            var selectSql = @"SELECT record, type, owner_id, external_id, store_id, calendar_id, UUID FROM AlarmChanges";

            var insert9 = @"insert into AlarmChanges(record, type, calendar_owner_id,calendaritem_owner_id, external_id, store_id, calendar_id, UUID)
                                                           values(@record, @type, @calendar_owner_id,@calendaritem_owner_id, @external_id, @store_id, @calendar_id, @UUID )";
            var insert = @"insert into AlarmChanges(record, type, owner_id, external_id, store_id, calendar_id, UUID)
                                                           values(@record, @type, @owner_id, @external_id, @store_id, @calendar_id, @UUID )";

            // Runs before the text below is assigned to targetCmd, so whatever ClearTable leaves
            // in CommandText is replaced.
            ClearTable(targetCmd, "AlarmChanges");
            // Substring(0, 1) keeps only the first character of sIOSVersion, and the split-column
            // SELECT is used only when that character equals MIN_IOS9_VERSION. An empty
            // sIOSVersion makes Substring throw ArgumentOutOfRangeException before anything is
            // copied.
            if (sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = selectSql9;
            }
            else
            {
                sourceCmd.CommandText = selectSql;
            }
            // The target layout is decided on its own, so all four source and target combinations
            // can occur, and the loop handles each of them.
            if (tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
            {
                targetCmd.CommandText = insert9;
            }
            else
            {
                targetCmd.CommandText = insert;
            }
            #endregion
            // The commit happens once, after the loop; an exception from any insert leaves the
            // transaction uncommitted, and disposing it rolls this table's rows back.
            using (SQLiteTransaction sqltransaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        // Source owner_id layout, target split layout: calendar_owner_id gets the
                        // calendarid argument, the same value for every row, and the old owner_id
                        // moves to calendaritem_owner_id. For example, with calendarid 3, a source
                        // row with owner_id 42 is written with calendar_owner_id 3 and
                        // calendaritem_owner_id 42.
                        if (sIOSVersion.Substring(0, 1) != MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@calendar_owner_id", calendarid);
                            targetCmd.Parameters.AddWithValue("@calendaritem_owner_id", reader["owner_id"]);
                        }
                        else if (sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) != MIN_IOS9_VERSION)
                        {
                            // Source split layout, target owner_id layout: calendaritem_owner_id
                            // becomes owner_id, and calendar_owner_id is not carried over.
                            targetCmd.Parameters.AddWithValue("@owner_id", reader["calendaritem_owner_id"]);
                        }
                        else if(sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                        {
                            // Both sides use the split layout, so both owner columns copy straight
                            // across.
                            targetCmd.Parameters.AddWithValue("@calendar_owner_id", reader["calendar_owner_id"]);
                            targetCmd.Parameters.AddWithValue("@calendaritem_owner_id", reader["calendaritem_owner_id"]);
                        }
                        else
                        {
                            // Neither side uses the split layout, so owner_id copies straight
                            // across.
                            targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        }
                        // These four columns exist in both layouts and are bound the same way in
                        // every case.
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }

                sqltransaction.Commit();
            }
        }

        /// <summary>
        /// Empties the target Alarm table and copies every source row, ROWID included, with the
        /// same owner-column translation as TransAlarmChangesTable and the same role for
        /// calendarid. Unlike that method, the SQL here is chosen by a System.Version comparison of
        /// the full version strings, while the parameter branch still compares only their first
        /// characters with MIN_IOS9_VERSION.
        /// </summary>
        private void TransAlarmTable(int calendarid, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer Alarm table");
            #endregion
            #region SQL
            ClearTable(targetCmd, "Alarm");
            // The two SELECTs differ only in the owner columns, and the two INSERTs below follow
            // the same split.
            string selectAlarmSql9 = @"SELECT ROWID, trigger_date, trigger_interval, type, calendar_owner_id,calendaritem_owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id FROM Alarm";
            string selectAlarmSql8 = @"SELECT ROWID, trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id FROM Alarm";


            string insertAlarmSql9 = @"insert into Alarm (ROWID, trigger_date, trigger_interval, type, calendar_owner_id,calendaritem_owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id)
                                        values(@ROWID, @trigger_date, @trigger_interval, @type, @calendar_owner_id, @calendaritem_owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep,@UUID, @proximity, @disabled, @location_id, @acknowledgedDate, @default_alarm, @orig_alarm_id )";

            string insertAlarmSql8 = @"insert into Alarm (ROWID, trigger_date, trigger_interval, type, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id)
                                        values(@ROWID, @trigger_date, @trigger_interval, @type, @owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep,
                                        @UUID, @proximity, @disabled, @location_id, @acknowledgedDate, @default_alarm, @orig_alarm_id )";

            // new Version(sIOSVersion) parses the whole string, so sIOSVersion needs at least a
            // major and a minor part, such as "8.1"; a bare major number throws. Versions at or
            // above MIN_IOS9_VERSION plus ".0" get the split-column SELECT.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                sourceCmd.CommandText = selectAlarmSql9;
            }
            else
            {
                sourceCmd.CommandText = selectAlarmSql8;
            }
            // The target INSERT is chosen by the same comparison, applied to tIOSVersion.
            if (new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                targetCmd.CommandText = insertAlarmSql9;
            }
            else
            {
                targetCmd.CommandText = insertAlarmSql8;
            }
            #endregion
            using (SQLiteTransaction sqliteTransaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The try only logs the failing row's exception and rethrows it. The error
                        // still leaves the using blocks, the reader and transaction are disposed,
                        // and the uncommitted Alarm rows roll back.
                        try
                        {
                            targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                            targetCmd.Parameters.AddWithValue("@trigger_date", reader["trigger_date"]);
                            targetCmd.Parameters.AddWithValue("@trigger_interval", reader["trigger_interval"]);
                            targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                            // Same four-way owner mapping as the AlarmChanges copy: an owner_id
                            // source with a split target takes calendarid for calendar_owner_id
                            // and the source owner_id for calendaritem_owner_id.
                            if (sIOSVersion.Substring(0, 1) != MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@calendar_owner_id", calendarid);
                                targetCmd.Parameters.AddWithValue("@calendaritem_owner_id", reader["owner_id"]);
                            }
                            else if (sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) != MIN_IOS9_VERSION)
                            {
                                // Split source, owner_id target: only calendaritem_owner_id
                                // survives, written as owner_id.
                                targetCmd.Parameters.AddWithValue("@owner_id", reader["calendaritem_owner_id"]);
                            }
                            else if (sIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION && tIOSVersion.Substring(0, 1) == MIN_IOS9_VERSION)
                            {
                                // Split layout on both sides, so both owner columns are copied
                                // unchanged.
                                targetCmd.Parameters.AddWithValue("@calendar_owner_id", reader["calendar_owner_id"]);
                                targetCmd.Parameters.AddWithValue("@calendaritem_owner_id", reader["calendaritem_owner_id"]);
                            }
                            else
                            {
                                // owner_id layout on both sides, so owner_id is copied unchanged.
                                targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                            }
                            targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                            targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                            targetCmd.Parameters.AddWithValue("@external_id_tag", reader["external_id_tag"]);
                            targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                            targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                            targetCmd.Parameters.AddWithValue("@proximity", reader["proximity"]);
                            targetCmd.Parameters.AddWithValue("@disabled", reader["disabled"]);
                            targetCmd.Parameters.AddWithValue("@location_id", reader["location_id"]);
                            targetCmd.Parameters.AddWithValue("@acknowledgedDate", reader["acknowledgedDate"]);
                            targetCmd.Parameters.AddWithValue("@default_alarm", reader["default_alarm"]);
                            targetCmd.Parameters.AddWithValue("@orig_alarm_id", reader["orig_alarm_id"]);
                            targetCmd.ExecuteNonQuery();
                        }
                        catch (Exception err)
                        {
                            // The log line holds the full exception text, stack trace included,
                            // and the bare throw then passes the same exception on with its stack
                            // intact.
                            LogMessager.WriteInfo("Clone larmTable error." + err.ToString());
                            throw;
                        }
                    }
                }
                // Reached only when every row was inserted without error.
                sqliteTransaction.Commit();
            }
        }



        /// <summary>
        /// Copies call-history data by creating one command on each given connection and handing
        /// both, with the three version strings, to TransferCallTable. The commands are disposed
        /// when that call returns or throws; the connections are not disposed here and stay with
        /// the caller.
        /// </summary>
        private void TransferCallHistoryTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, string sourceIOSVersion, string targetIOSVersion)
        {
            #region log
            LogMessager.WriteInfo("----Step----:Clone Transfer CallHistory DB");
            #endregion
            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    TransferCallTable(sourceCmd, targetCmd, minIosVersion, sourceIOSVersion, targetIOSVersion);
                }
            }
        }

    }
}

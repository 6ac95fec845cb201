/*
 * Copies the rows of several calendar tables from a source SQLite database into a target one, one
 * table per method. Each method logs a step and calls ClearTable on the target for its table. It
 * then points the shared source command at a SELECT and the shared target command at a
 * parameterized INSERT with the same column names. The insert runs once per source row, all inside
 * a single transaction on the target connection. Both commands are passed in and reused, so every
 * method sets CommandText itself; date columns are read through GetDouble unless NULL, and the
 * CalendarItem copy picks one of two insert forms by iOS version.
 */
using System;
using System.Data.SQLite;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// Copies Identity rows with their ROWID kept, so each target row has the same id as its
        /// source row rather than one assigned by the target; values in the other copied tables are
        /// carried over unchanged, not remapped.
        /// </summary>
        private void TransferIdentityTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Logged before ClearTable, so the step name appears in the log even if clearing or
            // copying then fails.
            LogMessager.WriteInfo("----Step----:Clone Transfer Identity table");
            // ClearTable receives this same targetCmd, so it is called before the insert text is
            // assigned; any statement it sets on the command is replaced on the next lines, while
            // the reverse order could leave targetCmd holding that statement instead of the
            // insert.
            ClearTable(targetCmd, "Identity");
            sourceCmd.CommandText = @"SELECT ROWID, display_name, address, first_name, last_name FROM Identity;";
            // Each name in the VALUES list must match a name bound in the loop below, and each is
            // fed from the source column of the same name; the binding is by name, not by
            // position.
            targetCmd.CommandText = @"insert into Identity(ROWID, display_name, address, first_name, last_name) values(@ROWID, @display_name, @address, @first_name, @last_name)";
            // SQLite transactions belong to the connection, so the inserts run by targetCmd take
            // part in this one even though targetCmd.Transaction is not set. All rows share one
            // commit instead of one per row, and if any read or insert throws, disposing the
            // uncommitted transaction rolls back every row inserted here.
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                // The reader streams source rows one at a time over sourceCmd's connection; the
                // nesting disposes it before Commit is reached.
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The indexer returns the column value as object, DBNull for NULL, and
                        // AddWithValue binds it as given, so NULLs are copied as NULLs and other
                        // values keep the .NET type the reader produced.
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@display_name", reader["display_name"]);
                        targetCmd.Parameters.AddWithValue("@address", reader["address"]);
                        targetCmd.Parameters.AddWithValue("@first_name", reader["first_name"]);
                        targetCmd.Parameters.AddWithValue("@last_name", reader["last_name"]);
                        // One insert per source row; the loop ends when Read returns false, so an
                        // empty source table just commits an empty transaction.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Reached only after every row was read and inserted without an exception.
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies ExceptionDate rows with ROWID kept and owner_id carried over unchanged.
        /// </summary>
        private void TransferExceptionDateTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer ExceptionDate table");
            ClearTable(targetCmd, "ExceptionDate");
            sourceCmd.CommandText = @"SELECT ROWID, owner_id, date, sync_order FROM ExceptionDate;";
            targetCmd.CommandText = @"insert into ExceptionDate(ROWID, owner_id, date, sync_order) values(@ROWID, @owner_id, @date, @sync_order )";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        // Ordinal 2 is date in the SELECT above (ROWID 0, owner_id 1, date 2), so
                        // this index must change if that list does. GetDouble cannot yield a NULL,
                        // so DBNull is checked first and passed through; any other value is read
                        // as a double. Both branches end up as object, so AddWithValue sees either
                        // DBNull or a boxed Double.
                        targetCmd.Parameters.AddWithValue("@date", (System.DBNull.Value == reader.GetValue(2)) ? reader.GetValue(2) : reader.GetDouble(2));
                        targetCmd.Parameters.AddWithValue("@sync_order", reader["sync_order"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies EventActionChanges. No ROWID is selected or inserted, so the target gives these
        /// rows ids of its own unless one of the copied columns is an alias for the rowid.
        /// </summary>
        private void TransferEventActionChanges(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer EventActionChanges table");
            ClearTable(targetCmd, "EventActionChanges");
            // The eight column names appear in the same order in the SELECT, the INSERT and the
            // bindings below; keeping them aligned makes edits easy to check, though only the
            // names tie a column to its parameter.
            sourceCmd.CommandText = @"SELECT record, type, event_id, external_id, external_folder_id, external_schedule_id, store_id, calendar_id FROM EventActionChanges;";
            targetCmd.CommandText = @"insert into EventActionChanges(record, type, event_id, external_id, external_folder_id, external_schedule_id, store_id, calendar_id) values(@record, @type, @event_id, @external_id, @external_folder_id, @external_schedule_id, @store_id, @calendar_id)";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@event_id", reader["event_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_folder_id", reader["external_folder_id"]);
                        targetCmd.Parameters.AddWithValue("@external_schedule_id", reader["external_schedule_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }

        }

        /// <summary>
        /// Copies EventAction rows with ROWID kept, together with event_id and the external_*
        /// columns, all bound straight from the reader.
        /// </summary>
        private void TransferEventActionTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer EventAction table");
            ClearTable(targetCmd, "EventAction");
            sourceCmd.CommandText = @"SELECT ROWID, event_id, external_id, external_mod_tag, external_folder_id, external_schedule_id, external_rep FROM EventAction;";
            targetCmd.CommandText = @"insert into EventAction(ROWID, event_id, external_id, external_mod_tag, external_folder_id, external_schedule_id, external_rep) values(@ROWID, @event_id, @external_id, @external_mod_tag, @external_folder_id, @external_schedule_id, @external_rep)";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@event_id", reader["event_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_folder_id", reader["external_folder_id"]);
                        targetCmd.Parameters.AddWithValue("@external_schedule_id", reader["external_schedule_id"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies CategoryLink, three columns per row; ROWID is kept as in the other tables that
        /// select it, and owner_id and category_id are copied as stored.
        /// </summary>
        private void TransferCategoryLinkTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer CategoryLink table");
            ClearTable(targetCmd, "CategoryLink");
            sourceCmd.CommandText = @"SELECT ROWID, owner_id, category_id FROM CategoryLink;";
            targetCmd.CommandText = @"insert into CategoryLink(ROWID, owner_id, category_id) values(@ROWID, @owner_id, @category_id )";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", reader["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@category_id", reader["category_id"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies Category rows with ROWID kept; name, entity_type and hidden go through the reader
        /// indexer with no conversion.
        /// </summary>
        private void TransferCategoryTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer Category table");
            ClearTable(targetCmd, "Category");
            sourceCmd.CommandText = @"SELECT ROWID, name, entity_type, hidden FROM Category;";
            targetCmd.CommandText = @"insert into Category(ROWID, name, entity_type, hidden) values(@ROWID, @name, @entity_type, @hidden )";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", reader["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies CalendarItemChanges; like the other *Changes copies it transfers record and type
        /// instead of ROWID, so row ids are left to the target unless record is an alias for the
        /// rowid.
        /// </summary>
        private void TransCalendarItemChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer CalendarItemChanges table");
            ClearTable(targetCmd, "CalendarItemChanges");
            // All eleven values, old_calendar_id and old_external_id included, go through the
            // reader indexer; no column in this table uses the GetDouble path.
            sourceCmd.CommandText = @"SELECT record, type, calendar_id, external_id, unique_identifier, UUID, entity_type, store_id, has_dirty_instance_attributes, old_calendar_id, old_external_id FROM CalendarItemChanges;";
            targetCmd.CommandText = @"insert into CalendarItemChanges(record, type, calendar_id, external_id, unique_identifier, UUID, entity_type, store_id, has_dirty_instance_attributes, old_calendar_id, old_external_id) values(@record, @type, @calendar_id, @external_id, @unique_identifier, @UUID, @entity_type, @store_id, @has_dirty_instance_attributes, @old_calendar_id, @old_external_id)";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@unique_identifier", reader["unique_identifier"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", reader["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@has_dirty_instance_attributes", reader["has_dirty_instance_attributes"]);
                        targetCmd.Parameters.AddWithValue("@old_calendar_id", reader["old_calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@old_external_id", reader["old_external_id"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies CalendarItem, the only table here whose insert depends on the version:
        /// minIosVersion picks the INSERT text, while the tIOSVersion field decides whether the
        /// last parameter is bound. Ten date columns are read by ordinal through GetDouble; all
        /// others go through the indexer.
        /// </summary>
        private void TransCalendarItemTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer CalendarItem table");
            // The SELECT always lists 52 columns ending with participation_status_modified_date,
            // whichever insert is chosen. The ordinals used below (4, 6, 10, 18, 35, 38, 39, 44,
            // 46, 51) count positions in this list from 0, e.g. ROWID 0, summary 1, location_id 2,
            // description 3, start_date 4.
            string sourceSql = @"SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date FROM CalendarItem;";
            // Insert naming all 52 columns, used when minIosVersion equals the iOS 7, 8 or 9
            // constant; it needs @participation_status_modified_date to be bound for each row.
            string IOS7InsertCalendarItemSql = @"insert into CalendarItem (ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date)
                                        values(@ROWID, @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master, 
                                        @participation_status_modified_date)";
            // Same insert without participation_status_modified_date, 51 columns, used when
            // minIosVersion equals the iOS 6 constant; the value the SELECT returns at ordinal 51
            // then has no column to go into.
            string IOS6InsertCalendarItemSql = @"insert into CalendarItem (ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master)
                                        values(@ROWID, @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master)";
            // Cleared before the version check, and both CommandText assignments come after it, so
            // the chosen insert replaces any statement ClearTable left on targetCmd.
            ClearTable(targetCmd, "CalendarItem");
            // Matching is exact string equality against the constants; the SELECT is identical in
            // both branches and only the insert text differs.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sourceSql;
                targetCmd.CommandText = IOS7InsertCalendarItemSql;
            }
            // A separate if, not an else, so should the iOS 6 constant equal one of the other
            // three, this branch runs second and its 51-column insert is the one kept.
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sourceSql;
                targetCmd.CommandText = IOS6InsertCalendarItemSql;
            }
            // Same pattern as the other tables: one commit for all rows, rolled back on dispose if
            // anything throws before Commit.
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@summary", reader["summary"]);
                        targetCmd.Parameters.AddWithValue("@location_id", reader["location_id"]);
                        targetCmd.Parameters.AddWithValue("@description", reader["description"]);
                        // Ordinal 4 is start_date and ordinal 6 below is end_date; DBNull passes
                        // through and any other value is read with GetDouble. If a column is added
                        // to the SELECT before one of these, every later ordinal shifts by one and
                        // GetDouble would read the wrong column.
                        targetCmd.Parameters.AddWithValue("@start_date", (System.DBNull.Value == reader.GetValue(4)) ? reader.GetValue(4) : reader.GetDouble(4));
                        targetCmd.Parameters.AddWithValue("@start_tz", reader["start_tz"]);
                        targetCmd.Parameters.AddWithValue("@end_date", (System.DBNull.Value == reader.GetValue(6)) ? reader.GetValue(6) : reader.GetDouble(6));
                        targetCmd.Parameters.AddWithValue("@all_day", reader["all_day"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", reader["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@orig_item_id", reader["orig_item_id"]);
                        // Ordinal 10 is orig_date, after all_day 7, calendar_id 8 and orig_item_id
                        // 9.
                        targetCmd.Parameters.AddWithValue("@orig_date", (System.DBNull.Value == reader.GetValue(10)) ? reader.GetValue(10) : reader.GetDouble(10));
                        targetCmd.Parameters.AddWithValue("@organizer_id", reader["organizer_id"]);
                        targetCmd.Parameters.AddWithValue("@self_attendee_id", reader["self_attendee_id"]);
                        targetCmd.Parameters.AddWithValue("@status", reader["status"]);
                        targetCmd.Parameters.AddWithValue("@invitation_status", reader["invitation_status"]);
                        targetCmd.Parameters.AddWithValue("@availability", reader["availability"]);
                        targetCmd.Parameters.AddWithValue("@privacy_level", reader["privacy_level"]);
                        targetCmd.Parameters.AddWithValue("@url", reader["url"]);
                        // Ordinal 18 is last_modified, counting on from orig_date at 10:
                        // organizer_id 11, self_attendee_id 12, status 13, invitation_status 14,
                        // availability 15, privacy_level 16, url 17.
                        targetCmd.Parameters.AddWithValue("@last_modified", (System.DBNull.Value == reader.GetValue(18)) ? reader.GetValue(18) : reader.GetDouble(18));
                        targetCmd.Parameters.AddWithValue("@sequence_num", reader["sequence_num"]);
                        targetCmd.Parameters.AddWithValue("@birthday_id", reader["birthday_id"]);
                        targetCmd.Parameters.AddWithValue("@modified_properties", reader["modified_properties"]);
                        targetCmd.Parameters.AddWithValue("@external_tracking_status", reader["external_tracking_status"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", reader["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@unique_identifier", reader["unique_identifier"]);
                        targetCmd.Parameters.AddWithValue("@external_schedule_id", reader["external_schedule_id"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", reader["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@response_comment", reader["response_comment"]);
                        targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                        targetCmd.Parameters.AddWithValue("@has_recurrences", reader["has_recurrences"]);
                        targetCmd.Parameters.AddWithValue("@has_attendees", reader["has_attendees"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", reader["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@priority", reader["priority"]);
                        // Ordinal 35 is due_date, with completion_date at 38 and creation_date at
                        // 39 below; due_tz 36 and due_all_day 37 in between go through the indexer
                        // instead.
                        targetCmd.Parameters.AddWithValue("@due_date", (System.DBNull.Value == reader.GetValue(35)) ? reader.GetValue(35) : reader.GetDouble(35));
                        targetCmd.Parameters.AddWithValue("@due_tz", reader["due_tz"]);
                        targetCmd.Parameters.AddWithValue("@due_all_day", reader["due_all_day"]);
                        targetCmd.Parameters.AddWithValue("@completion_date", (System.DBNull.Value == reader.GetValue(38)) ? reader.GetValue(38) : reader.GetDouble(38));
                        targetCmd.Parameters.AddWithValue("@creation_date", (System.DBNull.Value == reader.GetValue(39)) ? reader.GetValue(39) : reader.GetDouble(39));
                        targetCmd.Parameters.AddWithValue("@conference", reader["conference"]);
                        targetCmd.Parameters.AddWithValue("@display_order", reader["display_order"]);
                        targetCmd.Parameters.AddWithValue("@created_by_id", reader["created_by_id"]);
                        targetCmd.Parameters.AddWithValue("@modified_by_id", reader["modified_by_id"]);
                        // Ordinal 44 is shared_item_created_date and 46 below is
                        // shared_item_modified_date, separated by shared_item_created_tz at 45.
                        targetCmd.Parameters.AddWithValue("@shared_item_created_date", (System.DBNull.Value == reader.GetValue(44)) ? reader.GetValue(44) : reader.GetDouble(44));
                        targetCmd.Parameters.AddWithValue("@shared_item_created_tz", reader["shared_item_created_tz"]);
                        targetCmd.Parameters.AddWithValue("@shared_item_modified_date", (System.DBNull.Value == reader.GetValue(46)) ? reader.GetValue(46) : reader.GetDouble(46));
                        targetCmd.Parameters.AddWithValue("@shared_item_modified_tz", reader["shared_item_modified_tz"]);
                        targetCmd.Parameters.AddWithValue("@invitation_changed_properties", reader["invitation_changed_properties"]);
                        targetCmd.Parameters.AddWithValue("@default_alarm_removed", reader["default_alarm_removed"]);
                        targetCmd.Parameters.AddWithValue("@phantom_master", reader["phantom_master"]);
                        // This uses the tIOSVersion field, not minIosVersion, so the bound
                        // parameters fit the chosen insert text only when both refer to the same
                        // version range. System.Version compares each component as a number, so
                        // 10.0 is greater than 7.0, though "10.0" sorts first as a string. The
                        // ".0" adds a component; Version accepts two to four, so the constant must
                        // have one to three. If tIOSVersion does not parse, the constructor throws
                        // and the transaction rolls back.
                        if (new Version(tIOSVersion) >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            // Ordinal 51 is the last SELECT column,
                            // participation_status_modified_date, converted with the same DBNull
                            // check as the other dates.
                            targetCmd.Parameters.AddWithValue("@participation_status_modified_date", (System.DBNull.Value == reader.GetValue(51)) ? reader.GetValue(51) : reader.GetDouble(51));
                        }
                        // Runs whichever insert text was chosen above, with this row's values
                        // bound.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits all CalendarItem rows at once, after the reader has been exhausted and
                // disposed.
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies CalendarChanges with record, type, store_id, flags, external_id, external_id_tag
        /// and UUID; like the other *Changes copies it carries no ROWID, and every value goes
        /// through the reader indexer.
        /// </summary>
        private void TransCalendarChanges(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer CalendarChanges table");
            ClearTable(targetCmd, "CalendarChanges");
            sourceCmd.CommandText = @"SELECT record, type, store_id, flags, external_id, external_id_tag, UUID FROM CalendarChanges;";
            targetCmd.CommandText = @"insert into CalendarChanges(record, type, store_id, flags, external_id, external_id_tag, UUID) values(@record, @type, @store_id, @flags, @external_id, @external_id_tag, @UUID )";
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@store_id", reader["store_id"]);
                        targetCmd.Parameters.AddWithValue("@flags", reader["flags"]);
                        targetCmd.Parameters.AddWithValue("@external_id", reader["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id_tag", reader["external_id_tag"]);
                        targetCmd.Parameters.AddWithValue("@UUID", reader["UUID"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }
    }
}

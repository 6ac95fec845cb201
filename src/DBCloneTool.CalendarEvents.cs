/*
 * Copies a set of calendar tables row by row from a source SQLite database into a target database,
 * one method per table, inside the partial DBCloneTool class. Each method logs a step, empties the
 * target table with ClearTable, points the two shared commands at a SELECT and a matching
 * parameterised INSERT, and then streams the source rows into the target inside one transaction on
 * the target connection. Date-like columns are read by ordinal and passed as doubles unless they
 * are NULL. The Participant, ParticipantChanges and Location copies pick their insert statement
 * from minIosVersion, because their column sets depend on it.
 */
using System;
using System.Data;

using System.Data.SQLite;
using ToolsHelper;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// Copies every ResourceChange row, keeping ROWID so that references between the copied
        /// tables still resolve. It reuses the caller's sourceCmd and targetCmd by overwriting
        /// their CommandText, so those commands hold this table's SQL once the method returns.
        /// </summary>
        void TransferResourceChangesTable(
                                SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer ResourceChange table");
            // The target table is emptied before the transaction starts and outside it, so a
            // rollback further down does not bring back the rows removed here.
            this.ClearTable(targetCmd, "ResourceChange");

            // The position of each column in this list matters, because timestamp (ordinal 6) and
            // deleted_start_date (ordinal 12) are read by index below. Reordering the list would
            // make those reads pick up the wrong column.
            sourceCmd.CommandText = "SELECT ROWID, notification_id, calendar_id, calendar_item_id, identity_id, change_type, timestamp, changed_properties, create_count, update_count, delete_count, deleted_summary, deleted_start_date, alerted, public_status FROM ResourceChange;";
            targetCmd.CommandText = @"insert into ResourceChange (ROWID, notification_id, calendar_id, calendar_item_id, identity_id, change_type, timestamp, changed_properties, create_count, update_count, delete_count, deleted_summary, deleted_start_date, alerted, public_status)
                                        values(@ROWID, @notification_id, @calendar_id, @calendar_item_id, @identity_id, @change_type, @timestamp, @changed_properties, 
                                        @create_count, @update_count, @delete_count, @deleted_summary, @deleted_start_date, @alerted, @public_status )";

            // All inserts share one transaction on the target connection, so SQLite writes them
            // together instead of committing each row separately. If an exception escapes,
            // disposing the transaction without Commit rolls the inserts back.
            using (SQLiteTransaction sqLiteTransaction = targetCmd.Connection.BeginTransaction())
            {
                // The reader runs on the source connection, so it can stay open while the target
                // command executes inserts on the other connection.
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", dr["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@notification_id", dr["notification_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_item_id", dr["calendar_item_id"]);
                        targetCmd.Parameters.AddWithValue("@identity_id", dr["identity_id"]);
                        targetCmd.Parameters.AddWithValue("@change_type", dr["change_type"]);
                        // GetValue returns the DBNull.Value singleton for a SQL NULL, and that
                        // value is passed through as is. GetDouble would throw on a NULL. Any
                        // other value is read as a double, so the parameter carries a
                        // floating-point number.
                        targetCmd.Parameters.AddWithValue("@timestamp", DBNull.Value == dr.GetValue(6) ? dr.GetValue(6) : dr.GetDouble(6));
                        targetCmd.Parameters.AddWithValue("@changed_properties", dr["changed_properties"]);
                        targetCmd.Parameters.AddWithValue("@create_count", dr["create_count"]);
                        targetCmd.Parameters.AddWithValue("@update_count", dr["update_count"]);
                        targetCmd.Parameters.AddWithValue("@delete_count", dr["delete_count"]);
                        targetCmd.Parameters.AddWithValue("@deleted_summary", dr["deleted_summary"]);
                        // Ordinal 12 is deleted_start_date in the SELECT above, and it gets the
                        // same NULL-or-double handling as timestamp.
                        targetCmd.Parameters.AddWithValue("@deleted_start_date", DBNull.Value == dr.GetValue(12) ? dr.GetValue(12) : dr.GetDouble(12));
                        targetCmd.Parameters.AddWithValue("@alerted", dr["alerted"]);
                        targetCmd.Parameters.AddWithValue("@public_status", dr["public_status"]);
                        // Inserts one row with whatever values were bound above. A duplicate ROWID
                        // would make this throw, and the whole transaction would then be rolled
                        // back.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commit comes only after the reader has been disposed, so every source row has
                // been inserted before anything becomes permanent.
                sqLiteTransaction.Commit();
            }
        }
        /// <summary>
        /// Copies RecurrenceChanges with the same clear, select, insert pattern. minIosVersion does
        /// not change the SQL used for this table.
        /// </summary>
        void TransferRecurrenceChangesTable(
                                SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer RecurrenceChanges table");
            this.ClearTable(targetCmd, "RecurrenceChanges");

            // end_date_tomb is read by ordinal 6 below, so this column order has to stay as it is.
            sourceCmd.CommandText = "SELECT record, type, external_id, store_id, event_id_tomb, calendar_id, end_date_tomb, UUID FROM RecurrenceChanges;";
            targetCmd.CommandText = @"insert into RecurrenceChanges(record, type, external_id, store_id, event_id_tomb, calendar_id, end_date_tomb, UUID) values(@record, @type, @external_id, @store_id, @event_id_tomb, @calendar_id, @end_date_tomb, @UUID)";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", dr["record"]);
                        targetCmd.Parameters.AddWithValue("@type", dr["type"]);
                        targetCmd.Parameters.AddWithValue("@external_id", dr["external_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", dr["store_id"]);
                        targetCmd.Parameters.AddWithValue("@event_id_tomb", dr["event_id_tomb"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        // A NULL end_date_tomb is copied as DBNull. Any other value is read with
                        // GetDouble, so the parameter carries a double.
                        targetCmd.Parameters.AddWithValue("@end_date_tomb", DBNull.Value == dr.GetValue(6) ? dr.GetValue(6) : dr.GetDouble(6));
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.ExecuteNonQuery();
                    }

                }
                // Commits all RecurrenceChanges inserts at once. Nothing is written permanently if
                // an insert fails first.
                sTrans.Commit();
            }
        }
        /// <summary>
        /// Copies the Recurrence table, keeping ROWID. It has two date columns that get the
        /// NULL-or-double treatment.
        /// </summary>
        void TransferRecurrenceTable(
                                SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer Recurrence table");
            this.ClearTable(targetCmd, "Recurrence");

            // cached_end_date is ordinal 5 and end_date is ordinal 7 in this list. The reads below
            // depend on those positions.
            sourceCmd.CommandText = "SELECT ROWID, frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID FROM Recurrence;";
            targetCmd.CommandText = @"insert into Recurrence (ROWID, frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID)
                                        values(@ROWID, @frequency, @interval, @week_start, @count, @cached_end_date, @cached_end_date_tz, @end_date, @specifier, @by_month_months, 
                                        @owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep, @UUID)";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", dr["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@frequency", dr["frequency"]);
                        targetCmd.Parameters.AddWithValue("@interval", dr["interval"]);
                        targetCmd.Parameters.AddWithValue("@week_start", dr["week_start"]);
                        targetCmd.Parameters.AddWithValue("@count", dr["count"]);
                        // A NULL cached_end_date stays DBNull. Otherwise the value is fetched with
                        // GetDouble.
                        targetCmd.Parameters.AddWithValue("@cached_end_date", DBNull.Value == dr.GetValue(5) ? dr.GetValue(5) : dr.GetDouble(5));
                        // cached_end_date_tz sits between the two double-read columns but is
                        // passed as the raw object from the reader.
                        targetCmd.Parameters.AddWithValue("@cached_end_date_tz", dr["cached_end_date_tz"]);
                        // end_date gets the same NULL check as cached_end_date, at ordinal 7.
                        targetCmd.Parameters.AddWithValue("@end_date", DBNull.Value == dr.GetValue(7) ? dr.GetValue(7) : dr.GetDouble(7));
                        targetCmd.Parameters.AddWithValue("@specifier", dr["specifier"]);
                        targetCmd.Parameters.AddWithValue("@by_month_months", dr["by_month_months"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", dr["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", dr["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", dr["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_id_tag", dr["external_id_tag"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", dr["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.ExecuteNonQuery();
                    }

                }
                // Makes the Recurrence rows permanent only after the reader has been fully
                // consumed.
                sTrans.Commit();
            }
        }
        /// <summary>
        /// Copies ParticipantChanges. The SELECT always includes comment, but the INSERT chosen
        /// depends on minIosVersion, so the comment column may be dropped on the way to the target.
        /// </summary>
        void TransferParticipantChangesTable(
                                SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer ParticipantChanges table");
            // source7 is the only SELECT here and is used for every supported version. target7
            // writes comment, while target6 leaves it out.
            string source7 = "SELECT record, type, entity_type, owner_id, UUID, email, comment, store_id, calendar_id FROM ParticipantChanges;";
            string target7 = "insert into ParticipantChanges(record, type, entity_type, owner_id, UUID, email, comment, store_id, calendar_id) values(@record, @type, @entity_type, @owner_id, @UUID, @email, @comment, @store_id, @calendar_id)";
            string target6 = "insert into ParticipantChanges(record, type, entity_type, owner_id, UUID, email, store_id, calendar_id) values(@record, @type, @entity_type, @owner_id, @UUID, @email,@store_id, @calendar_id)";

            this.ClearTable(targetCmd, "ParticipantChanges");
            // The 7, 8 and 9 minimum versions share the statements that include comment.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = source7;
                targetCmd.CommandText = target7;
            }
            // For the 6 minimum the reader still returns comment, but the insert has no @comment
            // placeholder, so the value is not written.
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = source7;
                targetCmd.CommandText = target6;
            }

            // One transaction wraps all inserts for this table, as in the other copy methods.
            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", dr["record"]);
                        targetCmd.Parameters.AddWithValue("@type", dr["type"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", dr["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", dr["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.Parameters.AddWithValue("@email", dr["email"]);
                        // Whether @comment is bound depends on tIOSVersion compared with
                        // MIN_IOS7_VERSION plus ".0", not on minIosVersion, which picked the
                        // command text above. Version parsing needs at least two parts: a single
                        // number such as 7 would throw, while 7.0 parses.
                        if (new Version(tIOSVersion) >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@comment", dr["comment"]);
                        }
                        // store_id and calendar_id are bound whether or not comment was bound
                        // above, so they are present in both insert shapes.
                        targetCmd.Parameters.AddWithValue("@store_id", dr["store_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits every ParticipantChanges row once the source reader is exhausted.
                sTrans.Commit();
            }
        }
        /// <summary>
        /// Copies the Participant table, choosing between a 16-column and a 12-column pair of
        /// statements. The later schema adds comment, schedule_agent, flags and last_modified.
        /// </summary>
        void TransferParticipantTable(
                                SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer Participant table");
            // ClearTable runs before the statement choice, so the target is emptied whichever
            // minIosVersion is given.
            this.ClearTable(targetCmd, "Participant");
            string source7 = "SELECT ROWID, entity_type, type, status, pending_status, role, identity_id, owner_id, external_rep, UUID, email, is_self, comment, schedule_agent, flags, last_modified FROM Participant;";
            string target7 = @"insert into Participant (ROWID, entity_type, type, status, pending_status, role, identity_id, owner_id, external_rep, UUID, email, is_self, comment, schedule_agent, flags, last_modified)
                                        values(@ROWID, @entity_type, @type, @status, @pending_status, @role, @identity_id, @owner_id, @external_rep, @UUID, @email, @is_self, @comment, @schedule_agent, @flags, @last_modified)";

            // source6 stops at is_self, so the reader never holds the four later columns when this
            // pair is used.
            string source6 = "SELECT ROWID, entity_type, type, status, pending_status, role, identity_id, owner_id, external_rep, UUID, email, is_self FROM Participant;";
            string target6 = @"insert into Participant (ROWID, entity_type, type, status, pending_status, role, identity_id, owner_id, external_rep, UUID, email, is_self)
                                        values(@ROWID, @entity_type, @type, @status, @pending_status, @role, @identity_id, @owner_id, @external_rep, @UUID, @email, @is_self)";

            // The 7, 8 and 9 minimums all use the 16-column statements.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = source7;
                targetCmd.CommandText = target7;
            }
            // The 6 minimum reads and writes only the first twelve columns.
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = source6;
                targetCmd.CommandText = target6;
            }

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // These twelve bindings are common to both shapes and match the columns
                        // that source6 and source7 share.
                        targetCmd.Parameters.AddWithValue("@ROWID", dr["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", dr["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@type", dr["type"]);
                        targetCmd.Parameters.AddWithValue("@status", dr["status"]);
                        targetCmd.Parameters.AddWithValue("@pending_status", dr["pending_status"]);
                        targetCmd.Parameters.AddWithValue("@role", dr["role"]);
                        targetCmd.Parameters.AddWithValue("@identity_id", dr["identity_id"]);
                        targetCmd.Parameters.AddWithValue("@owner_id", dr["owner_id"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", dr["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.Parameters.AddWithValue("@email", dr["email"]);
                        targetCmd.Parameters.AddWithValue("@is_self", dr["is_self"]);

                        // This guard must agree with the statement chosen above. When source6 was
                        // used, reading dr["comment"] would fail because the column is not in the
                        // result. Appending ".0" to both strings gives Version the two parts it
                        // needs to parse, so a single-number value becomes something like 7.0
                        // before the comparison.
                        if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@comment", dr["comment"]);
                            targetCmd.Parameters.AddWithValue("@schedule_agent", dr["schedule_agent"]);
                            targetCmd.Parameters.AddWithValue("@flags", dr["flags"]);
                            // A NULL at this ordinal is passed through as DBNull. Otherwise
                            // GetDouble is used, so the bound value is a double.
                            targetCmd.Parameters.AddWithValue("@last_modified", DBNull.Value == dr.GetValue(14) ? dr.GetValue(14) : dr.GetDouble(14));
                        }

                        // One insert per source row. The statement shape matches whichever set of
                        // parameters was bound in this pass.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits all Participant rows together.
                sTrans.Commit();
            }
        }
        /// <summary>
        /// Copies OccurrenceCacheDays, a four-column table with no ROWID column in either
        /// statement. The target therefore assigns its own row ids.
        /// </summary>
        void TransferOccurrenceCacheDays(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer OccurrenceCacheDays table");
            this.ClearTable(targetCmd, "OccurrenceCacheDays");
            // day is ordinal 2 in this list, and it is the one column read by index below.
            sourceCmd.CommandText = "SELECT calendar_id, store_id, day, count FROM OccurrenceCacheDays;";
            targetCmd.CommandText = "insert into OccurrenceCacheDays(calendar_id, store_id, day, count) values(@calendar_id, @store_id, @day, @count)";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", dr["store_id"]);
                        // A NULL day is passed through as DBNull. Otherwise it is read with
                        // GetDouble, so it is stored as a floating-point value in the target.
                        targetCmd.Parameters.AddWithValue("@day", DBNull.Value == dr.GetValue(2) ? dr.GetValue(2) : dr.GetDouble(2));
                        targetCmd.Parameters.AddWithValue("@count", dr["count"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits the whole OccurrenceCacheDays copy in one step.
                sTrans.Commit();
            }              
        }
        /// <summary>
        /// Copies OccurrenceCache. Four of its seven columns are date values handled by ordinal:
        /// day, occurrence_date, occurrence_start_date and occurrence_end_date.
        /// </summary>
        void TransferOccurrenceCacheTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer OccurrenceCache table");
            this.ClearTable(targetCmd, "OccurrenceCache");
            // Ordinals 0, 4, 5 and 6 in this SELECT are read by index below, so the column order
            // is part of the contract.
            sourceCmd.CommandText = "SELECT day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date FROM OccurrenceCache;";
            targetCmd.CommandText = "insert into OccurrenceCache(day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date) values(@day, @event_id, @calendar_id, @store_id, @occurrence_date, @occurrence_start_date, @occurrence_end_date)";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // day is the first column here, unlike in OccurrenceCacheDays where it is
                        // third. The ordinal differs between the two methods for that reason.
                        targetCmd.Parameters.AddWithValue("@day", DBNull.Value == dr.GetValue(0) ? dr.GetValue(0) : dr.GetDouble(0));
                        targetCmd.Parameters.AddWithValue("@event_id", dr["event_id"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@store_id", dr["store_id"]);
                        // occurrence_date, occurrence_start_date and occurrence_end_date each get
                        // the NULL-or-double treatment at their own ordinal.
                        targetCmd.Parameters.AddWithValue("@occurrence_date", DBNull.Value == dr.GetValue(4) ? dr.GetValue(4) : dr.GetDouble(4));
                        targetCmd.Parameters.AddWithValue("@occurrence_start_date", DBNull.Value == dr.GetValue(5) ? dr.GetValue(5) : dr.GetDouble(5));
                        targetCmd.Parameters.AddWithValue("@occurrence_end_date", DBNull.Value == dr.GetValue(6) ? dr.GetValue(6) : dr.GetDouble(6));
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits all OccurrenceCache rows after the reader closes.
                sTrans.Commit();
            }
        }
        /// <summary>
        /// Copies NotificationChanges. Every column is passed through as the raw reader value, with
        /// no ordinal reads and no version switch.
        /// </summary>
        void TransferNotificationChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer NotificationChanges table");
            this.ClearTable(targetCmd, "NotificationChanges");

            sourceCmd.CommandText = "SELECT record, type, entity_type, calendar_id, external_id, UUID, store_id FROM NotificationChanges;";
            // The parameter names match the SELECT column names one for one. Adding a column means
            // extending both statements and the binding list below.
            targetCmd.CommandText = "insert into NotificationChanges(record, type, entity_type, calendar_id, external_id, UUID, store_id) values(@record, @type, @entity_type, @calendar_id, @external_id, @UUID,@store_id )";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", dr["record"]);
                        targetCmd.Parameters.AddWithValue("@type", dr["type"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", dr["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", dr["external_id"]);
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.Parameters.AddWithValue("@store_id", dr["store_id"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits the NotificationChanges rows together.
                sTrans.Commit();
            }         
        }
        /// <summary>
        /// Copies the Notification table, keeping ROWID. creation_date and last_modified are
        /// converted to doubles when not NULL.
        /// </summary>
        void TransferNotificationTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer Notification table");
            this.ClearTable(targetCmd, "Notification");

            // creation_date is ordinal 7 and last_modified is ordinal 8 here. The index-based
            // reads below depend on this order.
            sourceCmd.CommandText = "SELECT ROWID, entity_type, calendar_id, external_id, external_mod_tag, UUID, summary, creation_date, last_modified, status, host_url, in_reply_to, identity_id, alerted FROM Notification;";
            targetCmd.CommandText = @"insert into Notification (ROWID, entity_type, calendar_id, external_id, external_mod_tag, UUID, summary, creation_date, last_modified, status, host_url, in_reply_to, identity_id, alerted)
                                        values(@ROWID, @entity_type, @calendar_id, @external_id, @external_mod_tag, @UUID, @summary, @creation_date, @last_modified, 
                                        @status, @host_url, @in_reply_to, @identity_id, @alerted)";

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", dr["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", dr["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@calendar_id", dr["calendar_id"]);
                        targetCmd.Parameters.AddWithValue("@external_id", dr["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", dr["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@UUID", dr["UUID"]);
                        targetCmd.Parameters.AddWithValue("@summary", dr["summary"]);
                        // A NULL creation_date stays DBNull. Otherwise GetDouble reads it.
                        targetCmd.Parameters.AddWithValue("@creation_date", DBNull.Value == dr.GetValue(7) ? dr.GetValue(7) : dr.GetDouble(7));
                        // last_modified uses the same pattern at ordinal 8.
                        targetCmd.Parameters.AddWithValue("@last_modified", DBNull.Value == dr.GetValue(8) ? dr.GetValue(8) : dr.GetDouble(8));
                        targetCmd.Parameters.AddWithValue("@status", dr["status"]);
                        targetCmd.Parameters.AddWithValue("@host_url", dr["host_url"]);
                        targetCmd.Parameters.AddWithValue("@in_reply_to", dr["in_reply_to"]);
                        targetCmd.Parameters.AddWithValue("@identity_id", dr["identity_id"]);
                        targetCmd.Parameters.AddWithValue("@alerted", dr["alerted"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits the Notification copy as one unit.
                sTrans.Commit();
            }             
        }
        /// <summary>
        /// Copies Location, keeping ROWID. The address column is written only for the newer schema.
        /// </summary>
        void TransferLocationTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer Location table");
            this.ClearTable(targetCmd, "Location");

            // source7 is used for every supported minimum version. Only the insert statement
            // changes between them.
            string source7 = "SELECT ROWID, title, address, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id FROM Location;";
            string target7 = "insert into Location(ROWID, title, address, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id) values(@ROWID, @title, @address, @latitude, @longitude, @address_book_id, @radius, @item_owner_id, @alarm_owner_id)";

            // target6 has no address column or placeholder. The double spaces are left where
            // address was removed and do not affect the SQL.
            string target6 = "insert into Location(ROWID, title,  latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id) values(@ROWID, @title,  @latitude, @longitude, @address_book_id, @radius, @item_owner_id, @alarm_owner_id)";


            // The 7, 8 and 9 minimums write address along with the other columns.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = source7;
                targetCmd.CommandText = target7;
            }
            // The 6 minimum still reads address from the source but inserts without it.
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = source7;
                targetCmd.CommandText = target6;
            }

            using (SQLiteTransaction sTrans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader dr = sourceCmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", dr["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@title", dr["title"]);
                        // Whether @address is bound depends on tIOSVersion compared with
                        // MIN_IOS7_VERSION plus ".0", not on minIosVersion, which picked the
                        // insert statement above.
                        if (new Version(tIOSVersion) >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@address", dr["address"]);
                        }
                        // latitude, longitude and radius are passed as raw reader values, not
                        // through GetDouble.
                        targetCmd.Parameters.AddWithValue("@latitude", dr["latitude"]);
                        targetCmd.Parameters.AddWithValue("@longitude", dr["longitude"]);
                        targetCmd.Parameters.AddWithValue("@address_book_id", dr["address_book_id"]);
                        targetCmd.Parameters.AddWithValue("@radius", dr["radius"]);
                        targetCmd.Parameters.AddWithValue("@item_owner_id", dr["item_owner_id"]);
                        targetCmd.Parameters.AddWithValue("@alarm_owner_id", dr["alarm_owner_id"]);                        

                        // Inserts the row using the parameters bound in this pass of the loop.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commits all Location rows once every source row has been inserted.
                sTrans.Commit();
            }         
        }
    }
}

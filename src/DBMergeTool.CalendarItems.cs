/*
 * Copies calendar items and their recurrence rules from a source SQLite database into a target
 * one. InsertCalendarItemRecord reads one CalendarItem row by rowid, using a column list chosen by
 * minIOSVersion. It inserts that row into the target with every column except ROWID, translating
 * calendar_id through a source-to-target map, then finds the rowid the target assigned by looking
 * up the copied UUID. InsertRecurrenceRecord takes such a new rowid as newItemID and copies every
 * Recurrence row owned by the source item, re-pointing owner_id at it. Both methods work through
 * commands passed in by the caller, overwriting their CommandText and adding parameters to them.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// Copies the recurrence rows of one calendar item. item is the item's rowid in the source
        /// database, and newItemID is the rowid the same item received in the target. Every
        /// matching source row becomes one target row that differs only in owner_id and in its
        /// rowid, which the target assigns. If the source item owns no Recurrence rows, the loop
        /// body never runs and nothing is written.
        /// </summary>
        private static void InsertRecurrenceRecord(int item, int newItemID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // ROWID is selected so that the column ordinals used below line up with this list: 0
            // is ROWID, 5 is cached_end_date and 7 is end_date. ROWID itself is never copied into
            // the target.
            sourceCmd.CommandText = "SELECT ROWID, frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID FROM Recurrence where owner_id=@owner_id;";
            // owner_id links a Recurrence row to its CalendarItem by the item's rowid. Filtering
            // on the source rowid therefore picks up every rule for that one item.
            sourceCmd.Parameters.AddWithValue("@owner_id", item);
            // The reader stays open while the target command runs, so each source row is copied as
            // soon as it is read.
            using (SQLiteDataReader rdr = sourceCmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    // The insert omits ROWID, so the target chooses a fresh key for every row it
                    // writes. Key collisions with recurrence rows already in the target are
                    // avoided that way.
                    targetCmd.CommandText = @"insert into Recurrence ( frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID)
                                        values( @frequency, @interval, @week_start, @count, @cached_end_date, @cached_end_date_tz, @end_date, @specifier, @by_month_months, 
                                        @owner_id, @external_id, @external_mod_tag, @external_id_tag, @external_rep, @UUID)";

                    // Most columns are passed through as the objects the reader returns. A NULL
                    // arrives as DBNull.Value and is bound as SQL NULL, so it stays NULL in the
                    // target.
                    targetCmd.Parameters.AddWithValue("@frequency", rdr["frequency"]);
                    targetCmd.Parameters.AddWithValue("@interval", rdr["interval"]);
                    targetCmd.Parameters.AddWithValue("@week_start", rdr["week_start"]);
                    targetCmd.Parameters.AddWithValue("@count", rdr["count"]);
                    // Date columns are read by ordinal. A NULL is passed on as DBNull; any other
                    // value is read with GetDouble, so it is bound as a double rather than as
                    // whatever object the indexer would give. For example, ordinal 5 holding NULL
                    // stays NULL, while a stored 412345678.0 is bound as that same double.
                    targetCmd.Parameters.AddWithValue("@cached_end_date", DBNull.Value == rdr.GetValue(5) ? rdr.GetValue(5) : rdr.GetDouble(5));
                    targetCmd.Parameters.AddWithValue("@cached_end_date_tz", rdr["cached_end_date_tz"]);
                    // Ordinal 7 is end_date and gets the same NULL-or-double treatment as
                    // cached_end_date above.
                    targetCmd.Parameters.AddWithValue("@end_date", DBNull.Value == rdr.GetValue(7) ? rdr.GetValue(7) : rdr.GetDouble(7));
                    targetCmd.Parameters.AddWithValue("@specifier", rdr["specifier"]);
                    targetCmd.Parameters.AddWithValue("@by_month_months", rdr["by_month_months"]);
                    // This is the one value not taken from the source row. It ties the copied rule
                    // to the item's target rowid instead of its source rowid, which would point at
                    // an unrelated row, or at nothing, in the target.
                    targetCmd.Parameters.AddWithValue("@owner_id", newItemID);
                    targetCmd.Parameters.AddWithValue("@external_id", rdr["external_id"]);
                    targetCmd.Parameters.AddWithValue("@external_mod_tag", rdr["external_mod_tag"]);
                    targetCmd.Parameters.AddWithValue("@external_id_tag", rdr["external_id_tag"]);
                    targetCmd.Parameters.AddWithValue("@external_rep", rdr["external_rep"]);
                    // UUID is copied as it stands, so the source and target rows for the same rule
                    // carry the same UUID.
                    targetCmd.Parameters.AddWithValue("@UUID", rdr["UUID"]);
                    // One insert runs per source row. A failing insert throws out of the loop, and
                    // any rows already written for this item stay in the target.
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies one CalendarItem row, addressed by source rowid item, into the target and returns
        /// the rowid the target gave it. The return is -1 when no source row has that rowid.
        /// sourceTargetCalendarIDs must contain the row's source calendar_id, because the copy is
        /// re-homed to the mapped target calendar. minIOSVersion picks which column set is read and
        /// written and must equal one of the MIN_IOS*_VERSION constants.
        /// </summary>
        private static int InsertCalendarItemRecord(int item, Dictionary<int, int> sourceTargetCalendarIDs, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIOSVersion)
        {
            // This value stays -1 unless the source row is found and inserted, so callers can tell
            // a missing item from a copied one.
            int newRecordId = -1;

            // The five select strings share one column prefix in the same order, so a given column
            // has the same ordinal in all of them. For example, start_date is always 4 and
            // participation_status_modified_date is always 51. This version stops at
            // start_location_id (55). It is the same list as the iOS8 one minus its final
            // suggestion_id.
            string iOS9Select = "SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date, calendar_scale, travel_time, travel_advisory_behavior, start_location_id FROM CalendarItem where rowid=@rowid";
           
            // This is the widest column list and the only one that reads suggestion_id, at ordinal
            // 56.
            string iOS8Select = "SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date, calendar_scale, travel_time, travel_advisory_behavior, start_location_id, suggestion_id FROM CalendarItem where rowid=@rowid";
            
            // This list stops at participation_status_modified_date (51). It adds that one column
            // to the iOS6 list.
            string iOS7Select = "SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date FROM CalendarItem where rowid=@rowid";
         
            // This list stops at phantom_master (50). It adds display_order through phantom_master
            // (ordinals 41 to 50) to the iOS5 list.
            string iOS6Select = "SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master FROM CalendarItem where rowid=@rowid;";
            
            // This is the narrowest list. It ends at conference (40), so only ordinals 0 to 40
            // exist in this result.
            string iOS5Select = "SELECT ROWID, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference FROM CalendarItem where rowid=@rowid;";

            // Each insert string names the same columns as its select partner, minus ROWID, so the
            // target assigns a new rowid. Its parameters must match the AddWithValue calls made
            // below for the same version.
            string iOS9InsertInto = @"insert into CalendarItem ( summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date, calendar_scale, travel_time, travel_advisory_behavior, start_location_id)
                                        values( @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master, 
                                        @participation_status_modified_date, @calendar_scale, @travel_time, @travel_advisory_behavior, @start_location_id)";
            
            // This is the only insert that binds @suggestion_id. It pairs with the iOS8 select and
            // with the MIN_IOS8_VERSION-only parameter further down.
            string iOS8InsertInto = @"insert into CalendarItem ( summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date, calendar_scale, travel_time, travel_advisory_behavior, start_location_id, suggestion_id)
                                        values( @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master, 
                                        @participation_status_modified_date, @calendar_scale, @travel_time, @travel_advisory_behavior, @start_location_id, @suggestion_id)"; 
            
            // This insert adds @participation_status_modified_date to the iOS6 column set.
            string iOS7InsertInto = @"insert into CalendarItem ( summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date)
                                        values( @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master, 
                                        @participation_status_modified_date)"; 
            
            // This insert adds the shared-item and display columns, display_order through
            // phantom_master, to the iOS5 set.
            string iOS6InsertInto = @"insert into CalendarItem ( summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master)
                                        values( @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference, @display_order, @created_by_id, @modified_by_id, @shared_item_created_date, @shared_item_created_tz, 
                                        @shared_item_modified_date, @shared_item_modified_tz, @invitation_changed_properties, @default_alarm_removed, @phantom_master)";

            // This insert has 40 columns, ending at conference. It pairs with the iOS5 select,
            // which has 41 columns including ROWID.
            string iOS5InsertInto = @"insert into CalendarItem ( summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference)
                                        values( @summary, @location_id, @description, @start_date, @start_tz, @end_date, @all_day, @calendar_id, @orig_item_id,
                                        @orig_date, @organizer_id, @self_attendee_id, @status, @invitation_status, @availability, @privacy_level, @url, @last_modified, @sequence_num, 
                                        @birthday_id, @modified_properties, @external_tracking_status, @external_id, @external_mod_tag, @unique_identifier, @external_schedule_id, @external_rep, 
                                        @response_comment, @hidden, @has_recurrences, @has_attendees, @UUID, @entity_type, @priority, @due_date, @due_tz, @due_all_day, @completion_date, 
                                        @creation_date, @conference)";
            
            // These are separate ifs, so the last one whose constant equals minIOSVersion decides
            // the select. If minIOSVersion equals none of them, sourceCmd keeps whatever
            // CommandText it already had.
            if (minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = iOS9Select;
            }
            if (minIOSVersion == MIN_IOS8_VERSION)
            {
                sourceCmd.CommandText = iOS8Select;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = iOS7Select;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = iOS6Select;
            }
            if (minIOSVersion == MIN_IOS5_VERSION)
            {
                sourceCmd.CommandText = iOS5Select;
            }
            // Only one row can match, because rowid is the table's key. Both a missing rowid and
            // an unknown version end with rdr.Read() returning false or throwing, and nothing is
            // inserted.
            sourceCmd.Parameters.AddWithValue("@rowid", item);

            using (SQLiteDataReader rdr = sourceCmd.ExecuteReader())
            {
                // Read is called once, not in a loop, because a rowid match yields at most one
                // row. When it returns false the method falls through and returns -1.
                if (rdr.Read())
                {
                    // The insert text is chosen by the same comparisons as the select above, so
                    // the columns written match the columns read.
                    if (minIOSVersion == MIN_IOS9_VERSION)
                    {
                        targetCmd.CommandText = iOS9InsertInto;
                    }
                    if (minIOSVersion == MIN_IOS8_VERSION)
                    {
                        targetCmd.CommandText = iOS8InsertInto;
                    }
                    if (minIOSVersion == MIN_IOS7_VERSION)
                    {
                        targetCmd.CommandText = iOS7InsertInto;
                    }
                    if (minIOSVersion == MIN_IOS6_VERSION)
                    {
                        targetCmd.CommandText = iOS6InsertInto;
                    }
                    if (minIOSVersion == MIN_IOS5_VERSION)
                    {
                        targetCmd.CommandText = iOS5InsertInto;
                    }

                    {
                        // Parameter binding follows the column tiers shared by every version:
                        // ordinals 1 to 40 always, 41 to 50 for iOS6 and later, 51 for iOS7 and
                        // later, 52 to 55 for iOS8 and iOS9, and 56 for iOS8 only.
                        targetCmd.Parameters.AddWithValue("@summary", rdr["summary"]);

                        targetCmd.Parameters.AddWithValue("@location_id", rdr["location_id"]);
                        targetCmd.Parameters.AddWithValue("@description", rdr["description"]);
                        // Date columns at ordinals 4, 6, 10, 18, 35, 38, 39, 44, 46 and 51 use the
                        // same NULL-or-GetDouble pattern. NULL stays NULL, and any other value is
                        // bound as a double.
                        targetCmd.Parameters.AddWithValue("@start_date", DBNull.Value == rdr.GetValue(4) ? rdr.GetValue(4) : rdr.GetDouble(4));
                        targetCmd.Parameters.AddWithValue("@start_tz", rdr["start_tz"]);
                        targetCmd.Parameters.AddWithValue("@end_date", DBNull.Value == rdr.GetValue(6) ? rdr.GetValue(6) : rdr.GetDouble(6));
                        targetCmd.Parameters.AddWithValue("@all_day", rdr["all_day"]);
                        // A NULL calendar_id makes Convert.ToInt32 throw here, before anything has
                        // been written to the target.
                        int sourceCalendarId = Convert.ToInt32(rdr["calendar_id"]);

                        // calendar_id is the only foreign key translated into a target id. A
                        // source calendar missing from the map makes the Dictionary indexer throw
                        // KeyNotFoundException, and the item is not inserted. For example, with
                        // the map {3 to 17}, an item in source calendar 3 lands in target calendar
                        // 17.
                        targetCmd.Parameters.AddWithValue("@calendar_id", sourceTargetCalendarIDs[sourceCalendarId]);
                        // orig_item_id, and other reference columns such as location_id,
                        // organizer_id, self_attendee_id and birthday_id, are copied with their
                        // source values and are not remapped.
                        targetCmd.Parameters.AddWithValue("@orig_item_id", rdr["orig_item_id"]);
                        targetCmd.Parameters.AddWithValue("@orig_date", DBNull.Value == rdr.GetValue(10) ? rdr.GetValue(10) : rdr.GetDouble(10));
                        targetCmd.Parameters.AddWithValue("@organizer_id", rdr["organizer_id"]);
                        targetCmd.Parameters.AddWithValue("@self_attendee_id", rdr["self_attendee_id"]);
                        targetCmd.Parameters.AddWithValue("@status", rdr["status"]);
                        targetCmd.Parameters.AddWithValue("@invitation_status", rdr["invitation_status"]);
                        targetCmd.Parameters.AddWithValue("@availability", rdr["availability"]);
                        targetCmd.Parameters.AddWithValue("@privacy_level", rdr["privacy_level"]);
                        targetCmd.Parameters.AddWithValue("@url", rdr["url"]);
                        // Ordinal 18 is last_modified, and it keeps the source value rather than a
                        // merge-time timestamp.
                        targetCmd.Parameters.AddWithValue("@last_modified", DBNull.Value == rdr.GetValue(18) ? rdr.GetValue(18) : rdr.GetDouble(18));
                        targetCmd.Parameters.AddWithValue("@sequence_num", rdr["sequence_num"]);
                        targetCmd.Parameters.AddWithValue("@birthday_id", rdr["birthday_id"]);
                        targetCmd.Parameters.AddWithValue("@modified_properties", rdr["modified_properties"]);
                        targetCmd.Parameters.AddWithValue("@external_tracking_status", rdr["external_tracking_status"]);
                        targetCmd.Parameters.AddWithValue("@external_id", rdr["external_id"]);
                        targetCmd.Parameters.AddWithValue("@external_mod_tag", rdr["external_mod_tag"]);
                        targetCmd.Parameters.AddWithValue("@unique_identifier", rdr["unique_identifier"]);
                        targetCmd.Parameters.AddWithValue("@external_schedule_id", rdr["external_schedule_id"]);
                        targetCmd.Parameters.AddWithValue("@external_rep", rdr["external_rep"]);
                        targetCmd.Parameters.AddWithValue("@response_comment", rdr["response_comment"]);
                        targetCmd.Parameters.AddWithValue("@hidden", rdr["hidden"]);
                        targetCmd.Parameters.AddWithValue("@has_recurrences", rdr["has_recurrences"]);
                        targetCmd.Parameters.AddWithValue("@has_attendees", rdr["has_attendees"]);
                        // The UUID is copied unchanged because the lookup after the insert finds
                        // the new row by this value.
                        targetCmd.Parameters.AddWithValue("@UUID", rdr["UUID"]);
                        targetCmd.Parameters.AddWithValue("@entity_type", rdr["entity_type"]);
                        targetCmd.Parameters.AddWithValue("@priority", rdr["priority"]);
                        targetCmd.Parameters.AddWithValue("@due_date", DBNull.Value == rdr.GetValue(35) ? rdr.GetValue(35) : rdr.GetDouble(35));
                        targetCmd.Parameters.AddWithValue("@due_tz", rdr["due_tz"]);
                        targetCmd.Parameters.AddWithValue("@due_all_day", rdr["due_all_day"]);
                        targetCmd.Parameters.AddWithValue("@completion_date", DBNull.Value == rdr.GetValue(38) ? rdr.GetValue(38) : rdr.GetDouble(38));
                        targetCmd.Parameters.AddWithValue("@creation_date", DBNull.Value == rdr.GetValue(39) ? rdr.GetValue(39) : rdr.GetDouble(39));
                        targetCmd.Parameters.AddWithValue("@conference", rdr["conference"]);
                        // iOS5 has no columns past conference. Reading display_order and the
                        // following columns from its 41-column result would fail, so they are
                        // bound only for later versions.
                        if (minIOSVersion != MIN_IOS5_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@display_order", rdr["display_order"]);
                            targetCmd.Parameters.AddWithValue("@created_by_id", rdr["created_by_id"]);
                            targetCmd.Parameters.AddWithValue("@modified_by_id", rdr["modified_by_id"]);
                            targetCmd.Parameters.AddWithValue("@shared_item_created_date", DBNull.Value == rdr.GetValue(44) ? rdr.GetValue(44) : rdr.GetDouble(44));
                            targetCmd.Parameters.AddWithValue("@shared_item_created_tz", rdr["shared_item_created_tz"]);
                            targetCmd.Parameters.AddWithValue("@shared_item_modified_date", DBNull.Value == rdr.GetValue(46) ? rdr.GetValue(46) : rdr.GetDouble(46));
                            targetCmd.Parameters.AddWithValue("@shared_item_modified_tz", rdr["shared_item_modified_tz"]);
                            targetCmd.Parameters.AddWithValue("@invitation_changed_properties", rdr["invitation_changed_properties"]);
                            targetCmd.Parameters.AddWithValue("@default_alarm_removed", rdr["default_alarm_removed"]);
                            targetCmd.Parameters.AddWithValue("@phantom_master", rdr["phantom_master"]);
                        }
                        // Ordinal 51 exists only in the iOS7, iOS8 and iOS9 selects. These nested
                        // checks keep each AddWithValue within the columns that version selected
                        // and inserted.
                        if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@participation_status_modified_date", DBNull.Value == rdr.GetValue(51) ? rdr.GetValue(51) : rdr.GetDouble(51));
                            // calendar_scale through start_location_id (52 to 55) appear in both
                            // the iOS8 and iOS9 lists.
                            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@calendar_scale", rdr["calendar_scale"]);
                                targetCmd.Parameters.AddWithValue("@travel_time", rdr["travel_time"]);
                                targetCmd.Parameters.AddWithValue("@travel_advisory_behavior", rdr["travel_advisory_behavior"]);
                                targetCmd.Parameters.AddWithValue("@start_location_id", rdr["start_location_id"]);
                                // suggestion_id is bound only for iOS8, because the iOS9 select
                                // and insert both leave it out.
                                if (minIOSVersion == MIN_IOS8_VERSION)
                                {
                                    targetCmd.Parameters.AddWithValue("@suggestion_id", rdr["suggestion_id"]);
                                }
                            }
                        }
                        // The insert runs while the source reader is still open. rdr must stay
                        // readable until the UUID is read back on the next lines.
                        targetCmd.ExecuteNonQuery();
                        // The target's new rowid is found by UUID, not by a last-insert id. If
                        // several target rows share this UUID, ExecuteScalar returns the rowid
                        // from the first row the query yields.
                        targetCmd.CommandText = "select rowid from CalendarItem where uuid=@uuid";
                        // The UUID value is taken from the same source row that was just inserted,
                        // so the lookup targets that copy.
                        targetCmd.Parameters.AddWithValue("@uuid", rdr["UUID"]);
                        // ExecuteScalar returns null when no row matches, for example when the
                        // source UUID was NULL, since uuid=NULL matches nothing.
                        // Convert.ToInt32(null) then gives 0, so 0 here means the inserted row was
                        // not found by UUID.
                        newRecordId = Convert.ToInt32(targetCmd.ExecuteScalar());
                    }

                }
            }
            // The caller gets -1 when the source row is absent, 0 when the inserted row could not
            // be found by UUID, and otherwise the target rowid. That rowid is the owner id
            // InsertRecurrenceRecord expects as newItemID.
            return newRecordId;
        }
    }
}

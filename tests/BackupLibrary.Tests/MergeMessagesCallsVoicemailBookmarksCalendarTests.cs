/*
 * Checks merging of the messages, call history, voicemail, bookmarks and calendar databases
 * between backups of differing versions. Schema helpers build each database for a version chosen
 * by its first character, adding the newer columns above '7' or '8'. Merge runs
 * CopyDBWhileMergeData and collects one (database, success) pair per MergeDataResultEvent. Tests
 * compare that list exactly, then read the target back through Rows and check copied files and
 * manifest hashes. The reports arrive in the order the databases were requested, and a failing
 * database does not stop the next one.
 */
using System.Globalization;
using System.Text;
using BackupLibrary;
using Xunit;

namespace BackupLibrary.Tests;

public class MergeMessagesCallsVoicemailBookmarksCalendarTests
{
    /// <summary>
    /// Base messages schema. Its trigger on chat_message_join lets the first test see which
    /// triggers exist after the merge.
    /// </summary>
    const string Sms7 = """
        CREATE TABLE chat (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, display_name);
        CREATE TABLE handle (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, id, country, service, uncanonicalized_id);
        CREATE TABLE chat_handle_join (chat_id, handle_id);
        CREATE TABLE message (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated);
        CREATE TABLE chat_message_join (chat_id, message_id);
        CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, user_info, transfer_name, total_bytes);
        CREATE TABLE message_attachment_join (message_id, attachment_id);
        CREATE TRIGGER after_insert_on_chat_message_join AFTER INSERT ON chat_message_join BEGIN UPDATE message SET cache_roomnames = NULL WHERE ROWID = NEW.message_id; END;
        """;

    /// <summary>
    /// For a version below '8', the base schema is returned. Otherwise group_id is appended to chat
    /// and the newer message columns after was_deduplicated, by replacing the closing column name.
    /// So "8.4" and "9.3" give identical schemas, and only "7.1" differs.
    /// </summary>
    static string Sms(string version) => version[0] < '8' ? Sms7 : Sms7.Replace("display_name)", "display_name, group_id)")
        .Replace("was_deduplicated)", "was_deduplicated, is_audio_message, is_played, date_played, item_type, other_handle, group_title, group_action_type, share_status, share_direction, is_expirable, expire_state, message_action_type, message_source)");

    /// <summary>
    /// Call table of the 8+ layout. Z_PRIMARYKEY carries the key counter row for entity 2, the
    /// Z_ENT every inserted ZCALLRECORD row uses.
    /// </summary>
    const string CallRecords = """
        CREATE TABLE ZCALLRECORD (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZFACE_TIME_DATA, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZLOCATION, ZNAME, ZUNIQUE_ID);
        CREATE TABLE Z_PRIMARYKEY (Z_ENT INTEGER PRIMARY KEY, Z_NAME, Z_SUPER, Z_MAX);
        INSERT INTO Z_PRIMARYKEY VALUES (2, 'CallRecord', 0, 1);
        """;

    /// <summary>
    /// Call table of the layout below 8, stored under Backups.OldCallHistory.
    /// </summary>
    const string Calls = "CREATE TABLE call (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress, answered);";

    const string Voicemail = "CREATE TABLE voicemail (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags);";

    /// <summary>
    /// Every bookmarks database starts with a root folder at id 0 that top folders point to. The
    /// parent-title joins therefore show 'Root' as the parent of a top folder.
    /// </summary>
    const string Bookmarks = """
        CREATE TABLE bookmarks (id INTEGER PRIMARY KEY AUTOINCREMENT, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status);
        CREATE TABLE folder_ancestors (id INTEGER PRIMARY KEY, folder_id, ancestor_id);
        CREATE TABLE bookmark_title_words (id INTEGER PRIMARY KEY, bookmark_id, word, word_index);
        CREATE TABLE generations (generation);
        INSERT INTO generations VALUES (1);
        INSERT INTO bookmarks (id, parent, type, title, external_uuid) VALUES (0, NULL, 1, 'Root', 'root');
        """;

    // {0} Store columns of 8+, {1} CalendarItem columns of 8+, {2} Location.routing of 8+, {3} the owner columns of Alarm
    const string Calendar = """
        CREATE TABLE Identity (ROWID INTEGER PRIMARY KEY, display_name, address, first_name, last_name);
        CREATE TABLE Store (ROWID INTEGER PRIMARY KEY, name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag{0});
        CREATE TABLE Calendar (ROWID INTEGER PRIMARY KEY, store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest);
        CREATE TABLE Category (ROWID INTEGER PRIMARY KEY, name, entity_type, hidden);
        CREATE TABLE CategoryLink (ROWID INTEGER PRIMARY KEY, owner_id, category_id);
        CREATE TABLE CalendarItem (ROWID INTEGER PRIMARY KEY, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date{1});
        CREATE TABLE ScheduledTaskCache (ROWID INTEGER PRIMARY KEY, day, date_for_sorting, completed, task_id, count);
        CREATE TABLE OccurrenceCache (day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date);
        CREATE TABLE Recurrence (ROWID INTEGER PRIMARY KEY, frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID);
        CREATE TABLE Location (ROWID INTEGER PRIMARY KEY, title, address, latitude, longitude, address_book_id, radius{2}, item_owner_id, alarm_owner_id);
        CREATE TABLE Alarm (ROWID INTEGER PRIMARY KEY, trigger_date, trigger_interval, type, {3}, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id);
        CREATE TABLE ExceptionDate (ROWID INTEGER PRIMARY KEY, owner_id, date, sync_order);
        INSERT INTO Store (ROWID, name, type) VALUES (1, 'Default', 0);
        INSERT INTO Calendar (ROWID, store_id, title, flags, UUID, supported_entity_types) VALUES (1, 1, 'Home', 0, 'cal-{4}', 4);
        """;

    /// <summary>
    /// Names the Alarm column that points at its event: calendaritem_owner_id for a version
    /// starting with '9', owner_id otherwise. The alarm check joins on the target's column.
    /// </summary>
    static string AlarmOwner(string version) => version[0] == '9' ? "calendaritem_owner_id" : "owner_id";

    /// <summary>
    /// Fills the five placeholders. Three newer column lists are empty below '8', the Alarm owner
    /// columns depend on a leading '9', and {4} puts who into the default calendar's UUID. Source
    /// and target 'Home' calendars therefore differ only as cal-s and cal-t. An 8.4 schema has the
    /// newer Store, CalendarItem and Location columns but a single owner_id on Alarm.
    /// </summary>
    static string CalendarSchema(string version, string who) => string.Format(Calendar,
        version[0] < '8' ? "" : ", preferred_event_private_value, strictest_event_private_value",
        version[0] < '8' ? "" : ", calendar_scale, travel_time, travel_advisory_behavior, start_location_id, suggestion_id",
        version[0] < '8' ? "" : ", routing",
        version[0] == '9' ? "calendar_owner_id, calendaritem_owner_id" : "owner_id", who);

    /// <summary>
    /// Every report is kept, in firing order. Tests compare the whole list, so a missing, extra or
    /// reordered report fails them.
    /// </summary>
    static List<(BackupDataBaseEnum, bool)> Merge(string source, string target, string sourceVersion, string targetVersion, params BackupDataBaseEnum[] dbs)
    {
        var results = new List<(BackupDataBaseEnum, bool)>();
        DBMergeTool tool = new DBMergeTool();
        tool.MergeDataResultEvent += (db, ok) => results.Add((db, ok));
        tool.CopyDBWhileMergeData(Backups.Model(source, target, sourceVersion, targetVersion, dbs));
        return results;
    }

    /// <summary>The rows, each as its values joined by '|' (blobs as UTF-8 text).</summary>
    static List<string> Rows(string file, string sql) => Backups.Rows(file, sql).Select(row => string.Join("|", row.Select(v =>
        v is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(v, CultureInfo.InvariantCulture)))).ToList();

    [Theory]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    [InlineData("7.1", "8.4")]
    public void Merge_Messages_AddsTheChatItsMessageAndTheAttachmentFile(string sourceVersion, string targetVersion)
    {
        // The attachment's backup entry, as domain and relative path. The attachment row stores
        // the same path under '~/', and the file is expected in the target under the key this
        // entry maps to.
        const string attachment = "MediaDomain|Library/SMS/Attachments/ab/11/A-SRC/IMG_0001.JPG";
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Sms, Sms(sourceVersion) + """
            INSERT INTO chat (ROWID, guid, chat_identifier, service_name) VALUES (1, 'SMS;-;+15550001', '+15550001', 'SMS');
            INSERT INTO handle (ROWID, id, service) VALUES (1, '+15550001', 'SMS');
            INSERT INTO chat_handle_join VALUES (1, 1);
            INSERT INTO message (ROWID, guid, text, handle_id, date, cache_has_attachments) VALUES (1, 'M-SRC', 'hello', 1, 400000000, 1);
            INSERT INTO chat_message_join VALUES (1, 1);
            INSERT INTO attachment (ROWID, guid, filename, mime_type, transfer_name) VALUES (1, 'A-SRC', '~/Library/SMS/Attachments/ab/11/A-SRC/IMG_0001.JPG', 'image/jpeg', 'IMG_0001.JPG');
            INSERT INTO message_attachment_join VALUES (1, 1);
            """);
        byte[] picture = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 };
        Backups.AddFile(source, attachment, picture);
        // A manifest record for the attachment's folder. The target's copy of it is expected to
        // have no data hash.
        Backups.AddRecord(source, "MediaDomain|Library/SMS/Attachments/ab/11/A-SRC");
        // The target already uses ROWID 1 for its chat, handle and message, so the source's ROWID
        // 1 rows cannot keep their ids.
        string sms = Backups.AddDb(target, Backups.Sms, Sms(targetVersion) + """
            INSERT INTO chat (ROWID, guid, chat_identifier, service_name) VALUES (1, 'SMS;-;+15550009', '+15550009', 'SMS');
            INSERT INTO handle (ROWID, id, service) VALUES (1, '+15550009', 'SMS');
            INSERT INTO chat_handle_join VALUES (1, 1);
            INSERT INTO message (ROWID, guid, text, handle_id) VALUES (1, 'M-TGT', 'mine', 1);
            INSERT INTO chat_message_join VALUES (1, 1);
            """);

        var results = Merge(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Message);

        Assert.Equal(new[] { (BackupDataBaseEnum.Message, true) }, results);
        // The source message comes after the target's and is joined to its own chat and handle,
        // not to the target's rows that had the same ROWIDs.
        Assert.Equal(new[] { "mine|+15550009|+15550009", "hello|+15550001|+15550001" }, Rows(sms,
            "SELECT m.text, h.id, c.chat_identifier FROM message m JOIN chat_message_join j ON j.message_id = m.ROWID JOIN chat c ON c.ROWID = j.chat_id JOIN handle h ON h.ROWID = m.handle_id ORDER BY m.ROWID"));
        Assert.Equal(new[] { "~/Library/SMS/Attachments/ab/11/A-SRC/IMG_0001.JPG" }, Rows(sms,
            "SELECT a.filename FROM attachment a JOIN message_attachment_join j ON j.attachment_id = a.ROWID JOIN message m ON m.ROWID = j.message_id WHERE m.guid = 'M-SRC'"));
        // The attachment's bytes are copied unchanged under the mapped key in the target folder.
        Assert.Equal(picture, File.ReadAllBytes(Path.Combine(target, Backups.Key(attachment))));
        Backups.AssertManifestHash(target, attachment);
        Assert.Null(Backups.Record(target, "MediaDomain|Library/SMS/Attachments/ab/11/A-SRC").DataHash); // and its folder
        Backups.AssertManifestHash(target, Backups.Sms);
        // the triggers dropped for the merge are back
        Assert.Equal(new[] { "after_insert_on_chat_message_join" }, Rows(sms, "SELECT name FROM sqlite_master WHERE type = 'trigger'"));
    }

    [Theory]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    [InlineData("7.1", "8.4")]
    [InlineData("9.3", "7.1")]
    [InlineData("7.1", "7.1")]
    public void Merge_CallHistoryAndVoicemailInOneRun_AddsEachSourceRowOnce(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // A blob literal for '9' sources and a text literal otherwise, so both address encodings
        // go through the merge.
        string address = sourceVersion[0] == '9' ? "X'2B3135353530303032'" : "'+15550002'";
        // Sources from '8' up carry the ZCALLRECORD layout; older ones carry the old call table
        // under a different backup entry.
        if (sourceVersion[0] >= '8')
            Backups.AddDb(source, Backups.CallHistory, CallRecords + $"""
                INSERT INTO ZCALLRECORD (Z_PK, Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID)
                VALUES (1, 2, 1, 0, 1, 1, 1, 500000000.0, 60.0, {address}, 'us', '', 'U-SRC');
                """);
        else
            Backups.AddDb(source, Backups.OldCallHistory, Calls + """
                INSERT INTO call (ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, originalAddress, answered)
                VALUES (1, '+15550002', 1478307200, 60, 1, -1, '', 310, '00', 1, 0, '+15550002', 0);
                """);
        // Two voicemails with remote_uid 11 and 12, neither of which the target (uid 5) has, so
        // both should be appended.
        Backups.AddDb(source, Backups.Voicemail, Voicemail + "INSERT INTO voicemail (ROWID, remote_uid, date, sender, duration, flags) VALUES (1, 11, 480000000, '+15550003', 20, 3), (2, 12, 480000100, '+15550004', 30, 3);");
        // The target's call file and layout follow the target version, independent of the
        // source's.
        string calls = targetVersion[0] >= '8'
            ? Backups.AddDb(target, Backups.CallHistory, CallRecords + "INSERT INTO ZCALLRECORD (Z_PK, Z_ENT, Z_OPT, ZDATE, ZADDRESS, ZUNIQUE_ID) VALUES (1, 2, 1, 490000000.0, 'mine', 'U-TGT');")
            : Backups.AddDb(target, Backups.OldCallHistory, Calls + "INSERT INTO call (ROWID, address, date, flags, id) VALUES (1, 'mine', 1468307200, 0, -1);");
        // The contact's number is formatted differently from the call's '+15550002'. The
        // old-layout expectation still links the merged call to record 7.
        Backups.AddDb(target, Backups.AddressBook, "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id, value); INSERT INTO ABMultiValue VALUES (1, 7, '+1 555-0002');");
        string voicemail = Backups.AddDb(target, Backups.Voicemail, Voicemail + "INSERT INTO voicemail (ROWID, remote_uid, sender) VALUES (1, 5, 'mine');");

        var results = Merge(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.CallHistory, BackupDataBaseEnum.VoiceMail);

        Assert.Equal(new[] { (BackupDataBaseEnum.CallHistory, true), (BackupDataBaseEnum.VoiceMail, true) }, results);
        // Old and new layouts keep time on different scales: 1478307200 in the call table and
        // 500000000.0 in ZCALLRECORD differ by 978307200 seconds. Each expected date holds
        // whichever layout the source used, because the merge shifts it across. In the new layout
        // the target's own row reads empty in the columns it never set.
        if (targetVersion[0] >= '8')
            Assert.Equal(new[] { "mine|490000000|||", "+15550002|500000000|60|1|0" }, Rows(calls, "SELECT ZADDRESS, ZDATE, ZDURATION, ZORIGINATED, ZANSWERED FROM ZCALLRECORD ORDER BY Z_PK"));
        else // the merged call is linked to the contact with that number
            Assert.Equal(new[] { "mine|1468307200||0|-1", "+15550002|1478307200|60|1|7" }, Rows(calls, "SELECT address, date, duration, flags, id FROM call ORDER BY ROWID"));
        // Both source voicemails follow the target's row, in source order.
        Assert.Equal(new[] { "mine", "+15550003", "+15550004" }, Rows(voicemail, "SELECT sender FROM voicemail ORDER BY ROWID"));
        // The hash is checked on whichever call file the target version uses.
        Backups.AssertManifestHash(target, targetVersion[0] >= '8' ? Backups.CallHistory : Backups.OldCallHistory);
        Backups.AssertManifestHash(target, Backups.Voicemail);
    }

    [Theory]
    [InlineData("8.4", "6.1", "5|4|4")]
    [InlineData("9.3", "7.1", "1|0|0")]
    public void Merge_CallHistory_FromIOS8Down_GivesEachCallItsDirection(string sourceVersion, string targetVersion, string flags)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        string address = sourceVersion[0] == '9' ? "X'2B3135353530303032'" : "'+15550002'";
        // an answered outgoing call, a missed incoming one and a missed one from a hidden number
        Backups.AddDb(source, Backups.CallHistory, CallRecords + $"""
            INSERT INTO ZCALLRECORD (Z_PK, Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZISO_COUNTRY_CODE, ZNAME)
            VALUES (1, 2, 1, 1, 1, 1, 1, 500000000.0, 60.0, {address}, 'us', ''), (2, 2, 1, 0, 1, 0, 1, 500000100.0, 0.0, {address}, 'us', ''),
                (3, 2, 1, 0, 1, 0, 1, 500000200.0, 0.0, NULL, 'us', '');
            """);
        string calls = Backups.AddDb(target, Backups.OldCallHistory, Calls);
        // The address book is empty, so no call can be linked to a contact here.
        Backups.AddDb(target, Backups.AddressBook, "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id, value);");

        Assert.Equal(new[] { (BackupDataBaseEnum.CallHistory, true) }, Merge(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.CallHistory));

        Assert.Equal(flags, string.Join("|", Rows(calls, "SELECT flags FROM call ORDER BY ROWID")));
    }

    [Fact]
    public void Merge_CallHistory_FromIOS7Down_KeepsAFlagsValueItDoesNotConvert()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // a call, then one still flagged as on iOS 6, from before the update to iOS 7
        Backups.AddDb(source, Backups.OldCallHistory, Calls + """
            INSERT INTO call (ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, originalAddress, answered)
            VALUES (1, '+15550002', 1478307200, 60, 0, -1, 'Ann', 310, '00', 1, 0, '+15550002', 0), (2, '+15550005', 1478307300, 30, 5, -1, 'Bob', 310, '00', 1, 0, '+15550005', 0);
            """);
        string calls = Backups.AddDb(target, Backups.OldCallHistory, Calls);
        Backups.AddDb(target, Backups.AddressBook, "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id, value);");

        Assert.Equal(new[] { (BackupDataBaseEnum.CallHistory, true) }, Merge(source, target, "7.1", "6.1", BackupDataBaseEnum.CallHistory));

        // Flags 0 in the first call is converted to 4, while the second call's 5 is copied as it
        // is.
        Assert.Equal(new[] { "+15550002|4", "+15550005|5" }, Rows(calls, "SELECT address, flags FROM call ORDER BY ROWID"));
    }

    [Fact]
    public void Merge_CallHistory_ARowThatCannotBeConverted_IsSkipped()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // the second call has no country code to convert
        Backups.AddDb(source, Backups.OldCallHistory, Calls + """
            INSERT INTO call (ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, originalAddress, answered)
            VALUES (1, '+15550002', 1478307200, 60, 1, -1, 'Ann', 310, '00', 1, 0, '+15550002', 0), (2, '+15550005', 1478307300, 30, 0, -1, NULL, '', '', 1, 0, '+15550005', 1);
            """);
        string calls = Backups.AddDb(target, Backups.CallHistory, CallRecords);

        Assert.Equal(new[] { (BackupDataBaseEnum.CallHistory, true) }, Merge(source, target, "7.1", "8.4", BackupDataBaseEnum.CallHistory));

        // Only the first call arrives. The second, with empty country and network codes and a NULL
        // name, is dropped, yet the run still reports success.
        Assert.Equal(new[] { "+15550002|Ann" }, Rows(calls, "SELECT ZADDRESS, ZNAME FROM ZCALLRECORD"));
    }

    [Fact]
    public void Merge_ADatabaseThatFails_IsReportedAndTheNextIsStillMerged()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Voicemail, Voicemail + "INSERT INTO voicemail (ROWID, sender) VALUES (1, '+15550003');");
        // The target has a calendar database but the source has none, and Calendar is expected to
        // be reported as failed.
        Backups.AddDb(target, Backups.Calendar, CalendarSchema("9.3", "t"));
        string voicemail = Backups.AddDb(target, Backups.Voicemail, Voicemail);

        // the merge has no KVS database: it is reported as failed too
        var results = Merge(source, target, "9.3", "9.3", BackupDataBaseEnum.Calendar, BackupDataBaseEnum.KVS, BackupDataBaseEnum.VoiceMail);

        // Two failures come first, yet voicemail is still merged and reported last, matching the
        // requested order.
        Assert.Equal(new[] { (BackupDataBaseEnum.Calendar, false), (BackupDataBaseEnum.KVS, false), (BackupDataBaseEnum.VoiceMail, true) }, results);
        Assert.Equal(new[] { "+15550003" }, Rows(voicemail, "SELECT sender FROM voicemail"));
    }

    [Theory]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    [InlineData("7.1", "8.4")]
    public void Merge_Bookmarks_AddsTheFolderAndItsBookmarkUnderTheSameTopFolder(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // The source's top folder has the same title as the target's but another external_uuid.
        // Travel and Maps are expected under the target's folder, so top folders are matched by
        // title.
        Backups.AddDb(source, Backups.Bookmarks, Bookmarks + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid, read, last_modified) VALUES
                (1, 0, 1, 'BookmarksBar', NULL, 'bar-s', NULL, NULL), (2, 1, 1, 'Travel', NULL, 'travel-s', NULL, NULL), (3, 2, 0, 'Maps', 'http://maps.example/', 'maps-s', 1, 450000000.5);
            INSERT INTO bookmark_title_words (bookmark_id, word, word_index) VALUES (3, 'maps', 0);
            """);
        string bookmarks = Backups.AddDb(target, Backups.Bookmarks, Bookmarks + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid) VALUES
                (1, 0, 1, 'BookmarksBar', NULL, 'bar-t'), (2, 1, 1, 'Work', NULL, 'work-t'), (3, 2, 0, 'Wiki', 'http://wiki.example/', 'wiki-t');
            """);

        var results = Merge(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Bookmarks);

        Assert.Equal(new[] { (BackupDataBaseEnum.Bookmarks, true) }, results);
        // The source's Travel and Maps take ids 4 and 5 after the target's three rows, while its
        // own BookmarksBar is not added. Maps keeps its fractional last_modified.
        Assert.Equal(new[] { "BookmarksBar|Root|", "Work|BookmarksBar|", "Wiki|Work|", "Travel|BookmarksBar|", "Maps|Travel|450000000.5" },
            Rows(bookmarks, "SELECT b.title, p.title, b.last_modified FROM bookmarks b JOIN bookmarks p ON p.id = b.parent ORDER BY b.id"));
        // The title-word row is re-keyed to the new id of Maps, and its word_index is kept.
        Assert.Equal(new[] { "maps|0" }, Rows(bookmarks, "SELECT w.word, w.word_index FROM bookmark_title_words w JOIN bookmarks b ON b.id = w.bookmark_id WHERE b.title = 'Maps'"));
        // The shared top folder's child count becomes 2, the target's Work plus the merged Travel.
        Assert.Equal(new[] { "2" }, Rows(bookmarks, "SELECT num_children FROM bookmarks WHERE title = 'BookmarksBar'"));
        Backups.AssertManifestHash(target, Backups.Bookmarks);
    }

    [Fact]
    public void Merge_BookmarksOrVoicemailRowThatFails_IsReported_AndTheTargetKeepsItsRows()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Making external_uuid and remote_uid UNIQUE is what turns the duplicated values into
        // failing inserts.
        string bookmarkSchema = Bookmarks.Replace("external_uuid,", "external_uuid UNIQUE,"), voicemailSchema = Voicemail.Replace("remote_uid,", "remote_uid UNIQUE,");
        // a source row of each has a uuid or uid that the target has already: the second bookmark, the first voicemail
        Backups.AddDb(source, Backups.Bookmarks, bookmarkSchema + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid) VALUES (1, 0, 1, 'Travel', NULL, 'travel-s'), (2, 1, 0, 'Wiki', 'http://wiki.example/', 'wiki-t');
            """);
        string bookmarks = Backups.AddDb(target, Backups.Bookmarks, bookmarkSchema + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid) VALUES (1, 0, 1, 'Work', NULL, 'work-t'), (2, 1, 0, 'Wiki', 'http://wiki.example/', 'wiki-t');
            """);
        Backups.AddDb(source, Backups.Voicemail, voicemailSchema + "INSERT INTO voicemail (ROWID, remote_uid, sender) VALUES (1, 5, '+15550003'), (2, 11, '+15550004');");
        string voicemail = Backups.AddDb(target, Backups.Voicemail, voicemailSchema + "INSERT INTO voicemail (ROWID, remote_uid, sender) VALUES (1, 5, 'mine');");

        var results = Merge(source, target, "9.3", "9.3", BackupDataBaseEnum.Bookmarks, BackupDataBaseEnum.VoiceMail);

        Assert.Equal(new[] { (BackupDataBaseEnum.Bookmarks, false), (BackupDataBaseEnum.VoiceMail, false) }, results);
        // Travel, which clashes with nothing and comes before the failing bookmark, is absent as
        // well: one failing row leaves the whole bookmarks database as it was. Contacts, by
        // contrast, skip only the failing contact.
        Assert.Equal(new[] { "Root", "Work", "Wiki" }, Rows(bookmarks, "SELECT title FROM bookmarks ORDER BY id"));
        // The second voicemail, uid 11, is not kept either, although only the first one collides.
        Assert.Equal(new[] { "mine" }, Rows(voicemail, "SELECT sender FROM voicemail"));
    }

    [Fact]
    public void Merge_Bookmarks_TopFolderNotInTarget_LeavesTheTargetsBookmarksWhereTheyAre()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Bookmarks, Bookmarks + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid, read, last_modified) VALUES
                (1, 0, 1, 'Favoris', NULL, 'fav-s', NULL, NULL), (2, 1, 0, 'Maps', 'http://maps.example/', 'maps-s', 1, 450000000.5);
            """);
        string bookmarks = Backups.AddDb(target, Backups.Bookmarks, Bookmarks + """
            INSERT INTO bookmarks (id, parent, type, title, url, external_uuid) VALUES (1, 0, 1, 'BookmarksBar', NULL, 'bar-t'), (2, 1, 0, 'Wiki', 'http://wiki.example/', 'wiki-t');
            """);

        var results = Merge(source, target, "9.3", "9.3", BackupDataBaseEnum.Bookmarks);

        Assert.Equal(new[] { (BackupDataBaseEnum.Bookmarks, true) }, results);
        // 'Favoris' has no counterpart in the target, so it is added under Root as a new top
        // folder, while the target's Wiki stays under BookmarksBar.
        Assert.Equal(new[] { "BookmarksBar|Root|", "Wiki|BookmarksBar|", "Favoris|Root|", "Maps|Favoris|450000000.5" },
            Rows(bookmarks, "SELECT b.title, p.title, b.last_modified FROM bookmarks b JOIN bookmarks p ON p.id = b.parent ORDER BY b.id"));
    }

    [Theory]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    [InlineData("7.1", "8.4")]
    public void Merge_Calendar_AddsTheEventWithItsAlarmsCategoryLocationAndExceptions(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // '9' sources fill both calendaritem_owner_id and calendar_owner_id with 1, and other
        // sources only owner_id, so each alarm points at source item 1.
        string owner = AlarmOwner(sourceVersion) + (sourceVersion[0] == '9' ? ", calendar_owner_id" : "");
        string ownerValue = sourceVersion[0] == '9' ? "1, 1" : "1";
        Backups.AddDb(source, Backups.Calendar, CalendarSchema(sourceVersion, "s") + $"""
            INSERT INTO Category (ROWID, name, entity_type, hidden) VALUES (1, 'Work', 2, 0);
            INSERT INTO CalendarItem (ROWID, summary, location_id, start_date, end_date, calendar_id, UUID, entity_type) VALUES (1, 'Dentist', 1, 470000000.0, 470003600.0, 1, 'item-s', 2);
            INSERT INTO Location (ROWID, title, item_owner_id) VALUES (1, 'Clinic', 1);
            INSERT INTO Alarm (ROWID, trigger_interval, {owner}, UUID) VALUES (1, -600, {ownerValue}, 'alarm-1'), (2, -3600, {ownerValue}, 'alarm-2');
            INSERT INTO CategoryLink (owner_id, category_id) VALUES (1, 1);
            INSERT INTO ExceptionDate (owner_id, date, sync_order) VALUES (1, 470604800.0, 0), (1, 471209600.0, 1);
            """);
        // The target already has item 1 and location 1, so the source's event and location get new
        // ROWIDs, and location_id and item_owner_id must be rewritten to match.
        string calendar = Backups.AddDb(target, Backups.Calendar, CalendarSchema(targetVersion, "t") + """
            INSERT INTO Category (ROWID, name, entity_type, hidden) VALUES (1, 'Private', 2, 0);
            INSERT INTO CalendarItem (ROWID, summary, location_id, calendar_id, UUID, entity_type) VALUES (1, 'Gym', 1, 1, 'item-t', 2);
            INSERT INTO Location (ROWID, title, item_owner_id) VALUES (1, 'Gym hall', 1);
            """);

        var results = Merge(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Calendar);

        Assert.Equal(new[] { (BackupDataBaseEnum.Calendar, true) }, results);
        // The join requires location_id and item_owner_id to agree, so the location must point
        // back at its event. Both events end up in 'Home', although the two default calendars'
        // UUIDs differ.
        Assert.Equal(new[] { "Gym|Gym hall|Home", "Dentist|Clinic|Home" }, Rows(calendar,
            "SELECT i.summary, l.title, c.title FROM CalendarItem i JOIN Location l ON l.ROWID = i.location_id AND l.item_owner_id = i.ROWID JOIN Calendar c ON c.ROWID = i.calendar_id ORDER BY i.ROWID"));
        // The join uses the target's owner column, so an 8.4 source's owner_id values must arrive
        // in calendaritem_owner_id for a 9.3 target.
        Assert.Equal(new[] { "-3600", "-600" }, Rows(calendar,
            $"SELECT a.trigger_interval FROM Alarm a JOIN CalendarItem i ON i.ROWID = a.{AlarmOwner(targetVersion)} WHERE i.summary = 'Dentist' ORDER BY a.trigger_interval"));
        // The source category takes a new ROWID next to the target's 'Private' at rowid 1, and the
        // link follows it.
        Assert.Equal(new[] { "Work" }, Rows(calendar,
            "SELECT c.name FROM CategoryLink k JOIN Category c ON c.ROWID = k.category_id JOIN CalendarItem i ON i.ROWID = k.owner_id WHERE i.summary = 'Dentist'"));
        // The dates come back unchanged; Rows prints 470604800.0 as 470604800 through the
        // invariant culture.
        Assert.Equal(new[] { "470604800", "471209600" }, Rows(calendar,
            "SELECT e.date FROM ExceptionDate e JOIN CalendarItem i ON i.ROWID = e.owner_id WHERE i.summary = 'Dentist' ORDER BY e.date"));
        Backups.AssertManifestHash(target, Backups.Calendar);
    }

    [Fact]
    public void Merge_Calendar_SameTitleOtherFlags_GetsItsOwnCalendar()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Calendar, CalendarSchema("9.3", "s") + """
            INSERT INTO Calendar (ROWID, store_id, title, flags, UUID, supported_entity_types) VALUES (2, 1, 'Work', 0, 'work-s', 4);
            INSERT INTO CalendarItem (ROWID, summary, calendar_id, UUID, entity_type) VALUES (1, 'Meeting', 2, 'item-s', 2);
            """);
        string calendar = Backups.AddDb(target, Backups.Calendar, CalendarSchema("9.3", "t") +
            "INSERT INTO Calendar (ROWID, store_id, title, flags, UUID, supported_entity_types) VALUES (2, 1, 'Work', 1, 'work-t', 4);");

        Assert.Equal(new[] { (BackupDataBaseEnum.Calendar, true) }, Merge(source, target, "9.3", "9.3", BackupDataBaseEnum.Calendar));

        // The titles match, but the flags are 0 against 1, so the event lands in the calendar
        // copied from the source (work-s), not in the target's.
        Assert.Equal(new[] { "work-s" }, Rows(calendar, "SELECT c.UUID FROM CalendarItem i JOIN Calendar c ON c.ROWID = i.calendar_id WHERE i.summary = 'Meeting'"));
    }
}

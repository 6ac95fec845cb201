using BackupLibrary;
using Xunit;

namespace BackupLibrary.Tests;

/// <summary>Clone of call history, calendar, voicemail and bookmarks through DBCloneTool.CopyDBWhileCloneData.</summary>
public class CloneCallHistoryCalendarVoicemailBookmarksTests
{
    const string OldCallSql = "CREATE TABLE call(ROWID INTEGER PRIMARY KEY AUTOINCREMENT, address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress, answered);";
    const string CallRecordSql = "CREATE TABLE ZCALLRECORD(Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZFACE_TIME_DATA, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID);"
        + "CREATE TABLE Z_PRIMARYKEY(Z_ENT, Z_NAME, Z_MAX); INSERT INTO Z_PRIMARYKEY VALUES(2, 'CallRecord', 0);";
    const string VoicemailSql = "CREATE TABLE voicemail(ROWID INTEGER PRIMARY KEY AUTOINCREMENT, remote_uid, date, token, sender, callback_num, duration, expiration, trashed_date, flags);";
    const string BookmarksSql = "CREATE TABLE bookmarks(id INTEGER PRIMARY KEY, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status);"
        + "CREATE TABLE folder_ancestors(id INTEGER PRIMARY KEY, folder_id, ancestor_id); CREATE TABLE bookmark_title_words(id INTEGER PRIMARY KEY, bookmark_id, word, word_index);";
    // the columns of every iOS version the clone reads (ROWID is SQLite's own)
    const string CalendarSql = """
        CREATE TABLE Store(name, default_alarm_offset, type, constraint_path, disabled, external_id, persistent_id, flags, creator_bundle_id, creator_code_signing_identity, only_creator_can_modify, external_mod_tag);
        CREATE TABLE Calendar(store_id, title, flags, color, symbolic_color_name, color_is_display, type, supported_entity_types, external_id, external_mod_tag, external_id_tag, external_rep, display_order, UUID, shared_owner_name, shared_owner_email, sharing_status, sharing_invitation_response, published_URL, is_published, invitation_status, sync_token, self_identity_id, self_identity_email, owner_identity_id, owner_identity_email, notes, bulk_requests, subcal_account_id, push_key, digest);
        CREATE TABLE CalendarChanges(record, type, store_id, flags, external_id, external_id_tag, UUID);
        CREATE TABLE CalendarItem(ROWID INTEGER PRIMARY KEY AUTOINCREMENT, summary, location_id, description, start_date, start_tz, end_date, all_day, calendar_id, orig_item_id, orig_date, organizer_id, self_attendee_id, status, invitation_status, availability, privacy_level, url, last_modified, sequence_num, birthday_id, modified_properties, external_tracking_status, external_id, external_mod_tag, unique_identifier, external_schedule_id, external_rep, response_comment, hidden, has_recurrences, has_attendees, UUID, entity_type, priority, due_date, due_tz, due_all_day, completion_date, creation_date, conference, display_order, created_by_id, modified_by_id, shared_item_created_date, shared_item_created_tz, shared_item_modified_date, shared_item_modified_tz, invitation_changed_properties, default_alarm_removed, phantom_master, participation_status_modified_date);
        CREATE TABLE CalendarItemChanges(record, type, calendar_id, external_id, unique_identifier, UUID, entity_type, store_id, has_dirty_instance_attributes, old_calendar_id, old_external_id);
        CREATE TABLE Notification(entity_type, calendar_id, external_id, external_mod_tag, UUID, summary, creation_date, last_modified, status, host_url, in_reply_to, identity_id, alerted);
        CREATE TABLE NotificationChanges(record, type, entity_type, calendar_id, external_id, UUID, store_id);
        CREATE TABLE Alarm(trigger_date, trigger_interval, type, owner_id, calendar_owner_id, calendaritem_owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID, proximity, disabled, location_id, acknowledgedDate, default_alarm, orig_alarm_id);
        CREATE TABLE AlarmChanges(record, type, owner_id, calendar_owner_id, calendaritem_owner_id, external_id, store_id, calendar_id, UUID);
        CREATE TABLE Attachment(owner_id, external_id, external_mod_tag, external_rep, url, UUID, data, format, is_binary, filename, local_url, file_size);
        CREATE TABLE AttachmentChanges(record, type, owner_id, external_id, external_mod_tag, UUID, store_id, calendar_id);
        CREATE TABLE Category(name, entity_type, hidden);
        CREATE TABLE CategoryLink(owner_id, category_id);
        CREATE TABLE EventAction(event_id, external_id, external_mod_tag, external_folder_id, external_schedule_id, external_rep);
        CREATE TABLE EventActionChanges(record, type, event_id, external_id, external_folder_id, external_schedule_id, store_id, calendar_id);
        CREATE TABLE ExceptionDate(owner_id, date, sync_order);
        CREATE TABLE Identity(display_name, address, first_name, last_name);
        CREATE TABLE Location(title, address, latitude, longitude, address_book_id, radius, item_owner_id, alarm_owner_id);
        CREATE TABLE OccurrenceCache(day, event_id, calendar_id, store_id, occurrence_date, occurrence_start_date, occurrence_end_date);
        CREATE TABLE OccurrenceCacheDays(calendar_id, store_id, day, count);
        CREATE TABLE Participant(entity_type, type, status, pending_status, role, identity_id, owner_id, external_rep, UUID, email, is_self, comment, schedule_agent, flags, last_modified);
        CREATE TABLE ParticipantChanges(record, type, entity_type, owner_id, UUID, email, comment, store_id, calendar_id);
        CREATE TABLE Recurrence(frequency, interval, week_start, count, cached_end_date, cached_end_date_tz, end_date, specifier, by_month_months, owner_id, external_id, external_mod_tag, external_id_tag, external_rep, UUID);
        CREATE TABLE RecurrenceChanges(record, type, external_id, store_id, event_id_tomb, calendar_id, end_date_tomb, UUID);
        CREATE TABLE ResourceChange(notification_id, calendar_id, calendar_item_id, identity_id, change_type, timestamp, changed_properties, create_count, update_count, delete_count, deleted_summary, deleted_start_date, alerted, public_status);
        CREATE TABLE ScheduledTaskCache(day, date_for_sorting, completed, task_id, count);
        CREATE TRIGGER update_task_cache_count_after_insert AFTER INSERT ON ScheduledTaskCache BEGIN SELECT 1; END;
        CREATE TABLE Sharee(owner_id, external_id, external_rep, UUID, identity_id, status, access_level);
        CREATE TABLE ShareeChanges(record, type, owner_id, UUID, status, access_level, display_name, address, store_id, calendar_id, first_name, last_name);
        """;

    static int Major(string version) => version[0] - '0';

    /// <summary>Runs the clone so that the data of db flows from "from" into "to": a clone to an equal or higher version, or the
    /// high-to-low branch, where the (higher) source backup takes back what is not selected from the (lower) target.</summary>
    static void Clone(string from, string to, string fromVersion, string toVersion, bool highToLow, BackupDataBaseEnum db, bool isBothIphone = true)
    {
        CloneBaseModel model = highToLow
            ? Backups.Model(to, from, toVersion, fromVersion, Enum.GetValues<BackupDataBaseEnum>().Where(d => d != db).ToArray())
            : Backups.Model(from, to, fromVersion, toVersion, db);
        model.IsBothIphone = isBothIphone;
        new DBCloneTool().CopyDBWhileCloneData(model);
    }

    static string[] Rows(string folder, string domainPath, string sql) =>
        Backups.Rows(Path.Combine(folder, Backups.Key(domainPath)), sql).Select(r => string.Join("|", r)).ToArray();

    /// <summary>The manifest holds the new SHA1 of the changed database.</summary>
    static void AssertNewHash(string folder, string domainPath, string oldHash)
    {
        string hash = Backups.Record(folder, domainPath).DataHash;
        Assert.Equal(Backups.Sha1Hex(File.ReadAllBytes(Path.Combine(folder, Backups.Key(domainPath)))), hash);
        Assert.NotEqual(oldHash, hash);
    }

    static string CallDb(string version) => Major(version) >= 8 ? Backups.CallHistory : Backups.OldCallHistory;

    static string AddCallDb(string folder, string version, string address)
    {
        // the same call: 1000000000 s after 1970 is 21692800 s after 2001; iOS 7's answered is its own column (flags 17 alone gives 0)
        string script = Major(version) >= 8
            ? CallRecordSql + $"INSERT INTO ZCALLRECORD(Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID) VALUES(2, 1, 1, 1, 1, 1, 21692800.0, 60.0, '{address}', 'us', 'Bob', 'U-1');"
            : OldCallSql + $"INSERT INTO call(address, date, duration, flags, id, name, country_code, network_code, read, assisted, answered) VALUES('{address}', 1000000000, 60, 17, -1, 'Bob', '310', '00', 1, 0, 1);";
        Backups.AddDb(folder, CallDb(version), script);
        return Backups.Record(folder, CallDb(version)).DataHash;
    }

    [Theory]
    [InlineData("8.4", "9.3", false, true)]
    [InlineData("7.1", "8.4", false, true)]
    [InlineData("7.1", "7.1", false, true)]
    [InlineData("8.4", "9.3", true, true)]
    [InlineData("8.4", "9.3", true, false)]
    public void CallHistory_LandsInTheTarget_ButNotBackWhenNotBothIphones(string fromVersion, string toVersion, bool highToLow, bool isBothIphone)
    {
        string from = Backups.NewFolder(), to = Backups.NewFolder();
        AddCallDb(from, fromVersion, "+15551234567");
        string oldHash = AddCallDb(to, toVersion, "stale");

        Clone(from, to, fromVersion, toVersion, highToLow, BackupDataBaseEnum.CallHistory, isBothIphone);

        string sql = Major(toVersion) >= 8
            ? "SELECT CAST(ZADDRESS AS TEXT), ZDATE, ZDURATION, ZANSWERED, ZNAME FROM ZCALLRECORD"
            : "SELECT address, date, duration, answered, name FROM call";
        if (!isBothIphone)
        {
            Assert.Equal(new[] { "stale|21692800|60|1|Bob" }, Rows(to, CallDb(toVersion), sql));
            return;
        }
        string date = Major(toVersion) >= 8 ? "21692800" : "1000000000";
        Assert.Equal(new[] { "+15551234567|" + date + "|60|1|Bob" }, Rows(to, CallDb(toVersion), sql));
        if (Major(toVersion) >= 8)
            Assert.Equal(new[] { "1" }, Rows(to, CallDb(toVersion), "SELECT Z_MAX FROM Z_PRIMARYKEY WHERE Z_NAME = 'CallRecord'"));
        AssertNewHash(to, CallDb(toVersion), oldHash);
    }

    [Theory]
    [InlineData("8.4", "9.3", false)]
    [InlineData("7.1", "8.4", false)]
    [InlineData("9.3", "9.3", false)]
    [InlineData("6.1", "7.1", true)]
    public void Calendar_EventWithItsAlarmAndParticipant_LandsInTheTarget(string fromVersion, string toVersion, bool highToLow)
    {
        string from = Backups.NewFolder(), to = Backups.NewFolder();
        Backups.AddDb(from, Backups.Calendar, CalendarSql + """
            INSERT INTO Store(ROWID, name, type) VALUES(1, 'Default', 0);
            INSERT INTO Calendar(ROWID, store_id, title, type) VALUES(3, 1, 'Home', 'Local');
            INSERT INTO CalendarItem(ROWID, summary, start_date, end_date, calendar_id) VALUES(7, 'Dentist', 500000000.0, 500003600.0, 3);
            INSERT INTO Alarm(ROWID, trigger_interval, type, owner_id, calendar_owner_id, calendaritem_owner_id) VALUES(2, -900, 1, 7, 3, 7);
            INSERT INTO Identity(ROWID, display_name, address) VALUES(5, 'Ann', 'mailto:ann@example.com');
            INSERT INTO Participant(ROWID, identity_id, owner_id, email, last_modified) VALUES(4, 5, 7, 'ann@example.com', 1.0);
            """);
        Backups.AddDb(to, Backups.Calendar, CalendarSql + "INSERT INTO CalendarItem(summary) VALUES('stale'); INSERT INTO Identity(address) VALUES('stale');");
        string oldHash = Backups.Record(to, Backups.Calendar).DataHash;

        Clone(from, to, fromVersion, toVersion, highToLow, BackupDataBaseEnum.Calendar);

        Assert.Equal(new[] { "7|Dentist|500000000|3|Home" }, Rows(to, Backups.Calendar, "SELECT i.ROWID, summary, start_date, calendar_id, title FROM CalendarItem i JOIN Calendar c ON c.ROWID = calendar_id"));
        string owner = Major(toVersion) == 9 ? "calendaritem_owner_id" : "owner_id";
        Assert.Equal(new[] { "-900|1|Dentist" }, Rows(to, Backups.Calendar, $"SELECT trigger_interval, a.type, summary FROM Alarm a JOIN CalendarItem i ON i.ROWID = a.{owner}"));
        Assert.Equal(new[] { "ann@example.com|mailto:ann@example.com|Dentist" }, Rows(to, Backups.Calendar, "SELECT email, i.address, summary FROM Participant p JOIN Identity i ON i.ROWID = identity_id JOIN CalendarItem c ON c.ROWID = owner_id"));
        Assert.Equal(new[] { "CalendarItem|7" }, Rows(to, Backups.Calendar, "SELECT name, seq FROM sqlite_sequence"));
        AssertNewHash(to, Backups.Calendar, oldHash);
    }

    [Fact]
    public void VoiceMail_LandsInTheTarget()
    {
        string from = Backups.NewFolder(), to = Backups.NewFolder();
        Backups.AddDb(from, Backups.Voicemail, VoicemailSql + "INSERT INTO voicemail(ROWID, remote_uid, date, sender, callback_num, duration, flags) VALUES(4, 100, 1400000000, '+15550001111', '+15550001111', 12, 2);");
        Backups.AddDb(to, Backups.Voicemail, VoicemailSql + "INSERT INTO voicemail(sender) VALUES('stale');");
        string oldHash = Backups.Record(to, Backups.Voicemail).DataHash;

        Clone(from, to, "8.4", "9.3", false, BackupDataBaseEnum.VoiceMail);

        Assert.Equal(new[] { "4|100|1400000000|+15550001111|12|2" }, Rows(to, Backups.Voicemail, "SELECT ROWID, remote_uid, date, sender, duration, flags FROM voicemail"));
        Assert.Equal(new[] { "voicemail|4" }, Rows(to, Backups.Voicemail, "SELECT name, seq FROM sqlite_sequence"));
        AssertNewHash(to, Backups.Voicemail, oldHash);
    }

    [Theory]
    [InlineData("8.4", "9.3", false)]
    [InlineData("6.1", "7.1", true)]
    public void Bookmarks_FolderWithABookmarkInside_LandsInTheTarget(string fromVersion, string toVersion, bool highToLow)
    {
        string from = Backups.NewFolder(), to = Backups.NewFolder();
        Backups.AddDb(from, Backups.Bookmarks, BookmarksSql + """
            INSERT INTO bookmarks(id, parent, type, title, num_children) VALUES(2, 0, 1, 'Work', 1);
            INSERT INTO bookmarks(id, parent, type, title, url, order_index) VALUES(3, 2, 0, 'Example', 'http://example.com/', 0);
            INSERT INTO folder_ancestors(id, folder_id, ancestor_id) VALUES(1, 3, 2);
            INSERT INTO bookmark_title_words(id, bookmark_id, word, word_index) VALUES(1, 3, 'example', 0);
            """);
        Backups.AddDb(to, Backups.Bookmarks, BookmarksSql + "INSERT INTO bookmarks(id, title) VALUES(9, 'stale');");
        string oldHash = Backups.Record(to, Backups.Bookmarks).DataHash;

        Clone(from, to, fromVersion, toVersion, highToLow, BackupDataBaseEnum.Bookmarks);

        Assert.Equal(new[] { "Example|http://example.com/|Work|1" }, Rows(to, Backups.Bookmarks, "SELECT b.title, b.url, f.title, f.num_children FROM bookmarks b JOIN bookmarks f ON f.id = b.parent"));
        Assert.Equal(new[] { "3|2|example" }, Rows(to, Backups.Bookmarks, "SELECT a.folder_id, a.ancestor_id, w.word FROM folder_ancestors a JOIN bookmark_title_words w ON w.bookmark_id = a.folder_id"));
        Assert.Equal(2, Rows(to, Backups.Bookmarks, "SELECT id FROM bookmarks").Length);
        AssertNewHash(to, Backups.Bookmarks, oldHash);
    }
}

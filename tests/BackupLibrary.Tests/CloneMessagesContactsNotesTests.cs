using BackupLibrary;
using Xunit;

namespace BackupLibrary.Tests;

public class CloneMessagesContactsNotesTests
{
    // columns an iOS version has: "#7 x" is there from iOS 7 on, "#9 x" from iOS 9 on
    static string Schema(string sql, string version)
    {
        // Only the part before the first dot counts. For example, "6.1.3" gives 6 and "9.3" gives
        // 9. int.Parse throws if that part is not a number.
        int major = int.Parse(version.Split('.')[0]);
        // A marker is '#', one digit and a space, and it must follow a comma. The marked column is
        // kept with the marker removed only when the major version is at least that digit. For
        // example, ", #9 guid" becomes ", guid" for "9.3" and disappears for "8.4". Columns
        // without a marker are always kept.
        return System.Text.RegularExpressions.Regex.Replace(sql, @", #(\d) (\w+)", m => major >= int.Parse(m.Groups[1].Value) ? ", " + m.Groups[2].Value : "");
    }

    /// <summary>
    /// Apart from the keys, no column has a type, so SQLite accepts any value the inserts give. The
    /// join tables point at the ROWIDs that the assertions read back, so clones must keep the
    /// source ROWIDs for those links to still match.
    /// </summary>
    const string SmsSql = """
        CREATE TABLE handle (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, id, country, service, uncanonicalized_id);
        CREATE TABLE chat (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, style, state, account_id, properties, chat_identifier, service_name, room_name, account_login, is_archived, last_addressed_handle, #7 display_name);
        CREATE TABLE message (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, text, replace, service_center, handle_id, subject, country, attributedBody, version, type, service, account, account_guid, error, date, date_read, date_delivered, is_delivered, is_finished, is_emote, is_from_me, is_empty, is_delayed, is_auto_reply, is_prepared, is_read, is_system_message, is_sent, has_dd_results, is_service_message, is_forward, was_downgraded, is_archive, cache_has_attachments, cache_roomnames, was_data_detected, was_deduplicated);
        CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, guid, created_date, start_date, filename, uti, mime_type, transfer_state, is_outgoing, #7 user_info, #7 transfer_name, #7 total_bytes);
        CREATE TABLE chat_handle_join (chat_id INTEGER REFERENCES chat (ROWID) ON DELETE CASCADE, handle_id INTEGER REFERENCES handle (ROWID) ON DELETE CASCADE, UNIQUE(chat_id, handle_id));
        CREATE TABLE chat_message_join (chat_id INTEGER REFERENCES chat (ROWID) ON DELETE CASCADE, message_id INTEGER REFERENCES message (ROWID) ON DELETE CASCADE, PRIMARY KEY (chat_id, message_id));
        CREATE TABLE message_attachment_join (message_id INTEGER REFERENCES message (ROWID) ON DELETE CASCADE, attachment_id INTEGER REFERENCES attachment (ROWID) ON DELETE CASCADE, UNIQUE(message_id, attachment_id));
        """;

    /// <summary>
    /// ABPerson and ABMultiValue gain guid from iOS 7, while ABAccount, ABGroup, ABPersonLink and
    /// ABStore gain it only from iOS 9. An 8.4 book therefore has a person guid but no store or
    /// link guid, which is the case the guid check in the contacts test relies on.
    /// </summary>
    const string AddressBookSql = """
        CREATE TABLE ABAccount (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, AccountIdentifier, Flags, DefaultSourceID, #9 guid);
        CREATE TABLE ABGroup (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, Name, ExternalIdentifier, StoreID, ExternalModificationTag, ExternalRepresentation, ExternalUUID, #9 guid);
        CREATE TABLE ABGroupChanges (record, type, ExternalIdentifier, StoreID);
        CREATE TABLE ABGroupMembers (UID INTEGER PRIMARY KEY, group_id, member_type, member_id);
        CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id, property, identifier, label, value, #7 guid);
        CREATE TABLE ABMultiValueEntry (parent_id, key, value);
        CREATE TABLE ABMultiValueEntryKey (value);
        CREATE TABLE ABMultiValueLabel (value);
        CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName, #7 guid, #7 PhonemeData);
        CREATE TABLE ABPersonBasicChanges (record, type, sequenceNumber);
        CREATE TABLE ABPersonChanges (record, type, Image, ExternalIdentifier, StoreID);
        CREATE TABLE ABPersonFullTextSearch_content (docid INTEGER PRIMARY KEY, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date);
        CREATE TABLE ABPersonFullTextSearch_docsize (docid INTEGER PRIMARY KEY, size);
        CREATE TABLE ABPersonFullTextSearch_segdir (level, idx, start_block, leaves_end_block, end_block, root);
        CREATE TABLE ABPersonFullTextSearch_segments (blockid INTEGER PRIMARY KEY, block);
        CREATE TABLE ABPersonFullTextSearch_stat (id INTEGER PRIMARY KEY, value);
        CREATE TABLE ABPersonLink (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, PreferredImagePersonID, PreferredNamePersonID, #9 guid);
        CREATE TABLE ABPersonMultiValueDeletes (record_id, property_id, identifier);
        CREATE TABLE ABPersonSearchKey (person_id, SearchKey, NameOnlySearchKey);
        CREATE TABLE ABPhoneLastFour (multivalue_id, value);
        CREATE TABLE ABRecent (date, name, property, value);
        CREATE TABLE ABStore (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, Name, ExternalIdentifier, Type, ConstraintsPath, ExternalModificationTag, ExternalSyncTag, StoreInternalIdentifier, AccountID, Enabled, SyncData, MeIdentifier, Capabilities, #9 guid);
        """;

    /// <summary>
    /// This schema has no version markers, so source and target image databases always have the
    /// same columns.
    /// </summary>
    const string ImagesSql = """
        CREATE TABLE ABThumbnailImage (ROWID INTEGER PRIMARY KEY, record_id, format, derived_from_format, data);
        CREATE TABLE ABFullSizeImage (ROWID INTEGER PRIMARY KEY, record_id, crop_x, crop_y, crop_width, data);
        """;

    /// <summary>
    /// No version markers here either, because the old Notes test uses this same schema on both
    /// sides.
    /// </summary>
    const string OldNotesSql = """
        CREATE TABLE Z_PRIMARYKEY (Z_ENT INTEGER PRIMARY KEY, Z_NAME, Z_SUPER, Z_MAX);
        CREATE TABLE ZSTORE (Z_PK INTEGER PRIMARY KEY, ZNAME);
        CREATE TABLE ZNEXTID (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCOUNTER);
        CREATE TABLE ZNOTE (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSEQUENCENUMBER, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZAUTHOR, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE);
        CREATE TABLE ZNOTEBODY (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZOWNER, ZCONTENT, ZEXTERNALCONTENTREF, ZEXTERNALREPRESENTATION);
        CREATE TABLE ZNOTECHANGE (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCHANGETYPE, ZSTORE, ZNOTEINTEGERIDS, ZNOTESERVERIDS, ZNOTESERVERINTIDS);
        """;

    const string NoteStoreSql = """
        CREATE TABLE Z_PRIMARYKEY (Z_ENT INTEGER PRIMARY KEY, Z_NAME, Z_SUPER, Z_MAX);
        CREATE TABLE Z_12NOTES (Z_12FOLDERS, Z_9NOTES);
        CREATE TABLE Z_MODELCACHE (Z_CONTENT);
        CREATE TABLE Z_4PREVIEWIMAGES (Z_4ATTACHMENTS, Z_5PREVIEWIMAGES);
        CREATE TABLE Z_METADATA (Z_VERSION, Z_UUID, Z_PLIST);
        CREATE TABLE ZICAUTHOR (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZSTATUS, ZGROUP, ZPERSON);
        CREATE TABLE ZICCLOUDSTATE (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCURRENTLOCALVERSION, ZINCLOUD, ZLATESTVERSIONSYNCEDTOCLOUD, ZCLOUDSYNCINGOBJECT, Z3_CLOUDSYNCINGOBJECT, ZLOCALVERSIONDATE);
        CREATE TABLE ZICDDEVICE (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZSHARINGEXTENSIONDEVICE, ZPERSON, ZIDENTIFIER, ZNAME);
        CREATE TABLE ZICGROUP (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZSHARETIMESTAMP, ZNOTES, ZIDENTIFIER);
        CREATE TABLE ZICLOCATION (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZPLACEUPDATED, ZATTACHMENT, ZLATITUDE, ZLONGITUDE, ZPLACEMARK);
        CREATE TABLE ZICNOTECHANGE (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCHANGETYPE, ZFOLDER, ZLEGACYNOTEINTEGERIDS, ZNOTEIDENTIFIERS);
        CREATE TABLE ZICPERSON (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZIDENTIFIER, ZNAME, ZPUBLICCLOUDKITRECORDNAME);
        CREATE TABLE ZICSEARCHINDEXTRANSACTION (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZLASTTRANSACTIONID, ZIDENTIFIER);
        CREATE TABLE ZICSERVERCHANGETOKEN (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZACCOUNT, ZZONENAME, ZCKSERVERCHANGETOKEN);
        CREATE TABLE ZNEXTID (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZCOUNTER);
        CREATE TABLE ZICNOTEDATA (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZNOTE, ZDATA);
        CREATE TABLE ZICCLOUDSYNCINGOBJECT (Z_PK INTEGER PRIMARY KEY, Z_ENT, Z_OPT, ZMARKEDFORDELETION, ZNEEDSINITIALFETCHFROMCLOUD, ZNEEDSTOBEFETCHEDFROMCLOUD, ZCLOUDSTATE, ZCHECKEDFORLOCATION, ZFILESIZE, ZORIENTATION, ZSECTION, ZLOCATION, ZMEDIA, ZNOTE, ZSCALEWHENDRAWING, ZVERSION, ZVERSIONOUTOFDATE, ZSTATE, ZACCOUNT, ZTYPE, ZACCOUNT1, ZINTEGERID, ZLEGACYNOTEINTEGERID, ZLEGACYNOTEWASPLAINTEXT, ZNOTEHASCHANGES, ZTYPE1, ZACCOUNT2, ZGROUP, ZNOTEDATA, ZISHIDDENNOTECONTAINER, ZSORTORDER, ZOWNER, ZACCOUNTTYPE, ZDIDCHOOSETOMIGRATE, ZDIDFINISHMIGRATION, ZDIDMIGRATEONMAC, ZFOLDERTYPE, ZIMPORTEDFROMLEGACY, ZACCOUNT3, ZPARENT, ZDURATION, ZMODIFICATIONDATE, ZORIGINX, ZORIGINY, ZPREVIEWUPDATEDATE, ZSIZEHEIGHT, ZSIZEWIDTH, ZHEIGHT, ZMODIFIEDDATE, ZSCALE, ZWIDTH, ZSTATEMODIFICATIONDATE, ZMODIFICATIONDATEATIMPORT, ZCREATIONDATE, ZFOLDERSMODIFICATIONDATE, ZLEGACYMODIFICATIONDATEATIMPORT, ZMODIFICATIONDATE1, ZDATEFORLASTTITLEMODIFICATION, ZPARENTMODIFICATIONDATE, ZIDENTIFIER, ZSUMMARY, ZTITLE, ZTYPEUTI, ZURLSTRING, ZDEVICEIDENTIFIER, ZCONTENTHASHATIMPORT, ZFILENAME, ZLEGACYCONTENTHASHATIMPORT, ZLEGACYIMPORTDEVICEIDENTIFIER, ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION, ZSNIPPET, ZTHUMBNAILATTACHMENTIDENTIFIER, ZTITLE1, ZACCOUNTNAMEFORACCOUNTLISTSORTING, ZNESTEDTITLEFORSORTING, ZNAME, ZUSERRECORDNAME, ZTITLE2, ZSERVERRECORD, ZREMOTEFILEURL, ZMERGEABLEDATA, ZMETADATA);
        """;

    /// <summary>
    /// This is the backup's "domain|relative path" key. The SMS attachment row stores the same path
    /// under "~/Library/SMS/Attachments/...", and the test expects the file behind this key to
    /// reach the target.
    /// </summary>
    const string SmsAttachment = "MediaDomain|Library/SMS/Attachments/ab/11/A1/IMG_0001.jpeg";
    /// <summary>
    /// The folder and file name match ZIDENTIFIER 'MEDIA-1' and ZFILENAME 'pic.jpg' of the source's
    /// media row.
    /// </summary>
    const string NoteMedia = "AppDomainGroup-group.com.apple.notes|Media/MEDIA-1/pic.jpg";

    // a store, an account, a group and a person with a phone; guids where the version has them
    static string Contacts(string folder, string version, string name) => Backups.AddDb(folder, Backups.AddressBook, Schema(AddressBookSql, version) + $"""
        INSERT INTO ABStore(ROWID, Name, Type) VALUES (1, '{name} store', 0);
        INSERT INTO ABAccount(ROWID, AccountIdentifier) VALUES (1, '{name} account');
        INSERT INTO ABGroup(ROWID, Name, StoreID) VALUES (1, '{name} group', 1);
        INSERT INTO ABPerson(ROWID, First, Last, StoreID, PersonLink) VALUES (1, '{name}', 'Person', 1, 1);
        INSERT INTO ABPersonLink(ROWID, PreferredImagePersonID, PreferredNamePersonID) VALUES (1, 1, 1);
        INSERT INTO ABMultiValue(UID, record_id, property, label, value) VALUES (1, 1, 3, 1, '{name} phone');
        INSERT INTO ABMultiValueLabel(value) VALUES ('_$!<Mobile>!$_');
        """ + (version[0] >= '7' ? $"UPDATE ABPerson SET guid = 'P-{name}';" : "") + (version[0] == '9' ? $"UPDATE ABStore SET guid = 'S-{name}'; UPDATE ABPersonLink SET guid = 'L-{name}';" : ""));

    [Theory]
    [InlineData("6.1.3", "7.1.2")]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    public void Clone_Messages_ReplacesTheTargetsMessagesAndCopiesTheAttachment(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Sms, Schema(SmsSql, sourceVersion) + """
            INSERT INTO handle(ROWID, id, service) VALUES (1, '+15550001', 'SMS');
            INSERT INTO chat(ROWID, guid, chat_identifier) VALUES (1, 'SMS;-;+15550001', '+15550001');
            INSERT INTO message(ROWID, guid, text, handle_id, date) VALUES (1, 'M-1', 'hello', 1, 450000000), (2, 'M-2', 'photo', 1, 450000100);
            INSERT INTO attachment(ROWID, guid, filename, mime_type) VALUES (1, 'A-1', '~/Library/SMS/Attachments/ab/11/A1/IMG_0001.jpeg', 'image/jpeg');
            INSERT INTO chat_handle_join VALUES (1, 1);
            INSERT INTO chat_message_join VALUES (1, 1), (1, 2);
            INSERT INTO message_attachment_join VALUES (2, 1);
            """);
        // Only the presence of these bytes and the manifest hash over them are checked. Their
        // content has no other role.
        Backups.AddFile(source, SmsAttachment, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 });
        // The target starts with its own rows at ROWID 7. The Assert.Single checks below fail if
        // any of them survive the clone alongside the source's rows.
        string sms = Backups.AddDb(target, Backups.Sms, Schema(SmsSql, targetVersion) + """
            INSERT INTO handle(ROWID, id) VALUES (7, 'old');
            INSERT INTO message(ROWID, guid, text) VALUES (7, 'OLD', 'old text');
            INSERT INTO chat(ROWID, guid) VALUES (7, 'OLD');
            INSERT INTO chat_message_join VALUES (7, 7);
            """);

        // The arguments are the source folder, the target folder, the two versions, and then the
        // databases to clone.
        var results = Backups.Clone(Backups.Model(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Message));

        // One entry comes back per selected database, and true marks a successful clone.
        Assert.Equal([(BackupDataBaseEnum.Message, true)], results);
        // handle_id stays 1, so message rows keep the source's handle ROWIDs rather than being
        // renumbered.
        Assert.Equal(new[] { "M-1|hello|1", "M-2|photo|1" }, Backups.Rows(sms, "SELECT guid, text, handle_id FROM message ORDER BY ROWID").Select(r => string.Join("|", r)));
        Assert.Equal("+15550001", Assert.Single(Backups.Rows(sms, "SELECT id FROM handle"))[0]);
        Assert.Equal("SMS;-;+15550001", Assert.Single(Backups.Rows(sms, "SELECT guid FROM chat"))[0]);
        Assert.Equal(new[] { "1|1", "1|2" }, Backups.Rows(sms, "SELECT chat_id, message_id FROM chat_message_join ORDER BY message_id").Select(r => string.Join("|", r)));
        Assert.Equal("1|1", string.Join("|", Assert.Single(Backups.Rows(sms, "SELECT chat_id, handle_id FROM chat_handle_join"))));
        Assert.Equal("A-1", Assert.Single(Backups.Rows(sms, "SELECT guid FROM attachment"))[0]);
        Assert.Equal("2|1", string.Join("|", Assert.Single(Backups.Rows(sms, "SELECT message_id, attachment_id FROM message_attachment_join"))));
        // The target manifest's hash must match the rewritten database, not the file it held
        // before the clone.
        Backups.AssertManifestHash(target, Backups.Sms);
        Backups.AssertManifestHash(target, SmsAttachment);
    }

    [Theory]
    [InlineData("6.1.3", "7.1.2")]
    [InlineData("8.4", "9.3")]
    [InlineData("9.3", "9.3")]
    public void Clone_Contacts_ReplacesTheTargetsContactsAndImages(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Contacts(source, sourceVersion, "Ann");
        Backups.AddDb(source, Backups.AddressBookImages, ImagesSql + """
            INSERT INTO ABThumbnailImage VALUES (1, 1, 0, 0, x'89504E47');
            INSERT INTO ABFullSizeImage VALUES (1, 1, 0, 0, 320, x'FFD8FFE0');
            """);
        string book = Contacts(target, targetVersion, "Bob");
        // The target's own thumbnail at ROWID 5 must be gone after the clone, because the images
        // database is replaced together with the address book.
        string images = Backups.AddDb(target, Backups.AddressBookImages, ImagesSql + "INSERT INTO ABThumbnailImage VALUES (5, 5, 0, 0, x'00');");

        var results = Backups.Clone(Backups.Model(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Contacts));

        Assert.Equal([(BackupDataBaseEnum.Contacts, true)], results);
        Assert.Equal("Ann|Person|1", string.Join("|", Assert.Single(Backups.Rows(book, "SELECT First, Last, PersonLink FROM ABPerson"))));
        Assert.Equal("Ann phone", Assert.Single(Backups.Rows(book, "SELECT value FROM ABMultiValue"))[0]);
        Assert.Equal("Ann account", Assert.Single(Backups.Rows(book, "SELECT AccountIdentifier FROM ABAccount"))[0]);
        Assert.Equal("Ann group", Assert.Single(Backups.Rows(book, "SELECT Name FROM ABGroup"))[0]);
        Assert.Single(Backups.Rows(book, "SELECT * FROM ABPersonLink"));
        Assert.Equal("Ann store", Assert.Single(Backups.Rows(book, "SELECT Name FROM ABStore"))[0]);
        // A 7.x target has no guid on ABStore or ABPersonLink, so the check only runs for 9.x. An
        // 8.4 source has only ABPerson's guid ('P-Ann'), and that value must not land in the store
        // or link columns. Those columns stay null, and null joins as an empty string, which gives
        // "|".
        if (targetVersion[0] == '9') // the source's guids, or none: never another table's
            Assert.Equal(sourceVersion[0] == '9' ? "S-Ann|L-Ann" : "|", string.Join("|", Backups.Rows(book, "SELECT (SELECT guid FROM ABStore), (SELECT guid FROM ABPersonLink)")[0]));
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Assert.Single(Backups.Rows(images, "SELECT data FROM ABThumbnailImage"))[0]);
        // SQLite returns integers as Int64, which is why the expected value is 320L.
        Assert.Equal(320L, Assert.Single(Backups.Rows(images, "SELECT crop_width FROM ABFullSizeImage"))[0]);
        Backups.AssertManifestHash(target, Backups.AddressBook);
        Backups.AssertManifestHash(target, Backups.AddressBookImages);
    }

    [Fact]
    public void Clone_OldNotes_GoToTheTargetsLocalStore()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Notes, OldNotesSql + """
            INSERT INTO Z_PRIMARYKEY VALUES (1, 'Note', 0, 1), (2, 'NoteBody', 0, 1);
            INSERT INTO ZSTORE VALUES (1, 'LOCAL_NOTES_STORE');
            INSERT INTO ZNEXTID VALUES (1, 3, 1, 42);
            INSERT INTO ZNOTE(Z_PK, Z_ENT, Z_OPT, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSUMMARY, ZTITLE) VALUES (1, 1, 1, 1, 1, 440000000.5, 440000100.5, 'N-1', 'Milk', 'Shopping');
            INSERT INTO ZNOTEBODY(Z_PK, Z_ENT, Z_OPT, ZOWNER, ZCONTENT) VALUES (1, 2, 1, 1, 'Shopping<div>Milk</div>');
            INSERT INTO ZNOTECHANGE(Z_PK, Z_ENT, Z_OPT, ZCHANGETYPE, ZSTORE) VALUES (1, 4, 1, 0, 1);
            """);
        // The target's entity numbers deliberately differ from the source's (Note 5 versus 1,
        // NoteBody 6 versus 2). The local store is ROWID 2 here, not 1.
        string notes = Backups.AddDb(target, Backups.Notes, OldNotesSql + """
            INSERT INTO Z_PRIMARYKEY VALUES (5, 'Note', 0, 9), (6, 'NoteBody', 0, 9), (7, 'NextId', 0, 1), (8, 'NoteChange', 0, 1);
            INSERT INTO ZSTORE VALUES (1, 'iCloud'), (2, 'LOCAL_NOTES_STORE');
            INSERT INTO ZNOTE(Z_PK, Z_ENT, ZGUID, ZTITLE) VALUES (9, 5, 'OLD', 'old note');
            """);

        // The 7.x to 8.x versions send the Notes clone through the old Notes database instead of
        // NoteStore.
        var results = Backups.Clone(Backups.Model(source, target, "7.1.2", "8.4", BackupDataBaseEnum.Notes));

        Assert.Equal([(BackupDataBaseEnum.Notes, true)], results);
        // Z_ENT is renumbered from the target's Z_PRIMARYKEY (1 becomes 5), and ZSTORE is remapped
        // to the target's LOCAL_NOTES_STORE (1 becomes 2). The dates keep their fractional part,
        // and the target's 'OLD' note must be gone.
        Assert.Equal("1|5|2|N-1|Shopping|440000000.5|440000100.5", string.Join("|", Assert.Single(Backups.Rows(notes, "SELECT Z_PK, Z_ENT, ZSTORE, ZGUID, ZTITLE, ZCREATIONDATE, ZMODIFICATIONDATE FROM ZNOTE"))));
        Assert.Equal("6|1|Shopping<div>Milk</div>", string.Join("|", Assert.Single(Backups.Rows(notes, "SELECT Z_ENT, ZOWNER, ZCONTENT FROM ZNOTEBODY"))));
        // The source's ZNEXTID has Z_ENT 3, which is not in its Z_PRIMARYKEY, yet it becomes the
        // target's NextId entity 7. The counter 42 is kept.
        Assert.Equal("7|42", string.Join("|", Assert.Single(Backups.Rows(notes, "SELECT Z_ENT, ZCOUNTER FROM ZNEXTID"))));
        // ZNOTECHANGE's entity 4 becomes the target's NoteChange entity 8.
        Assert.Equal(8L, Assert.Single(Backups.Rows(notes, "SELECT Z_ENT FROM ZNOTECHANGE"))[0]);
        Backups.AssertManifestHash(target, Backups.Notes);
    }

    [Fact]
    public void Clone_iOS9Notes_CopiesTheNoteStoreAndTheMedia()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.NoteStore, NoteStoreSql + """
            INSERT INTO Z_PRIMARYKEY VALUES (9, 'ICNote', 0, 1), (11, 'ICNoteData', 0, 1);
            INSERT INTO Z_12NOTES VALUES (2, 1);
            INSERT INTO Z_MODELCACHE VALUES (x'01');
            INSERT INTO ZICNOTEDATA VALUES (1, 11, 1, 1, x'1F8B0800');
            INSERT INTO ZICCLOUDSYNCINGOBJECT(Z_PK, Z_ENT, Z_OPT, ZNOTEDATA, ZIDENTIFIER, ZTITLE1, ZSNIPPET, ZCREATIONDATE, ZMODIFICATIONDATE1) VALUES (1, 9, 1, 1, 'NOTE-1', 'Shopping', 'Milk', 470000000.5, 470000100.5);
            INSERT INTO ZICCLOUDSYNCINGOBJECT(Z_PK, Z_ENT, Z_OPT, ZIDENTIFIER, ZFILENAME) VALUES (2, 8, 1, 'MEDIA-1', 'pic.jpg');
            """);
        Backups.AddFile(source, NoteMedia, new byte[] { 0xFF, 0xD8 });
        // ICNoteData is entity 12 here but 11 in the source, while ICNote is 9 in both.
        string store = Backups.AddDb(target, Backups.NoteStore, NoteStoreSql + """
            INSERT INTO Z_PRIMARYKEY VALUES (9, 'ICNote', 0, 7), (12, 'ICNoteData', 0, 7);
            INSERT INTO ZICCLOUDSYNCINGOBJECT(Z_PK, Z_ENT, ZIDENTIFIER) VALUES (7, 9, 'OLD');
            """);

        var results = Backups.Clone(Backups.Model(source, target, "9.3", "9.3", BackupDataBaseEnum.Notes));

        Assert.Equal([(BackupDataBaseEnum.Notes, true)], results);
        // The media row has no title or dates. coalesce falls back to ZFILENAME, and the null
        // dates join as empty strings. Entity 8 appears in neither Z_PRIMARYKEY and stays 8.
        Assert.Equal(new[] { "1|9|NOTE-1|Shopping|470000000.5|470000100.5", "2|8|MEDIA-1|pic.jpg||" },
            Backups.Rows(store, "SELECT Z_PK, Z_ENT, ZIDENTIFIER, coalesce(ZTITLE1, ZFILENAME), ZCREATIONDATE, ZMODIFICATIONDATE1 FROM ZICCLOUDSYNCINGOBJECT ORDER BY Z_PK").Select(r => string.Join("|", r)));
        // ZICNOTEDATA's Z_ENT follows the target's number (11 becomes 12), and ZNOTE still points
        // at note 1.
        Assert.Equal("12|1", string.Join("|", Assert.Single(Backups.Rows(store, "SELECT Z_ENT, ZNOTE FROM ZICNOTEDATA"))));
        Assert.Equal(new byte[] { 0x1F, 0x8B, 0x08, 0x00 }, Assert.Single(Backups.Rows(store, "SELECT ZDATA FROM ZICNOTEDATA"))[0]);
        // Many-to-many join rows come across with their key values unchanged.
        Assert.Single(Backups.Rows(store, "SELECT * FROM Z_12NOTES WHERE Z_12FOLDERS = 2 AND Z_9NOTES = 1"));
        Backups.AssertManifestHash(target, Backups.NoteStore);
        Backups.AssertManifestHash(target, NoteMedia);
    }

    [Theory]
    [InlineData("ZICGROUP")]
    [InlineData("ZICCLOUDSYNCINGOBJECT")]
    [InlineData("ZICDDEVICE")]
    public void Clone_iOS9Notes_SourceWithoutATable_ReportsFailure(string table)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Dropping a single table must make the clone report false for Notes instead of throwing
        // out of Clone.
        Backups.AddDb(source, Backups.NoteStore, NoteStoreSql + $"DROP TABLE {table};");
        Backups.AddDb(target, Backups.NoteStore, NoteStoreSql);

        Assert.Equal([(BackupDataBaseEnum.Notes, false)], Backups.Clone(Backups.Model(source, target, "9.3", "9.3", BackupDataBaseEnum.Notes)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the last trigger the clone drops is not in the target: the others are still put back
    public void Clone_RestoresTheTriggersItDropped(bool withoutUpdatePersonUponLinkInsertion)
    {
        // These arrays are in the name order that the trigger queries below return, so adding a
        // trigger means keeping them sorted.
        string[] messageTriggers = { "after_insert_on_chat_message_join", "delete_attachment_files" };
        string[] contactTriggers = { "DeletePersonLink", "InitializePersonLinkField", "NamePreferredPersonDeleteTrigger", "UpdatePersonLinkField", "UpdatePersonUponLinkInsertion", "UpdatePersonUponLinkUpdate" };
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Sms, Schema(SmsSql, "9.3"));
        Contacts(source, "9.3", "Ann");
        Backups.AddDb(source, Backups.AddressBookImages, ImagesSql);
        // The trigger bodies are placeholders, because only the names are compared after the
        // clone.
        string sms = Backups.AddDb(target, Backups.Sms, Schema(SmsSql, "9.3") + string.Concat(messageTriggers.Select(t => $"CREATE TRIGGER {t} AFTER DELETE ON attachment BEGIN SELECT 1; END;")));
        string book = Contacts(target, "9.3", "Bob");
        // With true, the target lacks UpdatePersonUponLinkInsertion. The expected list below still
        // holds all six triggers, so afterwards that one is present too.
        Backups.Execute(book, string.Concat(contactTriggers.Where(t => !withoutUpdatePersonUponLinkInsertion || t != "UpdatePersonUponLinkInsertion").Select(t => $"CREATE TRIGGER {t} AFTER DELETE ON ABPerson BEGIN SELECT 1; END;")));
        Backups.AddDb(target, Backups.AddressBookImages, ImagesSql);

        Backups.Clone(Backups.Model(source, target, "9.3", "9.3", BackupDataBaseEnum.Message, BackupDataBaseEnum.Contacts));

        Assert.Equal(messageTriggers, Backups.Rows(sms, "SELECT name FROM sqlite_master WHERE type = 'trigger' ORDER BY name").Select(r => (string)r[0]));
        Assert.Equal(contactTriggers, Backups.Rows(book, "SELECT name FROM sqlite_master WHERE type = 'trigger' ORDER BY name").Select(r => (string)r[0]));
        // This checks that contacts were still cloned while their triggers were taken out and put
        // back.
        Assert.Equal("Ann", Assert.Single(Backups.Rows(book, "SELECT First FROM ABPerson"))[0]);
    }

    /// <summary>
    /// The source is the newer version, so the source backup is the one that gets written to.
    /// </summary>
    [Fact]
    public void Clone_HighToLow_CopiesTheTargetsUnselectedContactsIntoTheSource()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        string sms = Backups.AddDb(source, Backups.Sms, Schema(SmsSql, "9.3") + "INSERT INTO message(ROWID, guid) VALUES (1, 'SOURCE');");
        string book = Contacts(source, "9.3", "Ann");
        string images = Backups.AddDb(source, Backups.AddressBookImages, ImagesSql + "INSERT INTO ABThumbnailImage VALUES (1, 1, 0, 0, x'01');");
        Backups.AddDb(target, Backups.Sms, Schema(SmsSql, "8.4") + "INSERT INTO message(ROWID, guid) VALUES (1, 'TARGET');");
        Contacts(target, "8.4", "Bob");
        Backups.AddDb(target, Backups.AddressBookImages, ImagesSql + "INSERT INTO ABThumbnailImage VALUES (2, 1, 0, 0, x'02');");
        var notified = new List<BackupDataBaseEnum>();
        var tool = new DBCloneTool();
        // The handler receives the database being processed, which lets the test see which
        // databases were touched.
        tool.MessageNotificationEvent += notified.Add;

        // This calls the tool directly rather than through Backups.Clone, and selects only
        // Message.
        tool.CopyDBWhileCloneData(Backups.Model(source, target, "9.3", "8.4", BackupDataBaseEnum.Message));

        // Contacts are processed even though only Message was selected, and Message itself raises
        // no notification here.
        Assert.Contains(BackupDataBaseEnum.Contacts, notified);
        Assert.DoesNotContain(BackupDataBaseEnum.Message, notified);
        // The source's messages stay as they were, and the target's 'TARGET' row never arrives.
        Assert.Equal("SOURCE", Assert.Single(Backups.Rows(sms, "SELECT guid FROM message"))[0]);
        // The source's contacts and images now hold the target's Bob rows, and the source manifest
        // hashes must follow those rewritten databases.
        Assert.Equal("Bob|Person", string.Join("|", Assert.Single(Backups.Rows(book, "SELECT First, Last FROM ABPerson"))));
        Assert.Equal("Bob store", Assert.Single(Backups.Rows(book, "SELECT Name FROM ABStore"))[0]);
        Assert.Equal(new byte[] { 0x02 }, Assert.Single(Backups.Rows(images, "SELECT data FROM ABThumbnailImage"))[0]);
        Backups.AssertManifestHash(source, Backups.AddressBook);
        Backups.AssertManifestHash(source, Backups.AddressBookImages);
    }
}

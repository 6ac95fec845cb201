/*
 * Checks that merging the contacts of one backup folder into another adds new contacts, with their
 * value rows, search rows and thumbnails, to the target's address book and images databases.
 * Contacts the target already has are joined rather than duplicated, and the target's triggers are
 * present again afterwards. Each test seeds SQLite files in two fresh folders through
 * Backups.AddDb. It then runs DBMergeTool, either through CopyDBWhileMergeData, whose result
 * arrives on MergeDataResultEvent, or directly through MergeDBRecords. Finally it reads the target
 * back with SQL through Join and compares exact strings.
 */
using BackupLibrary;
using Xunit;

namespace BackupLibrary.Tests;

public class MergeContactsTests
{
    /// <summary>
    /// One schema serves both source and target, so rows compare column by column. guid is the only
    /// UNIQUE column, and the failing-row test depends on it to make exactly one insert fail.
    /// </summary>
    const string Schema = """
        CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName, guid TEXT UNIQUE, PhonemeData);
        CREATE TABLE ABPersonLink (ROWID INTEGER PRIMARY KEY, PreferredNamePersonID);
        CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id, property, identifier, label, value, guid);
        CREATE TABLE ABMultiValueLabel (value);
        CREATE TABLE ABMultiValueEntryKey (value);
        CREATE TABLE ABMultiValueEntry (parent_id, key, value);
        CREATE TABLE ABPhoneLastFour (multivalue_id, value);
        CREATE TABLE ABPersonSearchKey (person_id, SearchKey, NameOnlySearchKey);
        CREATE TABLE ABPersonFullTextSearch_content (docid INTEGER PRIMARY KEY, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date);
        CREATE TABLE ABPersonFullTextSearch_docsize (docid INTEGER PRIMARY KEY, size);
        """;

    // as on the device: they call a function only the device has, so a row inserted while they are on fails
    const string LinkTriggers = """
        CREATE TRIGGER UpdatePersonUponLinkInsertion AFTER INSERT ON ABPersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END;
        CREATE TRIGGER UpdatePersonUponLinkUpdate AFTER UPDATE ON ABPersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END;
        """;
    /// <summary>
    /// Kept apart from LinkTriggers so a target can carry only these two, as in the failing-row
    /// test, and the check can show that exactly the set the target had comes back.
    /// </summary>
    const string PersonTriggers = """
        CREATE TRIGGER InitializePersonLinkField AFTER INSERT ON ABPerson BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID)  WHERE ROWID = NEW.ROWID; END;
        CREATE TRIGGER UpdatePersonLinkField AFTER UPDATE OF PersonLink ON ABPerson WHEN OLD.PersonLink != NEW.PersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID) WHERE ROWID = NEW.ROWID; END;
        """;

    /// <summary>
    /// The images live in a separate database. Thumbnails point at a contact through record_id, so
    /// a merged contact's thumbnail is expected under its new ROWID (6 in the first test), not the
    /// source one.
    /// </summary>
    const string Images = """
        CREATE TABLE ABThumbnailImage (ROWID INTEGER PRIMARY KEY, record_id, format, derived_from_format, data);
        CREATE TABLE ABFullSizeImage (ROWID INTEGER PRIMARY KEY, record_id, crop_x, crop_y, crop_width, data);
        """;

    /// <summary>
    /// The target's own contact sits at ROWID 5, unlinked (PersonLink -1). Added contacts are
    /// expected from ROWID 6 on, and its guid is the one the failing-row test collides with.
    /// </summary>
    const string TargetAnn = "INSERT INTO ABPerson(ROWID, First, Last, PersonLink, IsPreferredName, guid) VALUES (5, 'Ann', 'Lee', -1, 1, 'g-ann');";

    /// <summary>
    /// The file name inside a backup folder is whatever Backups.Key maps the database's entry to.
    /// Every read of the target goes through this path and Img.
    /// </summary>
    static string Ab(string folder) => Path.Combine(folder, Backups.Key(Backups.AddressBook));

    static string Img(string folder) => Path.Combine(folder, Backups.Key(Backups.AddressBookImages));

    /// <summary>
    /// Turns a query into one string for exact assertions: values joined by commas, rows by ' | ',
    /// and blobs as uppercase hex, so x'B0B0' reads B0B0.
    /// </summary>
    static string Join(string file, string sql) => string.Join(" | ", Backups.Rows(file, sql).Select(r => string.Join(",", r.Select(v => v is byte[] b ? Convert.ToHexString(b) : v.ToString()))));

    /// <summary>
    /// Sorted by name, so the assertion does not depend on the order in which the merge recreates
    /// the triggers.
    /// </summary>
    static string Triggers(string folder) => Join(Ab(folder), "SELECT name FROM sqlite_master WHERE type='trigger' ORDER BY name");

    /// <summary>
    /// Merges contacts only, against a 9.3 target. The result stays null if MergeDataResultEvent
    /// never fires, and Assert.True and Assert.False both reject null, so a missing report fails
    /// the test.
    /// </summary>
    static bool? Merge(string source, string target, string sourceVersion)
    {
        bool? merged = null;
        DBMergeTool tool = new DBMergeTool();
        tool.MergeDataResultEvent += (db, ok) => merged = ok;
        tool.CopyDBWhileMergeData(Backups.Model(source, target, sourceVersion, "9.3", BackupDataBaseEnum.Contacts));
        return merged;
    }

    /// <summary>
    /// The same expectations must hold for an 8.4 and a 9.3 source.
    /// </summary>
    [Theory]
    [InlineData("8.4")]
    [InlineData("9.3")]
    public void Merge_AddsTheNewContactWithItsValuesRowsAndThumbnail(string sourceVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Source contact 1 matches the target's contact by name and guid; contact 2 is new and
        // linked (PersonLink 3). Label rowids 1 and 2 and entry-key rowid 1 carry other text than
        // the target's rowid 1, so the checks below only pass if labels and keys are matched by
        // their text.
        Backups.AddDb(source, Backups.AddressBook, Schema + """
            INSERT INTO ABPerson(ROWID, First, Last, guid) VALUES (1, 'Ann', 'Lee', 'g-ann');
            INSERT INTO ABPerson(ROWID, First, Last, PersonLink, IsPreferredName, guid) VALUES (2, 'Bob', 'Ray', 3, 0, 'g-bob');
            INSERT INTO ABMultiValueLabel(rowid, value) VALUES (1, '_$!<Work>!$_'), (2, '_$!<Mobile>!$_');
            INSERT INTO ABMultiValueEntryKey(rowid, value) VALUES (1, 'Street');
            INSERT INTO ABMultiValue VALUES (7, 2, 3, 0, 2, '555-0100', 'mv-1'), (8, 2, 5, 0, 1, NULL, 'mv-2');
            INSERT INTO ABMultiValueEntry VALUES (8, 1, 'Main St');
            INSERT INTO ABPhoneLastFour VALUES (7, '0100');
            INSERT INTO ABPersonSearchKey VALUES (2, 'bob ray', 'bob ray');
            INSERT INTO ABPersonFullTextSearch_content(docid, c0First, c1Last) VALUES (2, 'Bob', 'Ray');
            INSERT INTO ABPersonFullTextSearch_docsize VALUES (2, x'0102');
            """);
        Backups.AddDb(source, Backups.AddressBookImages, Images + "INSERT INTO ABThumbnailImage(record_id, format, data) VALUES (2, 0, x'B0B0');");
        Backups.AddDb(target, Backups.AddressBook, Schema + TargetAnn + """
            INSERT INTO ABMultiValueLabel(rowid, value) VALUES (1, '_$!<Home>!$_');
            INSERT INTO ABMultiValueEntryKey(rowid, value) VALUES (1, 'City');
            """ + LinkTriggers + PersonTriggers);
        Backups.AddDb(target, Backups.AddressBookImages, Images + "INSERT INTO ABThumbnailImage(record_id, format, data) VALUES (5, 0, x'A0');");

        Assert.True(Merge(source, target, sourceVersion));

        string ab = Ab(target);
        // One contact is added: source contact 2 becomes ROWID 6 and comes out unlinked and
        // preferred (-1, 1) instead of keeping PersonLink 3 and 0. Source contact 1 is not
        // duplicated.
        Assert.Equal("5,Ann,Lee,-1,1 | 6,Bob,Ray,-1,1", Join(ab, "SELECT ROWID, First, Last, PersonLink, IsPreferredName FROM ABPerson ORDER BY ROWID"));
        // Both value rows move to record_id 6 and keep their guids. Joined by text, they show the
        // Mobile and Work labels, although target label rowid 1 is Home. Only UID 7's row brings
        // its last-four row along.
        Assert.Equal("3,555-0100,_$!<Mobile>!$_,mv-1,0100 | 5,,_$!<Work>!$_,mv-2,",
            Join(ab, "SELECT property, m.value, l.value, guid, IFNULL(f.value, '') FROM ABMultiValue m JOIN ABMultiValueLabel l ON l.rowid = m.label LEFT JOIN ABPhoneLastFour f ON f.multivalue_id = m.UID WHERE record_id = 6 ORDER BY property"));
        // The entry row follows its value row to contact 6, and its key resolves to Street, not to
        // the target's City at rowid 1.
        Assert.Equal("Main St,Street", Join(ab, "SELECT e.value, k.value FROM ABMultiValueEntry e JOIN ABMultiValueEntryKey k ON k.rowid = e.key JOIN ABMultiValue m ON m.UID = e.parent_id WHERE m.record_id = 6"));
        // The search-key, full-text content and docsize rows are all re-keyed from 2 to 6. The
        // docsize blob is copied unchanged.
        Assert.Equal("6,bob ray | 6,Bob | 6,0102", Join(ab, "SELECT person_id, SearchKey FROM ABPersonSearchKey") + " | " + Join(ab, "SELECT docid, c0First FROM ABPersonFullTextSearch_content") + " | " + Join(ab, "SELECT docid, size FROM ABPersonFullTextSearch_docsize"));
        // The target's thumbnail for 5 stays, and the added one is keyed by the new ROWID.
        Assert.Equal("5,A0 | 6,B0B0", Join(Img(target), "SELECT record_id, data FROM ABThumbnailImage ORDER BY record_id"));
        Assert.Equal("InitializePersonLinkField | UpdatePersonLinkField | UpdatePersonUponLinkInsertion | UpdatePersonUponLinkUpdate", Triggers(target));
        // After the merge, each changed database's manifest record must hold the SHA-1 of the file
        // as it now is.
        Assert.Equal(Backups.Sha1Hex(File.ReadAllBytes(ab)), Backups.Record(target, Backups.AddressBook).DataHash);
        Assert.Equal(Backups.Sha1Hex(File.ReadAllBytes(Img(target))), Backups.Record(target, Backups.AddressBookImages).DataHash);
    }

    [Fact]
    public void MergeDBRecords_SameNameJoinsTheTargetContact_GetsOnlyItsNewNumbers_AndEachThumbnailFormat()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.AddressBook, Schema + """
            INSERT INTO ABPerson(ROWID, First, Last) VALUES (1, 'Ann', 'Lee');
            INSERT INTO ABPerson(ROWID, Organization) VALUES (2, 'Acme');
            INSERT INTO ABMultiValue VALUES (1, 1, 3, 0, NULL, '555-0101', NULL), (2, 1, 3, 1, NULL, '555-0199', NULL);
            INSERT INTO ABPersonSearchKey VALUES (1, 'ann lee', 'ann lee');
            """);
        Backups.AddDb(source, Backups.AddressBookImages, Images + "INSERT INTO ABThumbnailImage(record_id, format, data) VALUES (1, 0, x'B0'), (1, 2, x'B2');");
        // a contact without a name is never taken for another one; a number of another contact is no number of Ann's
        Backups.AddDb(target, Backups.AddressBook, Schema + TargetAnn + """
            INSERT INTO ABPerson(ROWID, Organization) VALUES (6, 'Acme');
            INSERT INTO ABMultiValue VALUES (1, 5, 3, 0, NULL, '555 0101', NULL), (2, 6, 3, 0, NULL, '555-0199', NULL);
            """);
        Backups.AddDb(target, Backups.AddressBookImages, Images + "INSERT INTO ABThumbnailImage(record_id, format, data) VALUES (5, 0, x'A0'), (5, 2, x'A2');");
        List<int> keys = new List<int>();

        // The direct call is expected to return true and to fill keys with 1 and 2, the two source
        // ROWIDs.
        Assert.True(DBMergeTool.MergeDBRecords(keys, source, target, "9.3", "9.3", BackupDataBaseEnum.Contacts));

        string ab = Ab(target);
        Assert.Equal(new[] { 1, 2 }, keys);
        // Source contact 1 joins target 5. Source contact 2 is added as 7, next to target 6, which
        // has the same organization.
        Assert.Equal("5,Ann | 6, | 7,", Join(ab, "SELECT ROWID, First FROM ABPerson ORDER BY ROWID"));
        // '555-0101' counts as already on contact 5, stored there as '555 0101', so it is not
        // added. '555-0199' belongs only to contact 6, so it is appended to 5 (UID order).
        Assert.Equal("5,555 0101 | 6,555-0199 | 5,555-0199", Join(ab, "SELECT record_id, value FROM ABMultiValue ORDER BY UID"));
        // The source's search-key row for contact 1 is not copied when that contact joins an
        // existing one.
        Assert.Equal("", Join(ab, "SELECT person_id FROM ABPersonSearchKey"));
        // Contact 5 ends up with the source's thumbnail data for both formats, B0 and B2, instead
        // of the target's A0 and A2, still one row per format.
        Assert.Equal("0,B0 | 2,B2", Join(Img(target), "SELECT format, data FROM ABThumbnailImage WHERE record_id = 5 ORDER BY format"));
    }

    [Fact]
    public void Merge_FailingRow_SkipsOnlyThatContact_AndPutsBackTheTriggersThatWereThere()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Zed has a guid the target already gives Ann: its insert fails
        Backups.AddDb(source, Backups.AddressBook, Schema + "INSERT INTO ABPerson(ROWID, First, guid) VALUES (1, 'Zed', 'g-ann'), (2, 'Bob', 'g-bob');");
        Backups.AddDb(source, Backups.AddressBookImages, Images);
        Backups.AddDb(target, Backups.AddressBook, Schema + TargetAnn + PersonTriggers);
        Backups.AddDb(target, Backups.AddressBookImages, Images);

        Assert.True(Merge(source, target, "9.3"));

        // Only the colliding contact is dropped: the next source row is still added, and the run
        // as a whole reports success.
        Assert.Equal("Ann | Bob", Join(Ab(target), "SELECT First FROM ABPerson ORDER BY ROWID"));
        // Only the two ABPerson triggers the target had are recreated. The link triggers, which it
        // never had, do not appear.
        Assert.Equal("InitializePersonLinkField | UpdatePersonLinkField", Triggers(target));
    }

    [Fact]
    public void Merge_FailingBeforeTheRows_ReportsFailure_AndPutsBackTheTriggers()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Without ABMultiValueEntryKey in the source, the merge fails while the target keeps only
        // its own contact.
        Backups.AddDb(source, Backups.AddressBook, Schema.Replace("CREATE TABLE ABMultiValueEntryKey (value);", "") + "INSERT INTO ABPerson(ROWID, First) VALUES (1, 'Bob');");
        Backups.AddDb(source, Backups.AddressBookImages, Images);
        Backups.AddDb(target, Backups.AddressBook, Schema + TargetAnn + LinkTriggers + PersonTriggers);
        Backups.AddDb(target, Backups.AddressBookImages, Images);

        Assert.False(Merge(source, target, "9.3"));

        Assert.Equal("Ann", Join(Ab(target), "SELECT First FROM ABPerson"));
        // All four triggers are back even though the merge reported failure.
        Assert.Equal("InitializePersonLinkField | UpdatePersonLinkField | UpdatePersonUponLinkInsertion | UpdatePersonUponLinkUpdate", Triggers(target));
    }
}

/*
 * These tests check how the Notes database of a source backup is merged into a target backup for
 * each pairing of the old notes.sqlite layout (ZNOTE with ZNOTEBODY) and the iOS 9 NoteStore
 * layout (ZICCLOUDSYNCINGOBJECT with ZICNOTEDATA). Each test builds two backup folders from the
 * SQL fixtures below, runs Merge with a version per side, then reads rows back from the target
 * file. The fixtures share identifiers on purpose: a note whose identifier the target already
 * holds (G1, and the own note T0 where both sides have it) is expected to be skipped. New rows are
 * expected to take keys just above each entity's Z_PRIMARYKEY.Z_MAX, and that Z_MAX is expected to
 * rise to match.
 */
using System.IO.Compression;
using System.Text;
using BackupLibrary;
using Xunit;

namespace BackupLibrary.Tests;

public class MergeNotesTests
{
    // old notes.sqlite (iOS below 9, or 9 not upgraded): local store 1, one note of the target's own (T0) and G1
    const string OldNotes = """
        CREATE TABLE Z_PRIMARYKEY (Z_ENT INTEGER PRIMARY KEY, Z_NAME VARCHAR, Z_SUPER INTEGER, Z_MAX INTEGER);
        INSERT INTO Z_PRIMARYKEY VALUES (8, 'Note', 0, 20), (9, 'NoteBody', 0, 20);
        CREATE TABLE ZSTORE (Z_PK INTEGER PRIMARY KEY, ZNAME VARCHAR);
        INSERT INTO ZSTORE VALUES (1, 'LOCAL_NOTES_STORE');
        CREATE TABLE ZNOTE (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZCONTAINSCJK INTEGER, ZCONTENTTYPE INTEGER, ZDELETEDFLAG INTEGER, ZEXTERNALFLAGS INTEGER, ZEXTERNALSEQUENCENUMBER INTEGER, ZEXTERNALSERVERINTID INTEGER, ZINTEGERID INTEGER, ZISBOOKKEEPINGENTRY INTEGER, ZBODY INTEGER, ZSTORE INTEGER, ZCREATIONDATE TIMESTAMP, ZMODIFICATIONDATE TIMESTAMP, ZGUID VARCHAR, ZSERVERID VARCHAR, ZSUMMARY VARCHAR, ZTITLE VARCHAR);
        CREATE TABLE ZNOTEBODY (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZOWNER INTEGER, ZCONTENT VARCHAR, ZEXTERNALCONTENTREF VARCHAR, ZEXTERNALREPRESENTATION BLOB);
        INSERT INTO ZNOTE VALUES (20, 8, 1, 0, 0, 0, 0, 0, 0, 20, 0, 20, 1, 400000000, 400000001, 'T0', NULL, 'own', 'Own note');
        INSERT INTO ZNOTEBODY VALUES (20, 9, 1, 20, 'own', NULL, NULL);
        """;

    // source-only old notes: G1 (also in the target) and G2, in a second store
    const string OldSourceNotes = """
        INSERT INTO ZSTORE VALUES (2, 'imap');
        INSERT INTO ZNOTE VALUES (3, 8, 2, 0, 0, 0, 0, 7, 0, 30, 0, 5, 2, 410000000.5, 410000001.5, 'G1', NULL, 'one', 'Note one');
        INSERT INTO ZNOTE VALUES (4, 8, 3, 0, 1, 0, 0, 8, 0, 31, 0, 6, 2, 420000000.5, 420000001.5, 'G2', 'srv', 'two sum', 'Note two');
        INSERT INTO ZNOTEBODY VALUES (5, 9, 1, 3, 'Note one<div>first</div>', NULL, NULL);
        INSERT INTO ZNOTEBODY VALUES (6, 9, 4, 4, 'Note two<div>second</div>', NULL, NULL);
        """;

    // the columns the merge reads from and writes to ZICCLOUDSYNCINGOBJECT
    const string ObjectColumns = "Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZNEEDSINITIALFETCHFROMCLOUD,ZNEEDSTOBEFETCHEDFROMCLOUD,ZCLOUDSTATE,ZCHECKEDFORLOCATION,ZFILESIZE,ZORIENTATION,ZSECTION,ZLOCATION,ZMEDIA,ZNOTE,ZSCALEWHENDRAWING,ZVERSION,ZVERSIONOUTOFDATE,ZSTATE,ZACCOUNT,ZTYPE,ZACCOUNT1,ZINTEGERID,ZLEGACYNOTEINTEGERID,ZLEGACYNOTEWASPLAINTEXT,ZNOTEHASCHANGES,ZTYPE1,ZACCOUNT2,ZGROUP,ZNOTEDATA,ZISHIDDENNOTECONTAINER,ZSORTORDER,ZOWNER,ZACCOUNTTYPE,ZDIDCHOOSETOMIGRATE,ZDIDFINISHMIGRATION,ZDIDMIGRATEONMAC,ZFOLDERTYPE,ZIMPORTEDFROMLEGACY,ZACCOUNT3,ZPARENT,ZDURATION,ZMODIFICATIONDATE,ZORIGINX,ZORIGINY,ZPREVIEWUPDATEDATE,ZSIZEHEIGHT,ZSIZEWIDTH,ZHEIGHT,ZMODIFIEDDATE,ZSCALE,ZWIDTH,ZSTATEMODIFICATIONDATE,ZMODIFICATIONDATEATIMPORT,ZCREATIONDATE,ZFOLDERSMODIFICATIONDATE,ZLEGACYMODIFICATIONDATEATIMPORT,ZMODIFICATIONDATE1,ZDATEFORLASTTITLEMODIFICATION,ZPARENTMODIFICATIONDATE,ZIDENTIFIER,ZSUMMARY,ZTITLE,ZTYPEUTI,ZURLSTRING,ZDEVICEIDENTIFIER,ZCONTENTHASHATIMPORT,ZFILENAME,ZLEGACYCONTENTHASHATIMPORT,ZLEGACYIMPORTDEVICEIDENTIFIER,ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,ZSNIPPET,ZTHUMBNAILATTACHMENTIDENTIFIER,ZTITLE1,ZACCOUNTNAMEFORACCOUNTLISTSORTING,ZNESTEDTITLEFORSORTING,ZNAME,ZUSERRECORDNAME,ZTITLE2,ZSERVERRECORD,ZREMOTEFILEURL,ZMERGEABLEDATA,ZMETADATA";

    // iOS 9 NoteStore, upgraded: local account 1, its default folder 2, the target's own note T0 at 10
    static readonly string NoteStore = $"""
        CREATE TABLE Z_PRIMARYKEY (Z_ENT INTEGER PRIMARY KEY, Z_NAME VARCHAR, Z_SUPER INTEGER, Z_MAX INTEGER);
        INSERT INTO Z_PRIMARYKEY VALUES (1, 'ICCloudState', 0, 0), (2, 'ICNoteData', 0, 10), (3, 'ICCloudSyncingObject', 0, 10), (9, 'ICNote', 3, 0);
        CREATE TABLE ZICCLOUDSYNCINGOBJECT (Z_PK INTEGER PRIMARY KEY, {ObjectColumns.Replace("ZCREATIONDATE,", "ZCREATIONDATE TIMESTAMP,").Replace("ZMODIFICATIONDATE1,", "ZMODIFICATIONDATE1 TIMESTAMP,")});
        CREATE TABLE ZICCLOUDSTATE (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZINCLOUD INTEGER, ZCLOUDSYNCINGOBJECT INTEGER, Z3_CLOUDSYNCINGOBJECT INTEGER);
        CREATE TABLE ZICNOTEDATA (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZNOTE INTEGER, ZDATA BLOB);
        CREATE TABLE Z_12NOTES (Z_12FOLDERS INTEGER, Z_9NOTES INTEGER);
        CREATE TABLE Z_4PREVIEWIMAGES (Z_4ATTACHMENTS INTEGER, Z_5PREVIEWIMAGES INTEGER);
        INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, ZCLOUDSTATE, ZMARKEDFORDELETION, ZIDENTIFIER) VALUES (1, 14, 1, 0, 'LocalAccount'), (2, 12, 2, 0, 'DefaultFolder-LocalAccount');
        INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, ZCLOUDSTATE, ZMARKEDFORDELETION, ZNOTEDATA, ZIDENTIFIER, ZTITLE1) VALUES (10, 9, 10, 0, 10, 'T0', 'Own note');
        INSERT INTO ZICNOTEDATA VALUES (10, 2, 1, 10, {Hex(NoteData("Own note"))});
        """;

    // an iOS 9 NoteStore not upgraded: no LocalAccount
    const string NotUpgradedNoteStore = "CREATE TABLE ZICCLOUDSYNCINGOBJECT (Z_PK INTEGER PRIMARY KEY, ZIDENTIFIER VARCHAR);";

    /// <summary>
    /// Manifest entries are named as this domain, a "|" and the relative path, for example
    /// NotesDomain + "|Media/M1/a.jpg".
    /// </summary>
    const string NotesDomain = "AppDomainGroup-group.com.apple.notes";

    /// <summary>ZICNOTEDATA.ZDATA: gzip of the protobuf field2{field3{field2:text}}</summary>
    static byte[] NoteData(string text)
    {
        // Each field is a length-delimited protobuf field (wire type 2, so the tag is number << 3
        // | 2) followed by a single length byte, so every nested value must stay under 128 bytes
        // for the length to be a valid one-byte varint.
        byte[] Field(int number, byte[] value) => new[] { (byte)(number << 3 | 2), (byte)value.Length }.Concat(value).ToArray();
        // Nests outward: the UTF-8 text is field 2, wrapped as field 3, wrapped as field 2; for
        // "Own note" the innermost field is 0x12 0x08 followed by the 8 text bytes.
        byte[] proto = Field(2, Field(3, Field(2, Encoding.UTF8.GetBytes(text))));
        using var output = new MemoryStream();
        // The gzip stream is closed before ToArray so its trailer is written; ToArray still
        // returns the bytes after the MemoryStream itself is closed.
        using (var zip = new GZipStream(output, CompressionLevel.Optimal))
            zip.Write(proto);
        return output.ToArray();
    }

    /// <summary>
    /// Formats bytes as an SQLite blob literal so the fixtures can embed them in INSERT statements.
    /// </summary>
    static string Hex(byte[] data) => "X'" + Convert.ToHexString(data) + "'";

    /// <summary>iOS 9 source notes G1 (also in the target) at 3 and G2 at 4, with their ZICNOTEDATA</summary>
    static string HighSourceNotes() => $"""
        INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, Z_OPT, ZCLOUDSTATE, ZMARKEDFORDELETION, ZNOTEDATA, ZACCOUNT2, ZCREATIONDATE, ZMODIFICATIONDATE1, ZIDENTIFIER, ZTITLE1) VALUES
            (3, 9, 2, 3, 0, 1, 1, 410000000.5, 410000001.5, 'G1', 'Note one'), (4, 9, 3, 4, 0, 2, 1, 420000000.5, 420000001.5, 'G2', 'Note two');
        INSERT INTO ZICNOTEDATA VALUES (1, 2, 1, 3, {Hex(NoteData("Note one\nfirst"))}), (2, 2, 5, 4, {Hex(NoteData("Note two\nsecond"))});
        """;

    /// <summary>
    /// Runs the real merge on a model built for the Notes database of the two folders; the version
    /// strings decide which notes file each side is read from or written to.
    /// </summary>
    static void Merge(string source, string target, string sourceVersion, string targetVersion) =>
        new DBMergeTool().CopyDBWhileMergeData(Backups.Model(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Notes));

    [Fact]
    public void HighToHigh_AddsTheNotesWithTheirDataCloudStateFolderAttachmentMediaAndPreview()
    {
        // The source's own note is renamed S0 so it no longer matches the target's T0 and is
        // expected to be copied as well.
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // G2 has an attachment (5) with its media (6) and a preview image (7)
        Backups.AddDb(source, Backups.NoteStore, NoteStore.Replace("(10, 9, 10, 0, 10, 'T0', 'Own note')", "(10, 9, 10, 0, 10, 'S0', 'Source own')") + HighSourceNotes() + """
            INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, ZCLOUDSTATE, ZMARKEDFORDELETION, ZNOTE, ZMEDIA, ZIDENTIFIER, ZFILENAME) VALUES
                (5, 4, 5, 0, 4, 6, 'A1', NULL), (6, 8, 6, 0, NULL, NULL, 'M1', 'a.jpg'), (7, 5, 7, 0, NULL, NULL, 'P1', NULL);
            INSERT INTO Z_4PREVIEWIMAGES VALUES (5, 7);
            """);
        // The media file path joins M1's identifier and its ZFILENAME, which is how the merge is
        // expected to find it.
        Backups.AddFile(source, NotesDomain + "|Media/M1/a.jpg", new byte[] { 1, 2, 3 });
        // the source's manifest lists P1's preview, but the file is missing: the target's file of that name stays
        Backups.AddRecord(source, NotesDomain + "|Previews/P1.png");
        Backups.AddFile(target, NotesDomain + "|Previews/P1.png", new byte[] { 4, 5 });
        // The target already has G1 (at the same key 3 as the source), so only G2, its attachment
        // rows and S0 are new.
        string file = Backups.AddDb(target, Backups.NoteStore, NoteStore + "INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, ZIDENTIFIER) VALUES (3, 9, 'G1');");

        // The target's Z_MAX for ICCloudSyncingObject is 10, so new objects are numbered from 11
        // in source key order: G2 (4), A1 (5), M1 (6), P1 (7), then S0 (10).
        Merge(source, target, "9.3", "9.3");

        // G1 is there already; G2 goes to 11, A1 12, M1 13, P1 14, the source's own S0 15
        var notes = Backups.Rows(file, "SELECT Z_PK, ZIDENTIFIER, ZTITLE1, ZACCOUNT2, ZCLOUDSTATE, ZNOTEDATA FROM ZICCLOUDSYNCINGOBJECT WHERE Z_ENT = 9 ORDER BY Z_PK");
        // Ordered by Z_PK: G1 3, T0 10, G2 11, S0 15.
        Assert.Equal(new[] { "G1", "T0", "G2", "S0" }, notes.Select(n => (string)n[1]));
        // ZNOTEDATA 11 comes from the target's ICNoteData Z_MAX of 10, and ZCLOUDSTATE 1 from its
        // ICCloudState Z_MAX of 0; ZACCOUNT2 stays 1, the target's local account.
        Assert.Equal(new object[] { 11L, "G2", "Note two", 1L, 1L, 11L }, notes[2]);
        var data = Backups.Rows(file, "SELECT ZNOTE, ZDATA FROM ZICNOTEDATA WHERE Z_PK = 11").Single();
        Assert.Equal(11L, data[0]);
        // The copied blob is decoded back to the source's text, showing the data was carried
        // unchanged.
        Assert.Equal("Note two\nsecond", NoteDataManager.AnalysisNoteData((byte[])data[1], false));
        // The new cloud state points back at G2's new key 11, with 9 being G2's entity number.
        Assert.Equal(new object[] { 1L, 1L, 0L, 11L, 9L }, Backups.Rows(file, "SELECT Z_PK, Z_ENT, ZINCLOUD, ZCLOUDSYNCINGOBJECT, Z3_CLOUDSYNCINGOBJECT FROM ZICCLOUDSTATE ORDER BY Z_PK").First());
        // The source has no folder links, so both added notes are linked to the target's default
        // folder 2.
        Assert.Equal(new[] { new object[] { 2L, 11L }, new object[] { 2L, 15L } }, Backups.Rows(file, "SELECT * FROM Z_12NOTES"));
        // A1's note and media references are remapped from 4 and 6 to G2's 11 and M1's 13.
        Assert.Equal(new object[] { 12L, 11L, 13L }, Backups.Rows(file, "SELECT Z_PK, ZNOTE, ZMEDIA FROM ZICCLOUDSYNCINGOBJECT WHERE ZIDENTIFIER = 'A1'").Single());
        // The preview link (5, 7) is rewritten with the new keys of A1 and P1.
        Assert.Equal(new object[] { 12L, 14L }, Backups.Rows(file, "SELECT * FROM Z_4PREVIEWIMAGES").Single());
        // Cloud states 1 and 2 (G2 and S0), note data 11 and 12, objects up to 15.
        Assert.Equal(new object[] { 2L, 12L, 15L }, Backups.Rows(file, "SELECT Z_MAX FROM Z_PRIMARYKEY WHERE Z_ENT IN (1, 2, 3) ORDER BY Z_ENT").Select(r => r[0]));
        // The media file is copied into the target under the stored-file name that Backups.Key
        // gives for its manifest path.
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, Backups.Key(NotesDomain + "|Media/M1/a.jpg"))));
        // The preview and the NoteStore database are both checked against the target's manifest
        // after the merge.
        Backups.AssertManifestHash(target, NotesDomain + "|Previews/P1.png");
        Backups.AssertManifestHash(target, Backups.NoteStore);
    }

    [Fact]
    public void HighToLow_AddsTheNotesToZNOTEWithTheirTextAsBody()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // The source's own T0 has the same identifier as the target's T0 in ZNOTE, so only G2 is
        // expected to be added.
        Backups.AddDb(source, Backups.NoteStore, NoteStore + HighSourceNotes());
        string file = Backups.AddDb(target, Backups.Notes, OldNotes + "INSERT INTO ZNOTE (Z_PK, ZGUID, ZTITLE) VALUES (3, 'G1', 'Note one');");

        // A 9.3 source into an 8.4 target, so NoteStore rows are written into ZNOTE and ZNOTEBODY.
        Merge(source, target, "9.3", "8.4");

        // The "+ 0" on the date columns makes the query return the stored number, so it can be
        // compared with the source's REAL values.
        var notes = Backups.Rows(file, "SELECT n.Z_PK, n.Z_ENT, n.Z_OPT, ZSTORE, ZCREATIONDATE + 0, ZMODIFICATIONDATE + 0, ZGUID, ZTITLE, ZCONTENT, b.Z_PK, ZBODY FROM ZNOTE n LEFT JOIN ZNOTEBODY b ON b.ZOWNER = n.Z_PK ORDER BY n.Z_PK");
        Assert.Equal(new[] { "G1", "T0", "G2" }, notes.Select(n => (string)n[6]));
        // Note and body both take 21, one above the Z_MAX of 20; ZSTORE is the target's local
        // store 1, and Z_OPT and the dates are copied. The body is rebuilt from "Note two\nsecond"
        // as the first line followed by each further line in a div.
        Assert.Equal(new object[] { 21L, 8L, 3L, 1L, 420000000.5, 420000001.5, "G2", "Note two", "Note two<div>second</div>", 21L, 21L }, notes[2]);
        // Both the Note (8) and NoteBody (9) counters end at 21.
        Assert.Equal(new object[] { 21L, 21L }, Backups.Rows(file, "SELECT Z_MAX FROM Z_PRIMARYKEY ORDER BY Z_ENT").Select(r => r[0]));
        Backups.AssertManifestHash(target, Backups.Notes);
    }

    [Fact]
    public void LowToHigh_AddsTheNotesToTheLocalAccountsDefaultFolder()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // The source has T0, G1 and G2, and the target already has T0 and G1, so only G2 is
        // expected to come across.
        Backups.AddDb(source, Backups.Notes, OldNotes + OldSourceNotes);
        string file = Backups.AddDb(target, Backups.NoteStore, NoteStore + "INSERT INTO ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT, ZIDENTIFIER) VALUES (3, 9, 'G1');");

        Merge(source, target, "8.4", "9.3");

        // Only rows above the target's old maximum of 10 are the added ones.
        var notes = Backups.Rows(file, "SELECT Z_PK, Z_ENT, Z_OPT, ZMARKEDFORDELETION, ZACCOUNT2, ZCREATIONDATE + 0, ZMODIFICATIONDATE1 + 0, ZIDENTIFIER, ZTITLE1, ZSNIPPET FROM ZICCLOUDSYNCINGOBJECT WHERE Z_PK > 10 ORDER BY Z_PK");
        // G2 gets 11 and entity 9, its source Z_OPT and dates, the local account 1 as ZACCOUNT2,
        // and its body's ZCONTENT as ZSNIPPET.
        Assert.Equal(new object[] { 11L, 9L, 3L, 0L, 1L, 420000000.5, 420000001.5, "G2", "Note two", "Note two<div>second</div>" }, notes.Single());
        // With no folder data in the old layout, the note is linked to the local account's default
        // folder 2.
        Assert.Equal(new object[] { 2L, 11L }, Backups.Rows(file, "SELECT * FROM Z_12NOTES").Single());
        Assert.Equal(11L, Backups.Rows(file, "SELECT Z_MAX FROM Z_PRIMARYKEY WHERE Z_NAME = 'ICCloudSyncingObject'").Single()[0]);
        Backups.AssertManifestHash(target, Backups.NoteStore);
    }

    [Fact]
    public void LowToLow_AddsTheNotesAndTheirBodiesToTheLocalStore()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        Backups.AddDb(source, Backups.Notes, OldNotes + OldSourceNotes);
        string file = Backups.AddDb(target, Backups.Notes, OldNotes + "INSERT INTO ZNOTE (Z_PK, ZGUID, ZTITLE) VALUES (3, 'G1', 'Note one');");

        // Both sides use the old layout, so rows are copied ZNOTE to ZNOTE.
        Merge(source, target, "8.4", "8.4");

        var notes = Backups.Rows(file, "SELECT n.Z_PK, n.Z_ENT, n.Z_OPT, ZCONTENTTYPE, ZEXTERNALSEQUENCENUMBER, ZINTEGERID, ZSTORE, ZCREATIONDATE + 0, ZMODIFICATIONDATE + 0, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE, ZCONTENT, b.Z_PK, ZBODY FROM ZNOTE n LEFT JOIN ZNOTEBODY b ON b.ZOWNER = n.Z_PK ORDER BY n.Z_PK");
        Assert.Equal(new[] { "G1", "T0", "G2" }, notes.Select(n => (string)n[9]));
        // Source columns such as ZCONTENTTYPE, ZEXTERNALSEQUENCENUMBER, ZINTEGERID, ZSERVERID and
        // ZSUMMARY are copied as they are. Only the keys (4 to 21, body 6 to 21) and the store (2
        // to 1) are rewritten.
        Assert.Equal(new object[] { 21L, 8L, 3L, 1L, 8L, 31L, 1L, 420000000.5, 420000001.5, "G2", "srv", "two sum", "Note two", "Note two<div>second</div>", 21L, 21L }, notes[2]);
        Assert.Equal(new object[] { 21L, 21L }, Backups.Rows(file, "SELECT Z_MAX FROM Z_PRIMARYKEY ORDER BY Z_ENT").Select(r => r[0]));
        Backups.AssertManifestHash(target, Backups.Notes);
    }

    /// <summary>an iOS 9 backup whose notes aren't upgraded keeps them in notes.sqlite: the merge reads and writes that one</summary>
    [Theory]
    [InlineData("9.3", false, "9.3", true)]
    [InlineData("9.3", false, "9.3", false)]
    [InlineData("9.3", false, "8.4", false)]
    [InlineData("9.3", true, "9.3", false)]
    [InlineData("8.4", false, "9.3", false)]
    public void UpgradeChecks_PickTheNotesFileOfEachSide(string sourceVersion, bool sourceUpgraded, string targetVersion, bool targetUpgraded)
    {
        // A side is upgraded only when it has a NoteStore with a LocalAccount; an un-upgraded 9.3
        // side still has notes.sqlite and also a NoteStore without one.
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        if (sourceUpgraded)
            Backups.AddDb(source, Backups.NoteStore, NoteStore + HighSourceNotes());
        else
        {
            // An un-upgraded source always reads from notes.sqlite, with G1 and G2 in store 2.
            Backups.AddDb(source, Backups.Notes, OldNotes + OldSourceNotes);
            // A 9.3 version alone must not make the merge pick NoteStore, so the decoy file
            // without a LocalAccount is added.
            if (sourceVersion == "9.3")
                Backups.AddDb(source, Backups.NoteStore, NotUpgradedNoteStore);
        }
        // The target holds neither G1 nor G2, so both source notes are expected to arrive in
        // whichever file it really uses.
        string file = Backups.AddDb(target, targetUpgraded ? Backups.NoteStore : Backups.Notes, targetUpgraded ? NoteStore : OldNotes);
        if (targetVersion == "9.3" && !targetUpgraded)
            Backups.AddDb(target, Backups.NoteStore, NotUpgradedNoteStore);

        // Every InlineData case has at least one un-upgraded side or an 8.4 version, so each check
        // that picks a file is exercised.
        Merge(source, target, sourceVersion, targetVersion);

        // The titles are read from the layout the target actually uses; the LIKE 'G%' filter
        // leaves out T0 and S0.
        string titles = targetUpgraded ? "SELECT ZTITLE1 FROM ZICCLOUDSYNCINGOBJECT WHERE Z_ENT = 9 AND ZIDENTIFIER LIKE 'G%'" : "SELECT ZTITLE FROM ZNOTE WHERE ZGUID LIKE 'G%'";
        // ORDER BY 1 sorts on the title column, so the expected order is "Note one", "Note two".
        Assert.Equal(new[] { "Note one", "Note two" }, Backups.Rows(file, titles + " ORDER BY 1").Select(r => (string)r[0]));
        // The manifest check targets the file that was written, not the decoy NoteStore.
        Backups.AssertManifestHash(target, targetUpgraded ? Backups.NoteStore : Backups.Notes);
    }
}

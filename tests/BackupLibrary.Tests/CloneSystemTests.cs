/*
 * Tests cloning between two backup folders built on disk. Each test writes SQLite databases, files
 * and manifest records through the Backups helper. It then runs Backups.Clone, or a DBCloneTool
 * method, with a model that names the source and target versions and the selected databases.
 * Afterwards it reads back rows, files and manifest records. Schemas for older majors are made by
 * cutting columns out of the iOS 8 text, so each clone crosses a real layout change. A failed
 * clone must leave the target's rows as they were. Manifest DataHash values are compared with the
 * SHA-1 of the rewritten file.
 */
using BackupLibrary;
using ToolsHelper.Plist;
using Xunit;

namespace BackupLibrary.Tests;

/// <summary>Clone of the system databases, the camera roll, the device records and the high-to-low branch.</summary>
public class CloneSystemTests
{
    // the KVS db's domain path is not known here: its file is written under its key, without a manifest record
    const string KvsKey = "af0a461cff85322d0c029fedc42e7841ecbd5b9f";
    /// <summary>
    /// Columns are untyped, which SQLite accepts, so the inserted values keep their own storage
    /// class; the integer pid is read back as a long.
    /// </summary>
    const string Kvs = "CREATE TABLE kvs_value(pid, domain, key, value);";

    // iTunes store: the iOS 8 columns; iOS 7 lacks the deferred payment ones, iOS 6 also the user name and partner ones
    const string Store8 = "CREATE TABLE Z_METADATA(Z_VERSION, Z_UUID, Z_PLIST); CREATE TABLE Z_PRIMARYKEY(Z_ENT, Z_NAME, Z_SUPER, Z_MAX);" +
        "CREATE TABLE ZMICROPAYMENTBASE(Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE, ZSUPPORTSDEFERREDPAYMENT, ZUSERDSID, ZCLIENT, ZCLIENT1, ZINSERTDATE, " +
        "ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, ZAPPLICATIONUSERNAME, ZASKPERMISSIONREQUESTIDENTIFIER, ZORIGINALTRANSACTIONIDENTIFIER, " +
        "ZPARTNERIDENTIFIER, ZPARTNERTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA);" +
        "CREATE TABLE ZMICROPAYMENTCLIENT(Z_PK, Z_ENT, Z_OPT, ZALLOWSBOOTSTRAPCELLULARDATA, ZHIDESCONFIRMATIONDIALOGS, ZIGNORESINAPPPURCHASERESTRICTION, " +
        "ZREQUIRESAUTHENTICATIONFORPAYMENT, ZSANDBOXED, ZSTOREIDENTIFIER, ZSTOREVERSION, ZUSESIDENTITYATTRIBUTES, ZLASTQUEUECHECKDATE, ZBUNDLEVERSION, " +
        "ZIDENTIFIER, ZRECEIPTDIRECTORYPATH, ZVENDORIDENTIFIER);" +
        "CREATE TABLE ZMICROPAYMENTDOWNLOAD(Z_PK, Z_ENT, Z_OPT, ZCONTENTLENGTH, ZDOWNLOADID, ZHASHCHUNKSIZE, ZSTATE, ZPAYMENT, ZDOWNLOADKEY, ZLOCALURL, " +
        "ZREMOTEURL, ZVERSION, ZERROR, ZHASHARRAYDATA, ZSINFS);";
    /// <summary>
    /// A format string: {0} becomes the row number, 1 for a source and 2 for a target, so every
    /// asserted value shows which backup it came from. Z_MAX is set to the same number, so its
    /// value after a clone shows whose primary key counter survived.
    /// </summary>
    const string StoreRows = "INSERT INTO Z_PRIMARYKEY VALUES(1, 'MicroPayment', 0, {0});" +
        "INSERT INTO ZMICROPAYMENTBASE(Z_PK, ZQUANTITY, ZCLIENT, ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZPRODUCTIDENTIFIER) VALUES({0}, 1, 1, 100.5, 200.5, 300.5, 'p{0}');" +
        "INSERT INTO ZMICROPAYMENTCLIENT(Z_PK, ZIDENTIFIER, ZSTOREVERSION) VALUES({0}, 'app{0}', 7);" +
        "INSERT INTO ZMICROPAYMENTDOWNLOAD(Z_PK, ZPAYMENT, ZDOWNLOADKEY) VALUES({0}, {0}, 'k{0}');";

    /// <summary>
    /// Each Replace removes a column name together with its leading space and trailing comma, so
    /// the remaining list stays valid. For example, " ZSUPPORTSDEFERREDPAYMENT," is cut from
    /// ZMICROPAYMENTBASE for both 7 and 6. The default branch covers 6 and below and also removes
    /// the client flag columns and the queue and receipt path columns.
    /// </summary>
    static string Store(string version) => Major(version) switch
    {
        >= 8 => Store8,
        7 => Store8.Replace(" ZSUPPORTSDEFERREDPAYMENT,", "").Replace(" ZASKPERMISSIONREQUESTIDENTIFIER,", ""),
        _ => Store8.Replace(" ZSUPPORTSDEFERREDPAYMENT,", "").Replace(" ZASKPERMISSIONREQUESTIDENTIFIER,", "")
            .Replace(" ZAPPLICATIONUSERNAME,", "").Replace(" ZPARTNERIDENTIFIER, ZPARTNERTRANSACTIONIDENTIFIER,", "")
            .Replace(" ZALLOWSBOOTSTRAPCELLULARDATA, ZHIDESCONFIRMATIONDIALOGS, ZIGNORESINAPPPURCHASERESTRICTION, ZREQUIRESAUTHENTICATIONFORPAYMENT,", "")
            .Replace(" ZLASTQUEUECHECKDATE,", "").Replace(" ZRECEIPTDIRECTORYPATH,", ""),
    };

    // accounts: the iOS 8 columns; iOS 7 lacks the encrypt/owning bundle ones of ZACCOUNTTYPE, iOS 6 also the credential ones of
    // ZACCOUNT and the iOS 7 tables (ZACCOUNTPROPERTY and the join tables, whose Z_6... columns are Z_7... on iOS 9)
    const string Accounts8 = "CREATE TABLE Z_METADATA(Z_VERSION, Z_UUID, Z_PLIST); CREATE TABLE Z_PRIMARYKEY(Z_ENT, Z_NAME, Z_SUPER, Z_MAX);" +
        "CREATE TABLE ZDATACLASS(Z_PK, Z_ENT, Z_OPT, ZNAME); CREATE TABLE ZACCESSOPTIONSKEY(Z_PK, Z_ENT, Z_OPT, ZNAME);" +
        "CREATE TABLE ZACCOUNTTYPE(Z_PK, Z_ENT, Z_OPT, ZENCRYPTACCOUNTPROPERTIES, ZSUPPORTSAUTHENTICATION, ZSUPPORTSMULTIPLEACCOUNTS, ZVISIBILITY, " +
        "ZACCOUNTTYPEDESCRIPTION, ZCREDENTIALPROTECTIONPOLICY, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID);" +
        "CREATE TABLE ZACCOUNT(Z_PK, Z_ENT, Z_OPT, ZACTIVE, ZAUTHENTICATED, ZSUPPORTSAUTHENTICATION, ZVISIBLE, ZACCOUNTTYPE, ZPARENTACCOUNT, ZDATE, " +
        "ZLASTCREDENTIALRENEWALREJECTIONDATE, ZACCOUNTDESCRIPTION, ZAUTHENTICATIONTYPE, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID, ZUSERNAME, ZDATACLASSPROPERTIES);" +
        "CREATE TABLE ZAUTHORIZATION(Z_PK, Z_ENT, Z_OPT, ZACCOUNTTYPE, ZBUNDLEID, ZGRANTEDPERMISSIONS, ZOPTIONS);";
    /// <summary>
    /// The join tables' columns are positional pairs. Account7Rows inserts into
    /// Z_2ENABLEDDATACLASSES without naming columns, so the same row fits both the Z_6 and the
    /// renamed Z_7 layouts.
    /// </summary>
    const string Accounts7Tables = "CREATE TABLE ZACCOUNTPROPERTY(Z_PK, Z_ENT, Z_OPT, ZOWNER, ZKEY, ZVALUE); CREATE TABLE Z_1OWNINGACCOUNTTYPES(Z_1ACCESSKEYS, Z_4OWNINGACCOUNTTYPES);" +
        "CREATE TABLE Z_2ENABLEDDATACLASSES(Z_2ENABLEDACCOUNTS, Z_6ENABLEDDATACLASSES); CREATE TABLE Z_2PROVISIONEDDATACLASSES(Z_2PROVISIONEDACCOUNTS, Z_6PROVISIONEDDATACLASSES);" +
        "CREATE TABLE Z_4SUPPORTEDDATACLASSES(Z_4SUPPORTEDTYPES, Z_6SUPPORTEDDATACLASSES); CREATE TABLE Z_4SYNCABLEDATACLASSES(Z_4SYNCABLETYPES, Z_6SYNCABLEDATACLASSES);";
    /// <summary>
    /// ZACCOUNT.ZACCOUNTTYPE is set to the row number, so the account points at the type row of the
    /// same backup. ZDATE is fractional so that a real value survives the copy unchanged.
    /// </summary>
    const string AccountRows = "INSERT INTO ZDATACLASS VALUES({0}, 1, 1, 'dc{0}'); INSERT INTO ZACCESSOPTIONSKEY VALUES({0}, 2, 1, 'key{0}');" +
        "INSERT INTO ZACCOUNTTYPE(Z_PK, ZIDENTIFIER) VALUES({0}, 'type{0}'); INSERT INTO ZAUTHORIZATION(Z_PK, ZBUNDLEID) VALUES({0}, 'b{0}');" +
        "INSERT INTO ZACCOUNT(Z_PK, ZACCOUNTTYPE, ZDATE, ZIDENTIFIER, ZUSERNAME) VALUES({0}, {0}, 400.5, 'acc{0}', 'user{0}');";
    /// <summary>
    /// Kept apart from AccountRows because the iOS 6 layout has neither ZACCOUNTPROPERTY nor the
    /// join tables, so these inserts would fail there.
    /// </summary>
    const string Account7Rows = "INSERT INTO ZACCOUNTPROPERTY(Z_PK, ZOWNER, ZKEY) VALUES({0}, {0}, 'prop{0}'); INSERT INTO Z_2ENABLEDDATACLASSES VALUES({0}, {0});";

    /// <summary>
    /// Only ZACCOUNTTYPE ends in ", ZOWNINGBUNDLEID);", because ZACCOUNT ends in
    /// ZDATACLASSPROPERTIES, so that Replace leaves ZACCOUNT's bundle column alone. Likewise "
    /// ZVISIBLE," matches ZACCOUNT only and not ZACCOUNTTYPE's ZVISIBILITY. For 9.3 the Z_6 to Z_7
    /// rename touches only the join table columns, since no other name contains Z_6.
    /// </summary>
    static string Accounts(string version) => Major(version) switch
    {
        >= 9 => (Accounts8 + Accounts7Tables).Replace("Z_6", "Z_7"),
        8 => Accounts8 + Accounts7Tables,
        7 => Accounts8.Replace(" ZENCRYPTACCOUNTPROPERTIES,", "").Replace(", ZOWNINGBUNDLEID);", ");") + Accounts7Tables,
        _ => Accounts8.Replace(" ZENCRYPTACCOUNTPROPERTIES,", "").Replace(", ZOWNINGBUNDLEID);", ");").Replace(" ZVISIBLE,", "")
            .Replace(" ZLASTCREDENTIALRENEWALREJECTIONDATE,", "").Replace(" ZAUTHENTICATIONTYPE, ZCREDENTIALTYPE,", ""),
    };

    /// <summary>
    /// Written to both backups, so the device name that ends up in the target cannot come from
    /// either gestalt file's own value.
    /// </summary>
    const string Gestalt = "<plist version=\"1.0\"><dict><key>UserAssignedDeviceName</key><string>Target iPhone</string></dict></plist>";
    const string Preferences = "SystemPreferencesDomain|SystemConfiguration/preferences.plist";
    const string IconState = "HomeDomain|Library/SpringBoard/IconState.plist";
    const string DesiredIconState = "HomeDomain|Library/SpringBoard/DesiredIconState.plist";
    const string Photos = "CameraRollDomain|Media/PhotoData/Photos.sqlite";

    [Fact]
    public void Kvs_Clone_ReplacesTheTargetsValues()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // The KVS file is written straight under its key in the folder, with no manifest record
        // for it.
        Backups.Execute(Path.Combine(source, KvsKey), Kvs + "INSERT INTO kvs_value VALUES(1, 'com.apple.news', 'k1', 'v1');");
        string file = Path.Combine(target, KvsKey);
        Backups.Execute(file, Kvs + "INSERT INTO kvs_value VALUES(2, 'com.apple.old', 'k2', 'v2');");
        // The only manifest record in the target is this domain record; the KVS file itself stays
        // unlisted.
        Backups.AddRecord(target, "HomeDomain|");

        var results = Backups.Clone(Backups.Model(source, target, "8.4", "9.3", BackupDataBaseEnum.KVS));

        // Only the selected database is reported, as one (database, success) pair.
        Assert.Equal([(BackupDataBaseEnum.KVS, true)], results);
        Assert.Equal(new object[] { 1L, "com.apple.news", "k1", "v1" }, Assert.Single(Backups.Rows(file, "SELECT * FROM kvs_value")));
    }

    [Fact]
    public void Kvs_SourceWithoutTheTable_ReportsFailureAndKeepsTheTargetsValues()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // The source folder gets no KVS file at all, so the source lacks the table.
        string file = Path.Combine(target, KvsKey);
        Backups.Execute(file, Kvs + "INSERT INTO kvs_value VALUES(2, 'com.apple.old', 'k2', 'v2');");
        Backups.AddRecord(target, "HomeDomain|");

        var results = Backups.Clone(Backups.Model(source, target, "8.4", "9.3", BackupDataBaseEnum.KVS));

        // The failure is reported as false rather than thrown, and the target's old row must be
        // kept.
        Assert.Equal([(BackupDataBaseEnum.KVS, false)], results);
        Assert.Equal("k2", Assert.Single(Backups.Rows(file, "SELECT key FROM kvs_value"))[0]);
    }

    [Theory]
    [InlineData("6.1.3", "7.1.2")]
    [InlineData("7.1.2", "8.4")]
    [InlineData("8.4", "9.3")]
    public void Itunesstore2_Clone_ReplacesTheTargetsRows(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // AddDb also records the file in the manifest, which is what makes the DataHash check
        // below possible.
        Backups.AddDb(source, Backups.Itunesstored2, Store(sourceVersion) + string.Format(StoreRows, 1));
        string file = Backups.AddDb(target, Backups.Itunesstored2, Store(targetVersion) + string.Format(StoreRows, 2));

        var results = Backups.Clone(Backups.Model(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Itunesstore2));

        Assert.Equal([(BackupDataBaseEnum.Itunesstore2, true)], results);
        Assert.Equal(new object[] { 1L, 100.5, 200.5, 300.5, "p1" }, Assert.Single(Backups.Rows(file,
            "SELECT Z_PK, ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZPRODUCTIDENTIFIER FROM ZMICROPAYMENTBASE")));
        Assert.Equal("app1", Assert.Single(Backups.Rows(file, "SELECT ZIDENTIFIER FROM ZMICROPAYMENTCLIENT"))[0]);
        Assert.Equal("k1", Assert.Single(Backups.Rows(file, "SELECT ZDOWNLOADKEY FROM ZMICROPAYMENTDOWNLOAD"))[0]);
        // Z_MAX is 1, so the source's primary key counter replaced the target's 2.
        Assert.Equal(1L, Assert.Single(Backups.Rows(file, "SELECT Z_MAX FROM Z_PRIMARYKEY"))[0]);
        // The manifest record's hash must be recomputed from the rewritten file. A stale hash from
        // before the clone would not match.
        Assert.Equal(Hash(file), Backups.Record(target, Backups.Itunesstored2).DataHash);
    }

    [Theory]
    [InlineData("6.1.3", "7.1.2")]
    [InlineData("7.1.2", "8.4")]
    [InlineData("8.4", "9.3")]
    public void Accounts3_Clone_ReplacesTheTargetsAccounts(string sourceVersion, string targetVersion)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // An iOS 6 source gets no Account7Rows because its layout lacks those tables. Every target
        // version here is 7 or later, so the target always gets them.
        Backups.AddDb(source, Backups.Accounts3, Accounts(sourceVersion) + string.Format(AccountRows + (Major(sourceVersion) >= 7 ? Account7Rows : ""), 1));
        string file = Backups.AddDb(target, Backups.Accounts3, Accounts(targetVersion) + string.Format(AccountRows + Account7Rows, 2));

        var results = Backups.Clone(Backups.Model(source, target, sourceVersion, targetVersion, BackupDataBaseEnum.Accounts3));

        Assert.Equal([(BackupDataBaseEnum.Accounts3, true)], results);
        Assert.Equal(new object[] { 1L, 1L, 400.5, "acc1", "user1" }, Assert.Single(Backups.Rows(file, "SELECT Z_PK, ZACCOUNTTYPE, ZDATE, ZIDENTIFIER, ZUSERNAME FROM ZACCOUNT")));
        Assert.Equal("type1", Assert.Single(Backups.Rows(file, "SELECT ZIDENTIFIER FROM ZACCOUNTTYPE"))[0]);
        Assert.Equal("dc1", Assert.Single(Backups.Rows(file, "SELECT ZNAME FROM ZDATACLASS"))[0]);
        Assert.Equal("key1", Assert.Single(Backups.Rows(file, "SELECT ZNAME FROM ZACCESSOPTIONSKEY"))[0]);
        Assert.Equal("b1", Assert.Single(Backups.Rows(file, "SELECT ZBUNDLEID FROM ZAUTHORIZATION"))[0]);
        // The property and join rows are checked only when the source had them to copy.
        if (Major(sourceVersion) >= 7)
        {
            Assert.Equal("prop1", Assert.Single(Backups.Rows(file, "SELECT ZKEY FROM ZACCOUNTPROPERTY"))[0]);
            Assert.Equal(new object[] { 1L, 1L }, Assert.Single(Backups.Rows(file, "SELECT * FROM Z_2ENABLEDDATACLASSES")));
        }
        Assert.Equal(Hash(file), Backups.Record(target, Backups.Accounts3).DataHash);
    }

    [Fact]
    public void Accounts3_SourceWithoutATable_ReportsFailureAndKeepsTheTargetsAccounts()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        // Renaming "ZACCOUNT(" leaves "ZACCOUNTTYPE(" untouched, since the next character there is
        // T. It also renames the INSERT, so the row still lands, but under a table name the target
        // lacks.
        Backups.AddDb(source, Backups.Accounts3, (Accounts("8.4") + string.Format(AccountRows, 1)).Replace("ZACCOUNT(", "ZACCOUNTS("));
        string file = Backups.AddDb(target, Backups.Accounts3, Accounts("9.3") + string.Format(AccountRows, 2));

        var results = Backups.Clone(Backups.Model(source, target, "8.4", "9.3", BackupDataBaseEnum.Accounts3));

        // Tables copied before the failing one must not stay changed: both ZACCOUNT and
        // ZACCOUNTTYPE keep the target's rows.
        Assert.Equal([(BackupDataBaseEnum.Accounts3, false)], results);
        Assert.Equal("acc2", Assert.Single(Backups.Rows(file, "SELECT ZIDENTIFIER FROM ZACCOUNT"))[0]);
        Assert.Equal("type2", Assert.Single(Backups.Rows(file, "SELECT ZIDENTIFIER FROM ZACCOUNTTYPE"))[0]);
    }

    [Fact]
    public void CameraRoll_SameMajorVersion_PutsTheSourcesPhotosInTheTarget()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        AddCameraRoll(source, "IMG_0001.JPG");
        AddCameraRoll(target, "IMG_0009.JPG");
        // Added after AddCameraRoll, so this record follows the photo in the manifest.
        Backups.AddFile(source, Photos, Bytes("source photos"));
        Backups.AddFile(target, Photos, Bytes("target photos"));
        // The manifest key of the target's own photo, read before the clone, to prove that its
        // file is deleted.
        string oldPhoto = Path.Combine(target, Backups.Key("CameraRollDomain|Media/DCIM/100APPLE/IMG_0009.JPG"));

        var results = Backups.Clone(Backups.Model(source, target, "9.1", "9.3", BackupDataBaseEnum.CameraRoll));

        Assert.Equal([(BackupDataBaseEnum.CameraRoll, true)], results);
        var cameraRoll = mbdb.ReadMBDB(target).Where(r => r.Domain == "CameraRollDomain").ToList();
        // The expected order is the domain record first, then the source's photo, then
        // Photos.sqlite; the target's photo record is gone.
        Assert.Equal(new[] { "", "Media/DCIM/100APPLE/IMG_0001.JPG", "Media/PhotoData/Photos.sqlite" }, cameraRoll.Select(r => r.Path));
        // Skip(1) drops the domain record, whose path is empty and has no data file to compare.
        Assert.All(cameraRoll.Skip(1), r => Assert.Equal(Hash(Path.Combine(source, r.key)), Hash(Path.Combine(target, r.key))));
        Assert.Equal(Hash(Path.Combine(target, cameraRoll[1].key)), cameraRoll[1].DataHash);
        Assert.False(File.Exists(oldPhoto));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // a source backup with neither icon state file
    public void DeviceRecords_LowToHigh_PutTheSourceNameAndSystemFilesInTheTarget(bool sourceHasIconStates)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        foreach (var (folder, name) in new[] { (source, "source"), (target, "target") })
        {
            // The same gestalt content goes to both backups; only the preferences and icon files
            // carry the backup's name.
            Backups.AddFile(folder, Backups.MobileGestalt, Bytes(Gestalt));
            Backups.AddFile(folder, Preferences, Bytes(name + " preferences"));
            // When the flag is off, the source gets neither icon state file, and only the target
            // has them.
            if (folder == source && !sourceHasIconStates)
                continue;
            Backups.AddFile(folder, DesiredIconState, Bytes(name + " desired icons"));
            Backups.AddFile(folder, IconState, Bytes(name + " icons"));
        }

        var results = Backups.Clone(Backups.Model(source, target, "8.4", "9.3"));

        // No database is selected, so nothing is reported, yet the device records are still
        // copied.
        Assert.Empty(results);
        string gestalt = Path.Combine(target, Backups.Key(Backups.MobileGestalt));
        var values = (Dictionary<string, object>)PListReadWrite.readPlist(gestalt);
        // The plist is read back and its name compared, rather than hashed, because the clone
        // rewrites this file instead of copying it.
        Assert.Equal("Source iPhone", values["UserAssignedDeviceName"]);
        Assert.Equal(Hash(gestalt), Backups.Record(target, Backups.MobileGestalt).DataHash);
        // Without source icon states, only the preferences file is expected to match the source;
        // the target's icon state files are not checked.
        foreach (string record in sourceHasIconStates ? new[] { Preferences, DesiredIconState, IconState } : new[] { Preferences })
        {
            string file = Path.Combine(target, Backups.Key(record));
            Assert.Equal(Hash(Path.Combine(source, Backups.Key(record))), Hash(file));
            Assert.Equal(Hash(file), Backups.Record(target, record).DataHash);
        }
    }

    [Fact]
    public void HighToLow_CopiesTheTargetsUnselectedDbsAndCameraRollIntoTheSource()
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder();
        string accounts = Backups.AddDb(source, Backups.Accounts3, Accounts("9.3") + string.Format(AccountRows + Account7Rows, 1));
        Backups.AddDb(target, Backups.Accounts3, Accounts("8.4") + string.Format(AccountRows + Account7Rows, 2));
        Backups.Execute(Path.Combine(source, KvsKey), Kvs + "INSERT INTO kvs_value VALUES(1, 'com.apple.news', 'k1', 'v1');");
        Backups.Execute(Path.Combine(target, KvsKey), Kvs + "INSERT INTO kvs_value VALUES(2, 'com.apple.old', 'k2', 'v2');");
        AddCameraRoll(source, "IMG_0001.JPG");
        AddCameraRoll(target, "IMG_0009.JPG");
        var notified = new List<BackupDataBaseEnum>();
        var tool = new DBCloneTool();
        // The notification fires once per database copied back from the target, in a fixed order.
        tool.MessageNotificationEvent += notified.Add;
        // The copy-back path must raise no clone result at all; any result fails the test.
        tool.CloneDataResultEvent += (db, ok) => Assert.Fail("reported " + db);

        // The source is 9.3 and the target is 8.4, the high-to-low case, and only KVS is selected.
        tool.CopyDBWhileCloneData(Backups.Model(source, target, "9.3", "8.4", BackupDataBaseEnum.KVS));

        // KVS is absent because it was selected. Every other database appears, including ones that
        // neither backup holds, so the notification follows the list of databases rather than the
        // files present.
        Assert.Equal(new[] { BackupDataBaseEnum.Bookmarks, BackupDataBaseEnum.Calendar, BackupDataBaseEnum.Contacts, BackupDataBaseEnum.CallHistory,
            BackupDataBaseEnum.Message, BackupDataBaseEnum.Notes, BackupDataBaseEnum.Itunesstore2, BackupDataBaseEnum.Accounts3 }, notified);
        // The source now holds the target's account row, even though the source's join columns are
        // named Z_7 and the target's Z_6.
        Assert.Equal("acc2", Assert.Single(Backups.Rows(accounts, "SELECT ZIDENTIFIER FROM ZACCOUNT"))[0]);
        Assert.Equal(new object[] { 2L, 2L }, Assert.Single(Backups.Rows(accounts, "SELECT * FROM Z_2ENABLEDDATACLASSES")));
        Assert.Equal(Hash(accounts), Backups.Record(source, Backups.Accounts3).DataHash);
        // The selected KVS database is not copied back, so the source keeps its own value.
        Assert.Equal("k1", Assert.Single(Backups.Rows(Path.Combine(source, KvsKey), "SELECT key FROM kvs_value"))[0]);
        MBFileRecord photoRecord = mbdb.ReadMBDB(source).Single(r => r.Domain == "CameraRollDomain" && r.Path != "");
        // The source's camera roll now holds the target's photo in place of its own, and the file
        // exists under the record's key.
        Assert.EndsWith("IMG_0009.JPG", photoRecord.Path);
        Assert.True(File.Exists(Path.Combine(source, photoRecord.key)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void UpdateCameraRollBackupData_CameraRollRecordFirstOrMissing_PutsTheTargetsPhotosInTheSource(bool withFolderRecord)
    {
        string source = Backups.NewFolder(), target = Backups.NewFolder(), empty = Backups.NewFolder();
        // Covers a manifest whose camera roll domain record comes first, and one that has no
        // domain record at all.
        if (withFolderRecord)
            Backups.AddRecord(source, "CameraRollDomain|");
        Backups.AddFile(source, "CameraRollDomain|Media/DCIM/100APPLE/IMG_0001.JPG", Bytes("IMG_0001.JPG"));
        AddCameraRoll(target, "IMG_0009.JPG");
        var tool = new DBCloneTool();

        // The source's own photo record is removed and the target's photo is added. A domain
        // record is kept only when one was there.
        tool.UpdateCameraRollBackupData(source, target, 1, true);
        tool.UpdateCameraRollBackupData(empty, target, 1, true); // a source without a manifest is left as it is

        Assert.Equal((withFolderRecord ? new[] { "" } : new string[0]).Append("Media/DCIM/100APPLE/IMG_0009.JPG"),
            mbdb.ReadMBDB(source).Where(r => r.Domain == "CameraRollDomain").Select(r => r.Path));
        Assert.Equal("IMG_0009.JPG", File.ReadAllText(Path.Combine(source, Backups.Key("CameraRollDomain|Media/DCIM/100APPLE/IMG_0009.JPG"))));
        // The folder with no manifest gets no files written into it.
        Assert.Empty(Directory.GetFiles(empty));
    }

    /// <summary>The domain records (camera roll after another domain, as in a backup) and one photo.</summary>
    static void AddCameraRoll(string folder, string photo)
    {
        // A HomeDomain record is written first so that the camera roll record is not the first in
        // the manifest, as in a real backup.
        Backups.AddRecord(folder, "HomeDomain|");
        Backups.AddRecord(folder, "CameraRollDomain|");
        Backups.AddFile(folder, "CameraRollDomain|Media/DCIM/100APPLE/" + photo, Bytes(photo));
    }

    /// <summary>
    /// UTF-8 bytes, so a file's text can be read back with File.ReadAllText, as the photo check
    /// does.
    /// </summary>
    static byte[] Bytes(string text) => System.Text.Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// Takes only the first character, so "9.3" gives 9 and "6.1.3" gives 6; every version used
    /// here has a single-digit major.
    /// </summary>
    static int Major(string version) => int.Parse(version.Substring(0, 1));

    /// <summary>
    /// Hex SHA-1 of the whole file, in the same form as a manifest record's DataHash, so the two
    /// can be compared directly.
    /// </summary>
    static string Hash(string file) => Backups.Sha1Hex(File.ReadAllBytes(file));
}

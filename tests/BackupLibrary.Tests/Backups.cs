using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using BackupLibrary;
using Xunit;

// the tools keep the iOS versions in static fields: one test at a time
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BackupLibrary.Tests;

/// <summary>Builds small iTunes backup folders: files named by SHA1(domain-path), indexed by Manifest.mbdb.</summary>
internal static class Backups
{
    public const string Sms = "HomeDomain|Library/SMS/sms.db";
    public const string AddressBook = "HomeDomain|Library/AddressBook/AddressBook.sqlitedb";
    public const string AddressBookImages = "HomeDomain|Library/AddressBook/AddressBookImages.sqlitedb";
    public const string Notes = "HomeDomain|Library/Notes/notes.sqlite";
    public const string NoteStore = "AppDomainGroup-group.com.apple.notes|NoteStore.sqlite";
    public const string OldCallHistory = "WirelessDomain|Library/CallHistory/call_history.db";
    public const string CallHistory = "HomeDomain|Library/CallHistoryDB/CallHistory.storedata";
    public const string Calendar = "HomeDomain|Library/Calendar/Calendar.sqlitedb";
    public const string Voicemail = "HomeDomain|Library/Voicemail/voicemail.db";
    public const string Bookmarks = "HomeDomain|Library/Safari/Bookmarks.db";
    public const string Accounts3 = "HomeDomain|Library/Accounts/Accounts3.sqlite";
    public const string Itunesstored2 = "HomeDomain|Library/com.apple.itunesstored/itunesstored2.sqlitedb";
    public const string MobileGestalt = "SystemPreferencesDomain|SystemConfiguration/com.apple.mobilegestalt.plist";

    public static string NewFolder() => Directory.CreateTempSubdirectory("backup").FullName;

    public static string Key(string domainPath) => Sha1Hex(Encoding.UTF8.GetBytes(domainPath.Replace('|', '-')));

    public static string Sha1Hex(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    /// <summary>Creates the database, runs the script on it and adds it to the manifest; returns its file.</summary>
    public static string AddDb(string folder, string domainPath, string script)
    {
        string file = Path.Combine(folder, Key(domainPath));
        Execute(file, script);
        AddRecord(folder, domainPath);
        return file;
    }

    public static string AddFile(string folder, string domainPath, byte[] content)
    {
        string file = Path.Combine(folder, Key(domainPath));
        File.WriteAllBytes(file, content);
        AddRecord(folder, domainPath);
        return file;
    }

    /// <summary>Adds a record (a folder record where the file is missing) to Manifest.mbdb, creating it if needed.</summary>
    public static void AddRecord(string folder, string domainPath)
    {
        string[] parts = domainPath.Split('|');
        List<MBFileRecord> records = mbdb.ReadMBDB(folder) ?? new List<MBFileRecord>();
        string file = Path.Combine(folder, Key(domainPath));
        bool isFile = File.Exists(file);
        records.Add(new MBFileRecord
        {
            Domain = parts[0],
            Path = parts[1],
            DataHash = isFile ? Sha1Hex(File.ReadAllBytes(file)) : null,
            Mode = (ushort)(isFile ? 0x81A4 : 0x41ED),
            FileLength = isFile ? (ulong)new FileInfo(file).Length : 0,
        });
        string manifest = Path.Combine(folder, "Manifest.mbdb");
        mbdb.WriteMBDB(records, manifest, manifest);
    }

    public static MBFileRecord Record(string folder, string domainPath) => mbdb.ReadMBDB(folder).Single(r => r.key == Key(domainPath));

    public static void Execute(string file, string script)
    {
        using var conn = new SQLiteConnection("Data Source=" + file + ";Version=3;");
        conn.Open();
        using var cmd = new SQLiteCommand(script, conn);
        cmd.ExecuteNonQuery();
    }

    public static List<object[]> Rows(string file, string sql)
    {
        using var conn = new SQLiteConnection("Data Source=" + file + ";Version=3;");
        conn.Open();
        using var cmd = new SQLiteCommand(sql, conn);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>The manifest holds the SHA1 of the file.</summary>
    public static void AssertManifestHash(string folder, string domainPath) =>
        Assert.Equal(Sha1Hex(File.ReadAllBytes(Path.Combine(folder, Key(domainPath)))), Record(folder, domainPath).DataHash);

    /// <summary>Runs the clone and returns the results it reported.</summary>
    public static List<(BackupDataBaseEnum, bool)> Clone(CloneBaseModel model)
    {
        var results = new List<(BackupDataBaseEnum, bool)>();
        var tool = new DBCloneTool();
        tool.CloneDataResultEvent += (db, ok) => results.Add((db, ok));
        tool.CopyDBWhileCloneData(model);
        return results;
    }

    public static CloneBaseModel Model(string source, string target, string sourceVersion, string targetVersion, params BackupDataBaseEnum[] dbs) => new CloneBaseModel
    {
        SourceBackupPath = source,
        TargetBackupPath = target,
        SourceIOSVersion = sourceVersion,
        TargetIOSVersion = targetVersion,
        SelectedBackupDBs = dbs.ToList(),
        IsBothIphone = true,
        SourceDeviceName = "Source iPhone",
    };
}

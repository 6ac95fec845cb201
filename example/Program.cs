/*
 * Parses the command line into a CloneBaseModel and hands it to either the clone tool or the merge
 * tool, then prints the log file path. The tool's events are subscribed before the copy call, so
 * each database result it reports is printed as one console line.
 */
using System;
using System.Linq;
using BackupLibrary;

// clone|merge <sourceBackup> <targetBackup> <sourceIOSVersion> <targetIOSVersion> <Db,Db,...> [sourceDeviceName] [isBothIphone]
class Program
{
    static int Main(string[] args)
    {
        // Fewer than six arguments, or a first argument that is neither verb, prints the usage and
        // the accepted database names and exits with code 2.
        if (args.Length < 6 || (args[0] != "clone" && args[0] != "merge"))
        {
            Console.WriteLine("usage: clone|merge <sourceBackup> <targetBackup> <sourceIOSVersion> <targetIOSVersion> <Db,Db,...> [sourceDeviceName] [isBothIphone]");
            Console.WriteLine("Db: " + string.Join(",", Enum.GetNames(typeof(BackupDataBaseEnum))));
            return 2;
        }
        // Database names are split on commas and matched ignoring case, and an unknown name makes
        // Enum.Parse throw. The device name defaults to "iPhone". IsBothIphone stays true unless
        // an eighth argument is given, and then bool.Parse decides it.
        CloneBaseModel model = new CloneBaseModel
        {
            SourceBackupPath = args[1],
            TargetBackupPath = args[2],
            SourceIOSVersion = args[3],
            TargetIOSVersion = args[4],
            SelectedBackupDBs = args[5].Split(',').Select(db => Enum.Parse<BackupDataBaseEnum>(db, true)).ToList(),
            SourceDeviceName = args.Length > 6 ? args[6] : "iPhone",
            IsBothIphone = args.Length <= 7 || bool.Parse(args[7]),
        };
        if (args[0] == "clone")
        {
            DBCloneTool tool = new DBCloneTool();
            tool.MessageNotificationEvent += db => Console.WriteLine(db + ": copied back from the target");
            tool.CloneDataResultEvent += (db, ok) => Console.WriteLine(db + ": " + (ok ? "cloned" : "failed"));
            tool.CopyDBWhileCloneData(model);
        }
        else
        {
            DBMergeTool tool = new DBMergeTool();
            tool.MergeDataResultEvent += (db, ok) => Console.WriteLine(db + ": " + (ok ? "merged" : "failed"));
            tool.CopyDBWhileMergeData(model);
        }
        Console.WriteLine("log: " + ToolsHelper.SysLog.LogMessager.LogFilePath);
        return 0;
    }
}

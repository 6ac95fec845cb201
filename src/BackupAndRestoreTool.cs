/*
 * Finds and prepares folders for device backups, and moves an existing backup aside.
 * CreateInfoPlistOutPutPath builds, creating it if needed, a Backup folder nested under the
 * roaming application-data directory, optionally extended by a subfolder name; GetTempBackupPath
 * does the same under the system temp path. RenameOldBackupFolder renames an existing backup
 * folder by appending a timestamp from GetLastBackupDate, which prefers the date stored in the
 * folder's Info.plist and falls back to the folder's creation time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ToolsHelper.Plist;
using ToolsHelper;
using Microsoft.Win32;
using ToolsHelper.SysLog;
using System.Diagnostics;
using System.Security.Cryptography;

namespace BackupLibrary
{
    /// <summary>
    /// Numbered kinds of backup data; the merge delegates take one of these to say which kind a
    /// result or notification concerns.
    /// </summary>
    public enum BackupDataBaseEnum
    {
        Message = 0,
        Contacts = 1,
        Notes = 2,
        CallHistory = 3,
        Calendar = 4,
        VoiceMail = 5,
        Bookmarks = 6,
        KVS = 7,
        Itunesstore2 = 8,
        Accounts3 = 9,
        CameraRoll = 10,
        Wifi = 11,
        Preferences = 12
    }
    public class BackupAndRestoreTool
    {
        /// <summary>
        /// Returns an empty string when the application-data directory can't be resolved. Otherwise
        /// the Backup base folder is created if missing, but FolderName is only appended to the
        /// path and its folder is not created.
        /// </summary>
        public static string CreateInfoPlistOutPutPath(string FolderName)
        {
            string topPath = "";

            string _appDataDir = "";
            // A failure is logged and becomes an empty path, so callers get an empty string
            // instead of an exception.
            try
            {
                _appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            catch (Exception exc) 
            {
                LogMessager.WriteInfo("SHGetSpecialFolderPath Error," + exc.Message);
                _appDataDir = "";
            }
            
            if (!string.IsNullOrEmpty(_appDataDir))
            {
                topPath = Path.Combine(_appDataDir, "Apple Computer", "MobileSync", "Backup");
                if (!Directory.Exists(topPath))
                {
                    Directory.CreateDirectory(topPath);
                }
                if (!string.IsNullOrEmpty(FolderName))
                {
                    topPath = Path.Combine(topPath, FolderName);
                }
            }
            return topPath;
        }

        /// <summary>
        /// Each of the two levels is created only if missing, so repeated calls return the same
        /// path without error.
        /// </summary>
        public static string GetTempBackupPath()
        {
            string tempPath = System.IO.Path.GetTempPath();
            string calriVioPath = Path.Combine(tempPath, "calriVio");
            if (!Directory.Exists(calriVioPath))
            {
                Directory.CreateDirectory(calriVioPath);
            }

            string channelPath = Path.Combine(calriVioPath, "Backup");
            if (!Directory.Exists(channelPath))
            {
                Directory.CreateDirectory(channelPath);
            }

            return channelPath;
        }

        public static void RenameOldBackupFolder(string currentBackupDir)
        {
            if (Directory.Exists(currentBackupDir))
            {
                DirectoryInfo backupDI = new DirectoryInfo(currentBackupDir);
                string oldName;
                DateTime lastBackupDate = GetLastBackupDate(currentBackupDir);
                // The suffix has the form -yyyyMMdd-HHmmss, so a folder named abc becomes a
                // sibling named abc followed by, for example, -...-140509 for a backup at
                // 14:05:09.
                oldName = lastBackupDate.ToString("-yyyyMMdd-HHmmss");

                if (!string.IsNullOrEmpty(oldName))
                {
                    try
                    {
                        // Plain concatenation extends the folder's own name, so the renamed folder
                        // stays in the same parent directory.
                        string newPath = currentBackupDir + oldName;
                        // If that name is taken, the creation time is tried instead. If that name
                        // also exists, Move throws, the exception is only logged, and the folder
                        // stays where it was.
                        if (Directory.Exists(newPath))
                        {
                            oldName = backupDI.CreationTime.ToString("-yyyyMMdd-HHmmss");
                            newPath = currentBackupDir + oldName;
                        }
                        Directory.Move(currentBackupDir, newPath);
                    }
                    catch (Exception exc)
                    {
                        LogMessager.WriteInfo(string.Format("move device backup folder error before backup!---StackTrace:{0}---Message:{1}", exc.StackTrace, exc.Message));
                    }
                }
            }
            else
                LogMessager.WriteInfo("RenameOldBackupFolder - Not find Backup.");
        }

        /// <summary>
        /// The stored date is used only when Info.plist exists, parses to a dictionary, and has a
        /// non-null Last Backup Date that Convert.ToDateTime accepts. A missing file, another plist
        /// shape or a failed conversion all fall through to the folder's creation time.
        /// </summary>
        public static DateTime GetLastBackupDate(string backupPath)
        {
            string infoPlistFilePath = Path.Combine(backupPath, "Info.plist");
            if (File.Exists(infoPlistFilePath))
            {
                object infoPlistObj = PListReadWrite.readPlist(infoPlistFilePath);
                if (infoPlistObj != null && infoPlistObj is Dictionary<string, object>)
                {
                    Dictionary<string, object> infoPlistDic = infoPlistObj as Dictionary<string, object>;
                    if (infoPlistDic.ContainsKey("Last Backup Date"))
                    {
                        try
                        {
                            object tmpDate = infoPlistDic["Last Backup Date"];
                            if (tmpDate != null)
                                return Convert.ToDateTime(tmpDate);
                        }
                        catch (Exception)
                        {
                            LogMessager.WriteInfo("Convert Last Backup Date Error.");
                        }
                    }
                }
            }
            DirectoryInfo backupFolder = new DirectoryInfo(backupPath);
            return backupFolder.CreationTime;
        }
    }
}

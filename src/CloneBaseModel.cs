/*
 * Holds the settings of one clone or merge run: both backup folders, their iOS version strings,
 * the databases to process, the source device name and the both-iPhone flag.
 */
using System.Collections.Generic;

namespace BackupLibrary
{
    public class CloneBaseModel
    {
        public string SourceBackupPath { get; set; }
        public string TargetBackupPath { get; set; }
        public string SourceIOSVersion { get; set; }
        public string TargetIOSVersion { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so callers can add to it or enumerate it at
        /// once.
        /// </summary>
        public List<BackupDataBaseEnum> SelectedBackupDBs { get; set; } = new List<BackupDataBaseEnum>();
        public bool IsBothIphone { get; set; }
        public string SourceDeviceName { get; set; }
    }
}

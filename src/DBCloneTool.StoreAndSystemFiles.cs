/*
 * Copies three tables of a store database between two SQLite connections, copies system plist
 * files between backup folders, and edits the Manifest.mbdb records of device backups so that
 * their file entries and DataHash values match the files on disk. Each table copy reuses the
 * caller's two command objects and overwrites their CommandText. It clears the target table and
 * inserts every source row inside one transaction on the target connection. Each backup edit
 * follows the same path: read a manifest through the shared mbdb field, change data files named by
 * record key under the backup folder, recompute each touched record's DataHash, then pass the
 * whole list to WriteNewBackupItemMbdbFiles, which swaps in a freshly written manifest.
 */
#region Using...
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using ToolsHelper;
using ToolsHelper.Tool;
using ToolsHelper.Plist;
using ToolsHelper.SysLog;
using System.Diagnostics;
#endregion

namespace BackupLibrary
{
    /**
     * 备份数据库工具类
     * 作用：对备份的数据库进行修改迁移
     * 
    */
    public partial class DBCloneTool
    {
        #region  transfer iTunes_stored2.sqlite functions


        /// <summary>
        /// Copies every row of ZMICROPAYMENTBASE from the source connection into the cleared target
        /// table in one transaction, choosing one of three column sets by minIosVersion. The iOS 8
        /// set serves both the iOS 8 and iOS 9 constants. The iOS 7 set drops
        /// ZSUPPORTSDEFERREDPAYMENT and ZASKPERMISSIONREQUESTIDENTIFIER, and the iOS 6 set also
        /// drops ZAPPLICATIONUSERNAME and both partner columns. Each read list and its insert list
        /// name the same columns in the same order, so a new column must go into both strings of a
        /// pair and be bound in the loop.
        /// </summary>
        private void TransferiTunesstored2ZMICROPAYMENTBASETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // The three date columns are read by ordinal further down, so their positions in this
            // list (ZINSERTDATE at 9, ZORIGINALPURCHASEDATE at 10, ZPURCHASEDATE at 11) must not
            // shift unless those ordinals change with them.
            string sqlRead_ios8 = "SELECT Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE, ZSUPPORTSDEFERREDPAYMENT, ZUSERDSID, ZCLIENT, " +
               "ZCLIENT1, ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, ZAPPLICATIONUSERNAME, " +
               "ZASKPERMISSIONREQUESTIDENTIFIER, ZORIGINALTRANSACTIONIDENTIFIER, ZPARTNERIDENTIFIER, " +
               "ZPARTNERTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA " +
               "FROM ZMICROPAYMENTBASE;";
            string sqlWrite_ios8 =
               "Insert into ZMICROPAYMENTBASE(Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE, ZSUPPORTSDEFERREDPAYMENT, ZUSERDSID, ZCLIENT, ZCLIENT1, " +
               "ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, ZAPPLICATIONUSERNAME, ZASKPERMISSIONREQUESTIDENTIFIER, ZORIGINALTRANSACTIONIDENTIFIER, ZPARTNERIDENTIFIER, " +
               "ZPARTNERTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA)\r\n" +
               "                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZQUANTITY, @ZSTATE, @ZSUPPORTSDEFERREDPAYMENT, @ZUSERDSID, @ZCLIENT, @ZCLIENT1, " +
               "@ZINSERTDATE, @ZORIGINALPURCHASEDATE, @ZPURCHASEDATE, @ZACTIONPARAMS, @ZAPPLICATIONUSERNAME, @ZASKPERMISSIONREQUESTIDENTIFIER, @ZORIGINALTRANSACTIONIDENTIFIER, @ZPARTNERIDENTIFIER, " +
               "@ZPARTNERTRANSACTIONIDENTIFIER, @ZPRODUCTIDENTIFIER, @ZTRANSACTIONIDENTIFIER, @ZERRORDATA, @ZRECEIPTDATA, @ZREQUESTDATA)";

            // Without ZSUPPORTSDEFERREDPAYMENT at ordinal 5, every later column moves down one
            // place: ZINSERTDATE sits at 8, ZORIGINALPURCHASEDATE at 9 and ZPURCHASEDATE at 10.
            string sqlRead_ios7 = "SELECT Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE,  ZUSERDSID, ZCLIENT, " +
               "ZCLIENT1, ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, ZAPPLICATIONUSERNAME, " +
               " ZORIGINALTRANSACTIONIDENTIFIER, ZPARTNERIDENTIFIER, ZPARTNERTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA " +
               "FROM ZMICROPAYMENTBASE;";
            string sqlWrite_ios7 =
               "Insert into ZMICROPAYMENTBASE(Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE,  ZUSERDSID, ZCLIENT, ZCLIENT1, " +
               "ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, ZAPPLICATIONUSERNAME, " +
               " ZORIGINALTRANSACTIONIDENTIFIER, ZPARTNERIDENTIFIER, ZPARTNERTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA )\r\n" +
               "                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZQUANTITY, @ZSTATE,  @ZUSERDSID, @ZCLIENT, @ZCLIENT1, " +
               "@ZINSERTDATE, @ZORIGINALPURCHASEDATE, @ZPURCHASEDATE, @ZACTIONPARAMS, @ZAPPLICATIONUSERNAME, " +
               " @ZORIGINALTRANSACTIONIDENTIFIER, @ZPARTNERIDENTIFIER, @ZPARTNERTRANSACTIONIDENTIFIER, @ZPRODUCTIDENTIFIER, @ZTRANSACTIONIDENTIFIER, @ZERRORDATA, @ZRECEIPTDATA, @ZREQUESTDATA)";

            // The date ordinals are the same as for iOS 7 (8, 9 and 10), because every column
            // dropped here comes after ZACTIONPARAMS.
            string sqlRead_ios6 = "SELECT Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE, ZUSERDSID, ZCLIENT, " +
              "ZCLIENT1, ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, " +
              "ZORIGINALTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA " +
              "FROM ZMICROPAYMENTBASE;";
            string sqlWrite_ios6 =
               "Insert into ZMICROPAYMENTBASE(Z_PK, Z_ENT, Z_OPT, ZQUANTITY, ZSTATE, ZUSERDSID, ZCLIENT, ZCLIENT1, " +
               "ZINSERTDATE, ZORIGINALPURCHASEDATE, ZPURCHASEDATE, ZACTIONPARAMS, " +
               "ZORIGINALTRANSACTIONIDENTIFIER, ZPRODUCTIDENTIFIER, ZTRANSACTIONIDENTIFIER, ZERRORDATA, ZRECEIPTDATA, ZREQUESTDATA)\r\n" +
               "                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZQUANTITY, @ZSTATE, @ZUSERDSID, @ZCLIENT, @ZCLIENT1, " +
               "@ZINSERTDATE, @ZORIGINALPURCHASEDATE, @ZPURCHASEDATE, @ZACTIONPARAMS, " +
                 "@ZORIGINALTRANSACTIONIDENTIFIER, @ZPRODUCTIDENTIFIER, @ZTRANSACTIONIDENTIFIER, @ZERRORDATA, @ZRECEIPTDATA, @ZREQUESTDATA)";


            // Clearing comes first and the insert text is assigned after it, so targetCmd ends up
            // holding the insert statement whatever text ClearTable leaves on the command.
            ClearTable(targetCmd, "ZMICROPAYMENTBASE");

            #region ios versions...
            // These are separate ifs testing exact string equality against the version constants.
            // A minIosVersion equal to none of the four leaves both commands with the text they
            // already had.
            if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sqlRead_ios8;
                targetCmd.CommandText = sqlWrite_ios8;
            }
            if (minIosVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = sqlRead_ios7;
                targetCmd.CommandText = sqlWrite_ios7;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sqlRead_ios6;
                targetCmd.CommandText = sqlWrite_ios6;
            }
            #endregion


            // All inserts run inside one transaction on the target connection and are committed
            // once, after the reader is exhausted. If any read or insert throws, Commit is never
            // reached and disposing the transaction rolls back the rows inserted so far.
            using (System.Data.SQLite.SQLiteTransaction myTransaction = targetCmd.Connection.BeginTransaction())
           
            {
                // The reader runs on the source command's connection while inserts go through
                // targetCmd, so rows stream from one database into the other one at a time.
                using (SQLiteDataReader myReader = sourceCmd.ExecuteReader())
                {


                    while (myReader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", myReader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", myReader["Z_ENT"]);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", myReader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZQUANTITY", myReader["ZQUANTITY"]);
                        targetCmd.Parameters.AddWithValue("@ZSTATE", myReader["ZSTATE"]);

                        targetCmd.Parameters.AddWithValue("@ZUSERDSID", myReader["ZUSERDSID"]);
                        targetCmd.Parameters.AddWithValue("@ZCLIENT", myReader["ZCLIENT"]);
                        targetCmd.Parameters.AddWithValue("@ZCLIENT1", myReader["ZCLIENT1"]);
                        // Dates are read as doubles by ordinal. A NULL or non-numeric column makes
                        // GetDouble throw, the empty catch keeps the value at 0, and any value not
                        // above 0 is then bound as DBNull. For example, a stored 0.0 and a NULL
                        // both become NULL in the target, while 412345678.5 is copied unchanged.
                        double tZinsertdate = 0;
                        try
                        {
                            // Appending ".0" lets a one-part value such as "8" still parse, since
                            // Version needs at least a major and a minor part. At or above the iOS
                            // 8 constant, the extra ZSUPPORTSDEFERREDPAYMENT column puts
                            // ZINSERTDATE at ordinal 9; below it, ZINSERTDATE is at 8.
                            tZinsertdate = new Version(minIosVersion + ".0") >= new Version(MIN_IOS8_VERSION + ".0") ? myReader.GetDouble(9) : myReader.GetDouble(8);
                        }
                        catch
                        {
                        }
                        if (tZinsertdate > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZINSERTDATE", tZinsertdate);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZINSERTDATE", DBNull.Value);
                        }
                        double tZorigpurchdate = 0;
                        try
                        {
                            // The same rule applies one column later: ZORIGINALPURCHASEDATE is
                            // ordinal 10 with the iOS 8 column set and 9 with the other two.
                            tZorigpurchdate = new Version(minIosVersion + ".0") >= new Version(MIN_IOS8_VERSION + ".0") ? myReader.GetDouble(10) : myReader.GetDouble(9);
                        }
                        catch
                        {
                        }
                        if (tZorigpurchdate > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZORIGINALPURCHASEDATE", tZorigpurchdate);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZORIGINALPURCHASEDATE", DBNull.Value);
                        }
                        double tZpurday = 0;
                        try
                        {
                            // ZPURCHASEDATE is ordinal 11 for the iOS 8 and later set and 10 for
                            // the iOS 7 and iOS 6 sets.
                            tZpurday = new Version(minIosVersion + ".0") >= new Version(MIN_IOS8_VERSION + ".0") ? myReader.GetDouble(11) : myReader.GetDouble(10);
                        }
                        catch
                        {
                        }
                        if (tZpurday > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZPURCHASEDATE", tZpurday);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZPURCHASEDATE", DBNull.Value);
                        }

                        targetCmd.Parameters.AddWithValue("@ZACTIONPARAMS", myReader["ZACTIONPARAMS"]);
                        // Columns that exist only in newer schemas are bound only when the chosen
                        // insert statement names them. The nesting mirrors the column sets: iOS 7
                        // and later add the user name and partner columns, and iOS 8 and later
                        // also add the deferred-payment and ask-permission columns.
                        if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@ZAPPLICATIONUSERNAME", myReader["ZAPPLICATIONUSERNAME"]);

                            targetCmd.Parameters.AddWithValue("@ZPARTNERIDENTIFIER", myReader["ZPARTNERIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZPARTNERTRANSACTIONIDENTIFIER", myReader["ZPARTNERTRANSACTIONIDENTIFIER"]);

                            if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS8_VERSION + ".0"))
                            {
                                targetCmd.Parameters.AddWithValue("@ZSUPPORTSDEFERREDPAYMENT", myReader["ZSUPPORTSDEFERREDPAYMENT"]);

                                targetCmd.Parameters.AddWithValue("@ZASKPERMISSIONREQUESTIDENTIFIER", myReader["ZASKPERMISSIONREQUESTIDENTIFIER"]);

                            }
                        }
                        // These columns appear in all three column sets, so they are bound
                        // whatever the version.
                        targetCmd.Parameters.AddWithValue("@ZORIGINALTRANSACTIONIDENTIFIER", myReader["ZORIGINALTRANSACTIONIDENTIFIER"]);

                        targetCmd.Parameters.AddWithValue("@ZPRODUCTIDENTIFIER", myReader["ZPRODUCTIDENTIFIER"]);
                        targetCmd.Parameters.AddWithValue("@ZTRANSACTIONIDENTIFIER", myReader["ZTRANSACTIONIDENTIFIER"]);

                        targetCmd.Parameters.AddWithValue("@ZERRORDATA", myReader["ZERRORDATA"]);
                        targetCmd.Parameters.AddWithValue("@ZRECEIPTDATA", myReader["ZRECEIPTDATA"]);
                        targetCmd.Parameters.AddWithValue("@ZREQUESTDATA", myReader["ZREQUESTDATA"]);
                        // One insert runs per source row, and Z_PK is taken straight from the
                        // source, so the target rows keep the source's key values.
                        targetCmd.ExecuteNonQuery();
                    }

                }
                myTransaction.Commit();
            }

        }

        /// <summary>
        /// Copies every row of Z_PRIMARYKEY from the source into the cleared target table in one
        /// transaction. The same column list serves every iOS version, so minIosVersion does not
        /// change the statements.
        /// </summary>
        private void TransferiTunesstored2Z_PRIMARYKEYTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string sqlRead = "SELECT Z_ENT, Z_NAME, Z_SUPER, Z_MAX FROM Z_PRIMARYKEY;";
            string sqlWrite =
               "Insert into Z_PRIMARYKEY(Z_ENT, Z_NAME, Z_SUPER, Z_MAX )\r\n" +
               "                                    values(@Z_ENT, @Z_NAME, @Z_SUPER, @Z_MAX)";


            ClearTable(targetCmd, "Z_PRIMARYKEY");

            sourceCmd.CommandText = sqlRead;
            targetCmd.CommandText = sqlWrite;

            // This uses the same transaction pattern as the purchase table: one commit after the
            // last row, and no commit if a read or insert throws.
            using (System.Data.SQLite.SQLiteTransaction myTransaction = targetCmd.Connection.BeginTransaction())


            {
                using (SQLiteDataReader myReader = sourceCmd.ExecuteReader())
                {


                    while (myReader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_ENT", myReader["Z_ENT"]);
                        targetCmd.Parameters.AddWithValue("@Z_NAME", myReader["Z_NAME"]);
                        targetCmd.Parameters.AddWithValue("@Z_SUPER", myReader["Z_SUPER"]);
                        // Z_MAX is copied as stored in the source, so the target keeps the
                        // source's value for each entity instead of its own.
                        targetCmd.Parameters.AddWithValue("@Z_MAX", myReader["Z_MAX"]);
                        targetCmd.ExecuteNonQuery();
                    }

                }
                myTransaction.Commit();
            }
        }

        /// <summary>
        /// Copies the Z_METADATA rows into the cleared target table in one transaction, so the
        /// target store carries the source's version, UUID and plist instead of its own.
        /// </summary>
        private void TransferiTunesstored2Z_METADATATable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string sqlRead = "SELECT Z_VERSION, Z_UUID, Z_PLIST FROM Z_METADATA;";
            string sqlWrite =
               "Insert into Z_METADATA(Z_VERSION, Z_UUID,Z_PLIST)\r\n" +
               "                                    values(@Z_VERSION, @Z_UUID ,@Z_PLIST)";


            ClearTable(targetCmd, "Z_METADATA");

            sourceCmd.CommandText = sqlRead;
            targetCmd.CommandText = sqlWrite;

            using (System.Data.SQLite.SQLiteTransaction myTransaction = targetCmd.Connection.BeginTransaction())


            {
                using (SQLiteDataReader myReader = sourceCmd.ExecuteReader())
                {


                    while (myReader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_VERSION", myReader["Z_VERSION"]);
                        targetCmd.Parameters.AddWithValue("@Z_UUID", myReader["Z_UUID"]);
                        // Z_PLIST is passed through exactly as the reader returns it; it is never
                        // parsed or rewritten.
                        targetCmd.Parameters.AddWithValue("@Z_PLIST", myReader["Z_PLIST"]);
                        targetCmd.ExecuteNonQuery();
                    }

                }
                myTransaction.Commit();
            }
        }
        #endregion

        /// <summary>
        /// Replaces six system plist files in the target backup folder with the source backup's
        /// copies, then recomputes the target manifest entries for the names that remain in the
        /// list. Each constant is used both as a file name under each backup folder and as a record
        /// key passed to UpdateTargetBackupItemMBDBFiles. The two version arguments play no part in
        /// what is copied.
        /// </summary>
        private void TransferPlistFiles(string sourceBackupPath, string targetBackupPath, string sourceIOSVersion, string targetIOSVersion)
        {
            var plistFiles = new List<string>();
            plistFiles.Add(PREFERENCES_PLIST_NAME);
            plistFiles.Add(MOBILEGESTALT_PLIST_NAME);
            plistFiles.Add(PROBE_PLIST_NAME); 
            plistFiles.Add(ACCOUNTSEXIST_PLIST_NAME);
            plistFiles.Add(WIFI_PLIST_NAME);
            plistFiles.Add(OSTHERMALSTATUS_PLIST_NAME);
            try
            {
                for (int i = 0; i < plistFiles.Count; i++)
                {
                    string sourcePlistPath = Path.Combine(sourceBackupPath, plistFiles[i]);
                    string targetPlistPath = Path.Combine(targetBackupPath, plistFiles[i]);
                    // The target copy is deleted first because File.Copy without overwrite throws
                    // when the destination exists. If the delete fails, the failure is only
                    // logged, the file stays, and the next check skips the copy for that name
                    // while the name stays in the list.
                    if (File.Exists(targetPlistPath))
                    {
                        try
                        {
                            File.Delete(targetPlistPath);
                        }
                        catch (Exception ex)
                        {
                            LogMessager.WriteInfo("------error------:clone error while copy plist to targetbackup:" + ex.StackTrace.ToString() + ex.Message);
                        }
                    }
                    if (!File.Exists(targetPlistPath))
                    {
                        if (File.Exists(sourcePlistPath))
                            File.Copy(sourcePlistPath, targetPlistPath);
                        else
                        {
                            // A name whose source file is missing is dropped, so its manifest
                            // entry is not recalculated, and i steps back so the element that
                            // slides into slot i is not skipped. For example, with names A, B and
                            // C and B missing at i = 1, B is removed, i becomes 0, the loop raises
                            // it to 1 and C is processed next.
                            plistFiles.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the copy ends the whole loop. Names not yet reached stay in
                // the list, so the manifest update below still recomputes them from whatever files
                // the target folder holds.
                LogMessager.WriteInfo("----error----:copy system plist to device error." + ex.StackTrace.ToString() + ex.Message);
            }
            // This runs whether or not the copy loop failed, so the target manifest is rewritten
            // once per call.
            UpdateTargetBackupItemMBDBFiles(targetBackupPath, plistFiles);
        }

        /// <summary>
        /// 更新目标BackUp下的旧照片相关记录至新的备份中
        /// </summary>
        /// <param name="sourceBackupPath">待恢复的BackUp</param>
        /// <param name="targetBackupPath">目标机器的Backup</param>
        /// <param name="toDeviceType">目标机器的类型，0.为正常的iPad设备(iPad3,iPad4,iPad5);1.为iPhone设备（iPhone4~iPhone6）；2.为旧的iPad（iPad1,iPad2）</param>
        /// <param name="isSelect">是否选中照片，true为选择了照片，false为未选择或者没有选择照片项</param>
        public void UpdateCameraRollBackupData(string sourceBackupPath, string targetBackupPath, int toDeviceType, bool isSelect)
        {
            // The update runs in two cases: photos are selected and the target type is 1 or 2, or
            // photos are not selected and the target type is 0. In every other case, including any
            // other type value, both backups are left untouched.
            bool bToUpdate = false;
            if (isSelect)
            {
                if (toDeviceType == 1 || toDeviceType == 2)//转出来到Phone/旧iPad需要替换新照片，否则报错
                    bToUpdate = true;
            }
            else
            {
                if (toDeviceType == 0)//刚好相反，手机转Pad时需要处理，否则报错
                    bToUpdate = true;
            }
            if (bToUpdate)
            {
                List<MBFileRecord> sourceMBFileRecords = null;
                List<MBFileRecord> targetBackupRecords = null;
                // The target backup's CameraRollDomain entries with a non-empty Path are the
                // records that will move into the backup at sourceBackupPath. An empty or
                // unreadable target manifest leaves targetBackupRecords null, and the method then
                // only strips the source's camera roll files.
                List<MBFileRecord> targetMBFileRecords = mbdb.ReadMBDB(targetBackupPath);
                if (targetMBFileRecords != null && targetMBFileRecords.Count > 0)
                {
                    targetBackupRecords = targetMBFileRecords.FindAll(new Predicate<MBFileRecord>(t => { return t.Domain == "CameraRollDomain" && !string.IsNullOrEmpty(t.Path); }));
                }
                // Unlike the target, an empty or unreadable source manifest stops the method
                // before any file is deleted.
                List<MBFileRecord> cloneBackupMBFileRecords = mbdb.ReadMBDB(sourceBackupPath);
                if (cloneBackupMBFileRecords == null || cloneBackupMBFileRecords.Count == 0)
                {
                    LogMessager.WriteInfo("read source manifest file failed!");
                    return;
                }
                sourceMBFileRecords = cloneBackupMBFileRecords.FindAll(new Predicate<MBFileRecord>(t => { return t.Domain == "CameraRollDomain"; }));
                MBFileRecord cameraRecord = null;
                // Every CameraRollDomain entry with a Path loses both its data file, named by its
                // key under the backup folder, and its manifest record. An entry with an empty
                // Path is kept as the insertion point; if there are several, the last one wins.
                // Records are removed from cloneBackupMBFileRecords, not from the list being
                // looped over, so the index i stays valid.
                for (int i = 0; i < sourceMBFileRecords.Count; i++)
                {
                    MBFileRecord tmp = sourceMBFileRecords[i];
                    if (string.IsNullOrEmpty(tmp.Path))
                    {
                        cameraRecord = tmp;
                        continue;
                    }
                    string tmpPath = Path.Combine(sourceBackupPath, tmp.key);
                    if (File.Exists(tmpPath))
                        File.Delete(tmpPath);
                    cloneBackupMBFileRecords.Remove(tmp);
                }
                if (targetBackupRecords != null && targetBackupRecords.Count > 0)
                {
                    // The target entries are placed in Path order directly after the domain's
                    // empty-Path entry, so they sit together in the rewritten manifest. When that
                    // entry is not in the list, they are appended at the end instead.
                    IEnumerable<MBFileRecord> sortRecords = targetBackupRecords.OrderBy(t => t.Path);
                    int cameraRecordIndex = cloneBackupMBFileRecords.IndexOf(cameraRecord);
                    if (cameraRecordIndex >= 0)
                        cloneBackupMBFileRecords.InsertRange(cameraRecordIndex + 1, sortRecords);
                    else
                        cloneBackupMBFileRecords.AddRange(sortRecords);
                    // Each data file is copied under the same key into the folder at
                    // sourceBackupPath, replacing any file of that name, so the inserted records
                    // point at files that exist there. A record whose target file is missing is
                    // still added to the manifest, but without a file.
                    foreach (var item in targetBackupRecords)
                    {
                        string toCopyFile = Path.Combine(targetBackupPath, item.key);
                        if (File.Exists(toCopyFile))
                        {
                            string clonePath = Path.Combine(sourceBackupPath, item.key);
                            if (File.Exists(clonePath))
                                File.Delete(clonePath);
                            File.Copy(toCopyFile, clonePath);
                        }
                    }
                }
                // The manifest at sourceBackupPath is rewritten from the edited list; only then do
                // the removed and inserted entries take effect.
                WriteNewBackupItemMbdbFiles(cloneBackupMBFileRecords, sourceBackupPath);
            }
        }

        /// <summary>
        /// 更新处理备份关于设备系统项变更，防止记录参数残留(需要调用该方法接口层已实现处理系统相关记录项，复制前放弃调用其他接口处理)
        /// </summary>
        /// <param name="restoreBackupPath">待恢复更新的BackUp</param>
        /// <param name="targetBackupPath">目标机器的BackUp</param>
        /// <param name="updateDeviceName">设备名称需要更新</param>
        private void UpdateDeviceSystemRecord(string restoreBackupPath, string targetBackupPath, string updateDeviceName)
        {
            // Files flow from the backup at targetBackupPath into the one at restoreBackupPath.
            // Each matched file in the restore backup is overwritten with the target's copy, and
            // its record's DataHash is recomputed. Only the restore backup's manifest is rewritten
            // at the end. If either manifest reads as null or empty, the method logs and returns
            // before changing anything.
            List<MBFileRecord> targetMBFileRecords = mbdb.ReadMBDB(targetBackupPath);
            List<MBFileRecord> cloneBackupMBFileRecords = mbdb.ReadMBDB(restoreBackupPath);
            if (targetMBFileRecords == null || targetMBFileRecords.Count == 0)
            {
                LogMessager.WriteInfo("read target manifest file failed!");
                return;
            }
            if (cloneBackupMBFileRecords == null || cloneBackupMBFileRecords.Count == 0)
            {
                LogMessager.WriteInfo("read source manifest file failed!");
                return;
            }
            // The device-name plist is matched by domain and Path suffix. The new name is written
            // only when UserAssignedDeviceName already exists in a dictionary root, and the file
            // is then recreated as a binary plist whatever its previous format. A root without
            // that key, or a root that is not a dictionary, leaves both the file and its record
            // unchanged.
            MBFileRecord mbDeviceNameRecord = cloneBackupMBFileRecords.Find(new Predicate<MBFileRecord>(t => { return t.Domain == "SystemPreferencesDomain" && t.Path.EndsWith("com.apple.mobilegestalt.plist"); }));
            if (mbDeviceNameRecord != null)
            {
                string toUpdateFilePath = Path.Combine(restoreBackupPath, mbDeviceNameRecord.key);
                if (File.Exists(toUpdateFilePath))
                {
                    object obj = PListReadWrite.readPlist(toUpdateFilePath);
                    if (obj != null && obj is Dictionary<string, object>)
                    {
                        Dictionary<string, object> resultDic = obj as Dictionary<string, object>;
                        if (resultDic.ContainsKey("UserAssignedDeviceName"))
                        {
                            resultDic["UserAssignedDeviceName"] = updateDeviceName;
                            // The old file is deleted before writing so writeBinary creates it
                            // fresh. The hash is recomputed only if the file exists afterwards;
                            // otherwise the record keeps its previous DataHash.
                            File.Delete(toUpdateFilePath);
                            PListReadWrite.writeBinary(resultDic, toUpdateFilePath);
                            if (File.Exists(toUpdateFilePath))
                                mbDeviceNameRecord.DataHash = mbdb.UpdateMBDBContentFileInfo(toUpdateFilePath, mbDeviceNameRecord);
                        }
                    }
                }
            }

            // Matching uses EndsWith on Path within SystemPreferencesDomain and takes the first
            // match in each manifest. A file is replaced only when both backups list it and the
            // target folder holds its data file; otherwise that name is skipped.
            string[] plistFiles = new string[] { "preferences.plist", "OSThermalStatus.plist", "com.apple.wifi.plist", "com.apple.accounts.exists.plist", "com.apple.captive.probe.plist" };
            for (int i = 0, j = plistFiles.Length; i < j; i++)
            {
                string tmp = plistFiles[i];
                MBFileRecord targetMbFile = targetMBFileRecords.Find(t => { return t.Domain == "SystemPreferencesDomain" && t.Path.EndsWith(tmp); });
                MBFileRecord needChangeToMbFile = cloneBackupMBFileRecords.Find(t => { return t.Domain == "SystemPreferencesDomain" && t.Path.EndsWith(tmp); });
                if (needChangeToMbFile != null && targetMbFile != null)
                {
                    string tempToChangedFile = Path.Combine(restoreBackupPath, needChangeToMbFile.key);
                    string sourceMbFilePath = Path.Combine(targetBackupPath, targetMbFile.key);
                    if (File.Exists(sourceMbFilePath))
                    {
                        if (File.Exists(tempToChangedFile))
                            File.Delete(tempToChangedFile);
                        // FileInfo.CopyTo without overwrite needs the destination to be absent,
                        // which is why the existing file is deleted just before.
                        FileInfo fileInfo = new FileInfo(sourceMbFilePath);
                        fileInfo.CopyTo(tempToChangedFile);
                        if (File.Exists(tempToChangedFile))
                        {
                            needChangeToMbFile.DataHash = mbdb.UpdateMBDBContentFileInfo(tempToChangedFile, needChangeToMbFile);
                        }
                    }
                }
            }

            // These names are compared with Path.GetFileName(t.Path) for an exact match, so a file
            // of that name in any HomeDomain subfolder matches. It also means IconState.plist does
            // not hit DesiredIconState.plist, as a suffix test would.
            string[] HomeDomainFiles = new string[] { "OriginalLockBackground.cpbitmap", "LockoutStateJournal.plist", "LockBackgroundThumbnail.jpg", "LockBackground.cpbitmap", "IconState.plist" };
            for (int i = 0, j = HomeDomainFiles.Length; i < j; i++)
            {
                string tmp = HomeDomainFiles[i];
                MBFileRecord targetMbFile = targetMBFileRecords.Find(t => { return t.Domain == "HomeDomain" && Path.GetFileName(t.Path) == tmp; });
                MBFileRecord needChangeToMbFile = cloneBackupMBFileRecords.Find(t => { return t.Domain == "HomeDomain" && Path.GetFileName(t.Path) == tmp; });
                if (needChangeToMbFile != null && targetMbFile != null)
                {
                    string toUpdatedFile = Path.Combine(restoreBackupPath, needChangeToMbFile.key);
                    string sourceMbFilePath = Path.Combine(targetBackupPath, targetMbFile.key);
                    if (File.Exists(sourceMbFilePath))
                    {
                        if (File.Exists(toUpdatedFile))
                            File.Delete(toUpdatedFile);
                        FileInfo fileInfo = new FileInfo(sourceMbFilePath);
                        fileInfo.CopyTo(toUpdatedFile);
                        if (File.Exists(toUpdatedFile))
                        {
                            needChangeToMbFile.DataHash = mbdb.UpdateMBDBContentFileInfo(toUpdatedFile, needChangeToMbFile);
                        }
                    }
                }
            }
            //单独处理DesiredIconState.plist文件，防止存在IconState.plist，未存在DesiredIconState.plist
            MBFileRecord sourceDesiredIconRecord = targetMBFileRecords.Find(new Predicate<MBFileRecord>(t => { return t.Domain == "HomeDomain" && t.Path.Contains("DesiredIconState.plist"); }));
            // Despite its name, sourceDesiredIconRecord comes from the target manifest. When it is
            // missing but the restore backup has DesiredIconState.plist, that file is rebuilt from
            // the target's IconState.plist. When it is present, the target's file is copied over
            // directly, as with the other HomeDomain files.
            if (sourceDesiredIconRecord == null)
            {
                MBFileRecord toUpdatedDesiredIconRecord = cloneBackupMBFileRecords.Find(new Predicate<MBFileRecord>(t => { return t.Domain == "HomeDomain" && t.Path.Contains("DesiredIconState.plist"); }));
                if (toUpdatedDesiredIconRecord != null)
                {
                    // Contains("IconState.plist") would also match DesiredIconState.plist. This
                    // branch runs only when no target path contains DesiredIconState.plist,
                    // though, so any match found here is some other IconState.plist path.
                    MBFileRecord sourceIconStateRecord = targetMBFileRecords.Find(new Predicate<MBFileRecord>(t => { return t.Domain == "HomeDomain" && t.Path.Contains("IconState.plist"); }));
                    string sourceIconStateFile = sourceIconStateRecord == null ? null : Path.Combine(targetBackupPath, sourceIconStateRecord.key);
                    // File.Exists returns false for a null path, so a missing IconState record
                    // skips the rebuild without a separate null check.
                    if (File.Exists(sourceIconStateFile))
                    {
                        object sourceIconStateObj = PListReadWrite.readPlist(sourceIconStateFile);
                        string toUpdatedDesiredIconFile = Path.Combine(restoreBackupPath, toUpdatedDesiredIconRecord.key);
                        if (File.Exists(toUpdatedDesiredIconFile))
                        {
                            try
                            {
                                // The content is staged as a binary plist under the app temp
                                // folder, named by the record key. The backup file is deleted only
                                // after that staged file exists. Any exception in this block is
                                // logged and not rethrown.
                                string dirPath = CommonTools.GetAppDataTempPath();
                                dirPath = Path.Combine(dirPath, toUpdatedDesiredIconRecord.key);
                                if (File.Exists(dirPath))
                                {
                                    File.Delete(dirPath);
                                }
                                PListReadWrite.writeBinary(sourceIconStateObj, dirPath);
                                if (File.Exists(dirPath))
                                {
                                    File.Delete(toUpdatedDesiredIconFile);
                                    FileInfo fileInfo = new FileInfo(dirPath);
                                    fileInfo.CopyTo(toUpdatedDesiredIconFile);
                                    toUpdatedDesiredIconRecord.DataHash = mbdb.UpdateMBDBContentFileInfo(toUpdatedDesiredIconFile, toUpdatedDesiredIconRecord);
                                }
                            }
                            catch (Exception ex)
                            {
                                LogMessager.WriteInfo("Update DesiredIconState.plist Exception. Error Message:" + ex.Message);
                            }
                        }
                    }
                }
            }
            else
            {
                // Here the target has its own DesiredIconState.plist, so that file is copied over
                // the restore backup's file byte for byte, without going through the plist reader.
                MBFileRecord toUpdatedDesiredIconRecord = cloneBackupMBFileRecords.Find(new Predicate<MBFileRecord>(t => { return t.Domain == "HomeDomain" && t.Path.Contains("DesiredIconState.plist"); }));
                if (toUpdatedDesiredIconRecord != null)
                {
                    string toUpdatedDesiredIconFile = Path.Combine(restoreBackupPath, toUpdatedDesiredIconRecord.key);
                    string sourceDesiredIconFile = Path.Combine(targetBackupPath, sourceDesiredIconRecord.key);
                    if (File.Exists(sourceDesiredIconFile))
                    {
                        if (File.Exists(toUpdatedDesiredIconFile))
                            File.Delete(toUpdatedDesiredIconFile);
                        FileInfo fileInfo = new FileInfo(sourceDesiredIconFile);
                        fileInfo.CopyTo(toUpdatedDesiredIconFile);
                        if (File.Exists(toUpdatedDesiredIconFile))
                        {
                            toUpdatedDesiredIconRecord.DataHash = mbdb.UpdateMBDBContentFileInfo(toUpdatedDesiredIconFile, toUpdatedDesiredIconRecord);
                        }
                    }
                }
            }
            // This is the same exact-file-name copy as the earlier HomeDomain list, applied to
            // settings and parameter plists. Names missing from either manifest, or whose target
            // data file is absent, are skipped.
            string[] HomeDomainFilesPath = new string[] { "UserSettings.plist", "LockdownParameters.plist", "EffectiveUserSettings.plist", "AppAccessibilityParameters.plist" };
            for (int i = 0, j = HomeDomainFilesPath.Length; i < j; i++)
            {
                string tmp = HomeDomainFilesPath[i];
                MBFileRecord sourceMbFile = targetMBFileRecords.Find(t => { return t.Domain == "HomeDomain" && Path.GetFileName(t.Path) == tmp; });
                MBFileRecord needChangeToMbFile = cloneBackupMBFileRecords.Find(t => { return t.Domain == "HomeDomain" && Path.GetFileName(t.Path) == tmp; });
                if (needChangeToMbFile != null && sourceMbFile != null)
                {
                    string toUpdatedFile = Path.Combine(restoreBackupPath, needChangeToMbFile.key);
                    string sourceMbFilePath = Path.Combine(targetBackupPath, sourceMbFile.key);
                    if (File.Exists(sourceMbFilePath))
                    {
                        if (File.Exists(toUpdatedFile))
                            File.Delete(toUpdatedFile);
                        FileInfo fileInfo = new FileInfo(sourceMbFilePath);
                        fileInfo.CopyTo(toUpdatedFile);
                        if (File.Exists(toUpdatedFile))
                        {
                            needChangeToMbFile.DataHash = mbdb.UpdateMBDBContentFileInfo(toUpdatedFile, needChangeToMbFile);
                        }
                    }
                }
            }
            // The restore backup's manifest is rewritten once, carrying every DataHash changed
            // above. The target backup's manifest is left as it was read.
            WriteNewBackupItemMbdbFiles(cloneBackupMBFileRecords, restoreBackupPath);
        }

        /// <summary>
        /// This wrapper refreshes the manifest entry for a single key by passing a one-element
        /// list.
        /// </summary>
        private void UpdateTargetBackupItemMBDBFile(string targetBackupPath, string dbKey)
        {
            UpdateTargetBackupItemMBDBFiles(targetBackupPath, new List<string> { dbKey });
        }

        /// <summary>
        /// Reads the manifest at targetBackupPath and recomputes DataHash for each record whose key
        /// is in dbKeys and whose data file exists, then rewrites the manifest with all records.
        /// Keys not present in the manifest are ignored, and a record whose file is missing keeps
        /// its old hash.
        /// </summary>
        private void UpdateTargetBackupItemMBDBFiles(string targetBackupPath, List<string> dbKeys)
        {
            List<MBFileRecord> listMBRecord = mbdb.ReadMBDB(targetBackupPath);
            foreach (MBFileRecord tmpModel in listMBRecord.FindAll(p => dbKeys.Contains(p.key)))
            {
                string backupItemPath = Path.Combine(targetBackupPath, tmpModel.key);
                if (File.Exists(backupItemPath))
                    tmpModel.DataHash = mbdb.UpdateMBDBContentFileInfo(backupItemPath, tmpModel);
            }
            WriteNewBackupItemMbdbFiles(listMBRecord, targetBackupPath);
        }

        /// <summary>
        /// 写入修改后的Manifest.mbdb文件
        /// </summary>
        private void WriteNewBackupItemMbdbFiles(List<MBFileRecord> targetMbFileRecords, string targetBackupItemFolder)
        {
            // The new manifest is first written under a free temporary name and then swapped in:
            // the current Manifest.mbdb moves to a free copy name and the temporary file takes its
            // place. For example, with Manifest.mbdb and Manifest-1.mbdb present, the loop tries
            // Manifest-1 (taken) and settles on Manifest-2.mbdb.
            string tempMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest.mbdb");
            int i = 1;
            while (File.Exists(tempMbFilePath))
            {
                tempMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest-" + i.ToString() + ".mbdb");
                i++;
            }
            string mbFilePath = Path.Combine(targetBackupItemFolder, "Manifest.mbdb");
            // WriteMBDB receives both the current manifest path and the temporary path, and the
            // swap below treats the temporary path as holding the finished manifest.
            mbdb.WriteMBDB(targetMbFileRecords, mbFilePath, tempMbFilePath);

            // Earlier manifests are kept rather than deleted. The first replaced manifest becomes
            // Manifest-Copy.mbdb and later ones become Manifest-copy-1.mbdb, Manifest-copy-2.mbdb
            // and so on, so the folder gains one copy per call.
            string oldMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest-Copy.mbdb");
            int k = 1;
            while (File.Exists(oldMbFilePath))
            {
                oldMbFilePath = Path.Combine(targetBackupItemFolder, "Manifest-copy-" + k.ToString() + ".mbdb");
                k++;
            }
            // File.Move refuses an existing destination, so the current manifest must be moved
            // aside before the temporary file can take its name. If the second move throws an
            // IOException after the first one succeeded, Manifest.mbdb is missing and the old
            // manifest is moved back. Other exception types are not caught here.
            try
            {
                File.Move(mbFilePath, oldMbFilePath);
                File.Move(tempMbFilePath, mbFilePath);
            }
            catch (IOException ex)
            {
                LogMessager.WriteInfo("move MBFile.mbdb fail" + ex.StackTrace.ToString() + ex.Message);
                if (!File.Exists(mbFilePath))
                    File.Move(oldMbFilePath, mbFilePath);
            }
        }

        /// <summary>
        /// 更新给定的备份MBFile的DataHash值校验值，防止有修改,backup数据后需要通过该方法进行校验处理
        /// </summary>
        private void UpdateAddedBackupFileRecord(string targetBackupItemFolder, List<MBFileRecord> allDirtyMBFiles)
        {
            // Recomputes DataHash for each given record from the file named by its key under
            // targetBackupItemFolder, changing only the in-memory records. The manifest on disk
            // changes only when the caller later passes a list holding these records to
            // WriteNewBackupItemMbdbFiles. A null or empty list does nothing, and no existence
            // check is made before each update.
            if (allDirtyMBFiles != null && allDirtyMBFiles.Count > 0)
            {
                foreach (var item in allDirtyMBFiles)
                {
                    string mediaFilePath = Path.Combine(targetBackupItemFolder, item.key);
                    item.DataHash = mbdb.UpdateMBDBContentFileInfo(mediaFilePath, item);
                }
            }
        }
    }
}

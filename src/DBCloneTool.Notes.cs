/*
 * Copies the note tables of one SQLite note database into another, one table at a time, through
 * two commands: sourceCmd reads rows and targetCmd clears the target table, looks up values the
 * target already holds and inserts each row. Each transfer empties its target table first. It then
 * runs all inserts inside one transaction on the target connection and commits at the end. Where a
 * table has a Z_ENT column, the value comes from the target's own Z_PRIMARYKEY by entity name, not
 * from the source row. ZNOTE also picks its column set from the minimum iOS version, rewrites the
 * store key and counts row failures instead of stopping.
 */
using System;
using System.Data;
using System.Data.SQLite;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    /// <summary>
    /// 主要针对各种版本Cloud数据库典型克隆，传输，共享功能
    /// </summary>
    public partial class DBCloneTool
    {
        #region private method

        /// <summary>
        /// Rebuilds ZNOTECHANGE from the source rows, copying every column except Z_ENT, which gets
        /// the target's entity number for 'NoteChange'. ZSTORE is copied exactly as the source
        /// holds it, unlike in TransferZNOTE.
        /// </summary>
        private void TransferZNOTECHANGETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZNOTECHANGE table");
            ClearTable(targetCmd, "ZNOTECHANGE");

            // The lookup must run before CommandText is replaced by the insert below, since both
            // use targetCmd. If no row matches, ExecuteScalar returns null and that same value is
            // bound for every inserted row.
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteChange'";
            object entObj = targetCmd.ExecuteScalar();

            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT, Z_OPT, ZCHANGETYPE, ZSTORE, ZNOTEINTEGERIDS, ZNOTESERVERIDS, ZNOTESERVERINTIDS FROM ZNOTECHANGE;";
            targetCmd.CommandText = @"insert into ZNOTECHANGE(Z_PK, Z_ENT, Z_OPT, ZCHANGETYPE, ZSTORE, ZNOTEINTEGERIDS, ZNOTESERVERIDS, ZNOTESERVERINTIDS) " +
                "values(@Z_PK, @Z_ENT, @Z_OPT, @ZCHANGETYPE, @ZSTORE, @ZNOTEINTEGERIDS, @ZNOTESERVERIDS, @ZNOTESERVERINTIDS )";

            // An exception from the reader or from an insert leaves the using block before Commit,
            // and disposing an uncommitted transaction rolls back the rows inserted so far.
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        // The source Z_ENT is selected but this binding uses the target's number,
                        // so the copied rows agree with the target's own entity table.
                        targetCmd.Parameters.AddWithValue("@Z_ENT", entObj);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZCHANGETYPE", reader["ZCHANGETYPE"]);
                        targetCmd.Parameters.AddWithValue("@ZSTORE", reader["ZSTORE"]);
                        targetCmd.Parameters.AddWithValue("@ZNOTEINTEGERIDS", reader["ZNOTEINTEGERIDS"]);
                        targetCmd.Parameters.AddWithValue("@ZNOTESERVERIDS", reader["ZNOTESERVERIDS"]);
                        targetCmd.Parameters.AddWithValue("@ZNOTESERVERINTIDS", reader["ZNOTESERVERINTIDS"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Rebuilds ZNOTEBODY with the same clear, lookup, read and insert order as
        /// TransferZNOTECHANGETable. ZOWNER keeps the source value, so it lines up with ZNOTE only
        /// because TransferZNOTE copies each note's Z_PK unchanged.
        /// </summary>
        private void TransferZNOTEBODYTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZNOTEBODY table");
            ClearTable(targetCmd, "ZNOTEBODY");

            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteBody'";
            object entObj = targetCmd.ExecuteScalar();

            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT, Z_OPT, ZOWNER, ZCONTENT, ZEXTERNALCONTENTREF, ZEXTERNALREPRESENTATION FROM ZNOTEBODY;";

            targetCmd.CommandText = @"insert into ZNOTEBODY(Z_PK, Z_ENT, Z_OPT, ZOWNER, ZCONTENT, ZEXTERNALCONTENTREF, ZEXTERNALREPRESENTATION)
                values(@Z_PK, @Z_ENT, @Z_OPT, @ZOWNER, @ZCONTENT, @ZEXTERNALCONTENTREF, @ZEXTERNALREPRESENTATION )";

            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", entObj);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZOWNER", reader["ZOWNER"]);
                        targetCmd.Parameters.AddWithValue("@ZCONTENT", reader["ZCONTENT"]);
                        targetCmd.Parameters.AddWithValue("@ZEXTERNALCONTENTREF", reader["ZEXTERNALCONTENTREF"]);
                        targetCmd.Parameters.AddWithValue("@ZEXTERNALREPRESENTATION", reader["ZEXTERNALREPRESENTATION"]);

                        // An exception from a row insert propagates and aborts the whole table
                        // here, unlike TransferZNOTE, where each failing insert is only counted.
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Rebuilds ZNOTE and reports through success and failed how many inserts succeeded and how
        /// many threw. Both counters are reset to zero first, so the caller gets this table's
        /// counts only. The column list depends on minIosVersion, ZSTORE is replaced by the
        /// target's local store key, and both dates are checked before binding.
        /// </summary>
        private void TransferZNOTE(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion, ref int success, ref int failed)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZNOTE table");
            success = 0;
            failed = 0;

            //清空原来表数据
            ClearTable(targetCmd, "ZNOTE");

            // The list used for the IOS7, IOS8 and IOS9 constants includes
            // ZEXTERNALSEQUENCENUMBER, which puts ZCREATIONDATE at ordinal 13 and
            // ZMODIFICATIONDATE at 14. ZAUTHOR is selected but has no place in the insert.
            string version7_9_SelectSql = "SELECT Z_PK, Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSEQUENCENUMBER, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZAUTHOR, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE FROM ZNOTE";
            string version7_9_InsertSql = @"insert into ZNOTE(Z_PK, Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS, ZEXTERNALSEQUENCENUMBER, ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE,ZGUID, ZSERVERID, ZSUMMARY, ZTITLE)
                                        values(@Z_PK, @Z_ENT, @Z_OPT, @ZCONTAINSCJK, @ZCONTENTTYPE, @ZDELETEDFLAG, @ZEXTERNALFLAGS, @ZEXTERNALSEQUENCENUMBER, @ZEXTERNALSERVERINTID,
                                        @ZINTEGERID, @ZISBOOKKEEPINGENTRY, @ZBODY, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE,@ZGUID, @ZSERVERID, @ZSUMMARY, @ZTITLE )";


            // The version 6 list drops ZEXTERNALSEQUENCENUMBER, so every later column moves left
            // by one: ZCREATIONDATE is ordinal 12 and ZMODIFICATIONDATE 13.
            string version6SelectSql = "SELECT Z_PK, Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS,  ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE,ZMODIFICATIONDATE, ZAUTHOR, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE FROM ZNOTE;";
            string version6InsertSql = @"insert into ZNOTE(Z_PK, Z_ENT, Z_OPT, ZCONTAINSCJK, ZCONTENTTYPE, ZDELETEDFLAG, ZEXTERNALFLAGS,  ZEXTERNALSERVERINTID, ZINTEGERID, ZISBOOKKEEPINGENTRY, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE, ZGUID, ZSERVERID, ZSUMMARY, ZTITLE)
                                        values(@Z_PK, @Z_ENT, @Z_OPT, @ZCONTAINSCJK, @ZCONTENTTYPE, @ZDELETEDFLAG, @ZEXTERNALFLAGS,  @ZEXTERNALSERVERINTID,
                                        @ZINTEGERID, @ZISBOOKKEEPINGENTRY, @ZBODY, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE, @ZGUID, @ZSERVERID, @ZSUMMARY, @ZTITLE )";

            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='Note'";
            object entObj = targetCmd.ExecuteScalar();
            // Every copied note is attached to the target's own store row named LOCAL_NOTES_STORE,
            // whatever ZSTORE it had in the source.
            targetCmd.CommandText = "select Z_PK from ZSTORE where ZNAME='LOCAL_NOTES_STORE'";
            object localStore = targetCmd.ExecuteScalar();
            // Only the four constants compared here set the select and insert text, so
            // minIosVersion must equal one of them for the commands to match this table.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = version7_9_SelectSql;
                targetCmd.CommandText = version7_9_InsertSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = version6SelectSql;
                targetCmd.CommandText = version6InsertSql;
            }

            // Inserts share one transaction on the target connection while the reader stays open
            // on the source command, so each row is read and written in the same pass.
            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", entObj);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZCONTAINSCJK", reader["ZCONTAINSCJK"]);
                        targetCmd.Parameters.AddWithValue("@ZCONTENTTYPE", reader["ZCONTENTTYPE"]);
                        targetCmd.Parameters.AddWithValue("@ZDELETEDFLAG", reader["ZDELETEDFLAG"]);
                        targetCmd.Parameters.AddWithValue("@ZEXTERNALFLAGS", reader["ZEXTERNALFLAGS"]);
                        // The sequence number is bound only when the IOS7 to IOS9 select supplied
                        // that column. The version 6 insert has no placeholder for it.
                        if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                        {
                            targetCmd.Parameters.AddWithValue("@ZEXTERNALSEQUENCENUMBER", reader["ZEXTERNALSEQUENCENUMBER"]);
                        }
                        targetCmd.Parameters.AddWithValue("@ZEXTERNALSERVERINTID", reader["ZEXTERNALSERVERINTID"]);
                        targetCmd.Parameters.AddWithValue("@ZINTEGERID", reader["ZINTEGERID"]);
                        targetCmd.Parameters.AddWithValue("@ZISBOOKKEEPINGENTRY", reader["ZISBOOKKEEPINGENTRY"]);
                        targetCmd.Parameters.AddWithValue("@ZBODY", reader["ZBODY"]);
                        targetCmd.Parameters.AddWithValue("@ZSTORE", localStore);
                        // column is the ordinal of ZCREATIONDATE in the chosen select, and column
                        // + 1 is ZMODIFICATIONDATE. For the IOS7 to IOS9 list, ordinals 0 to 12
                        // run from Z_PK through ZSTORE, so the creation date is 13.
                        int column = 0;
                        if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                        {
                            column = 13;
                        }
                        if (minIosVersion == MIN_IOS6_VERSION)
                        {
                            column = 12;
                        }

                        // If GetDouble throws for whatever the field holds, the empty catch leaves
                        // cdate at 0 and the row is still copied. Any value not above 0 is then
                        // bound as NULL. For example, a stored 0, a negative number or an
                        // unreadable field all become NULL, while a positive value is copied as it
                        // stands.
                        double cdate = 0;
                        try
                        {
                            cdate = reader.GetDouble(column);
                        }
                        catch { }
                        if (cdate > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", cdate);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", DBNull.Value);
                        }

                        // The modification date follows the same rule, one ordinal after the
                        // creation date.
                        double mdate = 0;
                        try
                        {
                            mdate = reader.GetDouble(column + 1);
                        }
                        catch { }
                        if (mdate > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", mdate);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", DBNull.Value);
                        }

                        targetCmd.Parameters.AddWithValue("@ZGUID", reader["ZGUID"]);
                        targetCmd.Parameters.AddWithValue("@ZSERVERID", reader["ZSERVERID"]);
                        targetCmd.Parameters.AddWithValue("@ZSUMMARY", reader["ZSUMMARY"]);
                        targetCmd.Parameters.AddWithValue("@ZTITLE", reader["ZTITLE"]);
                        // A failing insert is counted in failed and the loop moves on, so one bad
                        // row neither stops the copy nor undoes earlier rows. The commit keeps
                        // every row that succeeded, but an error from the reader itself still
                        // propagates.
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                            success++;
                        }
                        catch
                        {
                            failed++;
                        }
                    }
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Rebuilds ZNEXTID from the source, keeping each row's Z_PK, Z_OPT and ZCOUNTER and using
        /// the target's entity number for 'NextId'.
        /// </summary>
        private void TransferZNEXTID(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZNEXTID table");
            //清空原来表
            targetCmd.CommandText = "delete from ZNEXTID";
            // The delete runs before the transaction below begins, so if an insert later fails,
            // the rollback leaves ZNEXTID empty rather than restoring the old rows.
            targetCmd.ExecuteNonQuery();

            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NextId' ";
            object entObj = targetCmd.ExecuteScalar();

            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT, Z_OPT, ZCOUNTER FROM ZNEXTID;";
            targetCmd.CommandText = @"insert into ZNEXTID (Z_PK, Z_ENT, Z_OPT, ZCOUNTER)" +
               "values(@Z_PK, @Z_ENT, @Z_OPT, @ZCOUNTER )";

            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        // Convert.ToInt32 turns a missing lookup result (null) into 0 and narrows
                        // SQLite's 64-bit integer to int. ZNOTE, ZNOTEBODY and ZNOTECHANGE bind
                        // the raw scalar instead.
                        targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(entObj));
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZCOUNTER", reader["ZCOUNTER"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Copies both key columns of Z_12NOTES verbatim with no entity lookup. The pairs stay
        /// consistent only because the related tables keep their source primary keys.
        /// </summary>
        private void Transfer12NOTESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note Z_12NOTES table");
            ClearTable(targetCmd, "Z_12NOTES");
            sourceCmd.CommandText = "SELECT Z_12FOLDERS, Z_9NOTES FROM Z_12NOTES";
            targetCmd.CommandText = @"insert into Z_12NOTES (Z_12FOLDERS, Z_9NOTES)" +
                "values(@Z_12FOLDERS, @Z_9NOTES)";

            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction()) //开启一个事务， 加快处理速度
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_12FOLDERS", reader["Z_12FOLDERS"]);
                        targetCmd.Parameters.AddWithValue("@Z_9NOTES", reader["Z_9NOTES"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }
        }
        /// <summary>
        /// Copies both key columns of Z_4PREVIEWIMAGES verbatim. Because the using block sits
        /// inside the try, the transaction is already disposed and rolled back when the catch logs
        /// the full exception text, and throw then rethrows it with its stack intact.
        /// </summary>
        private void Transfer4PREVIEWIMAGESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note Z_4PREVIEWIMAGES table");
            ClearTable(targetCmd, "Z_4PREVIEWIMAGES");
            sourceCmd.CommandText = "SELECT Z_4ATTACHMENTS, Z_5PREVIEWIMAGES FROM Z_4PREVIEWIMAGES";
            targetCmd.CommandText = @"insert into Z_4PREVIEWIMAGES (Z_4ATTACHMENTS, Z_5PREVIEWIMAGES)" +
                "values(@Z_4ATTACHMENTS, @Z_5PREVIEWIMAGES)";


            try
            {
                using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_4ATTACHMENTS", reader["Z_4ATTACHMENTS"]);
                            targetCmd.Parameters.AddWithValue("@Z_5PREVIEWIMAGES", reader["Z_5PREVIEWIMAGES"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo(e.ToString());
                throw;
            }
        }
        /// <summary>
        /// Replaces the target's Z_METADATA rows with the source's, including Z_UUID and Z_PLIST,
        /// so the target ends up carrying the source's version, identifier and property list
        /// values.
        /// </summary>
        private void TransferMETADATATable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note Z_METADATA table");
            ClearTable(targetCmd, "Z_METADATA");
            sourceCmd.CommandText = "SELECT Z_VERSION, Z_UUID,Z_PLIST FROM Z_METADATA";
            targetCmd.CommandText = @"insert into Z_METADATA (Z_VERSION,Z_UUID,Z_PLIST)" +
                "values(@Z_VERSION, @Z_UUID,@Z_PLIST)";

            try
            {
                using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_VERSION", reader["Z_VERSION"]);
                            targetCmd.Parameters.AddWithValue("@Z_UUID", reader["Z_UUID"]);
                            targetCmd.Parameters.AddWithValue("@Z_PLIST", reader["Z_PLIST"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo(e.ToString());
                throw;
            }

        }
        /// <summary>
        /// Copies the single Z_CONTENT column of every Z_MODELCACHE row. Unlike its neighbours,
        /// this method lets exceptions propagate without writing them to the log.
        /// </summary>
        private void TransferMODELCACHETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note Z_MODELCACHE table");
            ClearTable(targetCmd, "Z_MODELCACHE");
            sourceCmd.CommandText = "SELECT Z_CONTENT FROM Z_MODELCACHE";
            targetCmd.CommandText = @"insert into Z_MODELCACHE (Z_CONTENT)" +
                    "values(@Z_CONTENT)";

            using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_CONTENT", reader["Z_CONTENT"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                tran.Commit();
            }

        }
        /// <summary>
        /// Rebuilds ZICAUTHOR with the target's 'ICAuthor' entity number. Parameters are added in a
        /// different order from the insert's column list, which still binds correctly because each
        /// placeholder is matched by its name.
        /// </summary>
        private void TransferZICAUTHORTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZICAUTHOR table");
            ClearTable(targetCmd, "ZICAUTHOR");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICAuthor'";
            object entObj = targetCmd.ExecuteScalar();
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZSTATUS,ZGROUP,ZPERSON FROM ZICAUTHOR";
            targetCmd.CommandText = @"insert into ZICAUTHOR (Z_PK, Z_ENT,Z_OPT,ZSTATUS,ZGROUP,ZPERSON)" +
                    "values(@Z_PK, @Z_ENT,@Z_OPT,@ZSTATUS,@ZGROUP,@ZPERSON)";
            try
            {
                using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(entObj));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZGROUP", reader["ZGROUP"]);
                            targetCmd.Parameters.AddWithValue("@ZPERSON", reader["ZPERSON"]);
                            targetCmd.Parameters.AddWithValue("@ZSTATUS", reader["ZSTATUS"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo(e.ToString());
                throw;
            }

        }
        /// <summary>
        /// Rebuilds ZICCLOUDSTATE with the target's 'ICCloudState' entity number. The sync columns
        /// are copied as they stand, and only ZLOCALVERSIONDATE gets special handling.
        /// </summary>
        private void TransferZICCLOUDSTATETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZICCLOUDSTATE table");
            ClearTable(targetCmd, "ZICCLOUDSTATE");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICCloudState'";
            object entObj = targetCmd.ExecuteScalar();
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZCURRENTLOCALVERSION,ZINCLOUD,ZLATESTVERSIONSYNCEDTOCLOUD,ZCLOUDSYNCINGOBJECT,Z3_CLOUDSYNCINGOBJECT,ZLOCALVERSIONDATE FROM ZICCLOUDSTATE";
            targetCmd.CommandText = @"insert into ZICCLOUDSTATE (Z_PK, Z_ENT,Z_OPT,ZCURRENTLOCALVERSION,ZINCLOUD,ZLATESTVERSIONSYNCEDTOCLOUD,ZCLOUDSYNCINGOBJECT,Z3_CLOUDSYNCINGOBJECT,ZLOCALVERSIONDATE)" +
                                        "values(@Z_PK, @Z_ENT,@Z_OPT,@ZCURRENTLOCALVERSION,@ZINCLOUD,@ZLATESTVERSIONSYNCEDTOCLOUD,@ZCLOUDSYNCINGOBJECT,@Z3_CLOUDSYNCINGOBJECT,@ZLOCALVERSIONDATE)";
            try
            {
                using (SQLiteTransaction tran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(entObj));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZCURRENTLOCALVERSION", reader["ZCURRENTLOCALVERSION"]);
                            targetCmd.Parameters.AddWithValue("@ZINCLOUD", reader["ZINCLOUD"]);
                            targetCmd.Parameters.AddWithValue("@ZLATESTVERSIONSYNCEDTOCLOUD", reader["ZLATESTVERSIONSYNCEDTOCLOUD"]);
                            targetCmd.Parameters.AddWithValue("@ZCLOUDSYNCINGOBJECT", reader["ZCLOUDSYNCINGOBJECT"]);
                            targetCmd.Parameters.AddWithValue("@Z3_CLOUDSYNCINGOBJECT", reader["Z3_CLOUDSYNCINGOBJECT"]);
                            // Ordinal 8 is ZLOCALVERSIONDATE in the select above. Unlike
                            // TransferZNOTE, NULL is tested with IsDBNull rather than caught, and
                            // only exactly 0 becomes NULL, so a negative value such as -5.0 is
                            // copied. A value GetDouble cannot read throws and aborts the table.
                            double cdate = reader.IsDBNull(8) ? 0 : reader.GetDouble(8);
                            if (cdate != 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZLOCALVERSIONDATE", cdate);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZLOCALVERSIONDATE", DBNull.Value);
                            }
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
            }
            catch (Exception e)
            {
                LogMessager.WriteInfo(e.ToString());
                throw;
            }

        }
        #endregion
    }
}

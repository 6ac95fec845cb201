/*
 * Copies the Notes data of one SQLite database into another, table by table, using a source
 * command to read and a target command to write. Each plain table copy clears the target table,
 * looks up that table's entity number in the target's Z_PRIMARYKEY, and streams every source row
 * into a parameterized insert inside a transaction, replacing only Z_ENT. The ZNOTE copy reads
 * notes joined with their ZICNOTEDATA row. For each note it inserts a ZNOTE row, finds it again by
 * GUID, inserts a ZNOTEBODY row owned by it, and writes the body key back into ZNOTE.ZBODY; a
 * separate method builds one such body from a note's snippet. Both commands are reused for many
 * statements, so each step sets CommandText just before running it. The plain copies log and
 * rethrow errors, while the two note methods log errors and carry on.
 */
using System;
using System.Data.SQLite;
using System.Data;

namespace BackupLibrary
{
    /// <summary>
    /// This class is used to clone data from one db to other db.
    /// </summary>
    public partial class DBCloneTool
    {
       
        #region Clone data except table znote and znotebody
        /// <summary>
        /// Transfer data in ZICGROUP table to target ZICGROUP table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICGROUPTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Every plain copy in this region runs in the same order: clear the target table, read
            // the target's entity number, assign the insert text, then stream rows. The entity
            // lookup must finish before the insert text is assigned, because both use
            // targetCmd.CommandText.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICGROUP table");
            ClearTable(targetCmd, "ZICGROUP");
            // Z_ENT comes from the target's own Z_PRIMARYKEY row for 'ICGroup', not from the
            // source, so copied rows carry the entity number the target database uses. If no such
            // row exists, ExecuteScalar returns null and Convert.ToInt32 turns that into 0 for
            // every row.
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICGroup'";
            object zICGROUP_ENT = targetCmd.ExecuteScalar();

            // The source Z_ENT column is selected but never read; Z_PK and the remaining columns
            // are copied unchanged.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZSHARETIMESTAMP,ZNOTES,ZIDENTIFIER FROM ZICGROUP";
            targetCmd.CommandText = "insert into ZICGROUP (Z_PK, Z_ENT,Z_OPT,ZSHARETIMESTAMP,ZNOTES,ZIDENTIFIER)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZSHARETIMESTAMP,@ZNOTES,@ZIDENTIFIER)";
            try
            {
                // All inserts for this table share one transaction on the target connection. If
                // any row throws, the transaction is disposed without Commit, so none of this
                // table's inserts are kept.
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    // sourceCmd reads while targetCmd writes inside the loop, so the caller must
                    // pass two separate command objects.
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            // The same looked-up number is written for every row. A DBNull lookup
                            // result would make Convert.ToInt32 throw on the first row and abandon
                            // the whole table.
                            targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(zICGROUP_ENT));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZSHARETIMESTAMP", sourceReader["ZSHARETIMESTAMP"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTES", sourceReader["ZNOTES"]);
                            targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", sourceReader["ZIDENTIFIER"]);
                            // One insert per source row. An empty source table runs no inserts and
                            // still commits.
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    // Commit runs only after the reader has been read to the end and disposed.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                // The exception is logged and rethrown so the caller sees the failure, unlike the
                // two note methods further down, which log and continue.
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICLOCATION table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICLOCATIONTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'ICLocation'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICLOCATION table");
            ClearTable(targetCmd, "ZICLOCATION");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICLocation'";
            object zICLOCATION_ENT = targetCmd.ExecuteScalar();

            // ZLATITUDE and ZLONGITUDE are passed on as whatever value type the reader returns,
            // with no conversion.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZPLACEUPDATED,ZATTACHMENT,ZLATITUDE,ZLONGITUDE,ZPLACEMARK FROM ZICLOCATION";
            targetCmd.CommandText = "insert into ZICLOCATION (Z_PK, Z_ENT,Z_OPT,ZPLACEUPDATED,ZATTACHMENT,ZLATITUDE,ZLONGITUDE,ZPLACEMARK)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZPLACEUPDATED,@ZATTACHMENT,@ZLATITUDE,@ZLONGITUDE,@ZPLACEMARK)";
            try
            {
                // A failure on any location row rolls back every location insert made so far.
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32(zICLOCATION_ENT) );
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZPLACEUPDATED", sourceReader["ZPLACEUPDATED"]);
                            // ZATTACHMENT is copied unchanged, like Z_PK, so its value is whatever
                            // the source row held.
                            targetCmd.Parameters.AddWithValue("@ZATTACHMENT", sourceReader["ZATTACHMENT"]);
                            targetCmd.Parameters.AddWithValue("@ZLATITUDE", sourceReader["ZLATITUDE"]);
                            targetCmd.Parameters.AddWithValue("@ZLONGITUDE", sourceReader["ZLONGITUDE"]);
                            targetCmd.Parameters.AddWithValue("@ZPLACEMARK", sourceReader["ZPLACEMARK"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICNOTECHANGE table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICNOTECHANGETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'ICNoteChange'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICNOTECHANGE table");
            ClearTable(targetCmd, "ZICNOTECHANGE");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICNoteChange'";
            object zICNOTECHANGE_ENT = targetCmd.ExecuteScalar();

            // ZLEGACYNOTEINTEGERIDS and ZNOTEIDENTIFIERS are copied as stored values, without
            // being parsed.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZCHANGETYPE,ZFOLDER,ZLEGACYNOTEINTEGERIDS,ZNOTEIDENTIFIERS FROM ZICNOTECHANGE";
            targetCmd.CommandText = "insert into ZICNOTECHANGE (Z_PK, Z_ENT,Z_OPT,ZCHANGETYPE,ZFOLDER,ZLEGACYNOTEINTEGERIDS,ZNOTEIDENTIFIERS)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZCHANGETYPE,@ZFOLDER,@ZLEGACYNOTEINTEGERIDS,@ZNOTEIDENTIFIERS)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32(zICNOTECHANGE_ENT) );
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZCHANGETYPE", sourceReader["ZCHANGETYPE"]);
                            targetCmd.Parameters.AddWithValue("@ZFOLDER", sourceReader["ZFOLDER"]);
                            targetCmd.Parameters.AddWithValue("@ZLEGACYNOTEINTEGERIDS", sourceReader["ZLEGACYNOTEINTEGERIDS"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTEIDENTIFIERS", sourceReader["ZNOTEIDENTIFIERS"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                // Rethrown after logging, so one bad change row stops the caller's run.
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICNOTEDATA table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICNOTEDATATable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'ICNoteData'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICNOTEDATA table");
            ClearTable(targetCmd, "ZICNOTEDATA");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICNoteData'";
            object zICNOTEDATA_ENT = targetCmd.ExecuteScalar();

            // ZDATA is copied here as the raw stored value. The ZNOTE copy below reads the same
            // column from the source and parses it.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZNOTE,ZDATA FROM ZICNOTEDATA";
            targetCmd.CommandText = "insert into ZICNOTEDATA (Z_PK, Z_ENT,Z_OPT,ZNOTE,ZDATA)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZNOTE,@ZDATA)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32( zICNOTEDATA_ENT ));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTE", sourceReader["ZNOTE"]);
                            // Blob values pass straight from the reader into the parameter, with
                            // no size check.
                            targetCmd.Parameters.AddWithValue("@ZDATA", sourceReader["ZDATA"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICPERSON table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICPERSONTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'ICPerson'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICPERSON table");
            ClearTable(targetCmd, "ZICPERSON");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICPerson'";
            object zICPERSON_ENT = targetCmd.ExecuteScalar();

            // Person rows keep their source Z_PK, identifier, name and record-name columns as they
            // are.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZIDENTIFIER,ZNAME,ZPUBLICCLOUDKITRECORDNAME FROM ZICPERSON";
            targetCmd.CommandText = "insert into ZICPERSON (Z_PK, Z_ENT,Z_OPT,ZIDENTIFIER,ZNAME,ZPUBLICCLOUDKITRECORDNAME)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZIDENTIFIER,@ZNAME,@ZPUBLICCLOUDKITRECORDNAME)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32( zICPERSON_ENT ));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", sourceReader["ZIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZNAME", sourceReader["ZNAME"]);
                            targetCmd.Parameters.AddWithValue("@ZPUBLICCLOUDKITRECORDNAME", sourceReader["ZPUBLICCLOUDKITRECORDNAME"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICSEARCHINDEXTRANSACTION table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICSEARCHINDEXTRANSACTIONTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name
            // 'ICSearchIndexTransaction'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICSEARCHINDEXTRANSACTION table");
            ClearTable(targetCmd, "ZICSEARCHINDEXTRANSACTION");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICSearchIndexTransaction'";
            object zICSEARCHINDEXTRANSACTION_ENT = targetCmd.ExecuteScalar();

            // ZLASTTRANSACTIONID is carried over as stored, so the target keeps the source's last
            // value.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZLASTTRANSACTIONID,ZIDENTIFIER FROM ZICSEARCHINDEXTRANSACTION";
            targetCmd.CommandText = "insert into ZICSEARCHINDEXTRANSACTION (Z_PK, Z_ENT,Z_OPT,ZLASTTRANSACTIONID,ZIDENTIFIER)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZLASTTRANSACTIONID,@ZIDENTIFIER)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(zICSEARCHINDEXTRANSACTION_ENT));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZLASTTRANSACTIONID", sourceReader["ZLASTTRANSACTIONID"]);
                            targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", sourceReader["ZIDENTIFIER"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Transfer ZICSERVERCHANGETOKEN table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZICSERVERCHANGETOKENTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'ICServerChangeToken'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZICSERVERCHANGETOKEN table");
            ClearTable(targetCmd, "ZICSERVERCHANGETOKEN");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICServerChangeToken'";
            object zICSERVERCHANGETOKEN_ENT = targetCmd.ExecuteScalar();

            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZACCOUNT,ZZONENAME,ZCKSERVERCHANGETOKEN FROM ZICSERVERCHANGETOKEN";
            targetCmd.CommandText = "insert into ZICSERVERCHANGETOKEN (Z_PK, Z_ENT,Z_OPT,ZACCOUNT,ZZONENAME,ZCKSERVERCHANGETOKEN)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZACCOUNT,@ZZONENAME,@ZCKSERVERCHANGETOKEN)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32(  zICSERVERCHANGETOKEN_ENT ));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNT", sourceReader["ZACCOUNT"]);
                            targetCmd.Parameters.AddWithValue("@ZZONENAME", sourceReader["ZZONENAME"]);
                            // The change token column is passed through as whatever value the
                            // reader returns.
                            targetCmd.Parameters.AddWithValue("@ZCKSERVERCHANGETOKEN", sourceReader["ZCKSERVERCHANGETOKEN"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Transfer ZNEXTID table in sqlite
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferZNEXTIDTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Same sequence as the ZICGROUP copy, keyed on the entity name 'NextId'.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZNEXTID table");
            ClearTable(targetCmd, "ZNEXTID");
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NextId'";
            object zNEXTID_ENT = targetCmd.ExecuteScalar();

            // Only ZCOUNTER is copied beyond the three bookkeeping columns Z_PK, Z_ENT and Z_OPT.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZCOUNTER FROM ZNEXTID";
            targetCmd.CommandText = "insert into ZNEXTID (Z_PK, Z_ENT,Z_OPT,ZCOUNTER)"
                                    + "values(@Z_PK, @Z_ENT,@Z_OPT,@ZCOUNTER)";
            try
            {
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                            targetCmd.Parameters.AddWithValue("@Z_ENT",Convert.ToInt32(zNEXTID_ENT ) );
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZCOUNTER", sourceReader["ZCOUNTER"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                ToolsHelper.SysLog.LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }
        #endregion

        #region Clone data in table znote and znotebody
        /// <summary>
        /// Clone the ios 9 and above note to znote table 
        /// </summary>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferAbove9ToZNOTERecords(SQLiteCommand sourceCmd, SQLiteCommand targetCmd,string minIosVersion)
        {
            // This copy has no transaction and rebuilds two linked tables note by note. For each
            // note it inserts a ZNOTE row, finds that row again by GUID, inserts a ZNOTEBODY row
            // owned by it, then writes the body key into ZNOTE.ZBODY.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZNOTE table");
            ClearTable(targetCmd, "ZNOTE");
            // ZNOTEBODY is cleared together with ZNOTE because every body row here is created for
            // a freshly inserted note.
            ClearTable(targetCmd, "ZNOTEBODY");
            // The inner join drops notes with no matching ZICNOTEDATA row, and only source rows
            // whose Z_ENT is 9 are read. That number is fixed here rather than looked up in
            // Z_PRIMARYKEY. Column positions matter: ordinal 4 is ZCREATIONDATE and ordinal 5 is
            // ZMODIFICATIONDATE1, which the GetDouble calls below rely on.
            string findNoteSql = "SELECT note.Z_OPT,ZMARKEDFORDELETION,ZNOTEDATA,ZDATA,ZCREATIONDATE,ZMODIFICATIONDATE1,ZIDENTIFIER,ZSNIPPET,ZTITLE1 FROM ZICCLOUDSYNCINGOBJECT as note,ZICNOTEDATA as noteData where note.Z_ENT==9 and note.ZNOTEDATA=noteData.Z_PK";

            // The two insert texts list the same columns in the same order; minIosVersion alone
            // decides which string is assigned.
            string version7_9_InsertSql = @"insert into ZNOTE( Z_ENT, Z_OPT, ZDELETEDFLAG,ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE,ZGUID, ZTITLE)
                                        values( @Z_ENT, @Z_OPT,@ZDELETEDFLAG, @ZBODY, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE, @ZGUID, @ZTITLE )";
            string version5_6_InsertSql = @"insert into ZNOTE( Z_ENT, Z_OPT, ZDELETEDFLAG, ZBODY, ZSTORE, ZCREATIONDATE, ZMODIFICATIONDATE,ZGUID,ZTITLE)
                                        values( @Z_ENT, @Z_OPT, @ZDELETEDFLAG, @ZBODY, @ZSTORE, @ZCREATIONDATE, @ZMODIFICATIONDATE,@ZGUID,@ZTITLE )";
            #region Initialize Z_ENT ,LOCAL_NOTES_STORE)
            // These lookups run once, before the try, and their results are reused for every note.
            // A failure here therefore reaches the caller instead of being logged.
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='Note'";
            object zNote_ENT = targetCmd.ExecuteScalar();
            
            //Get LOCAL_NOTES_STORE
            targetCmd.CommandText = "select Z_PK from ZSTORE where ZNAME='LOCAL_NOTES_STORE'";            
            // If the target has no store named LOCAL_NOTES_STORE, localNoteStoreID is null, and
            // that null is what gets bound to @ZSTORE for every note.
            object localNoteStoreID = targetCmd.ExecuteScalar();
            #endregion


            sourceCmd.CommandText = findNoteSql;                  
            try
            {                 
                using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                {                    
                    while (sourceReader.Read())
                    {
                        // Each note has its own try, so a failing note is logged and the loop
                        // moves to the next one. With no transaction, steps already done for that
                        // note, such as its ZNOTE insert, stay in the target.
                        try
                        {
                            // CommandText must be reassigned on every row because the body steps
                            // below leave targetCmd holding a different statement from the
                            // previous note.
                            if(minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.CommandText = version7_9_InsertSql;
                            }
                            if(minIosVersion == MIN_IOS5_VERSION || minIosVersion == MIN_IOS6_VERSION)
                            {
                                targetCmd.CommandText = version5_6_InsertSql;
                            }

                            targetCmd.Parameters.AddWithValue("@Z_ENT", zNote_ENT );
                            targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZDELETEDFLAG",sourceReader["ZMARKEDFORDELETION"]);
                            // ZBODY starts at 0 and is replaced by the new ZNOTEBODY key once that
                            // row exists. If the body steps are skipped or fail, the note keeps 0.
                            targetCmd.Parameters.AddWithValue("@ZBODY", 0 );
                            targetCmd.Parameters.AddWithValue("@ZSTORE",localNoteStoreID);

                            // A NULL date, a value GetDouble cannot read, or any value of zero or
                            // below all end up as 0, which is written as NULL. For example, a
                            // creation date of 0 stores NULL, while 450000000.5 is stored as is.
                            double date = 0;
                            try { date = sourceReader.IsDBNull(4) ? 0 : sourceReader.GetDouble(4); } catch { }
                            if (date > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", date);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", DBNull.Value);
                            }

                            // The catch resets date to 0 because, unlike the first read, date may
                            // still hold the creation value. Without the reset, a failed read
                            // would copy the creation date into ZMODIFICATIONDATE.
                            try { date = sourceReader.IsDBNull(5) ? 0 : sourceReader.GetDouble(5); } catch { date = 0; }
                            if (date > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", date);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", DBNull.Value);
                            }

                            // The source ZIDENTIFIER becomes ZGUID and is the only key used below
                            // to find the inserted row again.
                            targetCmd.Parameters.AddWithValue("@ZGUID", sourceReader["ZIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZTITLE", sourceReader["ZTITLE1"]);

                            //Insert into znote sql 
                            targetCmd.ExecuteNonQuery();

                            #region insert into znotebody sql

                            //Get note ID in znote table
                            targetCmd.CommandText = "select rowid from znote where zguid=@zguid";
                            // The new note's id is found by GUID rather than taken from the
                            // insert. If the source had duplicate identifiers, this would return
                            // whichever matching row comes first.
                            targetCmd.Parameters.AddWithValue("@zguid", sourceReader["ZIDENTIFIER"]);
                            object noteIDObj = targetCmd.ExecuteScalar();
                            // No matching row means no body is created for this note, and its
                            // ZBODY stays 0.
                            if (noteIDObj != null)
                            {
                                int newNoteID = Convert.ToInt32(noteIDObj);

                                // The NoteBody entity number is looked up again for every note
                                // inside the loop, overwriting CommandText each time.
                                targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteBody'";
                                object zNotebody_ENT = targetCmd.ExecuteScalar();

                                //insert znotebody
                                targetCmd.CommandText = @"insert into ZNOTEBODY( Z_ENT, Z_OPT, ZOWNER, ZCONTENT)
                values( @Z_ENT, @Z_OPT, @ZOWNER, @ZCONTENT)";
                                targetCmd.Parameters.AddWithValue("@Z_ENT", zNotebody_ENT);
                                targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                                // ZOWNER links the body to the ZNOTE rowid found above; the same
                                // value is later used as z_pk in the ZBODY update.
                                targetCmd.Parameters.AddWithValue("@ZOWNER", newNoteID);
                                //Get note data
                                object noteDataObj = sourceReader["ZDATA"];
                                if (noteDataObj != null)
                                {
                                    // The ZICNOTEDATA blob is cast to a byte array, and a value
                                    // that is not a byte array becomes null before the call.
                                    // NoteDataManager.AnalysisNoteData, called with its flag set
                                    // to true, produces the text stored as ZCONTENT.
                                    byte[] data = noteDataObj as byte[];
                                    string contentStr = NoteDataManager.AnalysisNoteData(data, true);
                                    targetCmd.Parameters.AddWithValue("@ZCONTENT", contentStr);
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@ZCONTENT", DBNull.Value);
                                }
                               
                                // The insert's row count is checked before linking the body back
                                // to its note.
                                int line = targetCmd.ExecuteNonQuery();
                                if (line >= 0)
                                {
                                    #region Update znote zbody field
                                    //Get the znotebody id
                                    targetCmd.CommandText = "select z_pk from znotebody where ZOWNER=@zowner";
                                    // The body is found again by its owner, so its key can be
                                    // written into the note.
                                    targetCmd.Parameters.AddWithValue("@zowner", newNoteID);
                                    object noteBodyIDObj = targetCmd.ExecuteScalar();  
                                    // If no body row has this owner, ExecuteScalar returns null
                                    // and Convert.ToInt32 gives 0, so ZBODY is set to 0 again.
                                    int noteBodyID =Convert.ToInt32( noteBodyIDObj);
                                    //Update znote
                                    targetCmd.CommandText = "update znote set zbody=@zbody where z_pk=@z_pk";
                                    targetCmd.Parameters.AddWithValue("@zbody", noteBodyID);
                                    targetCmd.Parameters.AddWithValue("@z_pk", newNoteID);
                                    // This update completes the link in both directions: the body
                                    // points to the note through ZOWNER, and the note points to
                                    // the body through ZBODY.
                                    targetCmd.ExecuteNonQuery();
                                    #endregion
                                }

                            }


                            #endregion
                        }
                        catch (Exception ex)
                        {
                            // Logged per note; the exception does not leave the loop, so later
                            // notes are still copied.
                            ToolsHelper.SysLog.LogMessager.WriteInfo("Insert ZNOTE failed.Message:" + ex.ToString());                            
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures outside the per-note handler, such as opening the source reader, are
                // logged but not rethrown, so the method returns normally in that case too.
                ToolsHelper.SysLog.LogMessager.WriteInfo("Clone transfer to znote table failed.message:"+ex.ToString());
            }
        }

        /// <summary>
        /// Clone the note data to ZNOTEBODY table in sqlite(above ios9)
        /// </summary>
        /// <param name="newNoteID"></param>
        /// <param name="sourceCmd"></param>
        /// <param name="targetCmd"></param>
        private void TransferAbove9ToZNOTEBODYRecords(int newNoteID, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Builds the body for one ZNOTE row that already exists. It maps the note's id back to
            // its source note through ZGUID, copies that note's ZSNIPPET as content, and links the
            // body to the note. Unlike the body step in TransferAbove9ToZNOTERecords, it stores
            // the snippet instead of parsing ZDATA. It also does not clear ZNOTEBODY or check
            // whether the note already has a body.
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Note ZNOTEBODY table");
            
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='NoteBody'";
            // Looked up on every call, because this method handles a single note.
            object zNotebody_ENT = targetCmd.ExecuteScalar();
            //the source note of this ZNOTE row
            targetCmd.CommandText = "select ZGUID from ZNOTE where Z_PK=@z_pk";
            targetCmd.Parameters.AddWithValue("@z_pk", newNoteID);
            // The target's ZGUID for newNoteID is bound as @ZIDENTIFIER before sourceCmd's text is
            // set. This order works because parameters are only matched to the statement when it
            // runs.
            sourceCmd.Parameters.AddWithValue("@ZIDENTIFIER", targetCmd.ExecuteScalar());

            // The join requires the source note to have a ZICNOTEDATA row. ZNOTEDATA is selected
            // here but never read.
            sourceCmd.CommandText = "SELECT  Z_OPT,ZNOTEDATA,ZSNIPPET FROM ZICCLOUDSYNCINGOBJECT as note,ZICNOTEDATA as noteData where note.ZNOTEDATA=noteData.Z_PK and note.ZIDENTIFIER=@ZIDENTIFIER";
            try
            {
                //Insert into znotebody table
                using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                {
                    // Only the first matching source row is used. If nothing matches, nothing is
                    // inserted and ZNOTE.ZBODY keeps its current value.
                    if(sourceReader.Read())
                    { 
                        #region Insert   into znotebody plantform
                        targetCmd.CommandText = @"insert into ZNOTEBODY( Z_ENT, Z_OPT, ZOWNER, ZCONTENT)
                values( @Z_ENT, @Z_OPT, @ZOWNER, @ZCONTENT)";
                        targetCmd.Parameters.AddWithValue("@Z_ENT", zNotebody_ENT);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZOWNER", newNoteID);
                        // ZCONTENT receives ZSNIPPET as stored, without going through
                        // NoteDataManager.
                        targetCmd.Parameters.AddWithValue("@ZCONTENT",  sourceReader["ZSNIPPET"]);
                        targetCmd.ExecuteNonQuery();
                        #endregion


                        #region Update znote zbody field
                        //Get the znotebody id
                        targetCmd.CommandText = "select z_pk from znotebody where ZOWNER=@zowner";
                        targetCmd.Parameters.AddWithValue("@zowner", newNoteID);
                        object noteBodyIDObj = targetCmd.ExecuteScalar();
                        // If more than one body row has this owner, ExecuteScalar takes whichever
                        // comes first. If none does, Convert.ToInt32 of null gives 0.
                        int noteBodyID = Convert.ToInt32(noteBodyIDObj);
                        //Update znote
                        targetCmd.CommandText = "update znote set zbody=@zbody where z_pk=@z_pk";
                        targetCmd.Parameters.AddWithValue("@zbody", noteBodyID);
                        targetCmd.Parameters.AddWithValue("@z_pk", newNoteID);
                        // Writes the body key into the note row, so ZNOTE.ZBODY points back to the
                        // body just inserted.
                        targetCmd.ExecuteNonQuery();
                        #endregion
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, so the caller continues whether or not this note got a
                // body.
                ToolsHelper.SysLog.LogMessager.WriteInfo("Clone transfer to zontebody table failed.message:" + ex.ToString());
            }
        }


        #endregion
    }

}

/*
 * Copies rows table by table from a source SQLite database into a target database, covering four
 * data-class link tables, one owning-account-type table, a kvs_value table and two micro-payment
 * tables. Each table method clears the target table and sets a SELECT on the shared source command
 * and a parameterised INSERT on the shared target command. It then reads every source row and
 * binds its columns as parameters before executing the insert. The four link tables name their
 * second column with a 6 or a 7; the code picks the read column from sIOSVersion and the write
 * column from tIOSVersion, so rows can cross that threshold in either direction. The
 * connection-level methods run their copies inside a target transaction and commit only after
 * every row has been inserted.
 */
using System;
using System.Data.SQLite;
using sm = ToolsHelper.SysLog.LogMessager;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        #region Account

        /// <summary>
        /// Copies Z_4SYNCABLEDATACLASSES from source to target. The source SELECT and the target
        /// INSERT are chosen independently, so the two databases may sit on different sides of the
        /// MIN_IOS9_VERSION threshold. minIosVersion is not read here; only the sIOSVersion and
        /// tIOSVersion fields steer the choice.
        /// </summary>
        private void TransferZ_4SYNCABLEDATACLASSESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // The ios9 and ios6_8 statements differ only in the second column,
            // Z_7SYNCABLEDATACLASSES versus Z_6SYNCABLEDATACLASSES. The insert parameter names
            // match those column names, so the bound parameter must follow whichever insert text
            // is chosen.
            string selectSQLios9 = "SELECT Z_4SYNCABLETYPES, Z_7SYNCABLEDATACLASSES FROM Z_4SYNCABLEDATACLASSES";
            string selectSQLios6_8 = "SELECT Z_4SYNCABLETYPES, Z_6SYNCABLEDATACLASSES FROM Z_4SYNCABLEDATACLASSES";
            string insertSQLios9 = @"Insert into Z_4SYNCABLEDATACLASSES(Z_4SYNCABLETYPES, Z_7SYNCABLEDATACLASSES )
                                    values(@Z_4SYNCABLETYPES, @Z_7SYNCABLEDATACLASSES )";
            string insertSQLios6_8 = @"Insert into Z_4SYNCABLEDATACLASSES(Z_4SYNCABLETYPES, Z_6SYNCABLEDATACLASSES )
                                    values(@Z_4SYNCABLETYPES, @Z_6SYNCABLEDATACLASSES )";

            // The target table is emptied before any row is copied, so the result holds only
            // source rows. The insert text is assigned only after ClearTable has used targetCmd.
            ClearTable(targetCmd, "Z_4SYNCABLEDATACLASSES");
            // MIN_IOS9_VERSION gets ".0" appended so that System.Version receives at least a major
            // and a minor part, which its parser requires. Versions at or above the threshold read
            // the Z_7 column, and all others read the Z_6 column.
            if ((new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                sourceCmd.CommandText = selectSQLios9;
            }
            else
            {
                sourceCmd.CommandText = selectSQLios6_8;
            }

            // The same threshold test is applied to tIOSVersion, so the column written depends on
            // the target database and not on the source.
            if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                targetCmd.CommandText = insertSQLios9;
            }
            else
            {
                targetCmd.CommandText = insertSQLios6_8;
            }

            // The reader stays open for the whole loop and is disposed when the loop ends, even if
            // an insert throws out of it.
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Each row has its own try, so one failed insert is logged and the loop moves
                    // on to the next row instead of stopping the copy.
                    try
                    {
                        targetCmd.Parameters.AddWithValue("@Z_4SYNCABLETYPES", reader["Z_4SYNCABLETYPES"]);
                        // The four branches cover every source and target pairing, and each binds
                        // the parameter named in the chosen insert to the column present in the
                        // chosen select. For example, a source below the threshold and a target at
                        // or above it falls into the third branch, which reads
                        // Z_6SYNCABLEDATACLASSES and binds it as @Z_7SYNCABLEDATACLASSES.
                        if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
                        {
                            targetCmd.Parameters.AddWithValue("@Z_7SYNCABLEDATACLASSES", reader["Z_7SYNCABLEDATACLASSES"]);
                        }
                        else if (((new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))))
                        {
                            // The source is at or above the threshold and the target is below it,
                            // so the Z_7 value is written into the target's Z_6 column.
                            targetCmd.Parameters.AddWithValue("@Z_6SYNCABLEDATACLASSES", reader["Z_7SYNCABLEDATACLASSES"]);
                        }
                        else if (((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))))
                        {
                            targetCmd.Parameters.AddWithValue("@Z_7SYNCABLEDATACLASSES", reader["Z_6SYNCABLEDATACLASSES"]);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@Z_6SYNCABLEDATACLASSES", reader["Z_6SYNCABLEDATACLASSES"]);
                        }

                        // Executes the INSERT using the parameters bound for this row.
                        targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Failures are written at info level with the stack trace first and the
                        // message after it, and nothing is rethrown, so the caller cannot tell
                        // that a row was skipped.
                        sm.WriteInfo("---error---:Clone account3 insert error:" + ex.StackTrace.ToString() + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies Z_4SUPPORTEDDATACLASSES using the same version-based column mapping as
        /// TransferZ_4SYNCABLEDATACLASSESTable. Each row has its own catch, so a failed row is
        /// logged and the copy continues. The Z_6 and Z_7 SUPPORTEDDATACLASSES columns swap in the
        /// same way, with sIOSVersion choosing the read column and tIOSVersion the write column.
        /// </summary>
        private void TransferZ_4SUPPORTEDDATACLASSESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQLios9 = "SELECT Z_4SUPPORTEDTYPES, Z_7SUPPORTEDDATACLASSES FROM Z_4SUPPORTEDDATACLASSES";
            string selectSQLios6_8 = "SELECT Z_4SUPPORTEDTYPES, Z_6SUPPORTEDDATACLASSES FROM Z_4SUPPORTEDDATACLASSES";
            string insertSQLios9 = @"Insert into Z_4SUPPORTEDDATACLASSES(Z_4SUPPORTEDTYPES, Z_7SUPPORTEDDATACLASSES )
                                    values(@Z_4SUPPORTEDTYPES, @Z_7SUPPORTEDDATACLASSES )";
            string insertSQLios6_8 = @"Insert into Z_4SUPPORTEDDATACLASSES(Z_4SUPPORTEDTYPES, Z_6SUPPORTEDDATACLASSES )
                                    values(@Z_4SUPPORTEDTYPES, @Z_6SUPPORTEDDATACLASSES )";

            ClearTable(targetCmd, "Z_4SUPPORTEDDATACLASSES");
            // The source SELECT follows the source database's version.
            if ((new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                sourceCmd.CommandText = selectSQLios9;
            }
            else
            {
                sourceCmd.CommandText = selectSQLios6_8;
            }

            // The target INSERT follows the target database's version.
            if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                targetCmd.CommandText = insertSQLios9;
            }
            else
            {
                targetCmd.CommandText = insertSQLios6_8;
            }

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    try
                    {
                        targetCmd.Parameters.AddWithValue("@Z_4SUPPORTEDTYPES", reader["Z_4SUPPORTEDTYPES"]);
                        // The branch must match the insert text chosen above. Binding @Z_7 against
                        // the ios6_8 insert, or the other way round, would leave that insert's
                        // placeholder without a matching parameter name.
                        if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
                        {
                            targetCmd.Parameters.AddWithValue("@Z_7SUPPORTEDDATACLASSES", reader["Z_7SUPPORTEDDATACLASSES"]);
                        }
                        else if (((new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))))
                        {
                            targetCmd.Parameters.AddWithValue("@Z_6SUPPORTEDDATACLASSES", reader["Z_7SUPPORTEDDATACLASSES"]);
                        }
                        else if (((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))))
                        {
                            targetCmd.Parameters.AddWithValue("@Z_7SUPPORTEDDATACLASSES", reader["Z_6SUPPORTEDDATACLASSES"]);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@Z_6SUPPORTEDDATACLASSES", reader["Z_6SUPPORTEDDATACLASSES"]);
                        }

                        targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // This is logged and swallowed, like the syncable-table copy, so later
                        // rows are still attempted.
                        sm.WriteInfo("----error----:clone system account3 table insert error:" + ex.StackTrace.ToString() + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies Z_2PROVISIONEDDATACLASSES with the same Z_6 and Z_7 column mapping as the
        /// data-class copies above. It has no per-row try, so an insert failure leaves the loop
        /// with the exception and the remaining rows are not copied.
        /// </summary>
        private void TransferZ_2PROVISIONEDDATACLASSESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQLios9 = "SELECT Z_2PROVISIONEDACCOUNTS, Z_7PROVISIONEDDATACLASSES FROM Z_2PROVISIONEDDATACLASSES";
            string selectSQLios6_8 = "SELECT Z_2PROVISIONEDACCOUNTS, Z_6PROVISIONEDDATACLASSES FROM Z_2PROVISIONEDDATACLASSES";
            string insertSQLios9 = @"Insert into Z_2PROVISIONEDDATACLASSES(Z_2PROVISIONEDACCOUNTS, Z_7PROVISIONEDDATACLASSES )
                                    values(@Z_2PROVISIONEDACCOUNTS, @Z_7PROVISIONEDDATACLASSES )";
            string insertSQLios6_8 = @"Insert into Z_2PROVISIONEDDATACLASSES(Z_2PROVISIONEDACCOUNTS, Z_6PROVISIONEDDATACLASSES )
                                    values(@Z_2PROVISIONEDACCOUNTS, @Z_6PROVISIONEDDATACLASSES )";

            // The table is cleared before the commands are set up, so a failure later in this
            // method leaves the target table empty or partly filled.
            ClearTable(targetCmd, "Z_2PROVISIONEDDATACLASSES");
            if ((new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                sourceCmd.CommandText = selectSQLios9;
            }
            else
            {
                sourceCmd.CommandText = selectSQLios6_8;
            }

            if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                targetCmd.CommandText = insertSQLios9;
            }
            else
            {
                targetCmd.CommandText = insertSQLios6_8;
            }

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_2PROVISIONEDACCOUNTS", reader["Z_2PROVISIONEDACCOUNTS"]);
                    // The four branches are source and target both at or above the threshold,
                    // target only below it, source only below it, and both below it. Each one
                    // reads the column the SELECT returned and binds the name the INSERT expects.
                    if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_7PROVISIONEDDATACLASSES", reader["Z_7PROVISIONEDDATACLASSES"]);
                    }
                    else if (((new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_6PROVISIONEDDATACLASSES", reader["Z_7PROVISIONEDDATACLASSES"]);
                    }
                    else if (((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_7PROVISIONEDDATACLASSES", reader["Z_6PROVISIONEDDATACLASSES"]);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@Z_6PROVISIONEDDATACLASSES", reader["Z_6PROVISIONEDDATACLASSES"]);
                    }

                    // Any exception from this insert propagates to the caller.
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies Z_2ENABLEDDATACLASSES with the same version-dependent column mapping and the same
        /// lack of per-row error handling as TransferZ_2PROVISIONEDDATACLASSESTable.
        /// </summary>
        private void TransferZ_2ENABLEDDATACLASSESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQLios9 = "SELECT Z_2ENABLEDACCOUNTS, Z_7ENABLEDDATACLASSES FROM Z_2ENABLEDDATACLASSES";
            string selectSQLios6_8 = "SELECT Z_2ENABLEDACCOUNTS, Z_6ENABLEDDATACLASSES FROM Z_2ENABLEDDATACLASSES";
            string insertSQLios9 = @"Insert into Z_2ENABLEDDATACLASSES(Z_2ENABLEDACCOUNTS, Z_7ENABLEDDATACLASSES )
                                    values(@Z_2ENABLEDACCOUNTS, @Z_7ENABLEDDATACLASSES )";
            string insertSQLios6_8 = @"Insert into Z_2ENABLEDDATACLASSES(Z_2ENABLEDACCOUNTS, Z_6ENABLEDDATACLASSES )
                                    values(@Z_2ENABLEDACCOUNTS, @Z_6ENABLEDDATACLASSES )";

            // The target is emptied first, so the copy replaces the table's rows rather than
            // merging into them.
            ClearTable(targetCmd, "Z_2ENABLEDDATACLASSES");
            if ((new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                sourceCmd.CommandText = selectSQLios9;
            }
            else
            {
                sourceCmd.CommandText = selectSQLios6_8;
            }

            if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
            {
                targetCmd.CommandText = insertSQLios9;
            }
            else
            {
                targetCmd.CommandText = insertSQLios6_8;
            }

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_2ENABLEDACCOUNTS", reader["Z_2ENABLEDACCOUNTS"]);
                    // This works the same way as the provisioned-table mapping. For example, a
                    // source at or above the threshold and a target below it binds
                    // Z_7ENABLEDDATACLASSES as @Z_6ENABLEDDATACLASSES.
                    if ((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_7ENABLEDDATACLASSES", reader["Z_7ENABLEDDATACLASSES"]);
                    }
                    else if (((new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_6ENABLEDDATACLASSES", reader["Z_7ENABLEDDATACLASSES"]);
                    }
                    else if (((new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0")) && (new Version(sIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))))
                    {
                        targetCmd.Parameters.AddWithValue("@Z_7ENABLEDDATACLASSES", reader["Z_6ENABLEDDATACLASSES"]);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@Z_6ENABLEDDATACLASSES", reader["Z_6ENABLEDDATACLASSES"]);
                    }

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies Z_1OWNINGACCOUNTTYPES with a single fixed column set, Z_1ACCESSKEYS and
        /// Z_4OWNINGACCOUNTTYPES. No version test is made, so both databases must have these
        /// columns for the select and the insert to run.
        /// </summary>
        private void TransferZ_1OWNINGACCOUNTTYPESTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQLios9 = "SELECT Z_1ACCESSKEYS, Z_4OWNINGACCOUNTTYPES FROM Z_1OWNINGACCOUNTTYPES;";
            string insertSQLios9 = @"Insert into Z_1OWNINGACCOUNTTYPES(Z_1ACCESSKEYS, Z_4OWNINGACCOUNTTYPES )
                                    values(@Z_1ACCESSKEYS, @Z_4OWNINGACCOUNTTYPES )";

            // The clear happens first and the commands are set afterwards, the same order used by
            // the other table copies.
            ClearTable(targetCmd, "Z_1OWNINGACCOUNTTYPES");
            sourceCmd.CommandText = selectSQLios9;
            targetCmd.CommandText = insertSQLios9;

            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Both columns are bound under the same names the INSERT uses, then the row is
                    // inserted. Errors are not caught here.
                    targetCmd.Parameters.AddWithValue("@Z_1ACCESSKEYS", reader["Z_1ACCESSKEYS"]);
                    targetCmd.Parameters.AddWithValue("@Z_4OWNINGACCOUNTTYPES", reader["Z_4OWNINGACCOUNTTYPES"]);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }
        #endregion


        #region iTunesstored2

        /// <summary>
        /// Copies every kvs_value row (pid, domain, key, value) from the source connection to the
        /// target connection. The work runs inside one transaction on the target connection, and
        /// the commands are created here rather than passed in. minIosVersion is not used.
        /// </summary>
        private void TransferKVSTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            // The transaction covers the clear and all inserts. Commit is reached only if every
            // step succeeds, so an exception leaves the using block without committing.
            using (SQLiteTransaction tra = targetConn.BeginTransaction())
            {
                sm.WriteInfo("----Step----:Clone Transfer KVS DB");

                using (SQLiteCommand sCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand tCmd = new SQLiteCommand(targetConn))
                    {
                        string selectSQL = "SELECT pid, domain, key, value FROM kvs_value;";
                        string insertSQL = @"Insert into kvs_value(pid, domain, key, value)
                                    values(@pid, @domain, @key, @value)";

                        // kvs_value is cleared through tCmd before the insert text is assigned, so
                        // the insert text is not disturbed by the clear.
                        ClearTable(tCmd, "kvs_value");

                        sCmd.CommandText = selectSQL;
                        tCmd.CommandText = insertSQL;

                        // Rows are streamed from the source reader one at a time and inserted
                        // straight into the target, with no buffering in between.
                        using (SQLiteDataReader sqlReader = sCmd.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                tCmd.Parameters.AddWithValue("@pid", sqlReader["pid"]);
                                tCmd.Parameters.AddWithValue("@domain", sqlReader["domain"]);
                                tCmd.Parameters.AddWithValue("@key", sqlReader["key"]);
                                tCmd.Parameters.AddWithValue("@value", sqlReader["value"]);
                                tCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // Commit runs after the reader and both commands have been disposed, so all
                // inserts have been issued by this point.
                tra.Commit();
            }
        }

        /// <summary>
        /// Runs the iTunesstored2 table copies in a fixed order over one pair of commands, inside a
        /// transaction on the target connection. On any exception it logs the error, rolls back and
        /// rethrows, so the caller sees the failure and the target is left uncommitted.
        /// </summary>
        private void TransferiTunesstored2Tables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            sm.WriteInfo("----Step----:Clone Transfer iTunesstored2 DB");
            using (SQLiteTransaction tra = targetConn.BeginTransaction())
            {
                try
                {
                    using (SQLiteCommand sCmd = new SQLiteCommand(sourceConn))
                    {
                        using (SQLiteCommand tCmd = new SQLiteCommand(targetConn))
                        {
                            // The two commands are shared across all five calls. Each callee
                            // overwrites both commands' text before using them, so the calls must
                            // run one after another and never in parallel.
                            TransferiTunesstored2Z_METADATATable(sCmd, tCmd, minIosVersion);
                            TransferiTunesstored2Z_PRIMARYKEYTable(sCmd, tCmd, minIosVersion);
                            TransferiTunesstored2ZMICROPAYMENTBASETable(sCmd, tCmd, minIosVersion);
                            TransferiTunesstored2ZMICROPAYMENTCLIENTTable(sCmd, tCmd, minIosVersion);
                            TransferiTunesstored2ZMICROPAYMENTDOWNLOADTable(sCmd, tCmd, minIosVersion);
                        }
                    }

                    // Commit is reached only after all five table copies have returned without an
                    // exception.
                    tra.Commit();
                }

                catch (Exception ex)
                {
                    // The error is logged before the rollback, so the stack trace is recorded even
                    // if the rollback itself fails.
                    sm.WriteInfo("----error----:Merge transfer system db error" + ex.StackTrace.ToString() + ex.Message);
                    // Rollback undoes everything done on the target since BeginTransaction, then
                    // throw rethrows the original exception with its stack intact.
                    tra.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Copies every column of ZMICROPAYMENTDOWNLOAD one to one, with the same 15 columns in the
        /// SELECT and the INSERT. The schema is the same for all versions, so minIosVersion is not
        /// read. The rows are inserted inside a transaction begun on the target command's own
        /// connection.
        /// </summary>
        private void TransferiTunesstored2ZMICROPAYMENTDOWNLOADTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQL = "SELECT Z_PK, Z_ENT, Z_OPT, ZCONTENTLENGTH, ZDOWNLOADID, ZHASHCHUNKSIZE, ZSTATE, ZPAYMENT, ZDOWNLOADKEY, ZLOCALURL, ZREMOTEURL, ZVERSION, ZERROR, ZHASHARRAYDATA, ZSINFS FROM ZMICROPAYMENTDOWNLOAD;";
            string insertSQL = @"Insert into ZMICROPAYMENTDOWNLOAD(Z_PK, Z_ENT, Z_OPT, ZCONTENTLENGTH, ZDOWNLOADID, ZHASHCHUNKSIZE, ZSTATE, ZPAYMENT, ZDOWNLOADKEY, ZLOCALURL, ZREMOTEURL, ZVERSION, ZERROR, ZHASHARRAYDATA, ZSINFS)
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZCONTENTLENGTH, @ZDOWNLOADID, @ZHASHCHUNKSIZE, @ZSTATE, @ZPAYMENT, @ZDOWNLOADKEY, @ZLOCALURL, @ZREMOTEURL, @ZVERSION, @ZERROR, @ZHASHARRAYDATA, @ZSINFS)";

            // The clear runs before the transaction below is begun, so it is not part of that
            // transaction.
            ClearTable(targetCmd, "ZMICROPAYMENTDOWNLOAD");

            sourceCmd.CommandText = selectSQL;
            targetCmd.CommandText = insertSQL;

            // The commit below runs only when the loop finishes. An exception from any insert
            // skips the commit and propagates to TransferiTunesstored2Tables.
            using (SQLiteTransaction tra = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each of the 15 parameters is bound under the same name as its column, in
                        // the order the columns appear in the SELECT.
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", reader["Z_ENT"]);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZCONTENTLENGTH", reader["ZCONTENTLENGTH"]);
                        targetCmd.Parameters.AddWithValue("@ZDOWNLOADID", reader["ZDOWNLOADID"]);
                        targetCmd.Parameters.AddWithValue("@ZHASHCHUNKSIZE", reader["ZHASHCHUNKSIZE"]);
                        targetCmd.Parameters.AddWithValue("@ZSTATE", reader["ZSTATE"]);
                        targetCmd.Parameters.AddWithValue("@ZPAYMENT", reader["ZPAYMENT"]);
                        targetCmd.Parameters.AddWithValue("@ZDOWNLOADKEY", reader["ZDOWNLOADKEY"]);
                        targetCmd.Parameters.AddWithValue("@ZLOCALURL", reader["ZLOCALURL"]);
                        targetCmd.Parameters.AddWithValue("@ZREMOTEURL", reader["ZREMOTEURL"]);
                        targetCmd.Parameters.AddWithValue("@ZVERSION", reader["ZVERSION"]);
                        targetCmd.Parameters.AddWithValue("@ZERROR", reader["ZERROR"]);
                        targetCmd.Parameters.AddWithValue("@ZHASHARRAYDATA", reader["ZHASHARRAYDATA"]);
                        targetCmd.Parameters.AddWithValue("@ZSINFS", reader["ZSINFS"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }

                tra.Commit();
            }
        }

        /// <summary>
        /// Copies ZMICROPAYMENTCLIENT using one of two column sets chosen by minIosVersion. The
        /// full set has 16 columns and is used for the MIN_IOS7, 8 and 9 constants; the reduced set
        /// of 10 columns is used for MIN_IOS6_VERSION. The same version value decides which
        /// parameters are bound for each row.
        /// </summary>
        private void TransferiTunesstored2ZMICROPAYMENTCLIENTTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string selectSQL = "SELECT Z_PK, Z_ENT, Z_OPT, ZALLOWSBOOTSTRAPCELLULARDATA, ZHIDESCONFIRMATIONDIALOGS, ZIGNORESINAPPPURCHASERESTRICTION, ZREQUIRESAUTHENTICATIONFORPAYMENT, ZSANDBOXED, ZSTOREIDENTIFIER, ZSTOREVERSION, ZUSESIDENTITYATTRIBUTES, ZLASTQUEUECHECKDATE, ZBUNDLEVERSION, ZIDENTIFIER, ZRECEIPTDIRECTORYPATH, ZVENDORIDENTIFIER FROM ZMICROPAYMENTCLIENT;";
            string insertSQL = @"Insert into ZMICROPAYMENTCLIENT(Z_PK, Z_ENT, Z_OPT, ZALLOWSBOOTSTRAPCELLULARDATA, ZHIDESCONFIRMATIONDIALOGS, ZIGNORESINAPPPURCHASERESTRICTION, ZREQUIRESAUTHENTICATIONFORPAYMENT, ZSANDBOXED, ZSTOREIDENTIFIER, ZSTOREVERSION, ZUSESIDENTITYATTRIBUTES, ZLASTQUEUECHECKDATE, ZBUNDLEVERSION, ZIDENTIFIER, ZRECEIPTDIRECTORYPATH, ZVENDORIDENTIFIER )
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZALLOWSBOOTSTRAPCELLULARDATA, @ZHIDESCONFIRMATIONDIALOGS, @ZIGNORESINAPPPURCHASERESTRICTION, @ZREQUIRESAUTHENTICATIONFORPAYMENT, @ZSANDBOXED, @ZSTOREIDENTIFIER, @ZSTOREVERSION, @ZUSESIDENTITYATTRIBUTES, @ZLASTQUEUECHECKDATE, @ZBUNDLEVERSION, @ZIDENTIFIER, @ZRECEIPTDIRECTORYPATH, @ZVENDORIDENTIFIER)";


            // The iOS6 statements leave out ZALLOWSBOOTSTRAPCELLULARDATA,
            // ZHIDESCONFIRMATIONDIALOGS, ZIGNORESINAPPPURCHASERESTRICTION,
            // ZREQUIRESAUTHENTICATIONFORPAYMENT, ZLASTQUEUECHECKDATE and ZRECEIPTDIRECTORYPATH.
            // These are exactly the columns bound only inside the version check further down.
            string selectSQLios6 = "SELECT Z_PK, Z_ENT, Z_OPT, ZSANDBOXED, ZSTOREIDENTIFIER, ZSTOREVERSION, ZUSESIDENTITYATTRIBUTES, ZBUNDLEVERSION, ZIDENTIFIER, ZVENDORIDENTIFIER FROM ZMICROPAYMENTCLIENT;";
            string insertSQLios6 = @"Insert into ZMICROPAYMENTCLIENT(Z_PK, Z_ENT, Z_OPT, ZSANDBOXED, ZSTOREIDENTIFIER, ZSTOREVERSION, ZUSESIDENTITYATTRIBUTES, ZBUNDLEVERSION, ZIDENTIFIER, ZVENDORIDENTIFIER)
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZSANDBOXED, @ZSTOREIDENTIFIER, @ZSTOREVERSION, @ZUSESIDENTITYATTRIBUTES, @ZBUNDLEVERSION, @ZIDENTIFIER, @ZVENDORIDENTIFIER)";

            ClearTable(targetCmd, "ZMICROPAYMENTCLIENT");

            // The command text is chosen by comparing strings for equality with the version
            // constants, not by comparing Version values.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = selectSQL;
                targetCmd.CommandText = insertSQL;
            }

            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = selectSQLios6;
                targetCmd.CommandText = insertSQLios6;
            }

            // The transaction is opened on targetCmd.Connection, and the commit after the loop
            // makes every inserted client row durable together.
            using (SQLiteTransaction tra = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", reader["Z_ENT"]);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);

                        // This test must select the same column set as the string comparison
                        // above. For the full set, the extra parameters are bound; for the iOS6
                        // set, they are skipped, because the reduced SELECT does not return those
                        // columns and the reduced INSERT does not name them.
                        if ((new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0")))
                        {

                            targetCmd.Parameters.AddWithValue("@ZALLOWSBOOTSTRAPCELLULARDATA", reader["ZALLOWSBOOTSTRAPCELLULARDATA"]);
                            targetCmd.Parameters.AddWithValue("@ZHIDESCONFIRMATIONDIALOGS", reader["ZHIDESCONFIRMATIONDIALOGS"]);
                            targetCmd.Parameters.AddWithValue("@ZIGNORESINAPPPURCHASERESTRICTION", reader["ZIGNORESINAPPPURCHASERESTRICTION"]);
                            targetCmd.Parameters.AddWithValue("@ZREQUIRESAUTHENTICATIONFORPAYMENT", reader["ZREQUIRESAUTHENTICATIONFORPAYMENT"]);

                            // The date starts at 0, so a failed read below leaves it at 0, and a 0
                            // is written as NULL.
                            double oldLastQueueCheckDate = 0;
                            try
                            {
                                // Ordinal 11 in the full SELECT is ZLASTQUEUECHECKDATE, counting
                                // from Z_PK at 0. Reordering the SELECT columns would move this
                                // read to a different column. A NULL or non-numeric value throws
                                // here, and the empty catch absorbs it.
                                oldLastQueueCheckDate = reader.GetDouble(11);
                            }
                            catch
                            {

                            }

                            // Only a positive date is copied. For example, a stored 0, a negative
                            // value or a NULL all become DBNull in the target.
                            if (oldLastQueueCheckDate > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZLASTQUEUECHECKDATE", oldLastQueueCheckDate);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZLASTQUEUECHECKDATE", DBNull.Value);
                            }

                            targetCmd.Parameters.AddWithValue("@ZRECEIPTDIRECTORYPATH", reader["ZRECEIPTDIRECTORYPATH"]);
                        }

                        // These seven columns exist in both column sets, so they are bound for
                        // every row whatever the version.
                        targetCmd.Parameters.AddWithValue("@ZSANDBOXED", reader["ZSANDBOXED"]);
                        targetCmd.Parameters.AddWithValue("@ZSTOREIDENTIFIER", reader["ZSTOREIDENTIFIER"]);
                        targetCmd.Parameters.AddWithValue("@ZSTOREVERSION", reader["ZSTOREVERSION"]);
                        targetCmd.Parameters.AddWithValue("@ZUSESIDENTITYATTRIBUTES", reader["ZUSESIDENTITYATTRIBUTES"]);
                        targetCmd.Parameters.AddWithValue("@ZBUNDLEVERSION", reader["ZBUNDLEVERSION"]);
                        targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", reader["ZIDENTIFIER"]);
                        targetCmd.Parameters.AddWithValue("@ZVENDORIDENTIFIER", reader["ZVENDORIDENTIFIER"]);

                        // Executes the INSERT using the parameters bound for this row. There is no
                        // per-row catch, so a failure here skips the commit and propagates to the
                        // caller.
                        targetCmd.ExecuteNonQuery();
                    }
                }

                tra.Commit();
            }
        }

        #endregion

    }
}

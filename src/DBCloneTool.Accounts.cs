/*
 * Copies a set of account tables from a source SQLite database into a target one, and provides two
 * helpers that create or drop triggers on a chat join table. TransferAccount3Tables opens one
 * transaction on the target connection, builds one source command and one target command, and
 * passes that same pair to each per-table method in a fixed order. Each per-table method points
 * the source command at a SELECT and the target command at a matching parameterized INSERT, then
 * copies row by row. minIosVersion, compared against the MIN_IOS*_VERSION constants, picks the
 * column lists and decides whether some tables are copied at all.
 */
using System;
using System.Text;
using ToolsHelper.SysLog;
using System.Data;
using System.Data.SQLite;
using BackupLibrary;



namespace BackupLibrary
{
    /// <summary>
    /// Android Data transfer assistant
    /// ( Data Clone Tool )
    /// </summary>
    public partial class DBCloneTool
    {
        #region SQL DB操作
        /// <summary>
        /// Creates or drops the trigger that, after a row is deleted from chat_message_join,
        /// rewrites message.cache_roomnames for the affected message. Because it is an AFTER DELETE
        /// trigger, the group_concat sees only the join rows that remain, so the cache lists the
        /// room names still linked to that message. The command's existing CommandText is
        /// overwritten. Returns the ExecuteNonQuery result, or -1 if execution throws; the
        /// exception is logged as Critical and not rethrown, so the caller must check for -1.
        /// </summary>
        private static int Update_message_roomname_cache_delete_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            // Stays 0 only if ExecuteNonQuery returns 0; a failure sets it to -1 below.
            int count = 0;
            StringBuilder str = new StringBuilder();
            if (isRemove)
            {
                // Plain DROP TRIGGER without IF EXISTS, so dropping a trigger that is not there
                // raises an error, which the catch below turns into -1.
                str.Append("DROP TRIGGER update_message_roomname_cache_delete");
                targetCmd.CommandText = str.ToString();
            }
            else
            {
                // old.message_id is the message of the join row just deleted; the subquery joins
                // chat to chat_message_join on chat_id and concatenates room_name for every chat
                // still linked to that message.
                str.Append("CREATE TRIGGER update_message_roomname_cache_delete AFTER DELETE ON chat_message_join BEGIN     UPDATE message " +
                     "SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE j.message_id = " +
                     "old.message_id ) WHERE message.ROWID = old.message_id; END;");
                targetCmd.CommandText = str.ToString();
            }
            try
            {
                count = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                 // Signals failure to the caller instead of propagating the exception.
                 count = -1;
                LogMessager.Write($"StackTrace:{ex.StackTrace}---Message:{ex.Message}", LogMessager.LogMessageType.Critical);
            }
            return count;
        }

        /// <summary>
        /// Counterpart of the delete trigger for inserts: after a row is added to
        /// chat_message_join, it recomputes message.cache_roomnames for new.message_id. The new row
        /// is already visible to the subquery, so its chat's room name is included. Same return
        /// rules: the ExecuteNonQuery result, or -1 with a Critical log entry when the statement
        /// fails.
        /// </summary>
        private static int Update_message_roomname_cache_insert_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int count = 0;
            StringBuilder str = new StringBuilder();
            if (isRemove)
            {
                str.Append("DROP TRIGGER update_message_roomname_cache_insert");
                targetCmd.CommandText = str.ToString();
            }
            else
            {
                // new.message_id refers to the inserted join row; the outer WHERE limits the
                // update to that single message row.
                str.Append("CREATE TRIGGER update_message_roomname_cache_insert AFTER INSERT ON chat_message_join BEGIN     UPDATE message " +
                  "SET cache_roomnames = (SELECT group_concat(c.room_name) FROM chat c INNER JOIN chat_message_join j ON c.ROWID = j.chat_id WHERE " +
                  "j.message_id = new.message_id) WHERE message.ROWID = new.message_id; END;");
                targetCmd.CommandText = str.ToString();
            }
            try
            {
                count = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Failures are swallowed here, so a CREATE for a trigger that already exists
                // yields -1 rather than an exception.
                count = -1;
                LogMessager.Write($"StackTrace:{ex.StackTrace}---Message:{ex.Message}", LogMessager.LogMessageType.Critical);
            }
            return count;
        }
        #endregion 

        #region account.db/accounts3.db
        /// <summary>
        /// Runs every account-table copy inside one transaction on targetConn. The target is
        /// therefore either fully updated or rolled back. Order matters only in that each step
        /// reuses the same two commands and overwrites their CommandText. Tables listed inside the
        /// version checks are copied only when minIosVersion equals one of MIN_IOS7_VERSION,
        /// MIN_IOS8_VERSION or MIN_IOS9_VERSION. For MIN_IOS6_VERSION, or any other value, they are
        /// skipped.
        /// </summary>
        private void TransferAccount3Tables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer account3 DB");
            // This transaction wraps all per-table work; it is committed only after every step
            // below returns without throwing.
            using (var transaction = targetConn.BeginTransaction())
            {
                try
                {
                    // The source command is bound to sourceConn for reading and the target command
                    // to targetConn for writing; both are handed to each step and disposed when
                    // the sequence ends.
                    using (var sourceCmd = new SQLiteCommand(sourceConn))
                    {
                        using (var targetCmd = new SQLiteCommand(targetConn))
                        {
                            try
                            {
                                // Each step runs ClearTable on its target table and then copies
                                // rows from the source table of the same name.
                                TransferAccounts3ZDATACLASSTable(sourceCmd, targetCmd, minIosVersion);
                                TransferAccounts3ZACCOUNTTYPETable(sourceCmd, targetCmd, minIosVersion);
                                TransferZACCESSOPTIONSKEYTable(sourceCmd, targetCmd, minIosVersion);
                                TransferAccounts3Z_METADATATable(sourceCmd, targetCmd, minIosVersion);
                                TransferAccounts3Z_PRIMARYKEYTable(sourceCmd, targetCmd, minIosVersion);
                                TransferAccounts3ZACCOUNTTable(sourceCmd, targetCmd, minIosVersion);
                                //6没有
                                if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                                {
                                    // ZACCOUNTPROPERTY is copied only for the three version
                                    // constants tested above.
                                    TransferZACCOUNTPROPERTYTable(sourceCmd, targetCmd, minIosVersion);
                                }

                                TransferAccounts3ZAUTHORIZATIONTable(sourceCmd, targetCmd, minIosVersion);

                                if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
                                {

                                    // These five tables are copied only for the same three version
                                    // constants; for any other minIosVersion the account copy ends
                                    // after ZAUTHORIZATION.
                                    TransferZ_1OWNINGACCOUNTTYPESTable(sourceCmd, targetCmd, minIosVersion);
                                    TransferZ_2ENABLEDDATACLASSESTable(sourceCmd, targetCmd, minIosVersion);
                                    TransferZ_2PROVISIONEDDATACLASSESTable(sourceCmd, targetCmd, minIosVersion);
                                    TransferZ_4SUPPORTEDDATACLASSESTable(sourceCmd, targetCmd, minIosVersion);
                                    TransferZ_4SYNCABLEDATACLASSESTable(sourceCmd, targetCmd, minIosVersion);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs the full exception text, then rethrows so the outer handler
                                // can roll back.
                                LogMessager.WriteInfo(ex.ToString());
                                throw;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached for any failure in the steps above, including one already logged by
                    // the inner catch, so a single error produces two log entries.
                    LogMessager.WriteInfo("----error----:Clone accounts error:" + ex.StackTrace.ToString() + ex.Message);
                    // Undoes every table cleared or filled so far, then rethrows so the caller
                    // sees the failure.
                    transaction.Rollback();
                    throw;
                }
                // Only reached when no exception escaped, so all copied tables become visible
                // together.
                transaction.Commit();
            }
        }


        /// <summary>
        /// Copies ZDATACLASS column for column (Z_PK, Z_ENT, Z_OPT, ZNAME). Unlike the other copy
        /// methods, it wraps its inserts in a transaction of its own on the target command's
        /// connection. minIosVersion is not used.
        /// </summary>
        private void TransferAccounts3ZDATACLASSTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
             string select_str = "SELECT Z_PK, Z_ENT, Z_OPT, ZNAME FROM ZDATACLASS;";

            string insert_str = @"Insert into ZDATACLASS(Z_PK, Z_ENT,Z_OPT,ZNAME)
                                    values(@Z_PK, @Z_ENT ,@Z_OPT,@ZNAME)";


            // ClearTable receives targetCmd, so CommandText is set only after it returns; setting
            // it earlier would let ClearTable replace the insert text.
            ClearTable(targetCmd, "ZDATACLASS");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;

            // Begins a transaction on the connection already used by the outer transaction in
            // TransferAccount3Tables and commits it after the last row.
            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (var sourceReader = sourceCmd.ExecuteReader())
                {

                    while (sourceReader.Read())
                    {
                        // Values are read by column name and passed as object, so a NULL source
                        // value arrives as DBNull and is written as NULL.
                        targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                        targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                        targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                        targetCmd.Parameters.AddWithValue("@ZNAME", sourceReader["ZNAME"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }

           
        }

        /// <summary>
        /// Copies ZAUTHORIZATION with the same column set for every minIosVersion. It is called for
        /// all versions after ZACCOUNT, and any exception propagates to TransferAccount3Tables.
        /// </summary>
        private void TransferAccounts3ZAUTHORIZATIONTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str = "SELECT Z_PK, Z_ENT, Z_OPT, ZACCOUNTTYPE, ZBUNDLEID, ZGRANTEDPERMISSIONS, ZOPTIONS FROM ZAUTHORIZATION;";

            string insert_str = @"Insert into ZAUTHORIZATION(Z_PK, Z_ENT, Z_OPT, ZACCOUNTTYPE, ZBUNDLEID, ZGRANTEDPERMISSIONS, ZOPTIONS )
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZACCOUNTTYPE, @ZBUNDLEID, @ZGRANTEDPERMISSIONS, @ZOPTIONS)";

            ClearTable(targetCmd, "ZAUTHORIZATION");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;

            // Rows are streamed: each Read is followed by one INSERT, so the target table grows as
            // the source reader advances.
            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZACCOUNTTYPE", sourceReader["ZACCOUNTTYPE"]);
                    targetCmd.Parameters.AddWithValue("@ZBUNDLEID", sourceReader["ZBUNDLEID"]);
                    targetCmd.Parameters.AddWithValue("@ZGRANTEDPERMISSIONS", sourceReader["ZGRANTEDPERMISSIONS"]);
                    targetCmd.Parameters.AddWithValue("@ZOPTIONS", sourceReader["ZOPTIONS"]);

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies ZACCOUNTTYPE using one of two column lists chosen by minIosVersion.
        /// MIN_IOS6_VERSION reuses the MIN_IOS7_VERSION statements, while MIN_IOS8_VERSION and
        /// MIN_IOS9_VERSION add ZENCRYPTACCOUNTPROPERTIES and ZOWNINGBUNDLEID. The select and
        /// insert for a version always name the same columns, so every column read from the reader
        /// is present in the SELECT.
        /// </summary>
        private void TransferAccounts3ZACCOUNTTYPETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {

            string select_str_ios8 = "SELECT Z_PK, Z_ENT, Z_OPT, ZENCRYPTACCOUNTPROPERTIES, ZSUPPORTSAUTHENTICATION, ZSUPPORTSMULTIPLEACCOUNTS, ZVISIBILITY, ZACCOUNTTYPEDESCRIPTION, ZCREDENTIALPROTECTIONPOLICY, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID FROM ZACCOUNTTYPE;";

            string insert_str_ios8 = @"Insert into ZACCOUNTTYPE(Z_PK, Z_ENT, Z_OPT, ZENCRYPTACCOUNTPROPERTIES, ZSUPPORTSAUTHENTICATION, ZSUPPORTSMULTIPLEACCOUNTS, ZVISIBILITY, ZACCOUNTTYPEDESCRIPTION, ZCREDENTIALPROTECTIONPOLICY, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID)
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZENCRYPTACCOUNTPROPERTIES, @ZSUPPORTSAUTHENTICATION, @ZSUPPORTSMULTIPLEACCOUNTS, @ZVISIBILITY, @ZACCOUNTTYPEDESCRIPTION, @ZCREDENTIALPROTECTIONPOLICY, @ZCREDENTIALTYPE, @ZIDENTIFIER, @ZOWNINGBUNDLEID)";

            string select_str_ios7 = "SELECT Z_PK, Z_ENT, Z_OPT, ZSUPPORTSAUTHENTICATION, ZSUPPORTSMULTIPLEACCOUNTS, ZVISIBILITY, ZACCOUNTTYPEDESCRIPTION, ZCREDENTIALPROTECTIONPOLICY, ZCREDENTIALTYPE, ZIDENTIFIER FROM ZACCOUNTTYPE;";

            string insert_str_ios7 = @"Insert into ZACCOUNTTYPE(Z_PK, Z_ENT, Z_OPT, ZSUPPORTSAUTHENTICATION, ZSUPPORTSMULTIPLEACCOUNTS, ZVISIBILITY, ZACCOUNTTYPEDESCRIPTION, ZCREDENTIALPROTECTIONPOLICY, ZCREDENTIALTYPE, ZIDENTIFIER)
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZSUPPORTSAUTHENTICATION, @ZSUPPORTSMULTIPLEACCOUNTS, @ZVISIBILITY, @ZACCOUNTTYPEDESCRIPTION, @ZCREDENTIALPROTECTIONPOLICY, @ZCREDENTIALTYPE, @ZIDENTIFIER)";

            // Aliases the ios7 statements so the ios6 branch reads the same ten columns.
            string select_str_ios6 = select_str_ios7;
            string insert_str_ios6 = insert_str_ios7;

            ClearTable(targetCmd, "ZACCOUNTTYPE");

            // Three separate if statements, not else-if; whichever matches sets both command
            // texts.
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = select_str_ios6;
                targetCmd.CommandText = insert_str_ios6;
            }
            if (minIosVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = select_str_ios7;
                targetCmd.CommandText = insert_str_ios7;
            }
            if (minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = select_str_ios8;
                targetCmd.CommandText = insert_str_ios8;
            }

            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZSUPPORTSAUTHENTICATION", sourceReader["ZSUPPORTSAUTHENTICATION"]);
                    targetCmd.Parameters.AddWithValue("@ZSUPPORTSMULTIPLEACCOUNTS", sourceReader["ZSUPPORTSMULTIPLEACCOUNTS"]);
                    targetCmd.Parameters.AddWithValue("@ZVISIBILITY", sourceReader["ZVISIBILITY"]);
                    targetCmd.Parameters.AddWithValue("@ZACCOUNTTYPEDESCRIPTION", sourceReader["ZACCOUNTTYPEDESCRIPTION"]);
                    targetCmd.Parameters.AddWithValue("@ZCREDENTIALPROTECTIONPOLICY", sourceReader["ZCREDENTIALPROTECTIONPOLICY"]);
                    targetCmd.Parameters.AddWithValue("@ZCREDENTIALTYPE", sourceReader["ZCREDENTIALTYPE"]);
                    targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", sourceReader["ZIDENTIFIER"]);


                    // Appending ".0" lets a single-number string parse as System.Version, which
                    // needs at least two parts. For example, "8" becomes 8.0 and then compares
                    // numerically with the constant handled the same way. The two extra columns
                    // are bound only in that case, because the shorter SELECT does not return them
                    // and reading them by name would fail.
                    if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS8_VERSION + ".0"))
                    {
                        targetCmd.Parameters.AddWithValue("@ZENCRYPTACCOUNTPROPERTIES", sourceReader["ZENCRYPTACCOUNTPROPERTIES"]);
                        targetCmd.Parameters.AddWithValue("@ZOWNINGBUNDLEID", sourceReader["ZOWNINGBUNDLEID"]);

                    }

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies ZACCOUNTPROPERTY (owner, key, value plus the three Z_ columns) unchanged.
        /// TransferAccount3Tables calls it only for the MIN_IOS7_VERSION, MIN_IOS8_VERSION and
        /// MIN_IOS9_VERSION cases.
        /// </summary>
        private void TransferZACCOUNTPROPERTYTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str = "SELECT Z_PK, Z_ENT, Z_OPT, ZOWNER, ZKEY, ZVALUE FROM ZACCOUNTPROPERTY;";

            string insert_str = @"Insert into ZACCOUNTPROPERTY(Z_PK, Z_ENT,Z_OPT, ZOWNER, ZKEY, ZVALUE )
                                    values(@Z_PK, @Z_ENT ,@Z_OPT,@ZOWNER,@ZKEY, @ZVALUE )";

            ClearTable(targetCmd, "ZACCOUNTPROPERTY");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;

            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZOWNER", sourceReader["ZOWNER"]);
                    targetCmd.Parameters.AddWithValue("@ZKEY", sourceReader["ZKEY"]);
                    targetCmd.Parameters.AddWithValue("@ZVALUE", sourceReader["ZVALUE"]);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies ZACCOUNT with a column list chosen by minIosVersion. The ios78 list adds
        /// ZVISIBLE, ZLASTCREDENTIALRENEWALREJECTIONDATE, ZAUTHENTICATIONTYPE and ZCREDENTIALTYPE.
        /// Its two date columns are read by ordinal as doubles and written as NULL unless the value
        /// is positive. All other columns are copied as read.
        /// </summary>
        private void TransferAccounts3ZACCOUNTTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str_ios6 = "SELECT Z_PK, Z_ENT, Z_OPT, ZACTIVE, ZAUTHENTICATED, ZSUPPORTSAUTHENTICATION, ZACCOUNTTYPE, ZPARENTACCOUNT, ZDATE, ZACCOUNTDESCRIPTION, ZIDENTIFIER, ZOWNINGBUNDLEID, ZUSERNAME, ZDATACLASSPROPERTIES FROM ZACCOUNT;";

            string insert_str_ios6 = @"insert into ZACCOUNT(Z_PK, Z_ENT, Z_OPT, ZACTIVE, ZAUTHENTICATED, ZSUPPORTSAUTHENTICATION, ZACCOUNTTYPE, ZPARENTACCOUNT, ZDATE, ZACCOUNTDESCRIPTION, ZIDENTIFIER, ZOWNINGBUNDLEID, ZUSERNAME, ZDATACLASSPROPERTIES)
                                    values(@Z_PK, @Z_ENT, @Z_OPT, @ZACTIVE, @ZAUTHENTICATED, @ZSUPPORTSAUTHENTICATION, @ZACCOUNTTYPE, @ZPARENTACCOUNT, @ZDATE, @ZACCOUNTDESCRIPTION, @ZIDENTIFIER, @ZOWNINGBUNDLEID, @ZUSERNAME, @ZDATACLASSPROPERTIES)";

            string select_str_ios78 = "SELECT Z_PK, Z_ENT, Z_OPT, ZACTIVE, ZAUTHENTICATED, ZSUPPORTSAUTHENTICATION, ZVISIBLE, ZACCOUNTTYPE, ZPARENTACCOUNT,ZDATE,ZLASTCREDENTIALRENEWALREJECTIONDATE, ZACCOUNTDESCRIPTION, ZAUTHENTICATIONTYPE, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID, ZUSERNAME, ZDATACLASSPROPERTIES FROM ZACCOUNT;";

            string insert_str_ios78 = @"Insert into ZACCOUNT(Z_PK, Z_ENT,Z_OPT,ZACTIVE, ZAUTHENTICATED, ZSUPPORTSAUTHENTICATION, ZVISIBLE, ZACCOUNTTYPE, ZPARENTACCOUNT,ZDATE,ZLASTCREDENTIALRENEWALREJECTIONDATE, ZACCOUNTDESCRIPTION, ZAUTHENTICATIONTYPE, ZCREDENTIALTYPE, ZIDENTIFIER, ZOWNINGBUNDLEID, ZUSERNAME, ZDATACLASSPROPERTIES)
                                    values(@Z_PK, @Z_ENT ,@Z_OPT,@ZACTIVE, @ZAUTHENTICATED, @ZSUPPORTSAUTHENTICATION, @ZVISIBLE, @ZACCOUNTTYPE, @ZPARENTACCOUNT, @ZDATE,@ZLASTCREDENTIALRENEWALREJECTIONDATE,@ZACCOUNTDESCRIPTION, @ZAUTHENTICATIONTYPE, @ZCREDENTIALTYPE, @ZIDENTIFIER, @ZOWNINGBUNDLEID, @ZUSERNAME, @ZDATACLASSPROPERTIES)";

            ClearTable(targetCmd, "ZACCOUNT");

            // The ios78 statements serve all three later version constants; MIN_IOS6_VERSION gets
            // the shorter list.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = select_str_ios78;
                targetCmd.CommandText = insert_str_ios78;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = select_str_ios6;
                targetCmd.CommandText = insert_str_ios6;
            }

            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZACTIVE", sourceReader["ZACTIVE"]);
                    targetCmd.Parameters.AddWithValue("@ZAUTHENTICATED", sourceReader["ZAUTHENTICATED"]);
                    targetCmd.Parameters.AddWithValue("@ZSUPPORTSAUTHENTICATION", sourceReader["ZSUPPORTSAUTHENTICATION"]);
                    targetCmd.Parameters.AddWithValue("@ZACCOUNTTYPE", sourceReader["ZACCOUNTTYPE"]);
                    targetCmd.Parameters.AddWithValue("@ZPARENTACCOUNT", sourceReader["ZPARENTACCOUNT"]);
                    // Starts at 0 so that a NULL or non-numeric ZDATE, which makes GetDouble
                    // throw, falls through to the DBNull branch.
                    double dbl_ZDATE = 0;
                    try
                    {
                        // The ordinal depends on the SELECT in use. In the ios6 list, ZDATE is
                        // column 8 (Z_PK=0 through ZPARENTACCOUNT=7). In the ios78 list, ZVISIBLE
                        // sits at 6 and pushes ZDATE to 9.
                        dbl_ZDATE = minIosVersion == MIN_IOS6_VERSION ? sourceReader.GetDouble(8) : sourceReader.GetDouble(9);
                    }
                    catch { }
                    // A stored 0, a negative value, or a failed read all become NULL in the
                    // target; only positive dates are kept.
                    if (dbl_ZDATE > 0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZDATE", dbl_ZDATE);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZDATE", DBNull.Value);
                    }
                    // Same version parse as in ZACCOUNTTYPE. The extra ios78 columns are bound
                    // only when minIosVersion is at least MIN_IOS7_VERSION, which matches the
                    // SELECT that returns them.
                    if (new Version(minIosVersion + ".0") >= new Version(MIN_IOS7_VERSION + ".0"))
                    {
                        double dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE = 0;
                        try
                        {
                            // Ordinal 10 is ZLASTCREDENTIALRENEWALREJECTIONDATE in the ios78
                            // SELECT, right after ZDATE at 9.
                            dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE = sourceReader.GetDouble(10);
                        }
                        catch { }
                        // As with ZDATE, only a positive value is copied; anything else is written
                        // as NULL.
                        if (dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZLASTCREDENTIALRENEWALREJECTIONDATE", dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZLASTCREDENTIALRENEWALREJECTIONDATE", DBNull.Value);
                        }
                        targetCmd.Parameters.AddWithValue("@ZVISIBLE", sourceReader["ZVISIBLE"]);

                        // Reads ordinal 10 again and applies the same positive-or-NULL rule under
                        // the same parameter name.
                        double dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE_ios7 = 0;
                        try
                        {
                            dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE_ios7 = sourceReader.GetDouble(10);
                        }
                        catch { }
                        if (dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE_ios7 > 0)
                        {
                            targetCmd.Parameters.AddWithValue("@ZLASTCREDENTIALRENEWALREJECTIONDATE", dbl_ZLASTCREDENTIALRENEWALREJECTIONDATE_ios7);
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZLASTCREDENTIALRENEWALREJECTIONDATE", DBNull.Value);
                        }
                        targetCmd.Parameters.AddWithValue("@ZAUTHENTICATIONTYPE", sourceReader["ZAUTHENTICATIONTYPE"]);
                        targetCmd.Parameters.AddWithValue("@ZCREDENTIALTYPE", sourceReader["ZCREDENTIALTYPE"]);
                    }

                    // These five columns exist in both SELECT lists, so they are bound for every
                    // version.
                    targetCmd.Parameters.AddWithValue("@ZACCOUNTDESCRIPTION", sourceReader["ZACCOUNTDESCRIPTION"]);
                    targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", sourceReader["ZIDENTIFIER"]);
                    targetCmd.Parameters.AddWithValue("@ZOWNINGBUNDLEID", sourceReader["ZOWNINGBUNDLEID"]);
                    targetCmd.Parameters.AddWithValue("@ZUSERNAME", sourceReader["ZUSERNAME"]);
                    targetCmd.Parameters.AddWithValue("@ZDATACLASSPROPERTIES", sourceReader["ZDATACLASSPROPERTIES"]);

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies ZACCESSOPTIONSKEY (Z_PK, Z_ENT, Z_OPT, ZNAME) unchanged, with the same query for
        /// every version. It runs inside the caller's transaction, and any exception reaches
        /// TransferAccount3Tables.
        /// </summary>
        private void TransferZACCESSOPTIONSKEYTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str = "SELECT Z_PK, Z_ENT, Z_OPT, ZNAME FROM ZACCESSOPTIONSKEY;";

            string insert_str = @"Insert into ZACCESSOPTIONSKEY(Z_PK, Z_ENT,Z_OPT,ZNAME)
                                    values(@Z_PK, @Z_ENT ,@Z_OPT,@ZNAME)";


            ClearTable(targetCmd, "ZACCESSOPTIONSKEY");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;

            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_PK", sourceReader["Z_PK"]);
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_OPT", sourceReader["Z_OPT"]);
                    targetCmd.Parameters.AddWithValue("@ZNAME", sourceReader["ZNAME"]);
                    targetCmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Copies Z_PRIMARYKEY, which has no Z_PK column: each row carries Z_ENT, Z_NAME, Z_SUPER
        /// and Z_MAX. The values are written exactly as read, and the same query is used for every
        /// version.
        /// </summary>
        private void TransferAccounts3Z_PRIMARYKEYTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str = "SELECT Z_ENT, Z_NAME, Z_SUPER, Z_MAX FROM Z_PRIMARYKEY;";

            string insert_str = @"Insert into Z_PRIMARYKEY(Z_ENT, Z_NAME,Z_SUPER,Z_MAX)
                                    values(@Z_ENT, @Z_NAME ,@Z_SUPER,@Z_MAX)";


            ClearTable(targetCmd, "Z_PRIMARYKEY");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;

            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_ENT", sourceReader["Z_ENT"]);
                    targetCmd.Parameters.AddWithValue("@Z_NAME", sourceReader["Z_NAME"]);
                    targetCmd.Parameters.AddWithValue("@Z_SUPER", sourceReader["Z_SUPER"]);
                    targetCmd.Parameters.AddWithValue("@Z_MAX", sourceReader["Z_MAX"]);

                    targetCmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Copies Z_METADATA (Z_VERSION, Z_UUID, Z_PLIST) unchanged, with the same query for every
        /// version. It runs before Z_PRIMARYKEY and ZACCOUNT in the fixed order of
        /// TransferAccount3Tables.
        /// </summary>
        private void TransferAccounts3Z_METADATATable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            string select_str = "SELECT Z_VERSION, Z_UUID, Z_PLIST FROM Z_METADATA;";

            string insert_str = @"Insert into Z_METADATA(Z_VERSION, Z_UUID,Z_PLIST)
                                    values(@Z_VERSION, @Z_UUID ,@Z_PLIST)";


            ClearTable(targetCmd, "Z_METADATA");

            sourceCmd.CommandText = select_str;
            targetCmd.CommandText = insert_str;
           
            using (var sourceReader = sourceCmd.ExecuteReader())
            {
                while (sourceReader.Read())
                {
                    targetCmd.Parameters.AddWithValue("@Z_VERSION", sourceReader["Z_VERSION"]);
                    targetCmd.Parameters.AddWithValue("@Z_UUID", sourceReader["Z_UUID"]);
                    // Z_PLIST is passed as the reader's object value, so whatever type the source
                    // holds is handed to the insert as is.
                    targetCmd.Parameters.AddWithValue("@Z_PLIST", sourceReader["Z_PLIST"]);

                    targetCmd.ExecuteNonQuery();
                }
            }
        }
  #endregion
}
}

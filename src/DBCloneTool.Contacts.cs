/*
 * Copies the contact tables of one SQLite database into another, table by table, as one step of a
 * database clone. TransferContactDbTables runs the whole step: it drops six triggers on the
 * target, runs every table copier with one shared source command and one shared target command,
 * and then recreates the triggers depending on what the drop phase returned. Each copier sets the
 * source command to a SELECT and the target command to a parameterized INSERT, then feeds each row
 * from a reader into that insert inside one target transaction. ABStore and ABPersonLink pick
 * their column lists by comparing sIOSVersion with MIN_IOS9_VERSION, and the newer lists add a
 * guid column. Trigger errors are logged and swallowed, but errors while copying tables leave the
 * method.
 */
using System;
using System.Text;
using System.Data.SQLite;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// Drops the six contact triggers one at a time, each in its own try block, so a missing
        /// trigger or any other failure is logged and the next drop still runs. It returns the
        /// ExecuteNonQuery result of the last drop that succeeded, or -1 if none did.
        /// CreateContactTrigger uses that value to decide whether to rebuild the triggers.
        /// </summary>
        private int RemoveContactTrigger(SQLiteCommand targetCmd)
        {
            // -1 stays the result only when every drop throws. For example, on a target that has
            // none of these triggers, all six drops fail and the method returns -1.
            int num = -1;
            #region 删除触发器
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER UpdatePersonLinkField");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The failure is written to the log and not rethrown, so the result keeps the
                // value from the previous successful drop, or -1.
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER InitializePersonLinkField");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER NamePreferredPersonDeleteTrigger");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER DeletePersonLink");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER UpdatePersonUponLinkUpdate");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("DROP TRIGGER UpdatePersonUponLinkInsertion");
                targetCmd.CommandText = sb.ToString();
                num = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }

            #endregion

            // A later drop that fails does not reset this value. If the first drop succeeds and
            // the other five throw, the value from the first drop is returned.
            return num;
        }

        /// <summary>
        /// Recreates the six triggers that RemoveContactTrigger dropped, using rel as a gate.
        /// Nothing is created when rel is negative. Each later trigger is also guarded by rel !=
        /// -1, and rel is overwritten with each statement's result or with a failure code from -2
        /// to -5. Because only -1 stops the chain, a failure code from -2 to -5 still lets the
        /// following triggers be attempted. Only the last trigger sets -1 when it fails, and
        /// nothing runs after it.
        /// </summary>
        private void CreateContactTrigger(SQLiteCommand targetCmd, int rel)
        {
            // A result of -1 from RemoveContactTrigger means no trigger could be dropped, so none
            // is recreated. For example, rel = -1 skips the whole block, while rel = 0 enters it.
            if (rel >= 0)
            {

                #region 创建触发器

                try
                {
                    StringBuilder sb = new StringBuilder();
                    // When an ABPerson row's PersonLink changes, this trigger sets that row's
                    // IsPreferredName through ab_update_value_from_trigger. The condition is true
                    // when the new link is -1 or when the row is the link's PreferredNamePersonID.
                    sb.Append("CREATE TRIGGER UpdatePersonLinkField AFTER UPDATE OF PersonLink ON ABPerson WHEN OLD.PersonLink != NEW.PersonLink BEGIN  UPDATE ABPerson  SET IsPreferredName=ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID)  WHERE ROWID = NEW.ROWID; END;");
                    targetCmd.CommandText = sb.ToString();
                    targetCmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                }
                // rel still holds the value from the drop phase here. The first create does not
                // assign its result to rel, so this test is always passed once the outer rel >= 0
                // check has passed.
                if (rel != -1)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // On every insert into ABPerson, this trigger sets IsPreferredName with
                        // the same expression as UpdatePersonLinkField, applied to the new row.
                        sb.Append("CREATE TRIGGER InitializePersonLinkField AFTER INSERT ON ABPerson BEGIN UPDATE ABPerson  SET IsPreferredName = ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID)  WHERE ROWID = NEW.ROWID; END;");
                        targetCmd.CommandText = sb.ToString();
                        rel = targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Each failure code differs from -1, so the next trigger is still
                        // attempted. The code only records where the failure happened.
                        rel = -2;
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                    }
                }
                if (rel != -1)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // After a person is deleted, if that person was its link's preferred-name
                        // person, this trigger moves the preference to the remaining linked person
                        // with the lowest ROWID.
                        sb.Append("CREATE TRIGGER NamePreferredPersonDeleteTrigger AFTER DELETE ON ABPerson BEGIN UPDATE ABPersonLink SET PreferredNamePersonID = (SELECT ROWID FROM ABPerson abp WHERE abp.PersonLink = OLD.PersonLink ORDER BY abp.ROWID LIMIT 1) WHERE (ROWID = OLD.PersonLink AND PreferredNamePersonID = OLD.ROWID); END;");
                        targetCmd.CommandText = sb.ToString();
                        rel = targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        rel = -3;
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                    }
                }
                if (rel != -1)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // After a person is deleted, this trigger removes the ABPersonLink row
                        // when fewer than two persons still point to it. For example, if two
                        // persons shared a link and one is deleted, the count drops to 1 and the
                        // link row is deleted.
                        sb.Append("CREATE TRIGGER DeletePersonLink AFTER DELETE ON ABPerson BEGIN DELETE FROM ABPersonLink WHERE (ROWID = OLD.PersonLink AND (SELECT count() FROM ABPerson WHERE PersonLink = OLD.PersonLink) < 2); END;");
                        targetCmd.CommandText = sb.ToString();
                        rel = targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        rel = -4;
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                    }
                }
                if (rel != -1)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // When a link row is inserted, this trigger sets IsPreferredName on every
                        // person pointing to it, true only for the row whose ROWID equals
                        // PreferredNamePersonID.
                        sb.Append("CREATE TRIGGER UpdatePersonUponLinkInsertion AFTER INSERT ON ABPersonLink BEGIN  UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END");
                        targetCmd.CommandText = sb.ToString();
                        rel = targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        rel = -5;
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                    }
                }
                if (rel != -1)
                {
                    try
                    {
                        StringBuilder sb = new StringBuilder();
                        // This is the same IsPreferredName recomputation as the insertion trigger,
                        // run when a link row is updated.
                        sb.Append("CREATE TRIGGER UpdatePersonUponLinkUpdate AFTER UPDATE ON ABPersonLink BEGIN  UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END;");
                        targetCmd.CommandText = sb.ToString();
                        rel = targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Setting -1 on this last step does not affect anything else, because no
                        // later step reads rel.
                        rel = -1;
                        LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                    }
                }
                #endregion
            }
        }
      
        /// <summary>
        /// This is the driver for the contact step. Both commands are built on the given
        /// connections and shared by every copier, and each copier overwrites their CommandText
        /// before use. Only the ABPerson copy updates the success and failed counters. If any
        /// copier throws, the exception leaves through the using blocks and CreateContactTrigger is
        /// not reached.
        /// </summary>
        private void TransferContactDbTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, ref int success, ref int failed)
        {
            LogMessager.WriteInfo("----Step----:Clone Transfer Contact DB");

            using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
            {
                using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                {
                    #region 删除触发器
                    // The triggers are dropped before any rows go in. Otherwise, inserting
                    // ABPerson and ABPersonLink rows would fire them and rewrite IsPreferredName,
                    // PreferredNamePersonID or link rows, instead of keeping the copied values.
                    int removeTriggerResult = RemoveContactTrigger(targetCmd); 
                    #endregion

                    // The tables are copied in this fixed order. Every call receives the same
                    // command pair, so each one sets its own SELECT and INSERT text before it
                    // runs.
                    TransferABAccountTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABGroupTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABGroupChanges(sourceCmd, targetCmd, minIosVersion);
                    TransferABGroupMembers(sourceCmd, targetCmd, minIosVersion);
                    TransferABMultiValueTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABMultiValueEntryTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABMultiValueEntryKey(sourceCmd, targetCmd, minIosVersion);
                    TransferABMultiValueLabelTable(sourceCmd, targetCmd, minIosVersion);
                    // This is the only copier given the ref counters, so success and failed
                    // reflect ABPerson rows only.
                    TransferABPersonTable(sourceCmd, targetCmd, minIosVersion, ref success, ref failed);
                    TransferABPersonBasicChangesTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonChangesTable(sourceCmd, targetCmd, minIosVersion);
                    // These five tables are the content, docsize, segdir, segments and stat tables
                    // behind the full-text search index. They are copied as plain rows next to the
                    // person data.
                    TransferABPersonFullTextSearch_ContentTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonFullTextSearch_docsizeTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonFullTextSearch_segdirTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonFullTextSearch_segmentsTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonFullTextSearch_statTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonLinkTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonMultiValueDeletesTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPersonSearchKeyTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABPhoneLastFour(sourceCmd, targetCmd, minIosVersion);
                    TransferABRecentTable(sourceCmd, targetCmd, minIosVersion);
                    TransferABStoreTable(sourceCmd, targetCmd, minIosVersion);
                    // sqlite_sequence is copied last. Inserts into AUTOINCREMENT tables earlier in
                    // this method can change its counters, and copying it at the end leaves the
                    // source's counters in place.
                    TransferContactSqlite_sequenceTable(sourceCmd, targetCmd, minIosVersion);
                                      
                    // The triggers are rebuilt only after every table has been copied, so none of
                    // them fires during the copy. The drop result decides whether they are rebuilt
                    // at all.
                    CreateContactTrigger(targetCmd, removeTriggerResult);
                }
            }
        }

        /// <summary>
        /// Copies the name and seq pairs, which hold SQLite's AUTOINCREMENT counters, from the
        /// source's sqlite_sequence into the target's.
        /// </summary>
        private void TransferContactSqlite_sequenceTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact sqlite_sequence table");
            ClearTable(targetCmd, "sqlite_sequence");
            // The explicit delete removes every target row, so each counter afterwards comes only
            // from the source.
            targetCmd.CommandText = "delete from sqlite_sequence";
            targetCmd.ExecuteNonQuery();
            sourceCmd.CommandText = "SELECT name, seq FROM sqlite_sequence;";
            // The source SELECT and the target INSERT are set up before the loop. Each row binds
            // @name and @seq from the reader and runs the insert.
            targetCmd.CommandText = "insert into sqlite_sequence(name, seq) values(@name, @seq )";

            // All inserts run inside one transaction on the target connection. If an exception
            // occurs before Commit, disposing the transaction rolls the partial copy back.
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Reader values are passed as they are, so a NULL column arrives as DBNull
                        // and is stored as NULL.
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@seq", reader["seq"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Commit is reached only after the reader is exhausted and disposed, so an empty
                // source table commits an empty copy.
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies ABStore rows. It selects a column set that includes guid when sIOSVersion is at
        /// least MIN_IOS9_VERSION, and the smaller set otherwise.
        /// </summary>
        private void TransferABStoreTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABStore table");

            ClearTable(targetCmd, "ABStore");

            // Every existing ABStore row is deleted so that copied ROWIDs are inserted into an
            // empty table.
            targetCmd.CommandText = "delete from ABStore";
            targetCmd.ExecuteNonQuery();

            // The two SELECTs and the two INSERTs differ only in the trailing guid column and its
            // @guid parameter.
            string ios9SelectSql =
                "SELECT ROWID, Name, ExternalIdentifier, Type, ConstraintsPath, ExternalModificationTag, ExternalSyncTag, StoreInternalIdentifier, AccountID, Enabled, SyncData, MeIdentifier, Capabilities,guid FROM ABStore";
            string ios6_8SelectSql =
                "SELECT ROWID, Name, ExternalIdentifier, Type, ConstraintsPath, ExternalModificationTag, ExternalSyncTag, StoreInternalIdentifier, AccountID, Enabled, SyncData, MeIdentifier, Capabilities FROM ABStore";
            string ios6_8InsertSql =
                "insert into ABStore(ROWID, Name, ExternalIdentifier, Type, ConstraintsPath, ExternalModificationTag, ExternalSyncTag, StoreInternalIdentifier, AccountID, Enabled, SyncData, MeIdentifier, Capabilities)  values(@ROWID, @Name, @ExternalIdentifier, @Type, @ConstraintsPath, @ExternalModificationTag, @ExternalSyncTag, @StoreInternalIdentifier, @AccountID, @Enabled, @SyncData, @MeIdentifier, @Capabilities )";
            string ios9InsertSql =
                "insert into ABStore(ROWID, Name, ExternalIdentifier, Type, ConstraintsPath, ExternalModificationTag, ExternalSyncTag, StoreInternalIdentifier, AccountID, Enabled, SyncData, MeIdentifier, Capabilities,guid) values(@ROWID, @Name, @ExternalIdentifier, @Type, @ConstraintsPath, @ExternalModificationTag, @ExternalSyncTag, @StoreInternalIdentifier, @AccountID, @Enabled, @SyncData, @MeIdentifier, @Capabilities,@guid )";
            // Appending ".0" gives a two-part version string, which Version can parse, so a
            // one-part value such as 9 becomes 9.0. Version compares parts in numeric order: for
            // example, 8.4.1 is lower than 9.0 and selects the shorter list. sIOSVersion must also
            // parse as a version, otherwise this throws before any copying happens.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                sourceCmd.CommandText = ios9SelectSql;
            }
            else
            {
                sourceCmd.CommandText = ios6_8SelectSql;
            }
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                targetCmd.CommandText = ios9InsertSql;
            }
            else
            {
                targetCmd.CommandText = ios6_8InsertSql;
            }

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@Name", reader["Name"]);
                        targetCmd.Parameters.AddWithValue("@ExternalIdentifier", reader["ExternalIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@Type", reader["Type"]);
                        targetCmd.Parameters.AddWithValue("@ConstraintsPath", reader["ConstraintsPath"]);
                        targetCmd.Parameters.AddWithValue("@ExternalModificationTag", reader["ExternalModificationTag"]);
                        targetCmd.Parameters.AddWithValue("@ExternalSyncTag", reader["ExternalSyncTag"]);
                        targetCmd.Parameters.AddWithValue("@StoreInternalIdentifier", reader["StoreInternalIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@AccountID", reader["AccountID"]);
                        targetCmd.Parameters.AddWithValue("@Enabled", reader["Enabled"]);
                        targetCmd.Parameters.AddWithValue("@SyncData", reader["SyncData"]);
                        targetCmd.Parameters.AddWithValue("@MeIdentifier", reader["MeIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@MeIdentifier", reader["MeIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@Capabilities", reader["Capabilities"]);

                        // The same version test used for the SELECT decides here, so @guid is
                        // bound only when guid was selected. Reading reader["guid"] without that
                        // column in the result would throw.
                        if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        }

                        targetCmd.ExecuteNonQuery();
                    }
                }
                // Every ABStore row is committed together, after the last row has been read.
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies date, name, property and value from ABRecent, one insert per source row, inside a
        /// single target transaction.
        /// </summary>
        private void TransferABRecentTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABRecent table");
            ClearTable(targetCmd, "ABRecent");
            sourceCmd.CommandText = "SELECT date, name, property, value FROM ABRecent;";
            targetCmd.CommandText =
                "insert into ABRecent(date, name, property, value) values(@date, @name, @property, @value )";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@date", reader["date"]);
                        targetCmd.Parameters.AddWithValue("@name", reader["name"]);
                        targetCmd.Parameters.AddWithValue("@property", reader["property"]);
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies the multivalue_id and value pairs of ABPhoneLastFour with the same
        /// read-bind-insert loop, committing once at the end.
        /// </summary>
        private void TransferABPhoneLastFour(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABPhoneLastFour table");

            ClearTable(targetCmd, "ABPhoneLastFour");
            sourceCmd.CommandText = "SELECT multivalue_id, value FROM ABPhoneLastFour;";
            targetCmd.CommandText = "insert into ABPhoneLastFour(multivalue_id, value) values(@multivalue_id, @value)";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@multivalue_id", reader["multivalue_id"]);
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies each ABPersonSearchKey row's person_id, SearchKey and NameOnlySearchKey
        /// unchanged, so the target's search keys match the source's.
        /// </summary>
        private void TransferABPersonSearchKeyTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonSearchKey table");
            ClearTable(targetCmd, "ABPersonSearchKey");
            sourceCmd.CommandText = "SELECT person_id, SearchKey, NameOnlySearchKey FROM ABPersonSearchKey;";
            targetCmd.CommandText =
                "insert into ABPersonSearchKey(person_id, SearchKey, NameOnlySearchKey) values(@person_id, @SearchKey, @NameOnlySearchKey )";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@person_id", reader["person_id"]);
                        targetCmd.Parameters.AddWithValue("@SearchKey", reader["SearchKey"]);
                        targetCmd.Parameters.AddWithValue("@NameOnlySearchKey", reader["NameOnlySearchKey"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies the record_id, property_id and identifier rows of ABPersonMultiValueDeletes into
        /// the target in one transaction.
        /// </summary>
        private void TransferABPersonMultiValueDeletesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonMultiValueDeletes table");
            ClearTable(targetCmd, "ABPersonMultiValueDeletes");
            sourceCmd.CommandText =
                "SELECT record_id, property_id, identifier FROM ABPersonMultiValueDeletes;";
            targetCmd.CommandText =
                "insert into ABPersonMultiValueDeletes(record_id, property_id, identifier) values(@record_id, @property_id, @identifier )";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record_id", reader["record_id"]);
                        targetCmd.Parameters.AddWithValue("@property_id", reader["property_id"]);
                        targetCmd.Parameters.AddWithValue("@identifier", reader["identifier"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies ABPersonLink with its ROWIDs, so the PersonLink values in the copied ABPerson
        /// rows still point to the same links. It adds guid when sIOSVersion is at least
        /// MIN_IOS9_VERSION.
        /// </summary>
        private void TransferABPersonLinkTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {

            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonLink table");

            string ios9SelectSql =
                "SELECT ROWID, PreferredImagePersonID, PreferredNamePersonID,guid FROM ABPersonLink";
            string ios6_8SelectSql =
                "SELECT ROWID, PreferredImagePersonID, PreferredNamePersonID FROM ABPersonLink";
            string ios6_8InsertSql =
                "insert into ABPersonLink(ROWID, PreferredImagePersonID, PreferredNamePersonID) values(@ROWID, @PreferredImagePersonID, @PreferredNamePersonID )";
            string ios9InsertSql =
                "insert into ABPersonLink(ROWID, PreferredImagePersonID, PreferredNamePersonID,guid) values(@ROWID, @PreferredImagePersonID, @PreferredNamePersonID,@guid )";
            // The target table is handed to ClearTable before the version-dependent SQL is chosen.
            // The copy runs while the link triggers are dropped, so inserting these rows does not
            // recompute IsPreferredName.
            ClearTable(targetCmd, "ABPersonLink");
            // This is the same version test as in ABStore. It must match the INSERT choice below
            // and the @guid binding inside the loop, or the column counts would differ.
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                sourceCmd.CommandText = ios9SelectSql;
            }
            else
            {
                sourceCmd.CommandText = ios6_8SelectSql;
            }
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                targetCmd.CommandText = ios9InsertSql;
            }
            else
            {
                targetCmd.CommandText = ios6_8InsertSql;
            }
            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
                        targetCmd.Parameters.AddWithValue("@PreferredImagePersonID",
                            reader["PreferredImagePersonID"]);
                        targetCmd.Parameters.AddWithValue("@PreferredNamePersonID", reader["PreferredNamePersonID"]);
                        // @guid is bound only on the branch where guid was selected and named in
                        // the INSERT.
                        if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        }

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies the id and value rows of the full-text search stat table as stored values; the
        /// index data is not rebuilt.
        /// </summary>
        private void TransferABPersonFullTextSearch_statTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonFullTextSearch_stat table");
            ClearTable(targetCmd, "ABPersonFullTextSearch_stat");
            sourceCmd.CommandText = "SELECT id, value FROM ABPersonFullTextSearch_stat;";
            targetCmd.CommandText = "insert into ABPersonFullTextSearch_stat(id, value) values(@id,@value)";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@id", reader["id"]);
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Copies the full-text index segment blocks, with blockid and block read and written as
        /// stored. This keeps the target's segments consistent with the segdir rows copied just
        /// before.
        /// </summary>
        private void TransferABPersonFullTextSearch_segmentsTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonFullTextSearch_segments table");
            ClearTable(targetCmd, "ABPersonFullTextSearch_segments");
            sourceCmd.CommandText = "SELECT blockid, block FROM ABPersonFullTextSearch_segments;";
            targetCmd.CommandText = "insert into ABPersonFullTextSearch_segments(blockid, block) values(@blockid, @block )";

            using (SQLiteTransaction trans = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@blockid", reader["blockid"]);
                        targetCmd.Parameters.AddWithValue("@block", reader["block"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
        }
    }
}

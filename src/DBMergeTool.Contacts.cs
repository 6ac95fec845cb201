/*
 * Merges address-book contacts from a source SQLite database into a target one, and also parses an
 * attachment byte blob into named pieces. MergeContactRecords drops the four link triggers on the
 * target and builds source-to-target id maps for labels and entry keys. For each source ABPerson
 * row it then either matches a target contact by concatenated name or inserts a new one, and
 * copies multi-values the matched contact lacks together with their entries and last-four rows. It
 * recreates each trigger whose drop succeeded and returns a source-to-target person id map, which
 * MergeContactHeaders uses to copy full-size and thumbnail images between the image databases in
 * the two backup folders. The class-level dictionaries targetNameDic and targetPhoneNumDic are
 * filled by GetTargetNameData and GetTargetPhoneNum and read by the two Compare methods, so each
 * fill must run before its compare.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.IO;
using ToolsHelper.SysLog;
using ToolsHelper;
using System.Linq;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        #region CreateTrigger

        /// <summary>
        /// Drops or creates the trigger that runs after a row is inserted into ABPersonLink. It
        /// returns the ExecuteNonQuery result, or -1 when the statement throws, and it logs that
        /// error. MergeContactRecords calls it with isRemove true before inserting and keeps the
        /// result. It recreates the trigger afterwards only when that result is zero or more, so a
        /// trigger the target never had is not created by the merge.
        /// </summary>
        private static int UpdatePersonUponLinkInsertion_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sbSql = new StringBuilder();
            if (isRemove)
            {
                sbSql.Append("DROP TRIGGER UpdatePersonUponLinkInsertion");
                targetCmd.CommandText = sbSql.ToString();
            }
            else
            {
                // For every ABPerson whose PersonLink is the new link's ROWID, the trigger passes
                // three things to ab_update_value_from_trigger: whether that person's ROWID equals
                // NEW.PreferredNamePersonID, the column name and the person's ROWID. The result is
                // written into IsPreferredName.
                sbSql.Append("CREATE TRIGGER UpdatePersonUponLinkInsertion AFTER INSERT ON ABPersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END;");
                //检测PersonLink挂在哪个Person下，如果找到则设置为其Preferred Name ，将IsPreferredName置为0
                //Example：update ABPerson set IsPreferredName=case(ROWID=10) when 'true' then 0 else 1 end   where PersonLink=34;
                targetCmd.CommandText = sbSql.ToString();
            }
            // SQLite raises an error when DROP TRIGGER names a trigger that does not exist. That
            // error lands here and becomes -1, and MergeContactRecords reads -1 as "do not
            // recreate".
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;
        }

        /// <summary>
        /// Same contract as UpdatePersonUponLinkInsertion_Trigger: it returns the ExecuteNonQuery
        /// result, or -1 after logging a failure. It differs only in the event, because this
        /// trigger fires after an UPDATE of an ABPersonLink row rather than an INSERT.
        /// </summary>
        private static int UpdatePersonUponLinkUpdate_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sbSql = new StringBuilder();
            if (isRemove)
            {
                sbSql.Append("DROP TRIGGER UpdatePersonUponLinkUpdate");
                targetCmd.CommandText = sbSql.ToString();
            }
            else
            {
                // The body matches the link-insertion trigger. Every person hanging under the
                // updated link has IsPreferredName recomputed from whether it is the link's
                // PreferredNamePersonID.
                sbSql.Append("CREATE TRIGGER UpdatePersonUponLinkUpdate AFTER UPDATE ON ABPersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger(ROWID = NEW.PreferredNamePersonID, 'IsPreferredName', ROWID) WHERE PersonLink = NEW.ROWID; END;");
                //检测PersonLink挂在哪个Person下，如果找到则设置为其Preferred Name ，将IsPreferredName置为0
                //Example：update ABPerson set IsPreferredName=case(ROWID=10) when 'true' then 0 else 1 end   where PersonLink=34;
                targetCmd.CommandText = sbSql.ToString();
            }
            // As in the other trigger helpers, a failing DROP or CREATE is logged and reported as
            // -1 rather than thrown, so the caller can carry on.
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;
        }

        /// <summary>
        /// Drops or creates the trigger that runs after a row is inserted into ABPerson. It returns
        /// the ExecuteNonQuery result, or -1 when the statement fails. MergeContactRecords drops it
        /// before copying contacts, so the inserts made by the merge do not fire it.
        /// </summary>
        private static int InitializePersonLinkField_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sbSql = new StringBuilder();
            if (isRemove)
            {
                sbSql.Append("DROP TRIGGER InitializePersonLinkField");
                targetCmd.CommandText = sbSql.ToString();
            }
            else
            {
                // The condition passed in is true when the new person has PersonLink -1, or when
                // it is the PreferredNamePersonID of the ABPersonLink row it points at. The merge
                // inserts contacts with PersonLink -1, which is the case where this condition is
                // true.
                sbSql.Append("CREATE TRIGGER InitializePersonLinkField AFTER INSERT ON ABPerson BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID)  WHERE ROWID = NEW.ROWID; END;");
                //在AddressBook中，每一个Person配一个Link。
                //在AddressBook中添加Person后激发此触发器，遍历相应的Link，设置IsPreferredName字段。

                targetCmd.CommandText = sbSql.ToString();
            }
            // A failure is logged with its stack trace and turned into the -1 result. The caller
            // relies on that value rather than on an exception.
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;
        }

        /// <summary>
        /// Drops or creates the trigger on updates of ABPerson.PersonLink. It returns the
        /// ExecuteNonQuery result, or -1 on failure, in the same way as the other three trigger
        /// helpers.
        /// </summary>
        private static int UpdatePersonLinkField_Trigger(SQLiteCommand targetCmd, bool isRemove)
        {
            int result = 0;
            StringBuilder sbSql = new StringBuilder();
            if (isRemove)
            {
                sbSql.Append("DROP TRIGGER UpdatePersonLinkField");
                targetCmd.CommandText = sbSql.ToString();
            }
            else
            {
                // AFTER UPDATE OF PersonLink together with the WHEN clause means the trigger fires
                // only when the value actually changes. Setting PersonLink from 5 to 5 does
                // nothing, while setting it from 5 to -1 recomputes IsPreferredName with the same
                // condition as InitializePersonLinkField.
                sbSql.Append("CREATE TRIGGER UpdatePersonLinkField AFTER UPDATE OF PersonLink ON ABPerson WHEN OLD.PersonLink != NEW.PersonLink BEGIN UPDATE ABPerson SET IsPreferredName = ab_update_value_from_trigger((NEW.PersonLink = -1 OR ROWID = (SELECT PreferredNamePersonID FROM ABPersonLink abl WHERE abl.ROWID = NEW.PersonLink)), 'IsPreferredName', ROWID) WHERE ROWID = NEW.ROWID; END;");
                //用于更新PersonLink字段的Trigger。

                targetCmd.CommandText = sbSql.ToString();
            }
            // Errors are logged and mapped to -1, which MergeContactRecords checks before
            // recreating this trigger.
            try
            {
                result = targetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                result = -1;
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
            }
            return result;
        }

        #endregion

        #region compare target contact value and source.

        /// <summary>
        /// Looks for a target contact whose concatenated name equals sourceName, searching a list
        /// copy of targetNameDic in enumeration order. It needs GetTargetNameData to have filled
        /// that dictionary first. Names are compared as plain concatenations with no separator, so
        /// First "Ann" with Last "Lee" and First "An" with Last "nLee" both give "AnnLee" and count
        /// as the same contact.
        /// </summary>
        private static bool CompareContactName(string sourceName, SQLiteCommand targetCmd, string minIOSVersion, out int rowId)
        {
            rowId = -1;
            bool isExisted = false;
            // Find returns default(KeyValuePair) when nothing matches, that is key 0 with a null
            // value. The null value is what the next check uses to tell a miss, and in that case
            // rowId stays -1.
            KeyValuePair<int, string> targetRowIdNamePair = targetNameDic.ToList().Find(name => name.Value == sourceName);
            if (!string.IsNullOrEmpty(targetRowIdNamePair.Value))
            {
                isExisted = true;
                rowId = targetRowIdNamePair.Key;
            }
            return isExisted;
        }

        /// <summary>
        /// Reloads targetNameDic with a ROWID-to-name entry for every ABPerson row in the target.
        /// MergeContactRecords calls it once before its loop. Contacts inserted later in that loop
        /// are not added, so two source contacts with the same name are each inserted.
        /// </summary>
        private static void GetTargetNameData(SQLiteCommand targetCmd, string minIOSVersion)
        {
            targetNameDic.Clear();
            // IFNULL turns missing parts into empty text. First "Ann", Middle NULL and Last "Lee"
            // give "AnnLee", which matches the source side, where DBNull.ToString() also yields an
            // empty string.
            targetCmd.CommandText = "SELECT rowid,IFNULL(First,'')||IFNULL(Middle,'')||IFNULL(Last,'') as Name FROM ABPerson";
            using (SQLiteDataReader drTargetData = targetCmd.ExecuteReader())
            {
                while (drTargetData.Read())
                {
                    int iRowId = Convert.ToInt32(drTargetData["rowid"]);
                    string name = drTargetData["Name"].ToString();
                    // Guards Add, which would throw on a repeated key.
                    if (!targetNameDic.ContainsKey(iRowId))
                    {
                        targetNameDic.Add(iRowId, name);
                    }
                }
            }
        }

        /// <summary>
        /// Reloads targetPhoneNumDic with UID-to-value pairs for every ABMultiValue row of one
        /// target contact. It covers any property of that contact, not only phone numbers.
        /// CompareContactValue reads these pairs, so this must run before it for the same contact.
        /// </summary>
        private static void GetTargetPhoneNum(SQLiteCommand targetCmd, string minIOSVersion, int recordId)
        {
            targetPhoneNumDic.Clear();
            targetCmd.CommandText = "SELECT UID, record_id, property, identifier, label, value FROM ABMultiValue where record_id=@record_id";
            targetCmd.Parameters.AddWithValue("@record_id", recordId);
            using (SQLiteDataReader drTargetData = targetCmd.ExecuteReader())
            {
                while (drTargetData.Read())
                {
                    // UID is the key, so each multi-value row of the contact keeps its own entry
                    // even when two rows hold the same value.
                    int iRowId = Convert.ToInt32(drTargetData["UID"]);
                    string phoneNumber = drTargetData["value"].ToString();
                    if (!targetPhoneNumDic.ContainsKey(iRowId))
                    {
                        targetPhoneNumDic.Add(iRowId, phoneNumber);
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether a source value is already held by the matched target contact, comparing
        /// against every entry in targetPhoneNumDic. On a hit it returns the first matching UID
        /// through rowId, and otherwise -1.
        /// </summary>
        private static bool CompareContactValue(string sourcePhoneNum, SQLiteCommand targetCmd, string minIOSVersion, out int rowId)
        {
            rowId = -1;
            bool isExisted = false;
            foreach (KeyValuePair<int, string> item in targetPhoneNumDic)
            {
                // Both sides have '-', '(' and ')' replaced with spaces and then trimmed at the
                // ends only. "(555)123-4567" becomes "555 123 4567", the same as "555-123-4567".
                // "5551234567" stays as it is and does not match either of them.
                if (item.Value.Replace('-', ' ').Replace('(', ' ').Replace(')', ' ').Trim() == sourcePhoneNum.Replace('-', ' ').Replace('(', ' ').Replace(')', ' ').Trim())
                {
                    isExisted = true;
                    rowId = item.Key;
                    break;
                }
            }
            return isExisted;
        }

        #endregion


        /// <summary>
        /// Get the same key-string between source database and target database.
        /// </summary>
        private static Dictionary<int, int> InsertABMultiValueEntryKeyTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Builds a map from source ABMultiValueEntryKey rowid to target rowid, inserting key
            // strings the target lacks. For example, source row 3 "X", where the target already
            // has "X" at rowid 7, gives {3:7}. MergeContactRecords uses the map to rewrite
            // ABMultiValueEntry.key. A source key missing from the map makes that lookup throw.
            Dictionary<int, string> sourceRow_keystrPair = new Dictionary<int, string>();
            Dictionary<int, int> sourceTargetIDs = new Dictionary<int, int>();
            sourceCmd.CommandText = "select rowid,value from ABMultiValueEntryKey";
            // All source rows are read into memory first, and the reader is closed before any
            // target query runs.
            using (SQLiteDataReader drSourceData = sourceCmd.ExecuteReader())
            {
                while (drSourceData.Read())
                {
                    sourceRow_keystrPair.Add(Convert.ToInt32(drSourceData["rowid"]), drSourceData["value"].ToString());
                }
            }
            object existingRowID, newRowID;
            foreach (KeyValuePair<int, string> kvp in sourceRow_keystrPair)
            {
                targetCmd.CommandText = "select rowid from ABMultiValueEntryKey where value=@value";
                targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                // ExecuteScalar returns the first column of the first matching row, or null when
                // no target row has this exact value.
                existingRowID = targetCmd.ExecuteScalar();
                if (existingRowID != null)
                {
                    // Two source rowids with the same value map to the same target rowid. After
                    // the first one is inserted, the second finds it here.
                    sourceTargetIDs.Add(kvp.Key, Convert.ToInt32(existingRowID));
                }
                else
                {
                    targetCmd.CommandText = "insert into ABMultiValueEntryKey(value)values(@value)";
                    targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                    targetCmd.ExecuteNonQuery();
                    // The new rowid is read back by value, so it is the first target row holding
                    // that value.
                    targetCmd.CommandText = "select rowid from ABMultiValueEntryKey where value=@value";
                    targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                    newRowID = targetCmd.ExecuteScalar();
                    // Only a non-null lookup result is recorded. A source key with no entry here
                    // cannot be translated later.
                    if (newRowID != null)
                    {
                        sourceTargetIDs.Add(kvp.Key, Convert.ToInt32(newRowID));
                    }
                }
            }
            return sourceTargetIDs;
        }

        /// <summary>
        /// Builds a source-to-target rowid map for ABMultiValueLabel in the same way as
        /// InsertABMultiValueEntryKeyTable. An existing value is reused, and a missing one is
        /// inserted and then looked up by value. MergeContactRecords translates ABMultiValue.label
        /// through this map, so a source label id absent from it makes that contact's copy fail.
        /// </summary>
        private static Dictionary<int, int> InsertABMultiValueLabelTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            Dictionary<int, string> sourceRow_keystrPair = new Dictionary<int, string>();
            Dictionary<int, int> sourceTargetIDs = new Dictionary<int, int>();
            sourceCmd.CommandText = "select rowid,value from ABMultiValueLabel";
            using (SQLiteDataReader drSourceData = sourceCmd.ExecuteReader())
            {
                while (drSourceData.Read())
                {
                    // The whole source label table is taken, including labels no copied value
                    // refers to, so unused labels are also added to the target.
                    sourceRow_keystrPair.Add(Convert.ToInt32(drSourceData["rowid"]), drSourceData["value"].ToString());
                }
            }
            object existingRowID, newRowID;
            foreach (KeyValuePair<int, string> kvp in sourceRow_keystrPair)
            {
                targetCmd.CommandText = "select rowid from ABMultiValueLabel where value=@value";
                targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                existingRowID = targetCmd.ExecuteScalar();
                if (existingRowID != null)
                {
                    // Labels match on exact text only; no case folding or trimming is applied.
                    sourceTargetIDs.Add(kvp.Key, Convert.ToInt32(existingRowID));
                }
                else
                {
                    targetCmd.CommandText = "insert into ABMultiValueLabel(value)values(@value)";
                    targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                    targetCmd.ExecuteNonQuery();
                    targetCmd.CommandText = "select rowid from ABMultiValueLabel where value=@value";
                    targetCmd.Parameters.AddWithValue("@value", kvp.Value);
                    newRowID = targetCmd.ExecuteScalar();
                    if (newRowID != null)
                    {
                        sourceTargetIDs.Add(kvp.Key, Convert.ToInt32(newRowID));
                    }
                }
            }
            return sourceTargetIDs;
        }

        /// <summary>
        /// Copies the ABPersonFullTextSearch_docsize rows of source person contactid into the
        /// target under docid targetRowid, and does so only for newly inserted contacts. Matched
        /// contacts keep their existing rows.
        /// </summary>
        private static void TransferABPersonFullTextSearch_docsizeTable(int contactid, int targetRowid, bool isNew, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            if (isNew)
            {
                sourceCmd.CommandText = "SELECT docid, size FROM ABPersonFullTextSearch_docsize where docid=@docid";
                targetCmd.CommandText = "insert into ABPersonFullTextSearch_docsize(docid, size) values(@docid, @size )";
                sourceCmd.Parameters.AddWithValue("@docid", contactid);
                // Failures are logged through WriteInfo and swallowed, so a docsize problem does
                // not abort the rest of the contact's copy.
                try
                {
                    using (SQLiteDataReader drSource = sourceCmd.ExecuteReader())
                    {
                        while (drSource.Read())
                        {
                            // The docid is rewritten to the target person's ROWID, and size is
                            // copied as read.
                            targetCmd.Parameters.AddWithValue("@docid", targetRowid);
                            targetCmd.Parameters.AddWithValue("@size", drSource["size"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo($"Insert ABPersonFullTextSearch_docsize is Failed!Stack:{e.StackTrace},Message:{e.Message}");
                }
            }
        }
        /// <summary>
        /// Copies the full-text content row of a new contact, with docid rewritten from the source
        /// person id to targetRowid and all columns from c0First to c22Date copied unchanged. This
        /// method has no catch of its own. An error propagates to the per-contact catch in
        /// MergeContactRecords, and the docsize copy that follows it is then skipped for that
        /// contact.
        /// </summary>
        private static void TransferABPersonFullTextSearch_ContentTable(int contactid, int targetRowid, bool isNew, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            if (isNew)
            {
                // The select and insert column lists have to stay aligned with the parameter block
                // below.
                sourceCmd.CommandText = "SELECT docid, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date FROM ABPersonFullTextSearch_content where docid=@docid";
                targetCmd.CommandText = @"insert into ABPersonFullTextSearch_content(docid, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date)
                                        values(@docid, @c0First, @c1Last, @c2Middle, @c3FirstPhonetic, @c4MiddlePhonetic, @c5LastPhonetic, 
                                        @c6Organization, @c7Department, @c8Note, @c9Birthday, @c10JobTitle, @c11Nickname, @c12Prefix, @c13Suffix, @c14DisplayName, @c15Phone, @c16Email, 
                                        @c17Address, @c18SocialProfile, @c19URL, @c20RelatedNames, @c21IM, @c22Date)";

                sourceCmd.Parameters.AddWithValue("@docid", contactid);
                using (SQLiteDataReader drSource = sourceCmd.ExecuteReader())
                {
                    while (drSource.Read())
                    {
                        // One insert runs per source row found for this docid.
                        targetCmd.Parameters.AddWithValue("@docid", targetRowid);
                        targetCmd.Parameters.AddWithValue("@c0First", drSource["c0First"]);
                        targetCmd.Parameters.AddWithValue("@c1Last", drSource["c1Last"]);
                        targetCmd.Parameters.AddWithValue("@c2Middle", drSource["c2Middle"]);
                        targetCmd.Parameters.AddWithValue("@c3FirstPhonetic", drSource["c3FirstPhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c4MiddlePhonetic", drSource["c4MiddlePhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c5LastPhonetic", drSource["c5LastPhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c6Organization", drSource["c6Organization"]);
                        targetCmd.Parameters.AddWithValue("@c7Department", drSource["c7Department"]);
                        targetCmd.Parameters.AddWithValue("@c8Note", drSource["c8Note"]);
                        targetCmd.Parameters.AddWithValue("@c9Birthday", drSource["c9Birthday"]);
                        targetCmd.Parameters.AddWithValue("@c10JobTitle", drSource["c10JobTitle"]);
                        targetCmd.Parameters.AddWithValue("@c11Nickname", drSource["c11Nickname"]);
                        targetCmd.Parameters.AddWithValue("@c12Prefix", drSource["c12Prefix"]);
                        targetCmd.Parameters.AddWithValue("@c13Suffix", drSource["c13Suffix"]);
                        targetCmd.Parameters.AddWithValue("@c14DisplayName", drSource["c14DisplayName"]);
                        targetCmd.Parameters.AddWithValue("@c15Phone", drSource["c15Phone"]);
                        targetCmd.Parameters.AddWithValue("@c16Email", drSource["c16Email"]);
                        targetCmd.Parameters.AddWithValue("@c17Address", drSource["c17Address"]);
                        targetCmd.Parameters.AddWithValue("@c18SocialProfile", drSource["c18SocialProfile"]);
                        targetCmd.Parameters.AddWithValue("@c19URL", drSource["c19URL"]);
                        targetCmd.Parameters.AddWithValue("@c20RelatedNames", drSource["c20RelatedNames"]);
                        targetCmd.Parameters.AddWithValue("@c21IM", drSource["c21IM"]);
                        targetCmd.Parameters.AddWithValue("@c22Date", drSource["c22Date"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the ABPersonSearchKey rows of a new contact, rewriting person_id to targetRowid.
        /// Errors are logged and swallowed, so MergeContactRecords still goes on to the full-text
        /// copies.
        /// </summary>
        private static void TransferABPersonSearchKeyTable(int contactid, int targetRowid, bool isNew, SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            if (isNew)
            {
                // Only SearchKey and NameOnlySearchKey are read; person_id comes from the
                // targetRowid argument.
                sourceCmd.CommandText = "SELECT SearchKey,NameOnlySearchKey FROM ABPersonSearchKey where person_id=@person_id";
                targetCmd.CommandText = "insert into ABPersonSearchKey(person_id,SearchKey,NameOnlySearchKey) values(@person_id,@SearchKey,@NameOnlySearchKey )";
                sourceCmd.Parameters.AddWithValue("@person_id", contactid);
                try
                {
                    using (SQLiteDataReader drSource = sourceCmd.ExecuteReader())
                    {
                        while (drSource.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@person_id", targetRowid);
                            targetCmd.Parameters.AddWithValue("@SearchKey", drSource["SearchKey"]);
                            targetCmd.Parameters.AddWithValue("@NameOnlySearchKey", drSource["NameOnlySearchKey"]);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo($"Insert ABPersonSearchKey is Failed!Stack:{e.StackTrace},Message:{e.Message}");
                }
            }
        }



        /// <summary>
        /// Inserts one ABPhoneLastFour row tying a newly inserted target multi-value UID to a
        /// last-four value copied from the source. Exceptions are not caught here; they reach the
        /// per-contact catch in MergeContactRecords.
        /// </summary>
        private static void TransferABPhoneLastFour(int multivalueid, string lastFour, SQLiteCommand targetCmd)
        {
            targetCmd.CommandText = "insert into ABPhoneLastFour(multivalue_id, value) values(@multivalue_id, @value)";
            targetCmd.Parameters.AddWithValue("@multivalue_id", multivalueid);
            targetCmd.Parameters.AddWithValue("@value", lastFour);
            targetCmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 合并联系人头像数据.
        /// </summary>
        private static Dictionary<int, int> MergeContactRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
        {
            // Maps each processed source ABPerson ROWID to its target ROWID. The target ROWID is
            // either that of a contact matched by name or that of a newly inserted one.
            // MergeContactHeaders later uses the map to move images.
            Dictionary<int, int> contactIDDict = new Dictionary<int, int>();
            // A null list skips the whole merge and returns an empty map.
            if (sourceTableKeyList != null)
            {
                // Every source ROWID is appended to the caller's list, so after the call the list
                // also holds the ids that were processed.
                using (SQLiteCommand sourceGetAllRowIDCmd = new SQLiteCommand(sourceConn))
                {
                    sourceGetAllRowIDCmd.CommandText = "select ROWID from ABPerson";
                    using (SQLiteDataReader reader = sourceGetAllRowIDCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sourceTableKeyList.Add(reader.GetInt32(0));
                        }
                    }
                }
                LogMessager.WriteInfo("----Step----:Merge contact start");
                #region Sql代码
                // The 7_9 statements add guid and PhonemeData to ABPerson and guid to
                // ABMultiValue. Each query below picks the ios6 form only when minIosVersion
                // equals MIN_IOS6_VERSION.
                string ios7_9SelectSql = "SELECT First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, ImageURI, guid, PhonemeData FROM ABPerson where ROWID=@ROWID";
                string ios7_9InsertSql = @"insert into ABPerson (First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName, guid, PhonemeData)
                                        values( @First, @Last, @Middle, @FirstPhonetic, @MiddlePhonetic, @LastPhonetic, @Organization, @Department, 
                                        @Note, @Kind, @Birthday, @JobTitle, @Nickname, @Prefix, @Suffix, @FirstSort, @LastSort, @CreationDate, @ModificationDate, @CompositeNameFallback, 
                                        @ExternalIdentifier, @ExternalModificationTag, @ExternalUUID, @StoreID, @DisplayName, @ExternalRepresentation, @FirstSortSection, @LastSortSection, 
                                        @FirstSortLanguageIndex, @LastSortLanguageIndex, @PersonLink, @ImageURI, @IsPreferredName, @guid, @PhonemeData)";
                string ios6SelectSql = "SELECT First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, ImageURI FROM ABPerson where ROWID=@ROWID";
                string ios6InsertSql = @"insert into ABPerson (First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName)
                                        values( @First, @Last, @Middle, @FirstPhonetic, @MiddlePhonetic, @LastPhonetic, @Organization, @Department, 
                                        @Note, @Kind, @Birthday, @JobTitle, @Nickname, @Prefix, @Suffix, @FirstSort, @LastSort, @CreationDate, @ModificationDate, @CompositeNameFallback, 
                                        @ExternalIdentifier, @ExternalModificationTag, @ExternalUUID, @StoreID, @DisplayName, @ExternalRepresentation, @FirstSortSection, @LastSortSection, 
                                        @FirstSortLanguageIndex, @LastSortLanguageIndex, @PersonLink, @ImageURI, @IsPreferredName)";
                string ios7_9MultiValueSelectSql = "SELECT UID, property, identifier, label, value, guid FROM ABMultiValue where record_id=@record_id";
                string ios7_9MultiValueInsertSql = "insert into ABMultiValue(record_id, property, identifier, label, value, guid) values(@record_id, @property, @identifier, @label, @value, @guid)";
                string ios6MultiValueSelectSql = "SELECT UID, property, identifier, label, value FROM ABMultiValue where record_id=@record_id";
                string ios6MultiValueInsertSql = "insert into ABMultiValue(record_id, property, identifier, label, value) values(@record_id, @property, @identifier, @label, @value)";
                #endregion
                // sourceValueCmd is separate from sourceCmd because its multi-value reader stays
                // open while sourceCmd runs the entry and last-four queries for each value.
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand sourceValueCmd = new SQLiteCommand(sourceConn))
                    {
                        using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                        {
                            //disable triggers while inserting
                            int linkInsertionTrigger = UpdatePersonUponLinkInsertion_Trigger(targetCmd, true);
                            // Each drop result is kept. A -1 result, for example from a trigger
                            // the target lacks, stops the finally block from creating that
                            // trigger.
                            int linkUpdateTrigger = UpdatePersonUponLinkUpdate_Trigger(targetCmd, true);
                            int initializeLinkTrigger = InitializePersonLinkField_Trigger(targetCmd, true);
                            int updateLinkTrigger = UpdatePersonLinkField_Trigger(targetCmd, true);
                            // The finally block recreates the dropped triggers even when loading
                            // names or building the id maps throws.
                            try
                            {
                                // The name snapshot must be loaded before the loop, because
                                // CompareContactName reads only targetNameDic.
                                GetTargetNameData(targetCmd, minIosVersion);
                                // Both id maps are built before any contact is copied, because
                                // every multi-value label and entry key is translated through
                                // them.
                                Dictionary<int, int> sourceTargetLabelIDs = InsertABMultiValueLabelTable(sourceCmd, targetCmd);
                                Dictionary<int, int> sourceTargetEntryKeyIDs = InsertABMultiValueEntryKeyTable(sourceCmd, targetCmd);
                                foreach (int key in sourceTableKeyList)
                                {
                                    // Each contact has its own try block. A failure is logged and
                                    // the loop moves on, and rows already written for that contact
                                    // are not undone here.
                                    try
                                    {
                                        //1.find the contact in target by name, or insert it
                                        int targetRowid = -1;
                                        bool isNew = false;
                                        // The select matches the schema flavour; ios6 lacks guid
                                        // and PhonemeData.
                                        sourceCmd.CommandText = minIosVersion == MIN_IOS6_VERSION ? ios6SelectSql : ios7_9SelectSql;
                                        sourceCmd.Parameters.AddWithValue("@ROWID", key);
                                        using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                                        {
                                            // A source ROWID with no row is skipped and gets no
                                            // entry in contactIDDict.
                                            if (!reader.Read())
                                            {
                                                continue;
                                            }
                                            // DBNull.ToString() yields an empty string, so missing
                                            // name parts drop out just as IFNULL does on the
                                            // target side.
                                            string sourceName = reader["First"].ToString() + reader["Middle"].ToString() + reader["Last"].ToString();
                                            // On a match, targetRowid is the existing contact and
                                            // isNew stays false. None of that contact's own fields
                                            // are changed.
                                            if (!CompareContactName(sourceName, targetCmd, minIosVersion, out targetRowid))
                                            {
                                                // A new contact copies every selected column, and
                                                // the link fields are set as noted below.
                                                targetCmd.CommandText = minIosVersion == MIN_IOS6_VERSION ? ios6InsertSql : ios7_9InsertSql;
                                                targetCmd.Parameters.AddWithValue("@First", reader["First"]);
                                                targetCmd.Parameters.AddWithValue("@Last", reader["Last"]);
                                                targetCmd.Parameters.AddWithValue("@Middle", reader["Middle"]);
                                                targetCmd.Parameters.AddWithValue("@FirstPhonetic", reader["FirstPhonetic"]);
                                                targetCmd.Parameters.AddWithValue("@MiddlePhonetic", reader["MiddlePhonetic"]);
                                                targetCmd.Parameters.AddWithValue("@LastPhonetic", reader["LastPhonetic"]);
                                                targetCmd.Parameters.AddWithValue("@Organization", reader["Organization"]);
                                                targetCmd.Parameters.AddWithValue("@Department", reader["Department"]);
                                                targetCmd.Parameters.AddWithValue("@Note", reader["Note"]);
                                                targetCmd.Parameters.AddWithValue("@Kind", reader["Kind"]);
                                                targetCmd.Parameters.AddWithValue("@Birthday", reader["Birthday"]);
                                                targetCmd.Parameters.AddWithValue("@JobTitle", reader["JobTitle"]);
                                                targetCmd.Parameters.AddWithValue("@Nickname", reader["Nickname"]);
                                                targetCmd.Parameters.AddWithValue("@Prefix", reader["Prefix"]);
                                                targetCmd.Parameters.AddWithValue("@Suffix", reader["Suffix"]);
                                                targetCmd.Parameters.AddWithValue("@FirstSort", reader["FirstSort"]);
                                                targetCmd.Parameters.AddWithValue("@LastSort", reader["LastSort"]);
                                                targetCmd.Parameters.AddWithValue("@CreationDate", reader["CreationDate"]);
                                                targetCmd.Parameters.AddWithValue("@ModificationDate", reader["ModificationDate"]);
                                                targetCmd.Parameters.AddWithValue("@CompositeNameFallback", reader["CompositeNameFallback"]);
                                                targetCmd.Parameters.AddWithValue("@ExternalIdentifier", reader["ExternalIdentifier"]);
                                                targetCmd.Parameters.AddWithValue("@ExternalModificationTag", reader["ExternalModificationTag"]);
                                                targetCmd.Parameters.AddWithValue("@ExternalUUID", reader["ExternalUUID"]);
                                                targetCmd.Parameters.AddWithValue("@StoreID", reader["StoreID"]);
                                                targetCmd.Parameters.AddWithValue("@DisplayName", reader["DisplayName"]);
                                                targetCmd.Parameters.AddWithValue("@ExternalRepresentation", reader["ExternalRepresentation"]);
                                                targetCmd.Parameters.AddWithValue("@FirstSortSection", reader["FirstSortSection"]);
                                                targetCmd.Parameters.AddWithValue("@LastSortSection", reader["LastSortSection"]);
                                                targetCmd.Parameters.AddWithValue("@FirstSortLanguageIndex", reader["FirstSortLanguageIndex"]);
                                                targetCmd.Parameters.AddWithValue("@LastSortLanguageIndex", reader["LastSortLanguageIndex"]);
                                                //the source's ABPersonLink rows are not merged: the contact is unlinked, so it is its own preferred name
                                                targetCmd.Parameters.AddWithValue("@PersonLink", -1);
                                                targetCmd.Parameters.AddWithValue("@ImageURI", reader["ImageURI"]);
                                                // IsPreferredName is stored directly as 1 because
                                                // the triggers that would otherwise compute it are
                                                // dropped.
                                                targetCmd.Parameters.AddWithValue("@IsPreferredName", 1);
                                                // The ios6 insert has no @guid or @PhonemeData, so
                                                // these are bound only for the 7_9 form.
                                                if (minIosVersion != MIN_IOS6_VERSION)
                                                {
                                                    targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                                                    targetCmd.Parameters.AddWithValue("@PhonemeData", reader["PhonemeData"]);
                                                }
                                                targetCmd.ExecuteNonQuery();
                                                // LAST_INSERT_ROWID on the same connection returns
                                                // the ROWID of the contact just inserted.
                                                targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                                                targetRowid = Convert.ToInt32(targetCmd.ExecuteScalar());
                                                isNew = true;
                                            }
                                        }
                                        // The mapping is recorded for matched and new contacts
                                        // alike, so a matched contact's images are also merged
                                        // later.
                                        contactIDDict.Add(key, targetRowid);

                                        //2.insert the multi-values the matched contact has not, their entries and last four
                                        if (!isNew)
                                        {
                                            // Only a matched contact needs its current values
                                            // loaded; for a new contact, isNew short-circuits the
                                            // comparison below.
                                            GetTargetPhoneNum(targetCmd, minIosVersion, targetRowid);
                                        }
                                        // The multi-values are read by source record_id, the
                                        // source person's ROWID.
                                        sourceValueCmd.CommandText = minIosVersion == MIN_IOS6_VERSION ? ios6MultiValueSelectSql : ios7_9MultiValueSelectSql;
                                        sourceValueCmd.Parameters.AddWithValue("@record_id", key);
                                        using (SQLiteDataReader valueReader = sourceValueCmd.ExecuteReader())
                                        {
                                            while (valueReader.Read())
                                            {
                                                int existedValueUID;
                                                // A value that the matched contact already holds,
                                                // after normalisation, is skipped along with its
                                                // entries and last-four rows.
                                                if (!isNew && CompareContactValue(valueReader["value"].ToString(), targetCmd, minIosVersion, out existedValueUID))
                                                {
                                                    continue;
                                                }
                                                // Each copied value is inserted under the target
                                                // contact's ROWID.
                                                targetCmd.CommandText = minIosVersion == MIN_IOS6_VERSION ? ios6MultiValueInsertSql : ios7_9MultiValueInsertSql;
                                                targetCmd.Parameters.AddWithValue("@record_id", targetRowid);
                                                targetCmd.Parameters.AddWithValue("@property", valueReader["property"]);
                                                targetCmd.Parameters.AddWithValue("@identifier", valueReader["identifier"]);
                                                // A NULL label stays NULL. Otherwise the source
                                                // label id is translated, so a source label 2 mapped
                                                // to target 9 is stored as 9.
                                                targetCmd.Parameters.AddWithValue("@label", valueReader["label"] == DBNull.Value ? DBNull.Value : (object)sourceTargetLabelIDs[Convert.ToInt32(valueReader["label"])]);
                                                targetCmd.Parameters.AddWithValue("@value", valueReader["value"]);
                                                if (minIosVersion != MIN_IOS6_VERSION)
                                                {
                                                    targetCmd.Parameters.AddWithValue("@guid", valueReader["guid"]);
                                                }
                                                targetCmd.ExecuteNonQuery();
                                                targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                                                // The new UID becomes the parent of the entry and
                                                // last-four rows copied next.
                                                int targetValueUID = Convert.ToInt32(targetCmd.ExecuteScalar());

                                                // Entries are fetched by the source UID but written
                                                // under targetValueUID, with each key translated
                                                // through sourceTargetEntryKeyIDs.
                                                sourceCmd.CommandText = "SELECT key, value FROM ABMultiValueEntry where parent_id=@parent_id";
                                                sourceCmd.Parameters.AddWithValue("@parent_id", valueReader["UID"]);
                                                using (SQLiteDataReader entryReader = sourceCmd.ExecuteReader())
                                                {
                                                    while (entryReader.Read())
                                                    {
                                                        targetCmd.CommandText = "insert into ABMultiValueEntry(parent_id, key, value) values(@parent_id, @key, @value)";
                                                        targetCmd.Parameters.AddWithValue("@parent_id", targetValueUID);
                                                        targetCmd.Parameters.AddWithValue("@key", sourceTargetEntryKeyIDs[Convert.ToInt32(entryReader["key"])]);
                                                        targetCmd.Parameters.AddWithValue("@value", entryReader["value"]);
                                                        targetCmd.ExecuteNonQuery();
                                                    }
                                                }
                                                // Last-four rows follow the same source-UID to
                                                // new-UID rewrite.
                                                sourceCmd.CommandText = "SELECT value FROM ABPhoneLastFour where multivalue_id=@multivalue_id";
                                                sourceCmd.Parameters.AddWithValue("@multivalue_id", valueReader["UID"]);
                                                using (SQLiteDataReader lastFourReader = sourceCmd.ExecuteReader())
                                                {
                                                    while (lastFourReader.Read())
                                                    {
                                                        TransferABPhoneLastFour(targetValueUID, lastFourReader["value"].ToString(), targetCmd);
                                                    }
                                                }
                                            }
                                        }

                                        //3.search key and full-text rows of a new contact
                                        TransferABPersonSearchKeyTable(key, targetRowid, isNew, sourceCmd, targetCmd);
                                        TransferABPersonFullTextSearch_ContentTable(key, targetRowid, isNew, sourceCmd, targetCmd);
                                        TransferABPersonFullTextSearch_docsizeTable(key, targetRowid, isNew, sourceCmd, targetCmd);
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error is logged and the loop goes on with the next
                                        // source ROWID.
                                        LogMessager.WriteInfo("----error----:Merge insert contact error:" + ex.StackTrace.ToString() + ex.Message);
                                        //a failed statement is left unusable: have the next row prepare its own anew
                                        targetCmd.CommandText = string.Empty;
                                    }
                                }
                            }
                            finally
                            {
                                //enable the triggers that were there
                                if (linkInsertionTrigger >= 0)
                                {
                                    // Only triggers whose drop returned zero or more are
                                    // recreated, so the target ends with the same set of link
                                    // triggers it started with.
                                    UpdatePersonUponLinkInsertion_Trigger(targetCmd, false);
                                }
                                if (linkUpdateTrigger >= 0)
                                {
                                    UpdatePersonUponLinkUpdate_Trigger(targetCmd, false);
                                }
                                if (initializeLinkTrigger >= 0)
                                {
                                    InitializePersonLinkField_Trigger(targetCmd, false);
                                }
                                if (updateLinkTrigger >= 0)
                                {
                                    UpdatePersonLinkField_Trigger(targetCmd, false);
                                }
                            }
                        }
                    }
                }
                // This line is reached after the loop and the trigger restore, and whenever the
                // list is not null.
                LogMessager.WriteInfo("----Step----:Merge Contact finished");
            }
            return contactIDDict;
        }

        /// <summary>
        /// Opens the image database named CONTACT_HEADER_DB_NAME in both backup folders and copies
        /// full-size images and then thumbnails inside one target transaction. If an exception
        /// escapes either merge, Commit is not reached and disposing the transaction rolls back
        /// both. contactIDDict must come from MergeContactRecords so that source person ids point
        /// at the right target contacts.
        /// </summary>
        private static void MergeContactHeaders(Dictionary<int, int> contactIDDict,string sourceBackupPath,string targetBackupPath,string minIosVersion)
        {
            string sourceContactHeaderDbPath = Path.Combine(sourceBackupPath, CONTACT_HEADER_DB_NAME);
            string targetContactHeaderDbPath = Path.Combine(targetBackupPath, CONTACT_HEADER_DB_NAME);
            // Foreign Keys=False turns off foreign-key enforcement on both connections.
            string sConnDb = "Data Source=" + sourceContactHeaderDbPath + ";Version=3;Foreign Keys=False;";
            string tConnDb = "Data Source=" + targetContactHeaderDbPath + ";Version=3;Foreign Keys=False;";

            using (SQLiteConnection conSourceDb = new SQLiteConnection(sConnDb))
            {
                conSourceDb.Open();
                using (SQLiteConnection conTargetDb = new SQLiteConnection(tConnDb))
                {
                    conTargetDb.Open();
                    using (SQLiteCommand sourceCmd = new SQLiteCommand(conSourceDb))
                    {
                        using (SQLiteCommand targetCmd = new SQLiteCommand(conTargetDb))
                        {
                            // The transaction is begun on the target connection only; the source
                            // is only read.
                            using (SQLiteTransaction tr = targetCmd.Connection.BeginTransaction())
                            {
                                MergeABFullSizeImageTable(sourceCmd, targetCmd, contactIDDict);
                                MergeABThumbnailImage(sourceCmd, targetCmd, contactIDDict);
                                tr.Commit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies source thumbnails of each mapped contact. When the target contact has none yet,
        /// the rows are inserted. Otherwise the row with the same record_id and format is updated,
        /// and a format the target lacks updates nothing. recordIDs starts as the distinct
        /// record_ids already in the target.
        /// </summary>
        private static void MergeABThumbnailImage(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, Dictionary<int, int> contactIDDict)
        {
            List<int> recordIDs = new List<int>();
            targetCmd.CommandText = "SELECT record_id FROM ABThumbnailImage";
            using (SQLiteDataReader targetReader = targetCmd.ExecuteReader())
            {
                while (targetReader.Read())
                {
                    try
                    {
                        // A row whose record_id cannot be converted is logged and left out of
                        // recordIDs.
                        int record_id = Convert.ToInt32(targetReader["record_id"]);
                        if (!recordIDs.Contains(record_id))
                            recordIDs.Add(record_id);
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo("Get target device ABThumbnailImage failed.message:" + ex.ToString());
                    }
                }
            }
            foreach (KeyValuePair<int, int> kvp in contactIDDict)
            {
                // The lookup uses the source person id (the key), while the writes below use the
                // target id (the value).
                sourceCmd.CommandText = "SELECT ROWID, record_id, format, derived_from_format, data FROM ABThumbnailImage where record_id=@record_id;";
                sourceCmd.Parameters.AddWithValue("@record_id", kvp.Key);
                try
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            // recordIDs is extended only after all rows of this contact are read,
                            // so several source formats for a contact new to this table are all
                            // inserted.
                            if (!recordIDs.Contains(kvp.Value))
                            {
                                targetCmd.CommandText = @"insert into ABThumbnailImage( record_id, format, derived_from_format, data ) 
                                                values( @record_id, @format, @derived_from_format, @data )";
                                targetCmd.Parameters.AddWithValue("@record_id", kvp.Value);
                                targetCmd.Parameters.AddWithValue("@format", sourceReader["format"]);
                                targetCmd.Parameters.AddWithValue("@derived_from_format", sourceReader["derived_from_format"]);
                                targetCmd.Parameters.AddWithValue("@data", sourceReader["data"]);
                                targetCmd.ExecuteNonQuery();
                            }
                            else
                            {
                                // The update matches on both record_id and format, so each format
                                // row of the contact is replaced separately.
                                targetCmd.CommandText = "update ABThumbnailImage set format=@format, derived_from_format=@derived_from_format,data=@data where record_id=@record_id and format=@format";
                                targetCmd.Parameters.AddWithValue("@record_id", kvp.Value);
                                targetCmd.Parameters.AddWithValue("@format", sourceReader["format"]);
                                targetCmd.Parameters.AddWithValue("@derived_from_format", sourceReader["derived_from_format"]);
                                targetCmd.Parameters.AddWithValue("@data", sourceReader["data"]);
                                targetCmd.ExecuteNonQuery();
                            }
                        }
                    }
                    // After its first pass, a target contact counts as present, and a second
                    // source contact mapped to it by name takes the update path.
                    recordIDs.Add(kvp.Value);
                }
                catch (Exception ex)
                {
                    // An error is logged per contact and the loop continues, so one bad image does
                    // not stop the rest.
                    LogMessager.WriteInfo($"Error:{ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// Copies source full-size images of each mapped contact into the target, inserting when
        /// the target contact has no row and updating otherwise. Unlike the thumbnail merge, the id
        /// is added at the first insert, so a second source row for the same contact updates the
        /// row just written.
        /// </summary>
        private static void MergeABFullSizeImageTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, Dictionary<int, int> contactIDDict)
        {
            List<int> recordIDs = new List<int>();
            targetCmd.CommandText = "SELECT record_id FROM ABFullSizeImage";
            using (SQLiteDataReader targetReader = targetCmd.ExecuteReader())
            {
                while (targetReader.Read())
                {
                    try
                    {
                        // Only distinct record_ids are kept; a conversion failure is logged and
                        // that row is ignored.
                        int record_id = Convert.ToInt32(targetReader["record_id"]);
                        if (!recordIDs.Contains(record_id))
                            recordIDs.Add(record_id);
                    }
                    catch (Exception ex)
                    {
                        LogMessager.WriteInfo($"Error:{ex.ToString()}");
                    }
                }
            }
            foreach (KeyValuePair<int, int> kvp in contactIDDict)
            {
                // The source is queried by the source person id, and the target is written under
                // the mapped id.
                sourceCmd.CommandText = "SELECT ROWID, record_id, crop_x, crop_y, crop_width, data FROM ABFullSizeImage where record_id=@record_id;";
                sourceCmd.Parameters.AddWithValue("@record_id", kvp.Key);
                try
                {
                    using (SQLiteDataReader sourceReader = sourceCmd.ExecuteReader())
                    {
                        while (sourceReader.Read())
                        {
                            if (!recordIDs.Contains(kvp.Value))
                            {
                                // The id is marked as present before the insert, so any further
                                // source row for this contact goes to the update branch.
                                recordIDs.Add(kvp.Value);
                                targetCmd.CommandText = @"insert into ABFullSizeImage( record_id, crop_x, crop_y, crop_width, data) 
                                                values( @record_id, @crop_x, @crop_y, @crop_width, @data)";
                                targetCmd.Parameters.AddWithValue("@record_id", kvp.Value);
                                targetCmd.Parameters.AddWithValue("@crop_x", sourceReader["crop_x"]);
                                targetCmd.Parameters.AddWithValue("@crop_y", sourceReader["crop_y"]);
                                targetCmd.Parameters.AddWithValue("@crop_width", sourceReader["crop_width"]);
                                targetCmd.Parameters.AddWithValue("@data", sourceReader["data"]);
                                targetCmd.ExecuteNonQuery();
                            }
                            else
                            {
                                // The update matches on record_id alone, so it overwrites every
                                // full-size row the target contact has.
                                targetCmd.CommandText = "update ABFullSizeImage set crop_x=@crop_x, crop_y=@crop_y, crop_width=@crop_width, data=@data where record_id=@record_id";
                                targetCmd.Parameters.AddWithValue("@record_id", kvp.Value);
                                targetCmd.Parameters.AddWithValue("@crop_x", sourceReader["crop_x"]);
                                targetCmd.Parameters.AddWithValue("@crop_y", sourceReader["crop_y"]);
                                targetCmd.Parameters.AddWithValue("@crop_width", sourceReader["crop_width"]);
                                targetCmd.Parameters.AddWithValue("@data", sourceReader["data"]);
                                targetCmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // As in the thumbnail merge, each contact fails on its own and the loop
                    // carries on.
                    LogMessager.WriteInfo($"Error:{ex.ToString()}");
                }
            }
        }

        /// <summary>
        /// 解析短信附件信息数据
        /// </summary>
        private static Dictionary<string, object> AnalyzeAttachmentInfoData(object attachmentObj)
        {
            // Splits the blob into named byte pieces. First comes a head of 66 or 103 bytes, then
            // repeated 38-byte chunks keyed by their ASCII text, with 4 bytes after each chunk.
            // When a chunk ends on the last index, that final byte is stored under "f". Input that
            // does not fit this layout runs past the array and throws.
            byte[] attachmentBytes = (byte[])attachmentObj;
            Dictionary<string, object> dicAttachment = new Dictionary<string, object>();
            // Reading index 66 needs at least 67 bytes, and the object must be a byte[] or the
            // cast throws.
            byte[] bt = new byte[1] { attachmentBytes[66] };
            string tt = Encoding.ASCII.GetString(bt);
            byte[] head = null;
            int headLen = 0;
            // When byte 66 is '$', the head is 66 bytes long; otherwise it is 103.
            if (tt == "$")
            {
                headLen = 66;
                head = new byte[66];
            }
            else
            {
                headLen = 103;
                head = new byte[103];
            }
            //在头部
            int m = 0;
            // m carries on after the loop as the read position for the chunks that follow.
            for (; m < headLen; m++)
            {
                head[m] = attachmentBytes[m];
            }
            // The head is kept as raw bytes under the key "head".
            dicAttachment.Add("head", head);
            //根据$分割记录
            string lastGuid = "";
            while (true)
            {
                // Each chunk is 38 raw bytes read from m onward. For a 66-byte head, the first
                // chunk covers indexes 66 to 103 and leaves m at 104.
                byte[] guidBytes = new byte[38];
                for (int i = 0; i < 38; i++)
                {
                    guidBytes[i] = attachmentBytes[m];
                    m++;
                }
                // Encoding.ASCII turns any byte above 127 into '?', so removing '?' below also
                // drops those characters from the key.
                string t = Encoding.ASCII.GetString(guidBytes);
                if (string.IsNullOrEmpty(t)) break;
                t = t.Replace("$", "").Replace("?", "");
                // The cleaned text is the key, and the raw 38 bytes are the value. A repeated key
                // makes Add throw.
                dicAttachment.Add(t, guidBytes);
                lastGuid = t;
                //最后一条记录
                if (m == attachmentBytes.Length - 1)
                {
                    byte[] fByte = new byte[1] { attachmentBytes[m] };
                    dicAttachment.Add("f", fByte);
                    break;
                }
                else
                {
                    // Otherwise the next 4 bytes are kept under "spac-" plus the key of the chunk
                    // just read, and m moves past them to the next chunk.
                    byte[] space = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        space[i] = attachmentBytes[m];
                        m++;
                    }
                    dicAttachment.Add("spac-" + lastGuid, space);
                }
            }
            return dicAttachment;
        }

    }
}

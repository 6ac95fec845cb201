/*
 * Copies the contact tables of one SQLite database into another, one table per method. Each method
 * logs a step, calls ClearTable with the target command, and sets a select on sourceCmd and a
 * matching insert on targetCmd. It then opens a transaction on the target connection, streams
 * every source row through a reader, runs one insert per row with values bound by name from the
 * reader, and commits. Each method sets both CommandText values itself, so the same pair of
 * commands can be passed to every method in turn. Only the ABPerson and ABMultiValue copies read
 * minIosVersion, picking a column list that adds guid for the newer schema, and only the ABPerson
 * copy keeps going past a failed insert and reports success and failure counts.
 */
using System;
using System.Data.SQLite;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        /// <summary>
        /// 转移ABPersonFullTextSearch_segdir表信息
        /// </summary>
        private void TransferABPersonFullTextSearch_segdirTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies the six columns of ABPersonFullTextSearch_segdir as they are stored.
            // minIosVersion is accepted but not read here; it keeps the signature the same as the
            // other copy methods.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonFullTextSearch_segdir table");
            // ClearTable runs before the insert text is assigned, so anything it does with
            // targetCmd cannot replace the insert statement set two lines below.
            ClearTable(targetCmd, "ABPersonFullTextSearch_segdir");
            sourceCmd.CommandText = "SELECT level, idx, start_block, leaves_end_block, end_block, root FROM ABPersonFullTextSearch_segdir;";
            // Each @name in the values list needs a matching AddWithValue in the loop. The column
            // order here and in the select may differ, because values are read from the reader by
            // column name and bound by parameter name.
            targetCmd.CommandText = "insert into ABPersonFullTextSearch_segdir(level, idx, start_block, leaves_end_block, end_block, root) values(@level, @idx, @start_block, @leaves_end_block, @end_block, @root )";

            // The transaction is opened on the connection the insert command uses. SQLite allows
            // one transaction per connection and commands on it take part automatically, so the
            // per-row inserts are written in one commit instead of one at a time.
            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                // Rows are streamed from the source one at a time, so the whole table is never
                // held in memory.
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    // If the source table is empty the loop never runs and an empty transaction is
                    // committed, leaving the target table as ClearTable left it.
                    while (reader.Read())
                    {
                        // For a NULL column the reader yields DBNull.Value, which AddWithValue
                        // binds as SQL NULL. A BLOB such as root comes back as a byte array and is
                        // written back as a BLOB.
                        targetCmd.Parameters.AddWithValue("@level", reader["level"]);
                        targetCmd.Parameters.AddWithValue("@idx", reader["idx"]);
                        targetCmd.Parameters.AddWithValue("@start_block", reader["start_block"]);
                        targetCmd.Parameters.AddWithValue("@leaves_end_block", reader["leaves_end_block"]);
                        targetCmd.Parameters.AddWithValue("@end_block", reader["end_block"]);
                        targetCmd.Parameters.AddWithValue("@root", reader["root"]);

                        // There is no catch here: a failing insert throws out of both using
                        // blocks, Commit is skipped, and disposing the uncommitted transaction
                        // rolls back every row of this table inserted so far.
                        targetCmd.ExecuteNonQuery();
                    }
                }

                // Reached only after the reader has returned its last row and been disposed.
                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABPersonFullTextSearch_docsize表信息
        /// </summary>
        private void TransferABPersonFullTextSearch_docsizeTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies docid and size for every row of ABPersonFullTextSearch_docsize with the same
            // clear, stream and commit order as the segdir copy; minIosVersion is not read.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonFullTextSearch_docsize table");
            ClearTable(targetCmd, "ABPersonFullTextSearch_docsize");
            sourceCmd.CommandText = "SELECT docid, size FROM ABPersonFullTextSearch_docsize;";
            targetCmd.CommandText = "insert into ABPersonFullTextSearch_docsize(docid, size) values(@docid, @size )";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // docid keeps its source value instead of being assigned by the target, so
                        // it stays equal to the docid written for the same row by the content
                        // copy.
                        targetCmd.Parameters.AddWithValue("@docid", reader["docid"]);
                        targetCmd.Parameters.AddWithValue("@size", reader["size"]);

                        // With no catch around it, one failed insert ends the method and rolls
                        // back the whole table's transaction.
                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABPersonFullTextSearch_Content表信息
        /// </summary>
        private void TransferABPersonFullTextSearch_ContentTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies the full-text content rows: docid plus 23 columns, c0First through c22Date,
            // each bound under a parameter of the same name.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonFullTextSearch_Content table");
            // The name here is written in lowercase while the method name says Content; SQLite
            // compares table names without regard to case, so both refer to the same table.
            ClearTable(targetCmd, "ABPersonFullTextSearch_content");
            sourceCmd.CommandText = "SELECT docid, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date FROM ABPersonFullTextSearch_content;";
            // A verbatim string across several lines; SQLite treats the line breaks and
            // indentation as whitespace. Adding a column means changing the select, this insert
            // and the binding list below together.
            targetCmd.CommandText = @"insert into ABPersonFullTextSearch_content(docid, c0First, c1Last, c2Middle, c3FirstPhonetic, c4MiddlePhonetic, c5LastPhonetic, c6Organization, c7Department, c8Note, c9Birthday, c10JobTitle, c11Nickname, c12Prefix, c13Suffix, c14DisplayName, c15Phone, c16Email, c17Address, c18SocialProfile, c19URL, c20RelatedNames, c21IM, c22Date)
                                        values(@docid, @c0First, @c1Last, @c2Middle, @c3FirstPhonetic, @c4MiddlePhonetic, @c5LastPhonetic, 
                                        @c6Organization, @c7Department, @c8Note, @c9Birthday, @c10JobTitle, @c11Nickname, @c12Prefix, @c13Suffix, @c14DisplayName, @c15Phone, @c16Email, 
                                        @c17Address, @c18SocialProfile, @c19URL, @c20RelatedNames, @c21IM, @c22Date)";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Twenty-four bindings per row, one for each placeholder in the insert; a
                        // placeholder left without a binding would make the insert fail.
                        targetCmd.Parameters.AddWithValue("@docid", reader["docid"]);
                        targetCmd.Parameters.AddWithValue("@c0First", reader["c0First"]);
                        targetCmd.Parameters.AddWithValue("@c1Last", reader["c1Last"]);
                        targetCmd.Parameters.AddWithValue("@c2Middle", reader["c2Middle"]);
                        targetCmd.Parameters.AddWithValue("@c3FirstPhonetic", reader["c3FirstPhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c4MiddlePhonetic", reader["c4MiddlePhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c5LastPhonetic", reader["c5LastPhonetic"]);
                        targetCmd.Parameters.AddWithValue("@c6Organization", reader["c6Organization"]);
                        targetCmd.Parameters.AddWithValue("@c7Department", reader["c7Department"]);
                        targetCmd.Parameters.AddWithValue("@c8Note", reader["c8Note"]);
                        targetCmd.Parameters.AddWithValue("@c9Birthday", reader["c9Birthday"]);
                        targetCmd.Parameters.AddWithValue("@c10JobTitle", reader["c10JobTitle"]);
                        targetCmd.Parameters.AddWithValue("@c11Nickname", reader["c11Nickname"]);
                        targetCmd.Parameters.AddWithValue("@c12Prefix", reader["c12Prefix"]);
                        targetCmd.Parameters.AddWithValue("@c13Suffix", reader["c13Suffix"]);
                        targetCmd.Parameters.AddWithValue("@c14DisplayName", reader["c14DisplayName"]);
                        targetCmd.Parameters.AddWithValue("@c15Phone", reader["c15Phone"]);
                        targetCmd.Parameters.AddWithValue("@c16Email", reader["c16Email"]);
                        targetCmd.Parameters.AddWithValue("@c17Address", reader["c17Address"]);
                        targetCmd.Parameters.AddWithValue("@c18SocialProfile", reader["c18SocialProfile"]);
                        targetCmd.Parameters.AddWithValue("@c19URL", reader["c19URL"]);
                        targetCmd.Parameters.AddWithValue("@c20RelatedNames", reader["c20RelatedNames"]);
                        targetCmd.Parameters.AddWithValue("@c21IM", reader["c21IM"]);
                        targetCmd.Parameters.AddWithValue("@c22Date", reader["c22Date"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABPersonChanges表信息
        /// </summary>
        private void TransferABPersonChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies the five columns of ABPersonChanges for every row, with a single fixed column
            // list whatever minIosVersion holds.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonChanges table");
            ClearTable(targetCmd, "ABPersonChanges");
            sourceCmd.CommandText = "SELECT record, type, Image, ExternalIdentifier, StoreID FROM ABPersonChanges;";
            targetCmd.CommandText = "insert into ABPersonChanges(record, type, Image, ExternalIdentifier, StoreID) values(@record, @type, @Image, @ExternalIdentifier, @StoreID )";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        // Image is bound with whatever type the reader returns, so binary data is
                        // written back as binary and a NULL stays NULL.
                        targetCmd.Parameters.AddWithValue("@Image", reader["Image"]);
                        targetCmd.Parameters.AddWithValue("@ExternalIdentifier", reader["ExternalIdentifier"]);
                        targetCmd.Parameters.AddWithValue("@StoreID", reader["StoreID"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABPersonBasicChanges表信息
        /// </summary>
        private void TransferABPersonBasicChangesTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies record, type and sequenceNumber for every ABPersonBasicChanges row;
            // sequenceNumber is written with its source value, not renumbered by the target.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPersonBasicChanges table");
            ClearTable(targetCmd, "ABPersonBasicChanges");
            sourceCmd.CommandText = "SELECT record, type, sequenceNumber FROM ABPersonBasicChanges;";
            targetCmd.CommandText = "insert into ABPersonBasicChanges(record, type, sequenceNumber) values(@record, @type, @sequenceNumber )";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@record", reader["record"]);
                        targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                        targetCmd.Parameters.AddWithValue("@sequenceNumber", reader["sequenceNumber"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABPerson表信息
        /// </summary>
        private void TransferABPersonTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion, ref int success, ref int failed)
        {
            // Copies ABPerson rows and, unlike the other copies here, keeps going when an insert
            // fails, reporting the outcome through the success and failed counters.
            LogMessager.WriteInfo("----Step----:Clone Contact ABPerson table");
            // Both counters are reset first, so values passed in are discarded. After a normal
            // return, success plus failed equals the number of source rows read.
            success = 0;
            failed = 0;
            #region Sql代码
            // The iOS 7 to 9 column list equals the iOS 6 list with guid and PhonemeData added at
            // the end.
            string ios7_9SelectSql = "SELECT ROWID, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName, guid, PhonemeData FROM ABPerson;";
            string ios7_9InsertSql = @"insert into ABPerson (ROWID, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName, guid, PhonemeData)
                                        values( @ROWID, @First, @Last, @Middle, @FirstPhonetic, @MiddlePhonetic, @LastPhonetic, @Organization, @Department, 
                                        @Note, @Kind, @Birthday, @JobTitle, @Nickname, @Prefix, @Suffix, @FirstSort, @LastSort, @CreationDate, @ModificationDate, @CompositeNameFallback, 
                                        @ExternalIdentifier, @ExternalModificationTag, @ExternalUUID, @StoreID, @DisplayName, @ExternalRepresentation, @FirstSortSection, @LastSortSection, 
                                        @FirstSortLanguageIndex, @LastSortLanguageIndex, @PersonLink, @ImageURI, @IsPreferredName, @guid, @PhonemeData)";

            string ios6SelectSql = "SELECT ROWID, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName FROM ABPerson;";
            string ios6InsertSql = @"insert into ABPerson (ROWID, First, Last, Middle, FirstPhonetic, MiddlePhonetic, LastPhonetic, Organization, Department, Note, Kind, Birthday, JobTitle, Nickname, Prefix, Suffix, FirstSort, LastSort, CreationDate, ModificationDate, CompositeNameFallback, ExternalIdentifier, ExternalModificationTag, ExternalUUID, StoreID, DisplayName, ExternalRepresentation, FirstSortSection, LastSortSection, FirstSortLanguageIndex, LastSortLanguageIndex, PersonLink, ImageURI, IsPreferredName)
                                        values( @ROWID, @First, @Last, @Middle, @FirstPhonetic, @MiddlePhonetic, @LastPhonetic, @Organization, @Department, 
                                        @Note, @Kind, @Birthday, @JobTitle, @Nickname, @Prefix, @Suffix, @FirstSort, @LastSort, @CreationDate, @ModificationDate, @CompositeNameFallback, 
                                        @ExternalIdentifier, @ExternalModificationTag, @ExternalUUID, @StoreID, @DisplayName, @ExternalRepresentation, @FirstSortSection, @LastSortSection, 
                                        @FirstSortLanguageIndex, @LastSortLanguageIndex, @PersonLink, @ImageURI, @IsPreferredName)";
            #endregion
            ClearTable(targetCmd, "ABPerson");

            // The schema is picked by comparing the string with the version constants. If
            // minIosVersion matches none of the four, neither branch assigns the command texts.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios7_9SelectSql;
                targetCmd.CommandText = ios7_9InsertSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = ios6SelectSql;
                targetCmd.CommandText = ios6InsertSql;
            }

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ROWID is copied explicitly, so each person keeps its source row id, as
                        // do the id columns such as record_id and member_id that the other methods
                        // copy.
                        targetCmd.Parameters.AddWithValue("@ROWID", reader["ROWID"]);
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
                        targetCmd.Parameters.AddWithValue("@PersonLink", reader["PersonLink"]);
                        targetCmd.Parameters.AddWithValue("@ImageURI", reader["ImageURI"]);
                        targetCmd.Parameters.AddWithValue("@IsPreferredName", reader["IsPreferredName"]);
                        // This numeric test picks the binding list separately from the constant
                        // comparison above, so the two must agree. guid and PhonemeData can only
                        // be read when the iOS 7 to 9 select ran. Convert.ToInt32 throws
                        // FormatException for a non-numeric string. A value of "6" converts to 6,
                        // the test fails, and only the 34 shared columns are bound.
                        if (Convert.ToInt32(minIosVersion) >= 7)
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                            targetCmd.Parameters.AddWithValue("@PhonemeData", reader["PhonemeData"]);
                        }

                        // Each insert is guarded on its own: a row the target rejects is counted
                        // in failed and the loop moves to the next row. Example: 10 source rows
                        // with 2 rejected give success 8 and failed 2, and the 8 rows are still
                        // committed.
                        try
                        {
                            targetCmd.ExecuteNonQuery();
                            success += 1;
                        }
                        catch
                        {
                            // The exception is discarded without logging, so this counter is the
                            // only record of a rejected row.
                            failed += 1;
                        }
                    }
                }

                // Commits even when some inserts failed, keeping every row that went in.
                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABMultiValueLabel表信息
        /// </summary>
        private void TransferABMultiValueLabelTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies only the value column of ABMultiValueLabel. No id column appears in the
            // insert, so any row id is chosen by the target rather than taken from the source.
            LogMessager.WriteInfo("----Step----:Clone Contact MutiValueLabel table");
            ClearTable(targetCmd, "ABMultiValueLabel");
            sourceCmd.CommandText = "SELECT value FROM ABMultiValueLabel;";
            targetCmd.CommandText = "insert into ABMultiValueLabel(value) values(@value)";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABMultiValueEntryKey表信息
        /// </summary>
        private void TransferABMultiValueEntryKey(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies the value column of ABMultiValueEntryKey in the same single-column way as the
            // label copy; minIosVersion is not read.
            LogMessager.WriteInfo("----Step----:Clone Contact ABMutiValueEntryKey table");
            ClearTable(targetCmd, "ABMultiValueEntryKey");
            sourceCmd.CommandText = "SELECT value FROM ABMultiValueEntryKey;";
            targetCmd.CommandText = "insert into ABMultiValueEntryKey(value) values(@value)";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);
                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABMultiValueEntry表信息
        /// </summary>
        private void TransferABMultiValueEntryTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies parent_id, key and value for every ABMultiValueEntry row. parent_id is
            // written with its source value; no lookup maps it to ids in the target.
            LogMessager.WriteInfo("----Step----:Clone Contact ABMutiValueEntry table");
            ClearTable(targetCmd, "ABMultiValueEntry");
            sourceCmd.CommandText = "SELECT parent_id, key, value FROM ABMultiValueEntry;";
            targetCmd.CommandText = @"insert into ABMultiValueEntry(parent_id, key, value) 
                                                                values(@parent_id, @key, @value )";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@parent_id", reader["parent_id"]);
                        targetCmd.Parameters.AddWithValue("@key", reader["key"]);
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);

                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移ABMultiValue表信息
        /// </summary>
        private void TransferABMultiValueTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies ABMultiValue with the same version switch as the ABPerson copy: the iOS 7 to
            // 9 lists add guid to the six columns both lists share.
            LogMessager.WriteInfo("----Step----:Clone Contact ABMutiValue table");
            #region Sql代码
            string ios7_9MultiValueSelectSql = "SELECT UID, record_id, property, identifier, label, value, guid FROM ABMultiValue;";
            string ios7_9MultiValueInsertSql = @"insert into ABMultiValue(UID, record_id, property, identifier, label, value, guid) 
                                                            values(@UID, @record_id, @property, @identifier, @label, @value, @guid)";
            string ios6MultiValueSelectSql = "SELECT UID, record_id, property, identifier, label, value FROM ABMultiValue;";
            string ios6MultiValueInsertSql = @"insert into ABMultiValue(UID, record_id, property, identifier, label, value) 
                                                            values(@UID, @record_id, @property, @identifier, @label, @value)";
            #endregion

            ClearTable(targetCmd, "ABMultiValue");
            // As in the ABPerson copy, a value matching none of the four constants leaves both
            // command texts unassigned by this method.
            if (minIosVersion == MIN_IOS7_VERSION || minIosVersion == MIN_IOS8_VERSION || minIosVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = ios7_9MultiValueSelectSql;
                targetCmd.CommandText = ios7_9MultiValueInsertSql;
            }
            if (minIosVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = ios6MultiValueSelectSql;
                targetCmd.CommandText = ios6MultiValueInsertSql;
            }

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // UID and record_id are written with their source values, in the same way
                        // ROWID is kept by the ABPerson copy.
                        targetCmd.Parameters.AddWithValue("@UID", reader["UID"]);
                        targetCmd.Parameters.AddWithValue("@record_id", reader["record_id"]);
                        targetCmd.Parameters.AddWithValue("@property", reader["property"]);
                        targetCmd.Parameters.AddWithValue("@identifier", reader["identifier"]);
                        targetCmd.Parameters.AddWithValue("@label", reader["label"]);
                        targetCmd.Parameters.AddWithValue("@value", reader["value"]);
                        // Must pick the same schema as the constant comparison above, since guid
                        // exists only in the iOS 7 to 9 select. There is no catch in this method,
                        // so one failed insert rolls back the whole table.
                        if (Convert.ToInt32(minIosVersion) >= 7)
                        {
                            targetCmd.Parameters.AddWithValue("@guid", reader["guid"]);
                        }

                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 转移abGroupMembers表信息
        /// </summary>
        private void TransferABGroupMembers(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
        {
            // Copies UID, group_id, member_type and member_id for every ABGroupMembers row, each
            // written with its source value; minIosVersion is not read.
            LogMessager.WriteInfo("----Step----:Clone Contact ABGroupMembers table");
            ClearTable(targetCmd, "ABGroupMembers");
            sourceCmd.CommandText = "SELECT UID, group_id, member_type, member_id FROM ABGroupMembers;";
            targetCmd.CommandText = @"insert into ABGroupMembers(UID, group_id, member_type, member_id) 
                                                            values(@UID, @group_id, @member_type, @member_id )";

            using (var transaction = targetCmd.Connection.BeginTransaction())
            {
                using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        targetCmd.Parameters.AddWithValue("@UID", reader["UID"]);
                        targetCmd.Parameters.AddWithValue("@group_id", reader["group_id"]);
                        targetCmd.Parameters.AddWithValue("@member_type", reader["member_type"]);
                        targetCmd.Parameters.AddWithValue("@member_id", reader["member_id"]);

                        // A failed insert throws out of the method, and the group membership rows
                        // inserted so far are rolled back with the uncommitted transaction.
                        targetCmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
        }
    }
}

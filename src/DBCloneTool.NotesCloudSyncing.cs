/*
 * Copies the Notes cloud-sync object table and the device table from a source SQLite backup
 * database into a target one, and hands the file paths of attachment and media rows on to the
 * attachment copier. Each transfer method first empties its target table through ClearTable,
 * points the shared source and target commands at a SELECT and a parameterised INSERT, and then
 * streams source rows into the INSERT inside one target transaction. Both methods reuse the
 * caller's command objects, so each one overwrites their CommandText before use. Any exception is
 * written to the log and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using ToolsHelper.SysLog;
using System.Data.Common;

namespace BackupLibrary
{
    /// <summary>
    /// define structure of source and target db, and clone the delta and updated records from source to target
    /// </summary>
    public partial class DBCloneTool
    {

        #region TransferZICCLOUDSYNCINGOBJECTTable, source/target, ZICCLOUDSYNCINGOBJECT

        /// <summary>
        /// Transfer ZICCLOUDSYNCINGOBJECT table
        /// </summary>
        /// <param name="sourceCmd">command on the source database</param>
        /// <param name="targetCmd">command on the target database</param>
        /// <param name="sourcePath">source backup path</param>
        /// <param name="targetPath">target backup path</param>
        private void TransferZICCLOUDSYNCINGOBJECTTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string sourcePath, string targetPath)
        {
            LogMessager.WriteInfo("----Step----:Clone Note ZICCLOUDSYNCINGOBJECT table");
            // The target command is handed to ClearTable before its CommandText is set here, so
            // the clear runs first and outside the transaction opened below; a later rollback only
            // undoes the inserts.
            ClearTable(targetCmd, "ZICCLOUDSYNCINGOBJECT");
            // Collects relative file paths for rows whose Z_ENT marks them as attachments or
            // media; they are copied only after the table insert has committed.
            List<string> attachmentPaths = new List<string>();
            // The column order of this SELECT is relied on further down, where date columns are
            // read by ordinal (41 is ZMODIFICATIONDATE, 44 ZPREVIEWUPDATEDATE, 48 ZMODIFIEDDATE,
            // 51 to 58 the later dates), so inserting or removing a column here shifts every one
            // of those ordinals.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZNEEDSINITIALFETCHFROMCLOUD,ZNEEDSTOBEFETCHEDFROMCLOUD,ZCLOUDSTATE,ZCHECKEDFORLOCATION,ZFILESIZE,ZORIENTATION,ZSECTION,ZLOCATION,ZMEDIA,ZNOTE,ZSCALEWHENDRAWING,ZVERSION,ZVERSIONOUTOFDATE,ZSTATE,ZACCOUNT,ZTYPE,ZACCOUNT1,ZINTEGERID,ZLEGACYNOTEINTEGERID,ZLEGACYNOTEWASPLAINTEXT,ZNOTEHASCHANGES,ZTYPE1,ZACCOUNT2,ZGROUP,ZNOTEDATA,ZISHIDDENNOTECONTAINER,ZSORTORDER,ZOWNER,ZACCOUNTTYPE,ZDIDCHOOSETOMIGRATE,ZDIDFINISHMIGRATION,ZDIDMIGRATEONMAC,ZFOLDERTYPE,ZIMPORTEDFROMLEGACY,ZACCOUNT3,ZPARENT,ZDURATION,ZMODIFICATIONDATE,ZORIGINX,ZORIGINY,ZPREVIEWUPDATEDATE,ZSIZEHEIGHT,ZSIZEWIDTH,ZHEIGHT,ZMODIFIEDDATE,ZSCALE,ZWIDTH,ZSTATEMODIFICATIONDATE,ZMODIFICATIONDATEATIMPORT,ZCREATIONDATE,ZFOLDERSMODIFICATIONDATE,ZLEGACYMODIFICATIONDATEATIMPORT,ZMODIFICATIONDATE1,ZDATEFORLASTTITLEMODIFICATION,ZPARENTMODIFICATIONDATE,ZIDENTIFIER,ZSUMMARY,ZTITLE,ZTYPEUTI,ZURLSTRING,ZDEVICEIDENTIFIER,ZCONTENTHASHATIMPORT,ZFILENAME,ZLEGACYCONTENTHASHATIMPORT,ZLEGACYIMPORTDEVICEIDENTIFIER,ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,ZSNIPPET,ZTHUMBNAILATTACHMENTIDENTIFIER,ZTITLE1,ZACCOUNTNAMEFORACCOUNTLISTSORTING,ZNESTEDTITLEFORSORTING,ZNAME,ZUSERRECORDNAME,ZTITLE2,ZSERVERRECORD,ZREMOTEFILEURL,ZMERGEABLEDATA,ZMETADATA FROM ZICCLOUDSYNCINGOBJECT";

            // Every column name has a matching @ parameter with the same name, and the parameters
            // are filled by name inside the loop, so the order in which they are added does not
            // need to match this list.
            targetCmd.CommandText = "insert into ZICCLOUDSYNCINGOBJECT (Z_PK, Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZNEEDSINITIALFETCHFROMCLOUD,ZNEEDSTOBEFETCHEDFROMCLOUD,ZCLOUDSTATE,ZCHECKEDFORLOCATION,ZFILESIZE,ZORIENTATION,ZSECTION,ZLOCATION,ZMEDIA,ZNOTE,ZSCALEWHENDRAWING,ZVERSION,ZVERSIONOUTOFDATE,ZSTATE,ZACCOUNT,ZTYPE,ZACCOUNT1,ZINTEGERID,ZLEGACYNOTEINTEGERID,ZLEGACYNOTEWASPLAINTEXT,ZNOTEHASCHANGES,ZTYPE1,ZACCOUNT2,ZGROUP,ZNOTEDATA,ZISHIDDENNOTECONTAINER,ZSORTORDER,ZOWNER,ZACCOUNTTYPE,ZDIDCHOOSETOMIGRATE,ZDIDFINISHMIGRATION,ZDIDMIGRATEONMAC,ZFOLDERTYPE,ZIMPORTEDFROMLEGACY,ZACCOUNT3,ZPARENT,ZDURATION,ZMODIFICATIONDATE,ZORIGINX,ZORIGINY,ZPREVIEWUPDATEDATE,ZSIZEHEIGHT,ZSIZEWIDTH,ZHEIGHT,ZMODIFIEDDATE,ZSCALE,ZWIDTH,ZSTATEMODIFICATIONDATE,ZMODIFICATIONDATEATIMPORT,ZCREATIONDATE,ZFOLDERSMODIFICATIONDATE,ZLEGACYMODIFICATIONDATEATIMPORT,ZMODIFICATIONDATE1,ZDATEFORLASTTITLEMODIFICATION,ZPARENTMODIFICATIONDATE,ZIDENTIFIER,ZSUMMARY,ZTITLE,ZTYPEUTI,ZURLSTRING,ZDEVICEIDENTIFIER,ZCONTENTHASHATIMPORT,ZFILENAME,ZLEGACYCONTENTHASHATIMPORT,ZLEGACYIMPORTDEVICEIDENTIFIER,ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,ZSNIPPET,ZTHUMBNAILATTACHMENTIDENTIFIER,ZTITLE1,ZACCOUNTNAMEFORACCOUNTLISTSORTING,ZNESTEDTITLEFORSORTING,ZNAME,ZUSERRECORDNAME,ZTITLE2,ZSERVERRECORD,ZREMOTEFILEURL,ZMERGEABLEDATA,ZMETADATA)" +
            "values(@Z_PK, @Z_ENT,@Z_OPT,@ZMARKEDFORDELETION,@ZNEEDSINITIALFETCHFROMCLOUD,@ZNEEDSTOBEFETCHEDFROMCLOUD,@ZCLOUDSTATE,@ZCHECKEDFORLOCATION,@ZFILESIZE,@ZORIENTATION,@ZSECTION,@ZLOCATION,@ZMEDIA,@ZNOTE,@ZSCALEWHENDRAWING,@ZVERSION,@ZVERSIONOUTOFDATE,@ZSTATE,@ZACCOUNT,@ZTYPE,@ZACCOUNT1,@ZINTEGERID,@ZLEGACYNOTEINTEGERID,@ZLEGACYNOTEWASPLAINTEXT,@ZNOTEHASCHANGES,@ZTYPE1,@ZACCOUNT2,@ZGROUP,@ZNOTEDATA,@ZISHIDDENNOTECONTAINER,@ZSORTORDER,@ZOWNER,@ZACCOUNTTYPE,@ZDIDCHOOSETOMIGRATE,@ZDIDFINISHMIGRATION,@ZDIDMIGRATEONMAC,@ZFOLDERTYPE,@ZIMPORTEDFROMLEGACY,@ZACCOUNT3,@ZPARENT,@ZDURATION,@ZMODIFICATIONDATE,@ZORIGINX,@ZORIGINY,@ZPREVIEWUPDATEDATE,@ZSIZEHEIGHT,@ZSIZEWIDTH,@ZHEIGHT,@ZMODIFIEDDATE,@ZSCALE,@ZWIDTH,@ZSTATEMODIFICATIONDATE,@ZMODIFICATIONDATEATIMPORT,@ZCREATIONDATE,@ZFOLDERSMODIFICATIONDATE,@ZLEGACYMODIFICATIONDATEATIMPORT,@ZMODIFICATIONDATE1,@ZDATEFORLASTTITLEMODIFICATION,@ZPARENTMODIFICATIONDATE,@ZIDENTIFIER,@ZSUMMARY,@ZTITLE,@ZTYPEUTI,@ZURLSTRING,@ZDEVICEIDENTIFIER,@ZCONTENTHASHATIMPORT,@ZFILENAME,@ZLEGACYCONTENTHASHATIMPORT,@ZLEGACYIMPORTDEVICEIDENTIFIER,@ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,@ZSNIPPET,@ZTHUMBNAILATTACHMENTIDENTIFIER,@ZTITLE1,@ZACCOUNTNAMEFORACCOUNTLISTSORTING,@ZNESTEDTITLEFORSORTING,@ZNAME,@ZUSERRECORDNAME,@ZTITLE2,@ZSERVERRECORD,@ZREMOTEFILEURL,@ZMERGEABLEDATA,@ZMETADATA)";
            try
            {
                // All inserts share one transaction on the target connection, so a failure part
                // way through leaves none of this table's new rows committed once the using block
                // disposes the uncommitted transaction.
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    // Rows are streamed one at a time from the source, and each row becomes one
                    // INSERT on the target.
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Most columns are copied unchanged, including DBNull, by reading the
                            // reader's value by name; only the date columns below are converted.
                            targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                            // Z_ENT is kept in a local because it is needed again further down to
                            // choose whether this row names an attachment or media file.
                            object ent = reader["Z_ENT"];
                            targetCmd.Parameters.AddWithValue("@Z_ENT", ent);
                            targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZMARKEDFORDELETION", reader["ZMARKEDFORDELETION"]);
                            targetCmd.Parameters.AddWithValue("@ZNEEDSINITIALFETCHFROMCLOUD", reader["ZNEEDSINITIALFETCHFROMCLOUD"]);
                            targetCmd.Parameters.AddWithValue("@ZNEEDSTOBEFETCHEDFROMCLOUD", reader["ZNEEDSTOBEFETCHEDFROMCLOUD"]);
                            targetCmd.Parameters.AddWithValue("@ZCLOUDSTATE", reader["ZCLOUDSTATE"]);
                            targetCmd.Parameters.AddWithValue("@ZCHECKEDFORLOCATION", reader["ZCHECKEDFORLOCATION"]);
                            targetCmd.Parameters.AddWithValue("@ZFILESIZE", reader["ZFILESIZE"]);
                            targetCmd.Parameters.AddWithValue("@ZORIENTATION", reader["ZORIENTATION"]);
                            targetCmd.Parameters.AddWithValue("@ZSECTION", reader["ZSECTION"]);
                            targetCmd.Parameters.AddWithValue("@ZLOCATION", reader["ZLOCATION"]);
                            targetCmd.Parameters.AddWithValue("@ZMEDIA", reader["ZMEDIA"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTE", reader["ZNOTE"]);
                            targetCmd.Parameters.AddWithValue("@ZSCALEWHENDRAWING", reader["ZSCALEWHENDRAWING"]);
                            targetCmd.Parameters.AddWithValue("@ZVERSION", reader["ZVERSION"]);
                            targetCmd.Parameters.AddWithValue("@ZVERSIONOUTOFDATE", reader["ZVERSIONOUTOFDATE"]);
                            targetCmd.Parameters.AddWithValue("@ZSTATE", reader["ZSTATE"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNT", reader["ZACCOUNT"]);
                            targetCmd.Parameters.AddWithValue("@ZTYPE", reader["ZTYPE"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNT1", reader["ZACCOUNT1"]);
                            targetCmd.Parameters.AddWithValue("@ZINTEGERID", reader["ZINTEGERID"]);
                            targetCmd.Parameters.AddWithValue("@ZLEGACYNOTEINTEGERID", reader["ZLEGACYNOTEINTEGERID"]);
                            targetCmd.Parameters.AddWithValue("@ZLEGACYNOTEWASPLAINTEXT", reader["ZLEGACYNOTEWASPLAINTEXT"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTEHASCHANGES", reader["ZNOTEHASCHANGES"]);
                            targetCmd.Parameters.AddWithValue("@ZTYPE1", reader["ZTYPE1"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNT2", reader["ZACCOUNT2"]);
                            targetCmd.Parameters.AddWithValue("@ZGROUP", reader["ZGROUP"]);
                            targetCmd.Parameters.AddWithValue("@ZNOTEDATA", reader["ZNOTEDATA"]);
                            targetCmd.Parameters.AddWithValue("@ZSORTORDER", reader["ZSORTORDER"]);
                            targetCmd.Parameters.AddWithValue("@ZISHIDDENNOTECONTAINER", reader["ZISHIDDENNOTECONTAINER"]);
                            targetCmd.Parameters.AddWithValue("@ZOWNER", reader["ZOWNER"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNTTYPE", reader["ZACCOUNTTYPE"]);
                            targetCmd.Parameters.AddWithValue("@ZDIDCHOOSETOMIGRATE", reader["ZDIDCHOOSETOMIGRATE"]);
                            targetCmd.Parameters.AddWithValue("@ZDIDFINISHMIGRATION", reader["ZDIDFINISHMIGRATION"]);
                            targetCmd.Parameters.AddWithValue("@ZDIDMIGRATEONMAC", reader["ZDIDMIGRATEONMAC"]);
                            targetCmd.Parameters.AddWithValue("@ZFOLDERTYPE", reader["ZFOLDERTYPE"]);
                            targetCmd.Parameters.AddWithValue("@ZIMPORTEDFROMLEGACY", reader["ZIMPORTEDFROMLEGACY"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNT3", reader["ZACCOUNT3"]);
                            targetCmd.Parameters.AddWithValue("@ZPARENT", reader["ZPARENT"]);
                            targetCmd.Parameters.AddWithValue("@ZDURATION", reader["ZDURATION"]);

                            // Declared inside the loop, so every row starts from zero; the empty
                            // catch just below relies on this, because a failed read there leaves
                            // dateValue at 0 and the column is then written as NULL.
                            double dateValue = 0;
                            try
                            {
                                // A NULL date is treated as 0, and a value GetDouble cannot read
                                // also ends at 0 through the catch. For example a stored 0 or -3
                                // both become NULL in the target, while 612345678.5 is copied as
                                // is.
                                dateValue = reader.IsDBNull(41) ? 0 : reader.GetDouble(41);
                            }
                            catch
                            {

                            }

                            // Only positive dates are kept; zero or negative values are written as
                            // DBNull so the target never holds a non-positive date in this column.
                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", DBNull.Value);
                            }
                            targetCmd.Parameters.AddWithValue("@ZORIGINX", reader["ZORIGINX"]);
                            targetCmd.Parameters.AddWithValue("@ZORIGINY", reader["ZORIGINY"]);
                            // Same rule as for ZMODIFICATIONDATE, applied to ordinal 44; here the
                            // catch resets dateValue to 0 explicitly because it still holds the
                            // previous column's value.
                            try
                            {
                                dateValue = reader.IsDBNull(44) ? 0 : reader.GetDouble(44);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZPREVIEWUPDATEDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZPREVIEWUPDATEDATE", DBNull.Value);
                            }
                            // Size and position columns between the dates are plain copies, not
                            // filtered like the dates.
                            targetCmd.Parameters.AddWithValue("@ZSIZEHEIGHT", reader["ZSIZEHEIGHT"]);
                            targetCmd.Parameters.AddWithValue("@ZSIZEWIDTH", reader["ZSIZEWIDTH"]);
                            targetCmd.Parameters.AddWithValue("@ZHEIGHT", reader["ZHEIGHT"]);
                            // Ordinal 48 is ZMODIFIEDDATE; an unreadable or non-positive value is
                            // again stored as NULL.
                            try
                            {
                                dateValue = reader.IsDBNull(48) ? 0 : reader.GetDouble(48);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFIEDDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFIEDDATE", DBNull.Value);
                            }

                            // Scale and width sit between ordinals 48 and 51 and are copied
                            // without conversion.
                            targetCmd.Parameters.AddWithValue("@ZSCALE", reader["ZSCALE"]);
                            targetCmd.Parameters.AddWithValue("@ZWIDTH", reader["ZWIDTH"]);
                            // Ordinals 51 through 58 are the run of date columns from
                            // ZSTATEMODIFICATIONDATE to ZPARENTMODIFICATIONDATE, each handled by
                            // the same read, reset-on-failure and positive-only rule.
                            try
                            {
                                dateValue = reader.IsDBNull(51) ? 0 : reader.GetDouble(51);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZSTATEMODIFICATIONDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZSTATEMODIFICATIONDATE", DBNull.Value);
                            }
                            // Ordinal 52, ZMODIFICATIONDATEATIMPORT; the explicit reset in the
                            // catch keeps a value left over from ordinal 51 from leaking into this
                            // column.
                            try
                            {
                                dateValue = reader.IsDBNull(52) ? 0 : reader.GetDouble(52);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATEATIMPORT", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATEATIMPORT", DBNull.Value);
                            }
                            // Ordinal 53, ZCREATIONDATE, follows the same positive-only rule, so a
                            // creation date of 0 is stored as NULL.
                            try
                            {
                                dateValue = reader.IsDBNull(53) ? 0 : reader.GetDouble(53);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", DBNull.Value);
                            }

                            // Ordinal 54, ZFOLDERSMODIFICATIONDATE.
                            try
                            {
                                dateValue = reader.IsDBNull(54) ? 0 : reader.GetDouble(54);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZFOLDERSMODIFICATIONDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZFOLDERSMODIFICATIONDATE", DBNull.Value);
                            }

                            // Ordinal 55, ZLEGACYMODIFICATIONDATEATIMPORT.
                            try
                            {
                                dateValue = reader.IsDBNull(55) ? 0 : reader.GetDouble(55);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZLEGACYMODIFICATIONDATEATIMPORT", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZLEGACYMODIFICATIONDATEATIMPORT", DBNull.Value);
                            }

                            // Ordinal 56, ZMODIFICATIONDATE1.
                            try
                            {
                                dateValue = reader.IsDBNull(56) ? 0 : reader.GetDouble(56);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE1", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE1", DBNull.Value);
                            }
                            // Ordinal 57, ZDATEFORLASTTITLEMODIFICATION.
                            try
                            {
                                dateValue = reader.IsDBNull(57) ? 0 : reader.GetDouble(57);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZDATEFORLASTTITLEMODIFICATION", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZDATEFORLASTTITLEMODIFICATION", DBNull.Value);
                            }
                            // Ordinal 58, ZPARENTMODIFICATIONDATE, the last of the date columns;
                            // the identifier at ordinal 59 onward is read by name again.
                            try
                            {
                                dateValue = reader.IsDBNull(58) ? 0 : reader.GetDouble(58);
                            }
                            catch
                            {
                                dateValue = 0;
                            }

                            if (dateValue > 0)
                            {
                                targetCmd.Parameters.AddWithValue("@ZPARENTMODIFICATIONDATE", dateValue);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@ZPARENTMODIFICATIONDATE", DBNull.Value);
                            }
                            // The identifier is kept in a local because it also forms the folder
                            // or file name in the attachment path built below.
                            object id = reader["ZIDENTIFIER"];
                            targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", id);
                            targetCmd.Parameters.AddWithValue("@ZSUMMARY", reader["ZSUMMARY"]);
                            targetCmd.Parameters.AddWithValue("@ZTITLE", reader["ZTITLE"]);
                            targetCmd.Parameters.AddWithValue("@ZTYPEUTI", reader["ZTYPEUTI"]);
                            targetCmd.Parameters.AddWithValue("@ZURLSTRING", reader["ZURLSTRING"]);
                            targetCmd.Parameters.AddWithValue("@ZDEVICEIDENTIFIER", reader["ZDEVICEIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZCONTENTHASHATIMPORT", reader["ZCONTENTHASHATIMPORT"]);
                            // The file name is kept for the media path; for other entity types it
                            // is only copied into the target.
                            object filename = reader["ZFILENAME"];
                            targetCmd.Parameters.AddWithValue("@ZFILENAME", filename);
                            // Convert.ToInt32 on a NULL Z_ENT would throw, which aborts the whole
                            // table transfer through the outer catch, so every source row is
                            // expected to carry an entity number.
                            if (Convert.ToInt32(ent) == 5)//Z_ENT is 5 means it is a Attachement objects.
                            {
                                // An identifier of ABC gives the relative path Previews/ABC.png,
                                // resolved later against the source and target backup paths.
                                attachmentPaths.Add(string.Format("Previews/{0}.png", id));
                            }
                            else if (Convert.ToInt32(ent) == 8)//Z_ENT is 8 means it is a media objects
                            {
                                // An identifier of ABC with file name photo.jpg gives
                                // Media/ABC/photo.jpg, so media files keep their own name under a
                                // folder named by the identifier.
                                attachmentPaths.Add(string.Format("Media/{0}/{1}", id, filename));
                            }


                            // The remaining text, hash and blob columns are copied unchanged,
                            // including blobs such as ZMERGEABLEDATA and ZMETADATA.
                            targetCmd.Parameters.AddWithValue("@ZLEGACYCONTENTHASHATIMPORT", reader["ZLEGACYCONTENTHASHATIMPORT"]);
                            targetCmd.Parameters.AddWithValue("@ZLEGACYIMPORTDEVICEIDENTIFIER", reader["ZLEGACYIMPORTDEVICEIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION", reader["ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION"]);
                            targetCmd.Parameters.AddWithValue("@ZSNIPPET", reader["ZSNIPPET"]);
                            targetCmd.Parameters.AddWithValue("@ZTHUMBNAILATTACHMENTIDENTIFIER", reader["ZTHUMBNAILATTACHMENTIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZTITLE1", reader["ZTITLE1"]);
                            targetCmd.Parameters.AddWithValue("@ZACCOUNTNAMEFORACCOUNTLISTSORTING", reader["ZACCOUNTNAMEFORACCOUNTLISTSORTING"]);
                            targetCmd.Parameters.AddWithValue("@ZNESTEDTITLEFORSORTING", reader["ZNESTEDTITLEFORSORTING"]);
                            targetCmd.Parameters.AddWithValue("@ZNAME", reader["ZNAME"]);
                            targetCmd.Parameters.AddWithValue("@ZUSERRECORDNAME", reader["ZUSERRECORDNAME"]);
                            targetCmd.Parameters.AddWithValue("@ZTITLE2", reader["ZTITLE2"]);
                            targetCmd.Parameters.AddWithValue("@ZSERVERRECORD", reader["ZSERVERRECORD"]);
                            targetCmd.Parameters.AddWithValue("@ZREMOTEFILEURL", reader["ZREMOTEFILEURL"]);
                            targetCmd.Parameters.AddWithValue("@ZMERGEABLEDATA", reader["ZMERGEABLEDATA"]);
                            targetCmd.Parameters.AddWithValue("@ZMETADATA", reader["ZMETADATA"]);

                            // Executes the INSERT with the values bound for the current row; a
                            // constraint error here ends the loop and the transaction is not
                            // committed.
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    // Commit happens only after the reader is closed and every row has been
                    // inserted.
                    transaction.Commit();
                }


                // Files are copied only after the table rows are committed; if no row had Z_ENT 5
                // or 8 the attachment copier is not called at all.
                if (attachmentPaths.Count > 0)
                {
                    // Runs inside the same try, so a file copy failure is also logged and
                    // rethrown, though the table rows stay committed.
                    TransferNoteAttachment(attachmentPaths, sourcePath, targetPath);
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged and the exception rethrown unchanged, so the
                // caller still sees the original error and stack.
                LogMessager.WriteInfo(ex.ToString());
                throw;
            }

        }

        #endregion

        #region TransferZICDDEVICETable

        /// <summary>
        /// Transfer ZICDDEVICE table
        /// </summary>
        /// <param name="sourceCmd">command on the source database</param>
        /// <param name="targetCmd">command on the target database</param>
        private void TransferZICDDEVICETable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd)
        {
            // Copies device rows, replacing their entity number with the one the target database
            // assigns to ICDDevice.
            LogMessager.WriteInfo("----Step----:Clone Note ZICDDEVICE table");
            ClearTable(targetCmd, "ZICDDEVICE");
            // Z_ENT is looked up in the target's own Z_PRIMARYKEY table rather than copied, so
            // inserted rows carry the target schema's entity number even if the source numbers it
            // differently.
            targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='ICDDevice'";
            // This query runs before the try block and before targetCmd is repointed at the
            // INSERT, so its failure is not logged by the catch below; if no row matches,
            // ExecuteScalar returns null and Convert.ToInt32 later turns that into 0.
            object ent = targetCmd.ExecuteScalar();
            // The source Z_ENT is still selected but is not used; only the looked-up target value
            // is written.
            sourceCmd.CommandText = "SELECT Z_PK, Z_ENT,Z_OPT,ZSHARINGEXTENSIONDEVICE,ZPERSON,ZIDENTIFIER,ZNAME FROM ZICDDEVICE";
            targetCmd.CommandText = "insert into ZICDDEVICE (Z_PK, Z_ENT,Z_OPT,ZSHARINGEXTENSIONDEVICE,ZPERSON,ZIDENTIFIER,ZNAME)" +
            "values(@Z_PK, @Z_ENT,@Z_OPT,@ZSHARINGEXTENSIONDEVICE,@ZPERSON,@ZIDENTIFIER,@ZNAME)";
            try
            {
                // As in the cloud-sync transfer, all device inserts share one target transaction
                // so a failure leaves none of them committed.
                using (SQLiteTransaction transaction = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@Z_PK", reader["Z_PK"]);
                            // The same target entity number is written for every device row; for
                            // example if Z_PRIMARYKEY gives 12, every copied device gets Z_ENT 12
                            // whatever the source held.
                            targetCmd.Parameters.AddWithValue("@Z_ENT", Convert.ToInt32(ent));
                            targetCmd.Parameters.AddWithValue("@Z_OPT", reader["Z_OPT"]);
                            targetCmd.Parameters.AddWithValue("@ZSHARINGEXTENSIONDEVICE", reader["ZSHARINGEXTENSIONDEVICE"]);
                            targetCmd.Parameters.AddWithValue("@ZPERSON", reader["ZPERSON"]);
                            targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", reader["ZIDENTIFIER"]);
                            targetCmd.Parameters.AddWithValue("@ZNAME", reader["ZNAME"]);
                            // One INSERT per source device row; Z_PK is copied as is, so primary
                            // keys match between the two databases.
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    // Committed only after every device row has been inserted and the reader is
                    // closed.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown so a device copy failure stops the caller the same way as a
                // cloud-sync copy failure.
                LogMessager.WriteInfo(ex.ToString());
                throw;
            }
        }
        #endregion
    }
}

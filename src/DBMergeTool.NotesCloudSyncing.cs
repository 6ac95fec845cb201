/*
 * Copies one ZICCLOUDSYNCINGOBJECT row from a source SQLite database into a target one and links
 * it to rows copied earlier in the same merge. The row is read by its source primary key, and
 * every column is bound as a parameter on the target command. If the target already has a row with
 * the same ZIDENTIFIER, that row is reused instead of a new one being inserted. Three dictionaries
 * owned by the caller carry state from call to call: source-to-target key mappings,
 * media-to-attachment links and attachment-to-preview lists. Later rows look up keys left by
 * earlier ones, so calling order matters. Files for preview and media rows are copied only after
 * the database work for the row is done.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using ToolsHelper.SysLog;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// Returns the target primary key for source row item. This is a new key after an insert,
        /// or the key of an existing target row with the same ZIDENTIFIER. It is -1 when the select
        /// finds no row, or when the lookup or insert fails or yields no key. Both commands are
        /// shared and their CommandText is overwritten here. The parameters bound on targetCmd
        /// serve first the identifier lookup and then the insert. sPath and tPath are only passed
        /// on to TransferNoteAttachment.
        /// </summary>
        private static int InsertZICCLOUDSYNCINGOBJECTRecords(
            int localAccountID,
            int folderID,
            int item,
            Dictionary<int, List<int>> attachmentImages,
            Dictionary<int, int> noteIDList,
            Dictionary<int, int> mediaLists,
            SQLiteCommand sourceCmd,
            SQLiteCommand targetCmd,
            string sPath,
            string tPath)
        {
            // Stays -1 unless a target key is read, and every step after the reader depends on it
            // being greater than 0.
            int result = -1;
            // Gets at most one relative file path, and only for entity 5 or entity 8 rows.
            List<string> attachmentPaths = new List<string>();
            // Set when the identifier lookup finds an existing target row; that skips all linking
            // work later.
            bool exists = false;
            // The date ordinals used below (40, 43, 47 and 50 to 57) are positions in this column
            // list, so adding or reordering columns here shifts them. The filter drops rows whose
            // ZCLOUDSTATE is NULL. Because a comparison with NULL is not true in SQL, it also
            // drops rows whose ZMARKEDFORDELETION is NULL, not just those set to 1.
            string selectSql = "SELECT  Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZNEEDSINITIALFETCHFROMCLOUD,ZNEEDSTOBEFETCHEDFROMCLOUD,ZCLOUDSTATE,ZCHECKEDFORLOCATION,ZFILESIZE,ZORIENTATION,ZSECTION,ZLOCATION,ZMEDIA,ZNOTE,ZSCALEWHENDRAWING,ZVERSION,ZVERSIONOUTOFDATE,ZSTATE,ZACCOUNT,ZTYPE,ZACCOUNT1,ZINTEGERID,ZLEGACYNOTEINTEGERID,ZLEGACYNOTEWASPLAINTEXT,ZNOTEHASCHANGES,ZTYPE1,ZACCOUNT2,ZGROUP,ZNOTEDATA,ZISHIDDENNOTECONTAINER,ZSORTORDER,ZOWNER,ZACCOUNTTYPE,ZDIDCHOOSETOMIGRATE,ZDIDFINISHMIGRATION,ZDIDMIGRATEONMAC,ZFOLDERTYPE,ZIMPORTEDFROMLEGACY,ZACCOUNT3,ZPARENT,ZDURATION,ZMODIFICATIONDATE,ZORIGINX,ZORIGINY,ZPREVIEWUPDATEDATE,ZSIZEHEIGHT,ZSIZEWIDTH,ZHEIGHT,ZMODIFIEDDATE,ZSCALE,ZWIDTH,ZSTATEMODIFICATIONDATE,ZMODIFICATIONDATEATIMPORT,ZCREATIONDATE,ZFOLDERSMODIFICATIONDATE,ZLEGACYMODIFICATIONDATEATIMPORT,ZMODIFICATIONDATE1,ZDATEFORLASTTITLEMODIFICATION,ZPARENTMODIFICATIONDATE,ZIDENTIFIER,ZSUMMARY,ZTITLE,ZTYPEUTI,ZURLSTRING,ZDEVICEIDENTIFIER,ZCONTENTHASHATIMPORT,ZFILENAME,ZLEGACYCONTENTHASHATIMPORT,ZLEGACYIMPORTDEVICEIDENTIFIER,ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,ZSNIPPET,ZTHUMBNAILATTACHMENTIDENTIFIER,ZTITLE1,ZACCOUNTNAMEFORACCOUNTLISTSORTING,ZNESTEDTITLEFORSORTING,ZNAME,ZUSERRECORDNAME,ZTITLE2,ZSERVERRECORD,ZREMOTEFILEURL,ZMERGEABLEDATA,ZMETADATA FROM ZICCLOUDSYNCINGOBJECT where Z_PK=@Z_PK and ZCLOUDSTATE IS NOT NULL and ZMARKEDFORDELETION!=1";
            // Every parameter is bound from the reader with a few exceptions. @ZACCOUNT2 takes
            // localAccountID. @ZMEDIA and @ZNOTE are rewritten for entity 4 rows. The eleven date
            // parameters can be bound as NULL.
            string insertSql = "insert into ZICCLOUDSYNCINGOBJECT (Z_ENT,Z_OPT,ZMARKEDFORDELETION,ZNEEDSINITIALFETCHFROMCLOUD,ZNEEDSTOBEFETCHEDFROMCLOUD,ZCLOUDSTATE,ZCHECKEDFORLOCATION,ZFILESIZE,ZORIENTATION,ZSECTION,ZLOCATION,ZMEDIA,ZNOTE,ZSCALEWHENDRAWING,ZVERSION,ZVERSIONOUTOFDATE,ZSTATE,ZACCOUNT,ZTYPE,ZACCOUNT1,ZINTEGERID,ZLEGACYNOTEINTEGERID,ZLEGACYNOTEWASPLAINTEXT,ZNOTEHASCHANGES,ZTYPE1,ZACCOUNT2,ZGROUP,ZNOTEDATA,ZISHIDDENNOTECONTAINER,ZSORTORDER,ZOWNER,ZACCOUNTTYPE,ZDIDCHOOSETOMIGRATE,ZDIDFINISHMIGRATION,ZDIDMIGRATEONMAC,ZFOLDERTYPE,ZIMPORTEDFROMLEGACY,ZACCOUNT3,ZPARENT,ZDURATION,ZMODIFICATIONDATE,ZORIGINX,ZORIGINY,ZPREVIEWUPDATEDATE,ZSIZEHEIGHT,ZSIZEWIDTH,ZHEIGHT,ZMODIFIEDDATE,ZSCALE,ZWIDTH,ZSTATEMODIFICATIONDATE,ZMODIFICATIONDATEATIMPORT,ZCREATIONDATE,ZFOLDERSMODIFICATIONDATE,ZLEGACYMODIFICATIONDATEATIMPORT,ZMODIFICATIONDATE1,ZDATEFORLASTTITLEMODIFICATION,ZPARENTMODIFICATIONDATE,ZIDENTIFIER,ZSUMMARY,ZTITLE,ZTYPEUTI,ZURLSTRING,ZDEVICEIDENTIFIER,ZCONTENTHASHATIMPORT,ZFILENAME,ZLEGACYCONTENTHASHATIMPORT,ZLEGACYIMPORTDEVICEIDENTIFIER,ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,ZSNIPPET,ZTHUMBNAILATTACHMENTIDENTIFIER,ZTITLE1,ZACCOUNTNAMEFORACCOUNTLISTSORTING,ZNESTEDTITLEFORSORTING,ZNAME,ZUSERRECORDNAME,ZTITLE2,ZSERVERRECORD,ZREMOTEFILEURL,ZMERGEABLEDATA,ZMETADATA)values(@Z_ENT,@Z_OPT,@ZMARKEDFORDELETION,@ZNEEDSINITIALFETCHFROMCLOUD,@ZNEEDSTOBEFETCHEDFROMCLOUD,@ZCLOUDSTATE,@ZCHECKEDFORLOCATION,@ZFILESIZE,@ZORIENTATION,@ZSECTION,@ZLOCATION,@ZMEDIA,@ZNOTE,@ZSCALEWHENDRAWING,@ZVERSION,@ZVERSIONOUTOFDATE,@ZSTATE,@ZACCOUNT,@ZTYPE,@ZACCOUNT1,@ZINTEGERID,@ZLEGACYNOTEINTEGERID,@ZLEGACYNOTEWASPLAINTEXT,@ZNOTEHASCHANGES,@ZTYPE1,@ZACCOUNT2,@ZGROUP,@ZNOTEDATA,@ZISHIDDENNOTECONTAINER,@ZSORTORDER,@ZOWNER,@ZACCOUNTTYPE,@ZDIDCHOOSETOMIGRATE,@ZDIDFINISHMIGRATION,@ZDIDMIGRATEONMAC,@ZFOLDERTYPE,@ZIMPORTEDFROMLEGACY,@ZACCOUNT3,@ZPARENT,@ZDURATION,@ZMODIFICATIONDATE,@ZORIGINX,@ZORIGINY,@ZPREVIEWUPDATEDATE,@ZSIZEHEIGHT,@ZSIZEWIDTH,@ZHEIGHT,@ZMODIFIEDDATE,@ZSCALE,@ZWIDTH,@ZSTATEMODIFICATIONDATE,@ZMODIFICATIONDATEATIMPORT,@ZCREATIONDATE,@ZFOLDERSMODIFICATIONDATE,@ZLEGACYMODIFICATIONDATEATIMPORT,@ZMODIFICATIONDATE1,@ZDATEFORLASTTITLEMODIFICATION,@ZPARENTMODIFICATIONDATE,@ZIDENTIFIER,@ZSUMMARY,@ZTITLE,@ZTYPEUTI,@ZURLSTRING,@ZDEVICEIDENTIFIER,@ZCONTENTHASHATIMPORT,@ZFILENAME,@ZLEGACYCONTENTHASHATIMPORT,@ZLEGACYIMPORTDEVICEIDENTIFIER,@ZLEGACYMANAGEDOBJECTIDURIREPRESENTATION,@ZSNIPPET,@ZTHUMBNAILATTACHMENTIDENTIFIER,@ZTITLE1,@ZACCOUNTNAMEFORACCOUNTLISTSORTING,@ZNESTEDTITLEFORSORTING,@ZNAME,@ZUSERRECORDNAME,@ZTITLE2,@ZSERVERRECORD,@ZREMOTEFILEURL,@ZMERGEABLEDATA,@ZMETADATA)";
            sourceCmd.CommandText = selectSql;
            // item is the source Z_PK, so the reader yields at most one row.
            sourceCmd.Parameters.AddWithValue("@Z_PK", item);
            // entityType stays 0 for any Z_ENT other than 9, 4, 8 or 5. Such a row is still
            // copied, but no linking step runs for it.
            int entityType = 0;
            // For an entity 4 row this holds the source ZMEDIA value, or 0 when that column is
            // NULL or empty. It becomes the mediaLists key once the row has been inserted.
            int mediaID = 0;
            using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
            {
                // With no matching row (unknown key, NULL ZCLOUDSTATE or marked for deletion),
                // nothing is written and result stays -1.
                if (reader.Read())
                {
                    int entity = Convert.ToInt32(reader["Z_ENT"]);
                    if (entity == 9)
                    {
                        entityType = 9;
                    }
                    else if (entity == 4)
                    {
                        entityType = 4;
                    }
                    else if (entity == 8)
                    {
                        entityType = 8;
                    }
                    else if (entity == 5)
                    {
                        entityType = 5;
                    }
                    targetCmd.Parameters.AddWithValue("@Z_ENT", entity);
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
                    // Entity 4 rows refer to other rows by source key, so both of those references
                    // are translated instead of copied.
                    if (entity == 4)
                    {
                        if (reader["ZMEDIA"] != DBNull.Value && !string.IsNullOrEmpty(reader["ZMEDIA"].ToString()))
                        {
                            mediaID = Convert.ToInt32(reader["ZMEDIA"]);
                        }
                        // ZMEDIA is written as the placeholder -1 because the row it points to may
                        // not exist in the target yet. When that entity 8 row is copied later, the
                        // update near the end replaces -1 with its key. Example: an attachment
                        // with ZMEDIA 30 is inserted as 310, which records mediaLists[30] = 310.
                        // When source row 30 is later inserted, row 310 gets ZMEDIA set to the new
                        // key.
                        targetCmd.Parameters.AddWithValue("@ZMEDIA", -1);
                        // A NULL ZNOTE is looked up as 0.
                        int noteID = (reader["ZNOTE"] != DBNull.Value) ? Convert.ToInt32(reader["ZNOTE"]) : 0;
                        // noteIDList maps source keys to target keys for rows already copied in
                        // this merge, so ZNOTE is turned into the target key of the referenced
                        // row. Example: if source row 120 was copied as 455, ZNOTE 120 is written
                        // as 455. With an empty map, the source value is kept as it is.
                        if (noteIDList.Count > 0)
                        {
                            foreach (KeyValuePair<int, int> pair in noteIDList)
                            {
                                if (pair.Key == noteID)
                                {
                                    targetCmd.Parameters.AddWithValue("@ZNOTE", pair.Value);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            targetCmd.Parameters.AddWithValue("@ZNOTE", reader["ZNOTE"]);
                        }
                    }
                    else
                    {
                        // Other entities keep their source ZMEDIA and ZNOTE values unchanged.
                        targetCmd.Parameters.AddWithValue("@ZMEDIA", reader["ZMEDIA"]);
                        targetCmd.Parameters.AddWithValue("@ZNOTE", reader["ZNOTE"]);
                    }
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
                    // The source value is ignored here; every copied row gets the target account
                    // id that the caller passes in.
                    targetCmd.Parameters.AddWithValue("@ZACCOUNT2", localAccountID);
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
                    // Each date column is read by ordinal as a double. NULL, a value GetDouble
                    // cannot read, zero and negative values are all bound as NULL; only a positive
                    // value is copied. Example: a stored 0.0 becomes NULL in the target, while
                    // 600000000.5 is copied unchanged.
                    double dateValue = 0.0;
                    try
                    {
                        // Ordinal 40 is ZMODIFICATIONDATE in selectSql; if the read fails,
                        // dateValue keeps its initial 0.0.
                        dateValue = (reader.IsDBNull(40) ? 0.0 : reader.GetDouble(40));
                    }
                    catch
                    {
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE", DBNull.Value);
                    }
                    targetCmd.Parameters.AddWithValue("@ZORIGINX", reader["ZORIGINX"]);
                    targetCmd.Parameters.AddWithValue("@ZORIGINY", reader["ZORIGINY"]);
                    try
                    {
                        // Ordinal 43 is ZPREVIEWUPDATEDATE.
                        dateValue = (reader.IsDBNull(43) ? 0.0 : reader.GetDouble(43));
                    }
                    catch
                    {
                        // Each later catch resets the value to 0.0 so that the previous column's
                        // date is not written into this one when a read fails.
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZPREVIEWUPDATEDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZPREVIEWUPDATEDATE", DBNull.Value);
                    }
                    targetCmd.Parameters.AddWithValue("@ZSIZEHEIGHT", reader["ZSIZEHEIGHT"]);
                    targetCmd.Parameters.AddWithValue("@ZSIZEWIDTH", reader["ZSIZEWIDTH"]);
                    targetCmd.Parameters.AddWithValue("@ZHEIGHT", reader["ZHEIGHT"]);
                    try
                    {
                        // Ordinal 47 is ZMODIFIEDDATE.
                        dateValue = (reader.IsDBNull(47) ? 0.0 : reader.GetDouble(47));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFIEDDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFIEDDATE", DBNull.Value);
                    }
                    targetCmd.Parameters.AddWithValue("@ZSCALE", reader["ZSCALE"]);
                    targetCmd.Parameters.AddWithValue("@ZWIDTH", reader["ZWIDTH"]);
                    try
                    {
                        // Ordinals 50 to 57 are the eight consecutive date columns from
                        // ZSTATEMODIFICATIONDATE to ZPARENTMODIFICATIONDATE, and each gets the
                        // same positive-or-NULL handling.
                        dateValue = (reader.IsDBNull(50) ? 0.0 : reader.GetDouble(50));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZSTATEMODIFICATIONDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZSTATEMODIFICATIONDATE", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(51) ? 0.0 : reader.GetDouble(51));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATEATIMPORT", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATEATIMPORT", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(52) ? 0.0 : reader.GetDouble(52));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZCREATIONDATE", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(53) ? 0.0 : reader.GetDouble(53));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZFOLDERSMODIFICATIONDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZFOLDERSMODIFICATIONDATE", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(54) ? 0.0 : reader.GetDouble(54));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZLEGACYMODIFICATIONDATEATIMPORT", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZLEGACYMODIFICATIONDATEATIMPORT", DBNull.Value);
                    }
                    try
                    {
                        // Ordinal 55 is ZMODIFICATIONDATE1, which is separate from
                        // ZMODIFICATIONDATE at ordinal 40.
                        dateValue = (reader.IsDBNull(55) ? 0.0 : reader.GetDouble(55));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE1", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZMODIFICATIONDATE1", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(56) ? 0.0 : reader.GetDouble(56));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZDATEFORLASTTITLEMODIFICATION", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZDATEFORLASTTITLEMODIFICATION", DBNull.Value);
                    }
                    try
                    {
                        dateValue = (reader.IsDBNull(57) ? 0.0 : reader.GetDouble(57));
                    }
                    catch
                    {
                        dateValue = 0.0;
                    }
                    if (dateValue > 0.0)
                    {
                        targetCmd.Parameters.AddWithValue("@ZPARENTMODIFICATIONDATE", dateValue);
                    }
                    else
                    {
                        targetCmd.Parameters.AddWithValue("@ZPARENTMODIFICATIONDATE", DBNull.Value);
                    }
                    // The identifier is kept because it names the preview and media files below
                    // and is the key for finding an existing target row.
                    object identifier = reader["ZIDENTIFIER"];
                    targetCmd.Parameters.AddWithValue("@ZIDENTIFIER", identifier);
                    targetCmd.Parameters.AddWithValue("@ZSUMMARY", reader["ZSUMMARY"]);
                    targetCmd.Parameters.AddWithValue("@ZTITLE", reader["ZTITLE"]);
                    targetCmd.Parameters.AddWithValue("@ZTYPEUTI", reader["ZTYPEUTI"]);
                    targetCmd.Parameters.AddWithValue("@ZURLSTRING", reader["ZURLSTRING"]);
                    targetCmd.Parameters.AddWithValue("@ZDEVICEIDENTIFIER", reader["ZDEVICEIDENTIFIER"]);
                    targetCmd.Parameters.AddWithValue("@ZCONTENTHASHATIMPORT", reader["ZCONTENTHASHATIMPORT"]);
                    object fileName = reader["ZFILENAME"];
                    targetCmd.Parameters.AddWithValue("@ZFILENAME", fileName);
                    // Only entity 5 and 8 rows record a file. Entity 5 maps to
                    // Previews/<ZIDENTIFIER>.png and entity 8 to Media/<ZIDENTIFIER>/<ZFILENAME>.
                    // Example: identifier ABC with file name x.jpg gives Media/ABC/x.jpg.
                    if (entity == 5)
                    {
                        string previewPath = $"Previews/{identifier}.png";
                        attachmentPaths.Add(previewPath);
                    }
                    else if (entity == 8)
                    {
                        string mediaPath = $"Media/{identifier}/{fileName}";
                        attachmentPaths.Add(mediaPath);
                    }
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
                    // The lookup, insert and key bookkeeping share one try block, so a failure is
                    // only logged. If it happens before a key is read, result stays -1 and the
                    // follow-up block is skipped. If only the Z_PRIMARYKEY update fails, the new
                    // key is kept.
                    try
                    {
                        // This query uses the @ZIDENTIFIER already bound for the insert, so a row
                        // with the same identifier is treated as the same object and a repeated
                        // merge does not duplicate it. A NULL identifier matches nothing under =
                        // and therefore always leads to an insert.
                        targetCmd.CommandText = "select z_pk from ZICCLOUDSYNCINGOBJECT where ZIDENTIFIER = @ZIDENTIFIER";
                        int existingID = 0;
                        using (SQLiteDataReader existingReader = targetCmd.ExecuteReader())
                        {
                            if (existingReader.Read())
                            {
                                existingID = ((existingReader["z_pk"] != DBNull.Value) ? Convert.ToInt32(existingReader["z_pk"]) : 0);
                            }
                        }
                        // An existing row's key is returned and mapped like a new one, but exists
                        // makes the method skip its linking steps.
                        if (existingID > 0)
                        {
                            exists = true;
                            result = existingID;
                        }
                        else
                        {
                            targetCmd.CommandText = insertSql;
                            int affected = targetCmd.ExecuteNonQuery();
                            if (affected > 0)
                            {
                                // LAST_INSERT_ROWID is per connection, so it returns the row just
                                // inserted through targetCmd's connection.
                                targetCmd.CommandText = "select LAST_INSERT_ROWID()";
                                object lastID = targetCmd.ExecuteScalar();
                                if (lastID != null)
                                {
                                    result = Convert.ToInt32(lastID);
                                    // After each insert, Z_MAX in the ICCloudSyncingObject entry
                                    // of Z_PRIMARYKEY is set to the key of the row just added.
                                    targetCmd.CommandText = "update Z_PRIMARYKEY set Z_MAX=@Z_MAX WHERE Z_NAME=@Z_NAME";
                                    targetCmd.Parameters.AddWithValue("@Z_MAX", result);
                                    targetCmd.Parameters.AddWithValue("@Z_NAME", "ICCloudSyncingObject");
                                    targetCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only logged, with message and stack trace. The caller sees -1
                        // when no key was obtained.
                        LogMessager.WriteInfo("ZICCLOUDSYNCINGOBJECT Exception StackTrace:" + ex.StackTrace + "\r\n Message:" + ex.Message);
                    }
                }
            }
            // Everything below needs a target key, whether it is new or was found by identifier.
            if (result > 0)
            {
                // Records source item → target result for later calls, for example to translate
                // ZNOTE in entity 4 rows. The ContainsKey guard stops Dictionary.Add from throwing
                // when the same source key is merged twice.
                if (!noteIDList.ContainsKey(item))
                {
                    noteIDList.Add(item, result);
                }
                if (!exists)
                {
                    // A newly inserted entity 9 row gets dependent records. The id returned by
                    // InsertICloudState goes to InsertZICNOTEDATARecords together with the source
                    // and target keys. Insert12NOTESRecord receives folderID and the new key.
                    if (entityType == 9)
                    {
                        int cloudStateID = InsertICloudState(targetCmd, result);
                        InsertZICNOTEDATARecords(item, result, cloudStateID, sourceCmd, targetCmd);
                        Insert12NOTESRecord(folderID, result, targetCmd);
                    }
                    else if (entityType == 4)
                    {
                        // attachmentImages is keyed by an entity 4 source key and lists the source
                        // keys of entity 5 rows. Re-keying the entry to the new target key lets a
                        // later entity 5 row find the target attachment key directly. Example:
                        // {70: [81, 82]} becomes {310: [81, 82]} after row 70 is inserted as 310.
                        if (attachmentImages.Keys.Contains(item))
                        {
                            List<int> images = attachmentImages[item];
                            attachmentImages.Remove(item);
                            attachmentImages.Add(result, images);
                        }
                        // Keyed by the source ZMEDIA value, so the entity 8 row whose source key
                        // is that value can find this attachment. The first attachment seen for a
                        // media key keeps the entry, and a NULL ZMEDIA is stored under key 0.
                        if (!mediaLists.ContainsKey(mediaID))
                        {
                            mediaLists.Add(mediaID, result);
                        }
                    }
                    else if (entityType == 8)
                    {
                        // Precondition: this entity 8 row's source key must already be in
                        // mediaLists, put there when an entity 4 row that references it was
                        // copied. Otherwise the indexer throws KeyNotFoundException, which happens
                        // outside the try block above and leaves the method.
                        int attachmentRowID = mediaLists[item];
                        if (attachmentRowID != 0)
                        {
                            // Fills in the placeholder written earlier. Matching ZMEDIA=-1 limits
                            // the update to an attachment that is still waiting for its media.
                            // Here rowid is the key LAST_INSERT_ROWID reported for that
                            // attachment.
                            targetCmd.CommandText = "update ZICCLOUDSYNCINGOBJECT set ZMEDIA=@ZMEDIA where rowid=@ROWID and ZMEDIA=-1";
                            targetCmd.Parameters.AddWithValue("@ZMEDIA", result);
                            targetCmd.Parameters.AddWithValue("@ROWID", attachmentRowID);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    else if (entityType == 5 && attachmentImages.Count != 0)
                    {
                        // Finds the first attachment whose image list contains this entity 5
                        // source key. The key found is a target key only if that attachment was
                        // already copied and re-keyed above. A result of 0 means no list contains
                        // the row, and then no preview record is written.
                        int attachmentID = 0;
                        foreach (KeyValuePair<int, List<int>> attachmentImage in attachmentImages)
                        {
                            if (attachmentImage.Value.Contains(item))
                            {
                                attachmentID = attachmentImage.Key;
                                break;
                            }
                        }
                        if (attachmentID > 0)
                        {
                            Insert4PREVIEWIMAGESRecord(attachmentID, result, targetCmd);
                        }
                    }
                }
                // Files are copied even when the row already existed in the target, but only after
                // a key was obtained.
                if (attachmentPaths.Count > 0)
                {
                    TransferNoteAttachment(attachmentPaths, sPath, tPath);
                }
            }
            // A positive value is the target key that callers map to; -1 means the row was
            // filtered out or failed.
            return result;
        }
    }
}

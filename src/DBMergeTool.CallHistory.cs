/*
 * Copies call-history rows from a source backup's call database into a target backup's. It
 * converts between the two layouts the code handles: the ZCALLRECORD table, used when a version is
 * at or above MIN_IOS8_VERSION, and the older call table. MergeCallHistoryRecords first collects
 * every source key. For each key it reads one row, picks an insert statement and parameter values
 * from the source and target versions, and inserts the row; for the newer layout it also writes
 * the new rowid into Z_PRIMARYKEY. For older targets it then links call rows to contacts by
 * matching the last four address characters against the contact database, while IntToByte and
 * ByteToInt convert FaceTime data between an integer column and a four-byte blob.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using ToolsHelper.SysLog;
using Microsoft.Win32;
using System.Data;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        /// <summary>
        /// Merges every call row from sourceConn into targetConn. sourceTableKeyList is appended
        /// to, not cleared, so keys already in it are merged as well. Each version string must have
        /// at least major and minor parts, such as "7.1.2", or the Version constructor throws
        /// before anything is written. minIosVersion decides whether read, assisted and
        /// face_time_data are bound on the newer-to-older path. targetBackupPath locates the
        /// contact database used for linking.
        /// </summary>
        private static void MergeCallHistoryRecords(List<int> sourceTableKeyList, SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, string sourceIOSVersion, string targetIOSVersion, string sourceBackupPath, string targetBackupPath)
        {
            #region 获取记录总数
            // The source layout is chosen by comparing the full version. At or above
            // MIN_IOS8_VERSION, keys come from Z_PK of zcallrecord; otherwise they come from the
            // rowid of the call table. The same comparison is repeated later to pick the select
            // and its parameter name, so all three tests must agree.
            if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
            {
                using (var cmd = new SQLiteCommand(sourceConn))
                {
                    cmd.CommandText = "select Z_PK from zcallrecord";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // GetInt32 assumes each key fits in 32 bits; each collected key later
                            // drives one parameterised select on oldCmd.
                            sourceTableKeyList.Add(reader.GetInt32(0));
                        }
                    }
                }
            }
            else
            {
                using (var cmd = new SQLiteCommand(sourceConn))
                {
                    cmd.CommandText = "select rowid from call";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            sourceTableKeyList.Add(reader.GetInt32(0));
                        }
                    }
                }
            }
            #endregion
            // Only the first character of each version string is kept, so "6.1.3" gives "6". These
            // characters are compared as strings with the MIN_IOS5/6/7_VERSION constants to choose
            // between the older column sets for both the select and the insert.
            string needUpgradeFrom = sourceIOSVersion.Substring(0, 1);
            string needUpgradeTo = targetIOSVersion.Substring(0, 1);
            if (sourceTableKeyList != null)
            {
                LogMessager.WriteInfo("----Step----:Merge call history start");
                // Both commands are created once and reused for every key. oldCmd only runs the
                // source select. newCmd runs the target insert, the LAST_INSERT_ROWID lookup, the
                // Z_PRIMARYKEY update and, after the loop, the contact-linking queries.
                // CommandText is overwritten before each use.
                using (var newCmd = new SQLiteCommand(targetConn))
                using (var oldCmd = new SQLiteCommand(sourceConn))
                {
                    for (int i = 0; i < sourceTableKeyList.Count; i++)
                    {
                        int rowID = sourceTableKeyList[i];
                        // The try covers a single key, so a failure while reading or inserting
                        // that row is logged by the matching catch at the bottom, and the loop
                        // moves on to the next key.
                        try
                        {
                            #region sql
                            //8.0
                            string ios8SelectSql = @"SELECT  Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZFACE_TIME_DATA,ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID FROM ZCALLRECORD where z_pk=@z_pk";
                            //6.0
                            string ios7SelectSql = @"SELECT  address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress, answered FROM call where ROWID=@ROWID";
                            // The older selects differ only in trailing columns: the 6 form drops
                            // answered from the 7 form, and the 5 form stops at network_code.
                            // Column order matters because date is later read by ordinal 1 in
                            // every older form.
                            string ios6SelectSql = @"SELECT  address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress FROM call where ROWID=@ROWID";
                            string ios5SelectSql = @"SELECT  address, date, duration, flags, id, name, country_code, network_code FROM call where ROWID=@ROWID";
                            #endregion sql

                            #region insert8.0
                            // Each insert mirrors the select for its layout. Values are bound by
                            // name, so every placeholder here must match an AddWithValue name
                            // below. Z_PK is not listed, so its value comes from the target table
                            // itself.
                            string ios8InsertSql = @"insert into zcallrecord( Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZFACE_TIME_DATA,ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID)
                                                                     values( @Z_ENT, @Z_OPT, @ZANSWERED, @ZCALLTYPE, @ZDISCONNECTED_CAUSE, @ZNUMBER_AVAILABILITY, @ZORIGINATED, @ZREAD, @ZDATE, @ZFACE_TIME_DATA,@ZDURATION, @ZADDRESS, @ZDEVICE_ID, @ZISO_COUNTRY_CODE, @ZNAME, @ZUNIQUE_ID)";
                            // The 7 and 6 inserts also carry read, assisted and face_time_data,
                            // and only the 7 insert has answered. The 5 insert has just the first
                            // eight columns.
                            string ios7InsertSql = @"insert into call( address, date, duration, flags, id, name, country_code, network_code, read, assisted,face_time_data,answered) 
                                        values( @address, @date, @duration, @flags, @id, @name, @country_code, @network_code, @read, @assisted,@face_time_data,  @answered )";
                            string ios6InsertSql = @"insert into call( address, date, duration, flags, id, name, country_code, network_code, read, assisted,face_time_data) 
                                        values( @address, @date, @duration, @flags, @id, @name, @country_code, @network_code, @read, @assisted,@face_time_data)";
                            string ios5InsertSql = @"insert into call( address, date, duration, flags, id, name, country_code, network_code) 
                                        values( @address, @date, @duration, @flags, @id, @name, @country_code, @network_code)";
                            #endregion
                            // The full-version test picks the newer select. Each first-character
                            // test can then overwrite it, in the order 7, 6, 5, so the last
                            // matching test wins.
                            if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                            {
                                oldCmd.CommandText = ios8SelectSql;
                            }
                            if (needUpgradeFrom == MIN_IOS7_VERSION)
                            {
                                oldCmd.CommandText = ios7SelectSql;
                            }
                            if (needUpgradeFrom == MIN_IOS6_VERSION)
                            {
                                oldCmd.CommandText = ios6SelectSql;
                            }
                            if (needUpgradeFrom == MIN_IOS5_VERSION)
                            {
                                oldCmd.CommandText = ios5SelectSql;
                            }
                            // The bound parameter name must match the placeholder in the chosen
                            // select: @z_pk for the ZCALLRECORD form and @ROWID for the call
                            // forms.
                            if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                            {
                                oldCmd.Parameters.AddWithValue("@z_pk", rowID);
                            }
                            else
                            {
                                oldCmd.Parameters.AddWithValue("@ROWID", rowID);
                            }
                            // A key identifies one row, so this loop normally runs once. Each pass
                            // builds and executes one insert into the target.
                            using (var oldReader = oldCmd.ExecuteReader())
                            {
                                while (oldReader.Read())
                                {
                                    // The two version tests give four conversion paths: newer
                                    // layout to newer, newer to older, older to newer, and older
                                    // to older.
                                    if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                                    {
                                        if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))//8.0->8.0
                                        {
                                            // Same-layout copy: every column is passed through by
                                            // name from the source row, except ZDATE, ZADDRESS and
                                            // ZUNIQUE_ID, which are adjusted below.
                                            newCmd.CommandText = ios8InsertSql;
                                            newCmd.Parameters.AddWithValue("@Z_ENT", oldReader["Z_ENT"]);
                                            newCmd.Parameters.AddWithValue("@Z_OPT", oldReader["Z_OPT"]);
                                            newCmd.Parameters.AddWithValue("@ZANSWERED", oldReader["ZANSWERED"]);
                                            newCmd.Parameters.AddWithValue("@ZCALLTYPE", oldReader["ZCALLTYPE"]);
                                            newCmd.Parameters.AddWithValue("@ZDISCONNECTED_CAUSE", oldReader["ZDISCONNECTED_CAUSE"]);
                                            newCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", oldReader["ZFACE_TIME_DATA"]);
                                            newCmd.Parameters.AddWithValue("@ZNUMBER_AVAILABILITY", oldReader["ZNUMBER_AVAILABILITY"]);
                                            newCmd.Parameters.AddWithValue("@ZORIGINATED", oldReader["ZORIGINATED"]);
                                            newCmd.Parameters.AddWithValue("@ZREAD", oldReader["ZREAD"]);
                                            // Ordinal 8 is ZDATE in ios8SelectSql. A date of zero
                                            // or less is stored as NULL instead of being copied.
                                            if (oldReader.GetDouble(8) > 0)
                                            {
                                                newCmd.Parameters.AddWithValue("@ZDATE", oldReader.GetDouble(8));
                                            }
                                            else
                                            {
                                                newCmd.Parameters.AddWithValue("@ZDATE", DBNull.Value);
                                            }
                                            newCmd.Parameters.AddWithValue("@ZDURATION", oldReader["ZDURATION"]);
                                            // ZADDRESS is copied as-is when both majors are equal.
                                            // From a major of 9 or more into 8, a byte-array
                                            // address is decoded to text with Encoding.Default.
                                            // From 8 into 9 or later, the text is encoded to bytes
                                            // the same way. Other pairs of differing majors bind
                                            // no @ZADDRESS value here.
                                            if (new Version(sourceIOSVersion).Major == new Version(targetIOSVersion).Major)
                                            {
                                                newCmd.Parameters.AddWithValue("@ZADDRESS", oldReader["ZADDRESS"]);
                                            }
                                            else if (new Version(targetIOSVersion).Major == 8 && new Version(sourceIOSVersion).Major >= 9)
                                            {
                                                newCmd.Parameters.AddWithValue("@ZADDRESS", oldReader["ZADDRESS"] is byte[] address ? Encoding.Default.GetString(address) : oldReader["ZADDRESS"]);
                                            }
                                            else if (new Version(targetIOSVersion) >= new Version("9.0.0") && new Version(sourceIOSVersion).Major == 8)
                                            {
                                                newCmd.Parameters.AddWithValue("@ZADDRESS", Encoding.Default.GetBytes(oldReader["ZADDRESS"].ToString()));
                                            }
                                            newCmd.Parameters.AddWithValue("@ZDEVICE_ID", oldReader["ZDEVICE_ID"]);
                                            newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", oldReader["ZISO_COUNTRY_CODE"]);
                                            newCmd.Parameters.AddWithValue("@ZNAME", oldReader["ZNAME"]);
                                            // Every copied row gets a fresh upper-case GUID string
                                            // as ZUNIQUE_ID instead of the source value, so a
                                            // merged row never carries the source's identifier.
                                            newCmd.Parameters.AddWithValue("@ZUNIQUE_ID", Guid.NewGuid().ToString().ToUpper());
                                        }
                                        else//8.0->6.0
                                        {
                                            // Newer-to-older copy: the insert is chosen from the
                                            // first character of the target version, and later
                                            // matches overwrite earlier ones, as in the select
                                            // choice above.
                                            if (needUpgradeTo == MIN_IOS7_VERSION)
                                            {
                                                newCmd.CommandText = ios7InsertSql;
                                            }
                                            if (needUpgradeTo == MIN_IOS6_VERSION)
                                            {
                                                newCmd.CommandText = ios6InsertSql;
                                            }
                                            if (needUpgradeTo == MIN_IOS5_VERSION)
                                            {
                                                newCmd.CommandText = ios5InsertSql;
                                            }

                                            // Only a source with major 9 or more has its
                                            // byte-array address turned into text for the older
                                            // address column; any other value is passed through
                                            // unchanged.
                                            newCmd.Parameters.AddWithValue("@address", new Version(sourceIOSVersion).Major >= 9 && oldReader["ZADDRESS"] is byte[] address ? Encoding.Default.GetString(address) : oldReader["ZADDRESS"]);
                                            //date
                                            int zdateSeconds = Convert.ToInt32(oldReader.GetDouble(8));
                                            // ZDATE counts seconds from 2001-01-01, while the
                                            // older date column counts seconds from 1970-01-01.
                                            // The value is rounded to an int, added to 2001-01-01
                                            // and measured back to 1970-01-01. For example, ZDATE
                                            // 60.0 gives 2001-01-01 00:01:00, which is stored as
                                            // 978307260.
                                            DateTime date = new DateTime(2001, 1, 1, 0, 0, 0);
                                            date = date.AddSeconds(zdateSeconds);
                                            DateTime dateThen = date;
                                            DateTime unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0);
                                            TimeSpan dateDiff = new TimeSpan(dateThen.Ticks - unixEpoch.Ticks);
                                            int seconds = (int)dateDiff.TotalSeconds;
                                            newCmd.Parameters.AddWithValue("@date", seconds);
                                            newCmd.Parameters.AddWithValue("@duration", oldReader["zduration"]);
                                            // ZCALLTYPE and ZORIGINATED decide the older flags
                                            // value. ZCALLTYPE 8 is the value the older-to-newer
                                            // path writes for rows that had FaceTime data, and
                                            // here it selects the 20/21 or 16/17 codes.
                                            int flags = Convert.ToInt32(oldReader["ZCALLTYPE"]);
                                            int zanswered = Convert.ToInt32(oldReader["zanswered"]);
                                            int outgoing = Convert.ToInt32(oldReader["zoriginated"]);
                                            //4:incoming,5:outgoing
                                            if (new Version(targetIOSVersion).Major <= 6)
                                            {
                                                // For a target of major 6 or below, call type 8
                                                // gives 21 when ZORIGINATED is 1 and 20 otherwise;
                                                // any other type gives 5 or 4. For example,
                                                // ZCALLTYPE 1 with ZORIGINATED 1 stores flags 5.
                                                if (flags == 8)
                                                {
                                                    if (outgoing == 1)
                                                        newCmd.Parameters.AddWithValue("@flags", 21);
                                                    else
                                                        newCmd.Parameters.AddWithValue("@flags", 20);
                                                }
                                                else
                                                {
                                                    if (outgoing == 1)
                                                        newCmd.Parameters.AddWithValue("@flags", 5);
                                                    else
                                                        newCmd.Parameters.AddWithValue("@flags", 4);
                                                }
                                            }
                                            else if (new Version(targetIOSVersion).Major == 7)
                                            {
                                                //zcalltype:1
                                                //17:free outgoing
                                                //16:free incoming
                                                //1:incoming
                                                //0:outgoing
                                                if (flags == 8)
                                                {
                                                    // For a major-7 target the same split uses 17 or 16
                                                    // for call type 8 and 1 or 0 for every other type.
                                                    // The choice is keyed on ZORIGINATED being exactly
                                                    // 1.
                                                    if (outgoing == 1)
                                                        newCmd.Parameters.AddWithValue("@flags", 17);
                                                    else
                                                        newCmd.Parameters.AddWithValue("@flags", 16);
                                                }
                                                else
                                                {
                                                    if (outgoing == 1)
                                                        newCmd.Parameters.AddWithValue("@flags", 1);
                                                    else
                                                        newCmd.Parameters.AddWithValue("@flags", 0);
                                                }
                                            }
                                            // id is written as -1 for every converted row. For
                                            // targets below the newer layout, the contact-linking
                                            // pass after the loop may replace it with a matching
                                            // contact record_id.
                                            newCmd.Parameters.AddWithValue("@id", -1);
                                            newCmd.Parameters.AddWithValue("@name", oldReader["zname"]);
                                            // The two-letter ISO country code is replaced by the
                                            // number paired with it here: cn 460, fr 208, de 262,
                                            // us 310, es 214, jp 440. Any other value, including
                                            // NULL (whose ToString is empty), stores 0.
                                            if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "cn")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 460);
                                            }
                                            else if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "fr")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 208);
                                            }
                                            else if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "de")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 262);
                                            }
                                            else if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "us")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 310);
                                            }
                                            else if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "es")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 214);
                                            }
                                            else if (oldReader["ZISO_COUNTRY_CODE"].ToString() == "jp")
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 440);
                                            }
                                            else
                                            {
                                                newCmd.Parameters.AddWithValue("@country_code", 0);
                                            }
                                            // network_code has no counterpart in ZCALLRECORD, so
                                            // the constant "00" is written.
                                            newCmd.Parameters.AddWithValue("@network_code", "00");

                                            // read, assisted and face_time_data are bound unless
                                            // minIosVersion equals the 5 constant, since the 5
                                            // insert lacks those columns. assisted is set to 0,
                                            // and read is copied from ZREAD.
                                            if (minIosVersion != MIN_IOS5_VERSION)
                                            {
                                                newCmd.Parameters.AddWithValue("@assisted", 0);
                                                if (oldReader["ZFACE_TIME_DATA"] != DBNull.Value)
                                                {
                                                    // The integer ZFACE_TIME_DATA is stored as the four
                                                    // bytes from IntToByte, in machine byte order. For
                                                    // example, 300 becomes 2C 01 00 00 on a
                                                    // little-endian machine; ByteToInt reverses this on
                                                    // the older-to-newer path.
                                                    newCmd.Parameters.AddWithValue("@face_time_data", IntToByte(Convert.ToInt32(oldReader["ZFACE_TIME_DATA"])));
                                                }
                                                else
                                                {
                                                    newCmd.Parameters.AddWithValue("@face_time_data", DBNull.Value);
                                                }
                                                newCmd.Parameters.AddWithValue("@read", oldReader["zread"]);
                                            }
                                            // answered exists only in the 7 insert, so it is bound
                                            // only when the target's first character matches that
                                            // constant.
                                            if (needUpgradeTo == MIN_IOS7_VERSION)
                                            {
                                                newCmd.Parameters.AddWithValue("@answered", oldReader["zanswered"]);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Older source layout. Failures while binding values are
                                        // caught locally and logged, and continue then skips the
                                        // insert for this row.
                                        try
                                        {
                                            newCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='CallRecord'";
                                            // Z_ENT for new rows is read from the target's
                                            // Z_PRIMARYKEY entry named CallRecord, but only when
                                            // the target uses the newer layout. Otherwise it stays
                                            // null and is not bound.
                                            object objZ_ENT = new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0") ? newCmd.ExecuteScalar() : null;
                                            //8.0
                                            if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                                            {
                                                //iOS 5.0 or 6.0=>iOS 8.0 
                                                newCmd.CommandText = @"insert into ZCALLRECORD(Z_ENT,Z_OPT, ZANSWERED,ZCALLTYPE,ZADDRESS,ZDATE,ZDURATION,ZNUMBER_AVAILABILITY,ZORIGINATED,ZISO_COUNTRY_CODE,ZLOCATION,ZFACE_TIME_DATA,ZNAME,ZREAD,ZUNIQUE_ID)
                                             values(@Z_ENT,@Z_OPT,@ZANSWERED,@ZCALLTYPE,@ZADDRESS,@ZDATE,@ZDURATION,@ZNUMBER_AVAILABILITY,@ZORIGINATED,@ZISO_COUNTRY_CODE,@ZLOCATION,@ZFACE_TIME_DATA,@ZNAME,@ZREAD,@ZUNIQUE_ID)";
                                            }
                                            // For older targets the insert is chosen from the
                                            // target's first character, and later matches
                                            // overwrite earlier ones.
                                            if (needUpgradeTo == MIN_IOS7_VERSION)
                                            {
                                                newCmd.CommandText = ios7InsertSql;
                                            }
                                            if (needUpgradeTo == MIN_IOS6_VERSION)
                                            {
                                                newCmd.CommandText = ios6InsertSql;
                                            }

                                            //v5.0
                                            if (needUpgradeTo == MIN_IOS5_VERSION)
                                            {
                                                newCmd.CommandText = ios5InsertSql;
                                            }
                                            if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                                            {
                                                newCmd.Parameters.AddWithValue("@Z_ENT", objZ_ENT);
                                                // Older-to-newer copy. ZCALLTYPE becomes 8 when the
                                                // source row has face_time_data and 1 when it is
                                                // NULL. ZADDRESS is stored as bytes encoded from the
                                                // text address with Encoding.Default.
                                                newCmd.Parameters.AddWithValue("@ZCALLTYPE", (oldReader["face_time_data"] == DBNull.Value ? 1 : 8));
                                                newCmd.Parameters.AddWithValue("@ZADDRESS", Encoding.Default.GetBytes(oldReader["address"].ToString()));
                                                var ret = 0.0;
                                                try
                                                {
                                                    // Ordinal 1 is date in every older select. If the
                                                    // value cannot be read as a double, the error is
                                                    // logged and ret stays 0, which is stored below as a
                                                    // NULL ZDATE.
                                                    ret = oldReader.GetDouble(1);
                                                }
                                                catch (Exception)
                                                {
                                                    LogMessager.WriteInfo("Get callhistory date error.");
                                                }
                                                // Dates of 0.001 or less are treated as missing.
                                                // Otherwise seconds since 1970 are shifted to
                                                // seconds since 2001; both DateTimes use the same
                                                // 08:00 time, so the hour cancels out. For example,
                                                // ret 978307260 gives ZDATE 60, one minute after
                                                // 2001-01-01.
                                                if (ret > 0.001)
                                                {
                                                    DateTime datethen = new DateTime(1970, 01, 01, 8, 0, 0);

                                                    datethen = datethen.AddSeconds(ret);
                                                    DateTime referenceDate = new DateTime(2001, 01, 01, 8, 0, 0);
                                                    TimeSpan dateDiff = new TimeSpan(datethen.Ticks - referenceDate.Ticks);
                                                    double seconds = dateDiff.TotalSeconds;
                                                    newCmd.Parameters.AddWithValue("@ZDATE", seconds);
                                                }
                                                else
                                                {
                                                    newCmd.Parameters.AddWithValue("@ZDATE", DBNull.Value);
                                                }
                                                int zduration = Convert.ToInt32(oldReader["duration"]);
                                                // Z_OPT is fixed at 1 and ZNUMBER_AVAILABILITY at
                                                // NULL for converted rows. The duration is kept as
                                                // an int and reused below to decide whether FaceTime
                                                // data is written.
                                                newCmd.Parameters.AddWithValue("@Z_OPT", 1);
                                                newCmd.Parameters.AddWithValue("@ZDURATION", zduration);
                                                newCmd.Parameters.AddWithValue("@ZNUMBER_AVAILABILITY", DBNull.Value);
                                                // Only the low 16 bits of flags are compared, so a
                                                // stored value of 0x10005 is treated as 5.
                                                int flags = Convert.ToInt32(oldReader["flags"]) & 0xFFFF;
                                                // For a source of major 6 or below, 5 and 21 mean
                                                // originated (ZORIGINATED 1, ZANSWERED 0) and 4 and
                                                // 20 mean answered (0 and 1). Any other value falls
                                                // back to originated, and in every case ZANSWERED is
                                                // the opposite of ZORIGINATED.
                                                if (new Version(sourceIOSVersion).Major <= 6)
                                                {
                                                    if (flags == 5)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                    else if (flags == 4)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                                    }
                                                    else if (flags == 21)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                    else if (flags == 20)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                }
                                                else if (new Version(sourceIOSVersion).Major == 7)
                                                {
                                                    //zcalltype:1
                                                    //17:free outgoing
                                                    //16:free incoming
                                                    //1:incoming
                                                    //0:outgoing
                                                    if (flags == 1)
                                                    {
                                                        // A major-7 source maps 1, 17 and 65 to originated
                                                        // and 0, 16 and 64 to answered. Unknown values are
                                                        // again treated as originated.
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                    else if (flags == 0)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                                    }
                                                    else if (flags == 17)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                    else if (flags == 16)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                                    }
                                                    //iOS 7.3
                                                    else if (flags == 65)//zcalltype:1 facetime
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                    else if (flags == 64)//zcalltype:1 facetime
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                                        newCmd.Parameters.AddWithValue("@ZANSWERED", 0);
                                                    }
                                                }
                                                // The numeric country_code is turned back into ISO
                                                // letters using the same pairs as the opposite
                                                // direction, so 310 becomes "us", but an unmatched
                                                // number gives "es". A source whose first character
                                                // is neither the 6 nor the 7 constant gets "cn"
                                                // without country_code being read.
                                                if (needUpgradeFrom == MIN_IOS6_VERSION || needUpgradeFrom == MIN_IOS7_VERSION)
                                                {
                                                    if (Convert.ToInt32(oldReader["country_code"]) == 460)
                                                    {

                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "cn");
                                                    }
                                                    else if (Convert.ToInt32(oldReader["country_code"]) == 208)
                                                    {

                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "fr");
                                                    }
                                                    else if (Convert.ToInt32(oldReader["country_code"]) == 262)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "de");
                                                    }
                                                    else if (Convert.ToInt32(oldReader["country_code"]) == 310)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "us");
                                                    }
                                                    else if (Convert.ToInt32(oldReader["country_code"]) == 214)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "es");
                                                    }
                                                    else if (Convert.ToInt32(oldReader["country_code"]) == 440)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "jp");
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "es");
                                                    }
                                                }
                                                else
                                                {
                                                    newCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "cn");
                                                }
                                                // ZLOCATION has no source column and is stored as
                                                // NULL; name and read are copied directly.
                                                newCmd.Parameters.AddWithValue("@ZLOCATION", DBNull.Value);
                                                newCmd.Parameters.AddWithValue("@ZNAME", oldReader["name"]);
                                                newCmd.Parameters.AddWithValue("@ZREAD", oldReader["read"]);
                                                // ZFACE_TIME_DATA is filled only for calls with a
                                                // positive duration whose masked flags is 16, 17,
                                                // 20, 21, 64 or 65. For example, flags 21, duration
                                                // 30 and the blob 2C 01 00 00 store 300 on a
                                                // little-endian machine, while duration 0 stores
                                                // NULL.
                                                if (zduration > 0)
                                                {
                                                    if (flags == 20 || flags == 21 || flags == 16 || flags == 17 || flags == 65 || flags == 64)
                                                    {
                                                        // A NULL blob gives 0 through ByteToInt. A blob
                                                        // shorter than four bytes makes ByteToInt throw, and
                                                        // the local catch logs that before skipping the row.
                                                        var objFaceTime = oldReader["face_time_data"] != DBNull.Value ? (oldReader["face_time_data"] as byte[]) : null;
                                                        int time = ByteToInt(objFaceTime);
                                                        newCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", time);
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", DBNull.Value);
                                                    }

                                                }
                                                else
                                                {
                                                    newCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", DBNull.Value);
                                                }
                                                // As in the same-layout path, a fresh upper-case
                                                // GUID replaces the unique id.
                                                newCmd.Parameters.AddWithValue("@ZUNIQUE_ID", Guid.NewGuid().ToString().ToUpper());
                                            }
                                            else
                                            {
                                                // Older-to-older copy: address, date (the unchanged
                                                // double), duration, id, name, country_code and
                                                // network_code pass straight through. Only flags is
                                                // remapped, and only when the majors differ.
                                                newCmd.Parameters.AddWithValue("@address", oldReader["address"]);
                                                newCmd.Parameters.AddWithValue("@date", oldReader.GetDouble(1));
                                                newCmd.Parameters.AddWithValue("@duration", oldReader["duration"]);
                                                //4:incoming,5:outgoing
                                                if (new Version(targetIOSVersion).Major < new Version(sourceIOSVersion).Major)
                                                {
                                                    // Copying to a lower major: 1 becomes 5, 0 becomes
                                                    // 4, 17 and 65 become 21, and 16 and 64 become 20.
                                                    // Any other value is written as the original
                                                    // unmasked flags.
                                                    int flags = Convert.ToInt32(oldReader["flags"]) & 0xFFFF;
                                                    if (flags == 1)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 5);
                                                    }
                                                    else if (flags == 0)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 4);
                                                    }
                                                    else if (flags == 17)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 21);
                                                    }
                                                    else if (flags == 16)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 20);
                                                    }
                                                    else if (flags == 65)//zcalltype:1
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 21);
                                                    }
                                                    else if (flags == 64)//zcalltype:1
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 20);
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", oldReader["flags"]);
                                                    }
                                                }
                                                else if (new Version(targetIOSVersion).Major > new Version(sourceIOSVersion).Major)
                                                {
                                                    // Copying to a higher major reverses the older
                                                    // codes: 5 to 1, 4 to 0, 21 to 17 and 20 to 16.
                                                    // Other values pass through unmasked, and equal
                                                    // majors copy flags unchanged.
                                                    int flags = Convert.ToInt32(oldReader["flags"]) & 0xFFFF;
                                                    if (flags == 5)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 1);
                                                    }
                                                    else if (flags == 4)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 0);
                                                    }
                                                    else if (flags == 21)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 17);
                                                    }
                                                    else if (flags == 20)
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", 16);
                                                    }
                                                    else
                                                    {
                                                        newCmd.Parameters.AddWithValue("@flags", oldReader["flags"]);
                                                    }
                                                }
                                                else
                                                {
                                                    newCmd.Parameters.AddWithValue("@flags", oldReader["flags"]);
                                                }

                                                newCmd.Parameters.AddWithValue("@id", oldReader["id"]);
                                                newCmd.Parameters.AddWithValue("@name", oldReader["name"]);
                                                newCmd.Parameters.AddWithValue("@country_code", oldReader["country_code"]);
                                                newCmd.Parameters.AddWithValue("@network_code", oldReader["network_code"]);
                                                // read, assisted and face_time_data are bound for
                                                // any target whose first character is not the 5
                                                // constant, since the 5 insert has none of these
                                                // columns.
                                                if (needUpgradeTo != MIN_IOS5_VERSION)
                                                {
                                                    newCmd.Parameters.AddWithValue("@read", oldReader["read"]);
                                                    newCmd.Parameters.AddWithValue("@assisted", oldReader["assisted"]);
                                                    newCmd.Parameters.AddWithValue("@face_time_data", oldReader["face_time_data"]);
                                                    newCmd.Parameters.AddWithValue("@originalAddress", oldReader["originalAddress"]);
                                                }
                                                // answered is copied only into the 7 insert, the
                                                // only one that lists it.
                                                if (needUpgradeTo == MIN_IOS7_VERSION)
                                                {
                                                    newCmd.Parameters.AddWithValue("@answered", oldReader["answered"]);
                                                }
                                            }
                                        }
                                        catch (Exception dbex)
                                        {
                                            LogMessager.WriteInfo("insert CallHistory is error:" + dbex);
                                            // continue resumes the reader loop, so the insert and
                                            // Z_PRIMARYKEY update below are skipped for this key.
                                            continue;
                                        }
                                    }
                                    // All four paths meet here and run one insert with whatever
                                    // CommandText and parameters were set above. A positive
                                    // affected-row count starts the id bookkeeping.
                                    int returnValue = newCmd.ExecuteNonQuery();
                                    if (returnValue > 0)
                                    {
                                        //get callhistory latest id after insert
                                        newCmd.CommandText = "select LAST_INSERT_ROWID()";
                                        // LAST_INSERT_ROWID returns the rowid of the most recent
                                        // insert on this connection, so it must run right after
                                        // the insert and before any other insert on targetConn.
                                        object objID = newCmd.ExecuteScalar();
                                        if (objID != null)
                                        {
                                            int newID = Convert.ToInt32(objID);
                                            //target iOS version is 8.0
                                            if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                                            {
                                                try
                                                {
                                                    // For the newer layout, the CallRecord Z_MAX in
                                                    // Z_PRIMARYKEY is set to the new rowid after each
                                                    // insert, so after the loop it holds the last
                                                    // inserted id. A failure here is logged as an error,
                                                    // and the row that was already inserted stays in the
                                                    // target.
                                                    newCmd.CommandText = "update Z_PRIMARYKEY set Z_MAX=@Z_MAX where Z_NAME=@Z_NAME";
                                                    newCmd.Parameters.AddWithValue("@Z_MAX", newID);
                                                    newCmd.Parameters.AddWithValue("@Z_NAME", "CallRecord");
                                                    newCmd.ExecuteNonQuery();
                                                }
                                                catch (Exception ex)
                                                {
                                                    LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.Error);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any other exception for this key, including one from the select or
                            // the insert, is logged with its stack trace, and the loop continues
                            // with the next key.
                            LogMessager.WriteInfo("----error----:Merge callhistory error:" + ex.StackTrace.ToString() + ex.Message);
                        }
                    }

                    // Maps each target call rowid to a contact record_id. The map is filled while
                    // reading and applied afterwards, so the reader on newCmd is disposed before
                    // newCmd is reused for the updates.
                    Dictionary<int, int> callContactIDs = new Dictionary<int, int>();
                    #region update callhistory contact id
                    // Link merged calls to contacts if target iOs.version<8.0
                    //get contact id from by last four phone number like '%2431'

                    if (new Version(targetIOSVersion) < new Version(MIN_IOS8_VERSION + ".0"))
                    {
                        // Contact lookups use their own connection to the contact database under
                        // targetBackupPath, opened with foreign keys off. The connection is closed
                        // when the using block ends.
                        string connectionString = "Data Source=" + Path.Combine(targetBackupPath, CONTACT_DB_NAME) + ";Version=3;Foreign Keys=False;";

                        using (SQLiteConnection newConn = new SQLiteConnection(connectionString))
                        {
                            newConn.Open();
                            using (SQLiteCommand updateContact_Cmd = new SQLiteCommand(newConn))
                            {
                                // Every call row in the target is scanned, not only the rows just
                                // merged, so rows already in the target can also receive a contact
                                // id.
                                newCmd.CommandText = "SELECT ROWID, address, id FROM call";
                                using (SQLiteDataReader reader = newCmd.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        int rowId = reader.GetInt32(0);
                                        // The pattern '%' || @PhoneLastFour matches any
                                        // ABMultiValue value ending in those four characters.
                                        // ExecuteScalar takes the first record_id returned, so
                                        // when several contacts share the ending only one is used.
                                        updateContact_Cmd.CommandText =
                                            "SELECT record_id FROM ABMultiValue where value like '%' || @PhoneLastFour;";
                                        string address = reader["address"].ToString();
                                        string lastFour = "";
                                        // Only addresses longer than four characters are matched:
                                        // "13800138000" uses "8000", while "1234" or an empty or
                                        // NULL address is skipped.
                                        if (address.Length > 4)
                                        {
                                            lastFour = address.Substring(address.Length - 4);
                                        }
                                        if (!string.IsNullOrEmpty(lastFour))
                                        {
                                            updateContact_Cmd.Parameters.AddWithValue("@PhoneLastFour", lastFour);
                                            object objContactID = updateContact_Cmd.ExecuteScalar();
                                            if (objContactID != null)
                                            {
                                                if (!callContactIDs.ContainsKey(rowId))
                                                {
                                                    callContactIDs.Add(rowId, Convert.ToInt32(objContactID));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        if (callContactIDs.Count > 0)
                        {
                            try
                            {
                                // All updates share one try, so a SQLiteException stops the
                                // remaining updates while keeping those already executed. Other
                                // exception types are not caught here.
                                foreach (KeyValuePair<int, int> pair in callContactIDs)
                                {
                                    newCmd.CommandText = "update call set id=@id where rowid=@rowid";
                                    newCmd.Parameters.AddWithValue("@rowid", pair.Key);
                                    newCmd.Parameters.AddWithValue("@id", pair.Value);
                                    newCmd.ExecuteNonQuery();
                                }
                            }
                            catch (SQLiteException dbex)
                            {
                                LogMessager.WriteInfo("----error----:Merge update callhistory contact id error" +
                                                      dbex.StackTrace.ToString() + dbex.Message);
                            }
                        }
                    }
                    #endregion
                }
                // Logged after the contact pass, even when individual rows failed and were
                // skipped.
                LogMessager.WriteInfo("----Step----:Merge CallHistory finished");
            }
        }

        /// <summary>
        /// Returns the four bytes of value in the machine's byte order via BitConverter, so the
        /// blob layout follows the running platform.
        /// </summary>
        private static byte[] IntToByte(int value)
        {
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Reads an int from the first four bytes of data in machine byte order. A null array gives
        /// 0, and an array shorter than four bytes throws ArgumentException.
        /// </summary>
        private static int ByteToInt(byte[] data)
        {
            return data == null ? 0 : BitConverter.ToInt32(data, 0);
        }
    }
}

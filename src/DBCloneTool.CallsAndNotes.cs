/*
 * Copies call history and notes data from a source backup database into a target one, converting
 * rows between an older `call` table layout and a newer `ZCALLRECORD` layout. TransferCallTable
 * clears the target tables first. It then compares the source and target versions to choose a copy
 * path: old to old, new down to old, old up to new, or new to new. Each path reads through
 * sourceCmd, binds every column onto targetCmd and inserts inside one transaction on the target
 * connection. After rows are moved down into `call`, UpdateCallHistoryContact links them to
 * contacts, and after `ZCALLRECORD` is filled the `Z_PRIMARYKEY` maximum is refreshed.
 * TransferNoteDbTables picks a set of note copy routines by comparing each side against the iOS9
 * threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SQLite;
using System.Diagnostics;

namespace BackupLibrary
{
    public partial class DBCloneTool
    {
        #region Call

        /// <summary>
        /// Both connections must already be open, and the target may hold either schema.
        /// sourceIOSVersion and targetIOSVersion must parse with System.Version, because every
        /// branch test below builds a Version from them. minIosVersion selects which column set of
        /// the old `call` table is written.
        /// </summary>
        void TransferCallTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion, string sourceIOSVersion, string targetIOSVersion)
        {
            // Only the first character is kept, so "7.1.2" becomes "7" and "9.3" becomes "9".
            // These locals are compared directly with the version constants.
            string sIOSVersion = sourceIOSVersion.Substring(0, 1);
            string tIOSVersion = targetIOSVersion.Substring(0, 1);
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer call table");
            // The old `call` table is emptied before copying unless minIosVersion is the iOS8 or
            // iOS9 constant. Without this, copied rows would be added to whatever the target
            // already held.
            if (minIosVersion!=MIN_IOS8_VERSION&&minIosVersion!=MIN_IOS9_VERSION)            
            {
                ClearTable(targetCmd, "call");
            }           

            //新建备份store.sqlitedb中的ZCALLRECORD
            if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
            {
                // Any target at or above iOS8 has `ZCALLRECORD` emptied here, so both of the later
                // paths into that table start from an empty table.
                ClearTable(targetCmd, "ZCALLRECORD");
            }

            // Source at iOS8 or above with target below iOS8: records are read from `ZCALLRECORD`
            // and written into the old `call` table. For example, source "8.4" with target "7.1"
            // takes this branch.
            if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0") && new Version(targetIOSVersion) < new Version(MIN_IOS8_VERSION + ".0"))
            {
                string iOS8SelectCallSql = "SELECT  Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZFACE_TIME_DATA, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID FROM ZCALLRECORD";
                string iOS7InsertCallSql = "insert into call( address, date, duration, flags, id, name,  network_code, read, assisted,face_time_data, answered) \r\n                                        values( @address, @date, @duration, @flags, @id, @name,  @network_code, @read, @assisted,@face_time_data, @answered )";
                string iOS6InsertCallSql = "insert into call(address, date, duration, flags, id, name,  network_code, read, assisted,face_time_data) \r\n                                        values(@address, @date, @duration, @flags, @id, @name,  @network_code, @read, @assisted,@face_time_data)";
                // The select list is the same in both cases. Only the insert differs: the iOS7
                // form also fills `answered`, and the iOS6 form leaves that column out.
                if (minIosVersion == MIN_IOS7_VERSION)
                {
                    sourceCmd.CommandText = iOS8SelectCallSql;
                    targetCmd.CommandText = iOS7InsertCallSql;
                }
                if (minIosVersion == MIN_IOS6_VERSION)
                {
                    sourceCmd.CommandText = iOS8SelectCallSql;
                    targetCmd.CommandText = iOS6InsertCallSql;
                }

                // One transaction covers every insert. Commit runs only after the reader is
                // exhausted, so an exception in the loop disposes the transaction uncommitted.
                using (SQLiteTransaction tsTran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader rd = sourceCmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // When the source is iOS9, ZADDRESS can come back as a blob. It is
                            // then decoded with the system default encoding into a string. Any
                            // other value is passed through unchanged.
                            if (sIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@address", rd["ZADDRESS"] is byte[] address ? System.Text.Encoding.Default.GetString(address) : rd["ZADDRESS"]);
                            }
                            else
                            {
                                targetCmd.Parameters.AddWithValue("@address", rd["ZADDRESS"]);
                            }
                            
                            double phone_callTime = 0;
                            try
                            {
                                // Ordinal 9 is ZDATE in the select list above. It counts seconds
                                // from 2001-01-01, and the lines below turn it into seconds from
                                // 1970-01-01. Both anchors carry the same 08:00, so the hour
                                // cancels out. For example, ZDATE 100 becomes 978307300. The (int)
                                // cast truncates any fractional part.
                                phone_callTime = rd.GetDouble(9);
                                DateTime dtStart = new DateTime(2001, 1, 1, 8, 0, 0);
                                dtStart = dtStart.AddSeconds(phone_callTime);
                                DateTime dt2 = new DateTime(1970, 1, 1, 8, 0, 0);
                                TimeSpan ts = new TimeSpan(dtStart.Ticks - dt2.Ticks);
                                int seconds = (int)ts.TotalSeconds;
                                targetCmd.Parameters.AddWithValue("@date", seconds);
                            }
                            catch (Exception e)
                            {
                                // This runs when ZDATE cannot be read as a double, for example
                                // when it is NULL. The call is then stamped with the current local
                                // time as seconds from 1970-01-01 08:00.
                                phone_callTime = 0;
                                DateTime dt3 = System.DateTime.Now;
                                DateTime dt2 = new DateTime(1970, 1, 1, 8, 0, 0);
                                TimeSpan ts = new TimeSpan(dt3.Ticks - dt2.Ticks);
                                int seconds = (int)ts.TotalSeconds;
                                targetCmd.Parameters.AddWithValue("@date", seconds);
                            }
                            targetCmd.Parameters.AddWithValue("@duration", rd["ZDURATION"]);
                            //flags 5=isinput,4=isoutput
                            if (tIOSVersion == MIN_IOS6_VERSION)
                            {
                                // For an iOS6 target, ZORIGINATED 1 is written as flags 5 and 0 as
                                // flags 4. Any other value adds no @flags parameter.
                                int originated = Convert.ToInt32(rd["ZORIGINATED"]);
                                if (originated == 1)
                                    targetCmd.Parameters.AddWithValue("@flags", 5);
                                if (originated == 0)
                                    targetCmd.Parameters.AddWithValue("@flags", 4);
                            }
                            else if (tIOSVersion == MIN_IOS7_VERSION)
                            {
                                // For an iOS7 target, rows with ZCALLTYPE 8 get flags 17
                                // (originated) or 16 (not originated). All other call types copy
                                // ZORIGINATED as the flags value unchanged.
                                int ZORIGINATED = Convert.ToInt32(rd["ZORIGINATED"]);
                                int ZCALLTYPE = Convert.ToInt32(rd["ZCALLTYPE"]);
                                if (ZCALLTYPE == 8)
                                {
                                    if (ZORIGINATED == 1)
                                        targetCmd.Parameters.AddWithValue("@flags", 17);
                                    if (ZORIGINATED == 0)
                                        targetCmd.Parameters.AddWithValue("@flags", 16);
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@flags", rd["ZORIGINATED"]);
                                }
                            }

                            // Every row gets id -1 here. UpdateCallHistoryContact later replaces
                            // it with a contact record id when a phone-number match is found.
                            // network_code and assisted are fixed values because `ZCALLRECORD` has
                            // no source for them.
                            targetCmd.Parameters.AddWithValue("@id", -1);
                            targetCmd.Parameters.AddWithValue("@name", rd["ZNAME"]);
                            targetCmd.Parameters.AddWithValue("@network_code", "00");
                            targetCmd.Parameters.AddWithValue("@read", rd["ZREAD"]);
                            targetCmd.Parameters.AddWithValue("@assisted", 0);
                            // The value is turned into text and then into default-encoding bytes.
                            // A NULL ZFACE_TIME_DATA becomes an empty string here, so an empty
                            // byte array is stored rather than NULL.
                            targetCmd.Parameters.AddWithValue("@face_time_data", System.Text.Encoding.Default.GetBytes(rd["ZFACE_TIME_DATA"].ToString()));
                            // Only the iOS7 insert declares @answered, so this parameter is bound
                            // only when minIosVersion selected that statement.
                            if (minIosVersion == MIN_IOS7_VERSION)
                                targetCmd.Parameters.AddWithValue("@answered", rd["ZANSWERED"]);

                            targetCmd.ExecuteNonQuery();
                        }
                    }
                    tsTran.Commit();
                }
                // This runs after the insert transaction is committed, because it opens its own
                // transaction on the same target connection to rewrite the `id` column of the new
                // rows.
                UpdateCallHistoryContact(targetCmd);
            }
            //if source version and target version less than 8.0
            else if (new Version(sourceIOSVersion) < new Version(MIN_IOS8_VERSION + ".0") && new Version(targetIOSVersion) < new Version(MIN_IOS8_VERSION + ".0"))
            {
                // Both sides are below iOS8, so rows are copied column for column, keeping ROWID.
                // The iOS7 statements add `originalAddress` and `answered`. The iOS6 insert stops
                // at `face_time_data`, even though its select also reads `originalAddress`.
                string iOS7SelectCallSql = "select ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress, answered FROM call";
                string iOS7InsertCallSql = "insert into call(ROWID, address, date, duration, flags, id, name,country_code, network_code, read, assisted, face_time_data,originalAddress,answered) \r\n                                        values(@ROWID, @address, @date, @duration, @flags, @id, @name, @country_code, @network_code, @read, @assisted, @face_time_data,@originalAddress,@answered)";
                string iOS6SelectCallSql = "SELECT ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress FROM call;";
                string iOS6InsertCallSql = "insert into call(ROWID, address, date, duration, flags, id, name,country_code, network_code, read, assisted, face_time_data) \r\n                                        values(@ROWID, @address, @date, @duration, @flags, @id, @name, @country_code, @network_code, @read, @assisted, @face_time_data)";
                if (minIosVersion == MIN_IOS7_VERSION)
                {
                    sourceCmd.CommandText = iOS7SelectCallSql;
                    targetCmd.CommandText = iOS7InsertCallSql;
                }
                if (minIosVersion == MIN_IOS6_VERSION)
                {
                    sourceCmd.CommandText = iOS6SelectCallSql;
                    targetCmd.CommandText = iOS6InsertCallSql;
                }
                // All inserts share one transaction. The rethrow below leaves this using block
                // before Commit, so a single failing row discards the whole batch.
                using (SQLiteTransaction tsTran = targetCmd.Connection.BeginTransaction())
                {
                    using (SQLiteDataReader rd = sourceCmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            targetCmd.Parameters.AddWithValue("@ROWID", rd["ROWID"]);
                            targetCmd.Parameters.AddWithValue("@address", rd["address"]);

                            // Ordinal 2 is `date` in both old select statements. It is read as a
                            // double and stored unchanged, because the source and target use the
                            // same epoch in this branch.
                            targetCmd.Parameters.AddWithValue("@date", rd.GetDouble(2));
                            targetCmd.Parameters.AddWithValue("@duration", rd["duration"]);
                            targetCmd.Parameters.AddWithValue("@flags", rd["flags"]);
                            targetCmd.Parameters.AddWithValue("@id", rd["id"]);
                            targetCmd.Parameters.AddWithValue("@name", rd["name"]);
                            targetCmd.Parameters.AddWithValue("@country_code", rd["country_code"]);
                            targetCmd.Parameters.AddWithValue("@network_code", rd["network_code"]);
                            targetCmd.Parameters.AddWithValue("@read", rd["read"]);
                            targetCmd.Parameters.AddWithValue("@assisted", rd["assisted"]);
                            targetCmd.Parameters.AddWithValue("@face_time_data", rd["face_time_data"]);
                            // The extra iOS7 columns are bound only when the iOS7 insert text was
                            // chosen, matching the parameter names that statement declares.
                            if (minIosVersion == MIN_IOS7_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@originalAddress", rd["originalAddress"]);
                                targetCmd.Parameters.AddWithValue("@answered", rd["answered"]);
                            }
                            try
                            {
                                targetCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                ToolsHelper.SysLog.LogMessager.WriteInfo("Clone call table error." + ex.ToString());
                                // The error is logged before it is rethrown, so the caller still
                                // sees the failure after the transaction is dropped.
                                throw;
                            }
                        }
                    }
                    tsTran.Commit();
                }
            }

            //version必须如此判断，如果source为8，target为6时，就不能进入此循环，会影响call表中的数据，此分支代码不能少，其是解决source为6,8; target为8
            if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
            {
                // Target at iOS8 or above: `ZCALLRECORD` is filled either by converting old `call`
                // rows (source below iOS8) or by a straight copy (source iOS8 or above).
                string iOS6SelectCallSql = "SELECT ROWID, address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress FROM call;";
                string iOS7SelectCallSql = "SELECT  address, date, duration, flags, id, name, country_code, network_code, read, assisted, face_time_data, originalAddress, answered FROM call";
                string iOS8SelectCallSql = "SELECT  Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZFACE_TIME_DATA, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID FROM ZCALLRECORD";
                if (new Version(sourceIOSVersion) < new Version(MIN_IOS8_VERSION + ".0"))
                {
                    // The Z_ENT value registered for `CallRecord` is read from the target's own
                    // `Z_PRIMARYKEY` before CommandText is replaced by the insert. Every converted
                    // row is then stamped with that entity number.
                    targetCmd.CommandText = "select Z_ENT from Z_PRIMARYKEY where Z_NAME='CallRecord'";
                    object oZ_ENT = targetCmd.ExecuteScalar();

                    if (sourceIOSVersion.Substring(0, 1) == MIN_IOS7_VERSION)
                        sourceCmd.CommandText = iOS7SelectCallSql;

                    if (sourceIOSVersion.Substring(0, 1) == MIN_IOS6_VERSION)
                        sourceCmd.CommandText = iOS6SelectCallSql;

                    // Setting the insert text here also overwrites the scalar query above, which
                    // is why that query has to run first.
                    targetCmd.CommandText = "insert into ZCALLRECORD(Z_ENT,Z_OPT, ZANSWERED,ZCALLTYPE,ZADDRESS,ZDATE,ZDURATION,ZNUMBER_AVAILABILITY,ZORIGINATED,ZISO_COUNTRY_CODE,ZNAME,ZREAD,ZFACE_TIME_DATA,ZUNIQUE_ID)\r\n                                             values(@Z_ENT,@Z_OPT,@ZANSWERED,@ZCALLTYPE,@ZADDRESS,@ZDATE,@ZDURATION,@ZNUMBER_AVAILABILITY,@ZORIGINATED,@ZISO_COUNTRY_CODE,@ZNAME,@ZREAD,@ZFACE_TIME_DATA,@ZUNIQUE_ID)";
                    using (SQLiteTransaction tsTran = targetCmd.Connection.BeginTransaction())
                    {
                        using (SQLiteDataReader rd = sourceCmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // Z_ENT comes from the target's key table and Z_OPT is fixed at 1
                                // for each new row. Z_PK is not bound, so the target assigns
                                // primary keys itself.
                                targetCmd.Parameters.AddWithValue("@Z_ENT", oZ_ENT);
                                targetCmd.Parameters.AddWithValue("@Z_OPT", 1);

                                // An iOS7 source carries `answered` directly. For other sources, a
                                // call counts as answered only when flags is 4 and the duration is
                                // above zero. For example, flags 4 with duration 35 gives 1, and
                                // flags 5 with duration 35 gives 0.
                                if (sIOSVersion == MIN_IOS7_VERSION)
                                    targetCmd.Parameters.AddWithValue("@ZANSWERED", rd["answered"]);
                                else if (Convert.ToInt32(rd["flags"]) == 4 && Convert.ToInt32(rd["duration"]) > 0)
                                    targetCmd.Parameters.AddWithValue("@ZANSWERED", 1);
                                else
                                    targetCmd.Parameters.AddWithValue("@ZANSWERED", 0);

                                //device call type
                                targetCmd.Parameters.AddWithValue("@ZCALLTYPE", (rd["face_time_data"] == System.DBNull.Value) ? 1 : 8);

                                // An iOS9 target stores the address as default-encoding bytes of
                                // its text. Other targets take the source value unchanged. This
                                // mirrors the blob decoding done for iOS9 sources in the downgrade
                                // path.
                                if (tIOSVersion == MIN_IOS9_VERSION)
                                {
                                    targetCmd.Parameters.AddWithValue("@ZADDRESS", System.Text.Encoding.Default.GetBytes(rd["address"].ToString()));
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@ZADDRESS", rd["address"]);
                                }

                                //call date
                                int phone_callTime = 0;
                                // A NULL or unreadable date leaves phone_callTime at 0, and the
                                // check below then writes NULL. Convert.ToInt32 rounds the double
                                // to the nearest whole second.
                                try
                                {
                                    phone_callTime = Convert.ToInt32(rd.GetDouble(rd.GetOrdinal("date")));
                                }
                                catch
                                { }

                                if (phone_callTime > 0)
                                {
                                    // This converts seconds from 1970 into seconds from 2001, the
                                    // reverse of the downgrade path. For example, a date of
                                    // 978307300 becomes ZDATE 100. A date before 2001 gives a
                                    // negative ZDATE.
                                    DateTime dtStart = new DateTime(1970, 1, 1, 8, 0, 0);
                                    dtStart = dtStart.AddSeconds(phone_callTime);
                                    DateTime dt2 = new DateTime(2001, 1, 1, 8, 0, 0);
                                    TimeSpan ts = new TimeSpan(dtStart.Ticks - dt2.Ticks);
                                    int seconds = (int)ts.TotalSeconds;
                                    targetCmd.Parameters.AddWithValue("@ZDATE", seconds);
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@ZDATE", System.DBNull.Value);
                                }

                                targetCmd.Parameters.AddWithValue("@ZDURATION", rd["duration"]);
                                targetCmd.Parameters.AddWithValue("@ZNUMBER_AVAILABILITY", 0);

                                //flags
                                if (sourceIOSVersion.Substring(0, 1) == MIN_IOS6_VERSION)
                                {
                                    // For an iOS6 source, flags 5 becomes ZORIGINATED 1 and flags
                                    // 4 becomes 0. Other flag values add no @ZORIGINATED
                                    // parameter.
                                    int flags = Convert.ToInt32(rd["flags"]);
                                    if (flags == 5)
                                        targetCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                    if (flags == 4)
                                        targetCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                }
                                else if (sIOSVersion == MIN_IOS7_VERSION)
                                {
                                    // For an iOS7 source, flags 16 and 17 become ZORIGINATED 0 and
                                    // 1. Any other flags value is stored as ZORIGINATED unchanged.
                                    int flags = Convert.ToInt32(rd["flags"]);
                                    if (flags == 16)
                                        targetCmd.Parameters.AddWithValue("@ZORIGINATED", 0);
                                    else if (flags == 17)
                                        targetCmd.Parameters.AddWithValue("@ZORIGINATED", 1);
                                    else
                                    {
                                        targetCmd.Parameters.AddWithValue("@ZORIGINATED", rd["flags"]);
                                    }
                                }

                                if ((sIOSVersion == MIN_IOS6_VERSION) || (sIOSVersion == MIN_IOS7_VERSION))
                                {
                                    // The numeric country_code is turned into a two-letter string
                                    // using only the six codes listed. Every unlisted number falls
                                    // back to "cn". A NULL country_code makes Convert.ToInt32
                                    // throw, which leaves the loop without committing.
                                    if (Convert.ToInt32(rd["country_code"]) == 460)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "cn");
                                    else if (Convert.ToInt32(rd["country_code"]) == 208)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "fr");
                                    else if (Convert.ToInt32(rd["country_code"]) == 262)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "de");
                                    else if (Convert.ToInt32(rd["country_code"]) == 310)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "us");
                                    else if (Convert.ToInt32(rd["country_code"]) == 214)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "es");
                                    else if (Convert.ToInt32(rd["country_code"]) == 440)
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "jp");
                                    else
                                        targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", "cn");
                                }
                                else
                                {
                                    // Sources other than iOS6 and iOS7 pass country_code through
                                    // unchanged.
                                    targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", rd["country_code"]);
                                }

                                targetCmd.Parameters.AddWithValue("@ZNAME", rd["name"]);
                                targetCmd.Parameters.AddWithValue("@ZREAD", rd["read"]);

                                // Only a blob value reaches the decoding branch. A non-blob value
                                // gives null from the `as` cast, and a NULL value gives null from
                                // the DBNull check, so both take the raw pass-through branch
                                // below.
                                byte[] face_time_data = (rd["face_time_data"] != System.DBNull.Value) ? (rd["face_time_data"] as byte[]) : null;
                                if (face_time_data != null)
                                {
                                    var value = Encoding.Default.GetString(face_time_data);
                                    if (!string.IsNullOrEmpty(value))
                                    {
                                        value = value.Replace("\0", "");
                                        // After NUL characters are stripped, a payload made only
                                        // of NULs is empty. It is stored as 0 instead of as an
                                        // empty string, and so is a blob that decodes to nothing.
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            targetCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", 0);
                                        }
                                        else
                                        { 
                                            targetCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", value); 
                                        }
                                    }
                                    else
                                    { 
                                        targetCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", 0); 
                                    }
                                    
                                    // Old call rows have no unique id, so each converted row gets
                                    // a freshly generated GUID in upper case.
                                    targetCmd.Parameters.AddWithValue("@ZUNIQUE_ID", System.Guid.NewGuid().ToString().ToUpper());
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@ZUNIQUE_ID", System.Guid.NewGuid().ToString().ToUpper());
                                    // Here face_time_data is NULL or not a blob, and that value is
                                    // written as it is.
                                    targetCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", rd["face_time_data"]);
                                }

                                targetCmd.ExecuteNonQuery();
                            }
                        }
                        tsTran.Commit();
                    }
                }
                else 
                {
                    //if source version >=8.0
                    string iOS8InsertCallSql = "insert into zcallrecord( Z_ENT, Z_OPT, ZANSWERED, ZCALLTYPE, ZDISCONNECTED_CAUSE, ZFACE_TIME_DATA, ZNUMBER_AVAILABILITY, ZORIGINATED, ZREAD, ZDATE, ZDURATION, ZADDRESS, ZDEVICE_ID, ZISO_COUNTRY_CODE, ZNAME, ZUNIQUE_ID)\r\n                                                                     values( @Z_ENT, @Z_OPT, @ZANSWERED, @ZCALLTYPE, @ZDISCONNECTED_CAUSE, @ZFACE_TIME_DATA, @ZNUMBER_AVAILABILITY, @ZORIGINATED, @ZREAD, @ZDATE, @ZDURATION, @ZADDRESS, @ZDEVICE_ID, @ZISO_COUNTRY_CODE, @ZNAME, @ZUNIQUE_ID)";
                    // Source and target are both at iOS8 or above, so every `ZCALLRECORD` column
                    // except Z_PK is copied as it is, including Z_ENT and Z_OPT from the source.
                    sourceCmd.CommandText = iOS8SelectCallSql;
                    targetCmd.CommandText = iOS8InsertCallSql;
                    using (SQLiteTransaction tsTran = targetCmd.Connection.BeginTransaction())
                    {
                        using (SQLiteDataReader rd = sourceCmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                targetCmd.CommandText = iOS8InsertCallSql;

                                // Source values are stored as read. Z_ENT comes from the source
                                // database, not from the target's `Z_PRIMARYKEY` as it does in the
                                // conversion path.
                                targetCmd.Parameters.AddWithValue("@Z_ENT", rd["Z_ENT"]);
                                targetCmd.Parameters.AddWithValue("@Z_OPT", rd["Z_OPT"]);
                                targetCmd.Parameters.AddWithValue("@ZANSWERED", rd["ZANSWERED"]);
                                targetCmd.Parameters.AddWithValue("@ZCALLTYPE", rd["ZCALLTYPE"]);
                                targetCmd.Parameters.AddWithValue("@ZDISCONNECTED_CAUSE", rd["ZDISCONNECTED_CAUSE"]);
                                targetCmd.Parameters.AddWithValue("@ZFACE_TIME_DATA", rd["ZFACE_TIME_DATA"]);
                                targetCmd.Parameters.AddWithValue("@ZNUMBER_AVAILABILITY", rd["ZNUMBER_AVAILABILITY"]);
                                targetCmd.Parameters.AddWithValue("@ZORIGINATED", rd["ZORIGINATED"]);
                                targetCmd.Parameters.AddWithValue("@ZREAD", rd["ZREAD"]);
                                double phone_callTime = Convert.ToDouble(rd.GetValue(9));
                                if (phone_callTime > 0)
                                {
                                    targetCmd.Parameters.AddWithValue("@ZDATE", phone_callTime);
                                }
                                else
                                {
                                    targetCmd.Parameters.AddWithValue("@ZDATE", System.DBNull.Value);
                                }

                                targetCmd.Parameters.AddWithValue("@ZDURATION", rd["ZDURATION"]);
                                targetCmd.Parameters.AddWithValue("@ZADDRESS", rd["ZADDRESS"]);
                                targetCmd.Parameters.AddWithValue("@ZDEVICE_ID", rd["ZDEVICE_ID"]);
                                targetCmd.Parameters.AddWithValue("@ZISO_COUNTRY_CODE", rd["ZISO_COUNTRY_CODE"]);
                                targetCmd.Parameters.AddWithValue("@ZNAME", rd["ZNAME"]);
                                targetCmd.Parameters.AddWithValue("@ZUNIQUE_ID", rd["ZUNIQUE_ID"]);
                                targetCmd.ExecuteNonQuery();
                            }
                        }
                        tsTran.Commit();
                    }
                }

                if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
                {
                    //Call中目前只有这一张表需要修复主键对应关系表，故将代码放在此处执行，如有其它表需要相关数据修复，应放在循环的外层执行。
                    #region update Z_PRIMARYKEY
                    targetCmd.CommandText = "SELECT Max(z_pk) FROM ZCALLRECORD";
                    // MAX(z_pk) gives the highest key now in `ZCALLRECORD`. Writing it to
                    // `Z_PRIMARYKEY.Z_MAX` for `CallRecord` means later key assignment continues
                    // past the copied rows.
                    object objMax = targetCmd.ExecuteScalar();
                    try
                    {
                        // On an empty table MAX returns NULL, and Convert.ToInt32 on that value
                        // throws. The catch below then logs it, and Z_MAX keeps its old value.
                        int count = Convert.ToInt32(objMax);
                        targetCmd.CommandText = "update Z_PRIMARYKEY set Z_MAX=@Z_MAX where Z_NAME=@Z_NAME";
                        targetCmd.Parameters.AddWithValue("@Z_MAX", count);
                        targetCmd.Parameters.AddWithValue("@Z_NAME", "CallRecord");
                        targetCmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // The error is only logged and not rethrown, so a failed key-table update
                        // does not stop the clone.
                        ToolsHelper.SysLog.LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), ToolsHelper.SysLog.LogMessager.LogMessageType.Error);
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// The contact database path is derived from the target call-history connection. Every
        /// `call` row whose address ends in the same last four characters as a contact's
        /// multi-value entry gets that contact's record id in its `id` column.
        /// </summary>
        void UpdateCallHistoryContact(SQLiteCommand targetCmd)
        {
            string targetConnectionString = targetCmd.Connection.ConnectionString;
            // This builds the contact database connection string by swapping the call-history file
            // name inside the target connection string. It only works when that name appears
            // there.
            string strContactConnectionString = targetConnectionString.Replace(OLD_CALLHISTORY_DB_NAME,CONTACT_DB_NAME);
            // The updates run inside one transaction. Any failure in either step is logged and
            // rolled back, and the exception is not rethrown, so the clone continues.
            using (SQLiteTransaction tsTran = targetCmd.Connection.BeginTransaction())
            {
                try
                {
                    //第一步：找出相匹配的联系人
                    using (SQLiteConnection contactConn = new SQLiteConnection(strContactConnectionString))
                    {
                        contactConn.Open();
                        using (SQLiteCommand contactCmd = new SQLiteCommand(contactConn))
                        {
                            // Matches are collected first and applied only after the reader is
                            // closed, because targetCmd cannot take another command text while its
                            // reader is still open.
                            Dictionary<int, int> callMatchDic = new Dictionary<int, int>();
                            targetCmd.CommandText = "select rowid,address from call";
                            using (SQLiteDataReader rd = targetCmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {                    
                                    string address = rd["address"] != System.DBNull.Value ? rd["address"].ToString() : "";
                                    // Addresses of four characters or fewer, and NULL addresses,
                                    // produce no suffix and are skipped. For example,
                                    // "13800138000" gives "8000", and the pattern becomes "%8000".
                                    string last4address = address.Length > 4 ? address.Substring(address.Length - 4, 4) : "";
                                    if (!string.IsNullOrEmpty(last4address))
                                    {
                                        contactCmd.CommandText = "select record_id from ABMultiValue where value like @pattern;";
                                        contactCmd.Parameters.Clear();
                                        // Parameters are cleared before each lookup so that only
                                        // this row's pattern is bound. The LIKE pattern anchors
                                        // the suffix to the end of the stored value.
                                        contactCmd.Parameters.AddWithValue("@pattern", "%" + last4address);
                                        using (SQLiteDataReader contactSqlReader = contactCmd.ExecuteReader())
                                        {
                                            // Only the first matching contact row is used. When
                                            // several contacts end in the same four characters,
                                            // the one SQLite returns first wins.
                                            if (contactSqlReader.Read())
                                            {
                                                object record_id = contactSqlReader["record_id"];
                                                callMatchDic.Add(Convert.ToInt32(rd["rowid"]), Convert.ToInt32(record_id));
                                            }
                                        }
                                    }
                                }
                            }

                            //第二步：更新匹配的记录
                            if (callMatchDic.Count > 0)
                            {
                                // Each matched rowid gets the contact record id written into
                                // `call.id`, replacing the -1 placeholder from the insert. Rows
                                // with no match keep -1.
                                foreach (var kv in callMatchDic)
                                {
                                    targetCmd.CommandText = "update call set id=@id where rowid=@rowid";
                                    targetCmd.Parameters.AddWithValue("@rowid", kv.Key);
                                    targetCmd.Parameters.AddWithValue("@id", kv.Value);
                                    targetCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    // The commit comes after the contact connection is closed, so every id update
                    // lands together.
                    tsTran.Commit();
                }
                catch (Exception ex)
                {
                    ToolsHelper.SysLog.LogMessager.WriteInfo("---Error---:Clone update callHistory error:update call contact id error.Error:" + ex.ToString());
                    // Rollback discards any `id` updates already made, and the error goes only to
                    // the log.
                    tsTran.Rollback();
                }
            }
        }
        #endregion
        #region Note
        /// <summary>
        /// success and failed are passed through by reference to the iOS8-layout note copy only.
        /// sIOSVersion and tIOSVersion here are class members, not the first-character locals of
        /// TransferCallTable, and they are parsed with System.Version.
        /// </summary>
        void TransferNoteDbTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion, string sourcePath, string targetPath,ref int success,ref int failed)
        {
            ToolsHelper.SysLog.LogMessager.WriteInfo("----Step----:Clone Transfer note DB");
            //For IOS9
            if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0") && new Version(tIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
            {
                // When both sides are at iOS9 or above, each note table is copied in turn, and
                // every routine shares the same pair of commands.
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        Transfer12NOTESTable(sourceCmd, targetCmd);
                        Transfer4PREVIEWIMAGESTable(sourceCmd, targetCmd);
                        TransferMETADATATable(sourceCmd, targetCmd);
                        TransferMODELCACHETable(sourceCmd, targetCmd);
                        TransferZICAUTHORTable(sourceCmd, targetCmd);
                        TransferZICCLOUDSTATETable(sourceCmd, targetCmd);
                        // This is the only table routine that also receives the source and target
                        // paths.
                        TransferZICCLOUDSYNCINGOBJECTTable(sourceCmd, targetCmd, sourcePath, targetPath);
                        TransferZICDDEVICETable(sourceCmd, targetCmd);
                        TransferZICGROUPTable(sourceCmd, targetCmd);
                        TransferZICLOCATIONTable(sourceCmd, targetCmd);
                        TransferZICNOTECHANGETable(sourceCmd, targetCmd);
                        TransferZICNOTEDATATable(sourceCmd, targetCmd);
                        TransferZICPERSONTable(sourceCmd, targetCmd);
                        TransferZICSEARCHINDEXTRANSACTIONTable(sourceCmd, targetCmd);
                        TransferZICSERVERCHANGETOKENTable(sourceCmd, targetCmd);
                        TransferZNEXTIDTable(sourceCmd, targetCmd);
                    }
                }
            }
            //For IOS8
            else if (new Version(sIOSVersion) < new Version(MIN_IOS9_VERSION + ".0") && new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))
            {
                // When both sides are below iOS9, the older note tables are copied in the order
                // listed, with minIosVersion passed to each routine.
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        TransferZNEXTID(sourceCmd, targetCmd, minIosVersion);
                        // The note copy is the step that updates the caller's success and failed
                        // counters.
                        TransferZNOTE(sourceCmd, targetCmd, minIosVersion,ref success,ref failed);
                        TransferZNOTEBODYTable(sourceCmd, targetCmd, minIosVersion);
                        TransferZNOTECHANGETable(sourceCmd, targetCmd, minIosVersion);
                    }
                }
            }
            else if (new Version(sIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0") && new Version(tIOSVersion) < new Version(MIN_IOS9_VERSION + ".0"))
            {
                // When the source is at iOS9 or above and the target is below, one routine
                // converts the newer note records into the older layout. A source below iOS9 with
                // a target at iOS9 or above matches no branch, and nothing is transferred.
                using (SQLiteCommand sourceCmd = new SQLiteCommand(sourceConn))
                {
                    using (SQLiteCommand targetCmd = new SQLiteCommand(targetConn))
                    {
                        TransferAbove9ToZNOTERecords(sourceCmd, targetCmd, minIosVersion);                        
                    }
                }
            }
        }
        #endregion

    }
}

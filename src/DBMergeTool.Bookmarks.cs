using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;

namespace BackupLibrary
{
    public partial class DBMergeTool
    {
        private static Dictionary<int, int> InsertBookmarkRecord(int item, SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIOSVersion)
        {
            int rowid = -1;
            Dictionary<int, int> updateRecordMap = new Dictionary<int, int>();
            string sourceSQLQueryIOS8 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status FROM bookmarks where id=@id";
            string sourceSQLQueryIOS6 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status FROM bookmarks where id=@id";
            string sourceSQLQueryIOS5 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, fetched_icon, icon, dav_generation FROM bookmarks where id=@id";

            //insert ios 7 & 8 & 9
            string targetSQLQueryIOS8 = @"insert into bookmarks( special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status )
                                        values( @special_id, @parent, @type, @title, @url, @num_children, @editable, @deletable, @hidden, 
                                        @hidden_ancestor_count, @order_index, @external_uuid, @read, @last_modified, @server_id, @sync_key, 
                                        @sync_data, @added, @deleted, @extra_attributes, @local_attributes, @fetched_icon, @icon, 
                                        @dav_generation, @locally_added, @archive_status, @syncable, @web_filter_status )";

            //insert ios 6
            string targetSQLQueryIOS6 = @"insert into bookmarks( special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status )
                                        values( @special_id, @parent, @type, @title, @url, @num_children, @editable, @deletable, @hidden, 
                                        @hidden_ancestor_count, @order_index, @external_uuid, @read, @last_modified, @server_id, @sync_key, 
                                        @sync_data, @added, @deleted, @extra_attributes, @local_attributes, @fetched_icon, @icon, 
                                        @dav_generation, @locally_added, @archive_status)";

            //insert ios 5
            string targetSQLQueryIOS5 = @"insert into bookmarks( special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes,fetched_icon, icon, dav_generation)
                                        values( @special_id, @parent, @type, @title, @url, @num_children, @editable, @deletable, @hidden, 
                                        @hidden_ancestor_count, @order_index, @external_uuid, @read, @last_modified, @server_id, @sync_key, 
                                        @sync_data, @added, @deleted, @extra_attributes, @fetched_icon, @icon, @dav_generation)";

            string queryBookmarksRecordsIOS8 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status FROM bookmarks";
            string queryBookmarksRecordsIOS6 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status FROM bookmarks";
            string queryBookmarksRecordsIOS5 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, fetched_icon, icon, dav_generation FROM bookmarks";

            #region set ios version command

            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = sourceSQLQueryIOS8;
                targetCmd.CommandText = targetSQLQueryIOS8;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = sourceSQLQueryIOS6;
                targetCmd.CommandText = targetSQLQueryIOS6;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = sourceSQLQueryIOS8;
                targetCmd.CommandText = targetSQLQueryIOS8;
            }
            if (minIOSVersion == MIN_IOS5_VERSION)
            {
                sourceCmd.CommandText = sourceSQLQueryIOS5;
                targetCmd.CommandText = targetSQLQueryIOS5;
            }

            #endregion

            #region judge title in root folder

            Dictionary<int, string> sourceFolderMap = new Dictionary<int, string>();
            Dictionary<int, string> targetFolderMap = new Dictionary<int, string>();
            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                sourceCmd.CommandText = queryBookmarksRecordsIOS8;
                targetCmd.CommandText = queryBookmarksRecordsIOS8;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                sourceCmd.CommandText = queryBookmarksRecordsIOS6;
                targetCmd.CommandText = queryBookmarksRecordsIOS6;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                sourceCmd.CommandText = queryBookmarksRecordsIOS8;
                targetCmd.CommandText = queryBookmarksRecordsIOS8;
            }
            if (minIOSVersion == MIN_IOS5_VERSION)
            {
                sourceCmd.CommandText = queryBookmarksRecordsIOS5;
                targetCmd.CommandText = queryBookmarksRecordsIOS5;
            }

            sourceCmd.CommandText += " where title not in('Root')";
            targetCmd.CommandText += " where title not in('Root')";

            using (SQLiteDataReader targetCmdReader = targetCmd.ExecuteReader())
            {
                while (targetCmdReader.Read())
                {
                    if (targetCmdReader["parent"] != DBNull.Value && System.Convert.ToInt32(targetCmdReader["type"])==1 && System.Convert.ToInt32(targetCmdReader["parent"])==0)
                    {
                        targetFolderMap.Add(Convert.ToInt32(targetCmdReader["id"]), targetCmdReader["title"].ToString());
                    }
                }
            }

            using (SQLiteDataReader cmdReader = sourceCmd.ExecuteReader())
            {
                while (cmdReader.Read())
                {
                    if (cmdReader["parent"] != DBNull.Value && System.Convert.ToInt32(cmdReader["type"])==1 && System.Convert.ToInt32(cmdReader["parent"])==0)
                    {
                        sourceFolderMap.Add(Convert.ToInt32(cmdReader["id"]), cmdReader["title"].ToString());
                    }
                }
            }

            #endregion
            {
                #region merge different title in two database

                Dictionary<int,int> itemUpdateMap=new Dictionary<int, int>();
                Dictionary<int, int> sourceTargetIDs = new Dictionary<int, int>();
                foreach (KeyValuePair<int, string> sourceFolder in sourceFolderMap)
                {
                    KeyValuePair<int, string> foundFolder = targetFolderMap.FirstOrDefault(w => w.Value == sourceFolder.Value);
                    if (foundFolder.Value != null)
                    {
                        itemUpdateMap.Add(sourceFolder.Key, foundFolder.Key);
                    }
                }
                string portion="";
                Dictionary<int, int> fUrlChildren = new Dictionary<int, int>();
                Dictionary<int, int> fUrlUpdate = new Dictionary<int, int>();
                if(itemUpdateMap.Count>0)
                {
                    Dictionary<int, int> sameUrlChildren=new Dictionary<int, int>();
                    sourceCmd.CommandText += " and parent={0}";
                    targetCmd.CommandText += " and parent={0}";
                    string sourceChildrenQuery = sourceCmd.CommandText;
                    string targetChildrenQuery = targetCmd.CommandText;
                    foreach (KeyValuePair<int, int> find in itemUpdateMap)
                    {
                        sourceCmd.CommandText = string.Format(sourceChildrenQuery, find.Key);
                        targetCmd.CommandText = string.Format(targetChildrenQuery, find.Value);
                        //fetch target record childrens
                        Dictionary<int, string> childrens = new Dictionary<int, string>();
                        using (SQLiteDataReader targetReader = targetCmd.ExecuteReader())
                        {
                            while (targetReader.Read())
                            {
                                childrens.Add(Convert.ToInt32(targetReader["id"]), targetReader["url"].ToString());
                            }
                        }

                        using (SQLiteDataReader updateItemReader = sourceCmd.ExecuteReader())
                        {
                            while (updateItemReader.Read())
                            {
                                string purl = updateItemReader["url"].ToString();
                                foreach (KeyValuePair<int, string> childItem in childrens)
                                {
                                    //find same url(string) and not in sameUrlChildren
                                    if (childItem.Value == purl && purl != "")
                                    {
                                        if (!sameUrlChildren.ContainsKey(Convert.ToInt32(updateItemReader["id"])))
                                        {
                                            sameUrlChildren.Add(Convert.ToInt32(updateItemReader["id"]), childItem.Key);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if(itemUpdateMap.Count>0)
                    {
                        foreach (int i in itemUpdateMap.Keys)
                        {
                            portion = portion + i;
                            portion = portion + ",";
                        }
                    }

                    if(sameUrlChildren.Count>0)
                    {
                        foreach(int i in sameUrlChildren.Keys)
                        {
                            portion=portion+i;
                            portion=portion+",";
                        }
                    }

                    if(portion!=null)
                        portion=portion.Substring(0,portion.LastIndexOf(","));
                    if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                    {
                        sourceCmd.CommandText = queryBookmarksRecordsIOS8;
                        targetCmd.CommandText = queryBookmarksRecordsIOS8;
                    }
                    if (minIOSVersion == MIN_IOS6_VERSION)
                    {
                        sourceCmd.CommandText = queryBookmarksRecordsIOS6;
                        targetCmd.CommandText = queryBookmarksRecordsIOS6;
                    }
                    if (minIOSVersion == MIN_IOS7_VERSION)
                    {
                        sourceCmd.CommandText = queryBookmarksRecordsIOS8;
                        targetCmd.CommandText = queryBookmarksRecordsIOS8;
                    }
                    if (minIOSVersion == MIN_IOS5_VERSION)
                    {
                        sourceCmd.CommandText = queryBookmarksRecordsIOS5;
                        targetCmd.CommandText = queryBookmarksRecordsIOS5;
                    }
                    sourceCmd.CommandText += " where title not in('Root')";
                    targetCmd.CommandText += " where title not in('Root')";
                    sourceCmd.CommandText += " and id not in({0})";
                    sourceCmd.CommandText = string.Format(sourceCmd.CommandText, portion);
                    int count=0;
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS8;
                            }
                            if (minIOSVersion == MIN_IOS6_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS6;
                            }
                            if (minIOSVersion == MIN_IOS7_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS8;
                            }
                            if (minIOSVersion == MIN_IOS5_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS5;
                            }
                            #region special process parent

                            targetCmd.Parameters.AddWithValue("@parent", reader["parent"]);
                            foreach (KeyValuePair<int, int> find in itemUpdateMap)
                            {
                                if (find.Key == Convert.ToInt32(reader["parent"]))
                                {

                                    targetCmd.Parameters.AddWithValue("@parent", find.Value);
                                    count++;
                                    fUrlUpdate.Add(count, find.Value);
                                    break;
                                }
                            }

                            #endregion

                            targetCmd.Parameters.AddWithValue("@special_id", reader["special_id"]);
                            targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                            targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                            targetCmd.Parameters.AddWithValue("@url", reader["url"]);
                            targetCmd.Parameters.AddWithValue("@num_children", reader["num_children"]);
                            targetCmd.Parameters.AddWithValue("@editable", reader["editable"]);
                            targetCmd.Parameters.AddWithValue("@deletable", reader["deletable"]);
                            targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                            targetCmd.Parameters.AddWithValue("@hidden_ancestor_count", reader["hidden_ancestor_count"]);
                            targetCmd.Parameters.AddWithValue("@order_index", reader["order_index"]);
                            targetCmd.Parameters.AddWithValue("@external_uuid", reader["external_uuid"]);
                            targetCmd.Parameters.AddWithValue("@read", reader["read"]);
                            targetCmd.Parameters.AddWithValue("@last_modified",
                                reader.GetValue(14) == DBNull.Value ? reader.GetValue(14) : reader.GetDouble(14));
                            targetCmd.Parameters.AddWithValue("@server_id", reader["server_id"]);
                            targetCmd.Parameters.AddWithValue("@sync_key", reader["sync_key"]);
                            targetCmd.Parameters.AddWithValue("@sync_data", reader["sync_data"]);
                            targetCmd.Parameters.AddWithValue("@added", reader["added"]);
                            targetCmd.Parameters.AddWithValue("@deleted", reader["deleted"]);
                            targetCmd.Parameters.AddWithValue("@extra_attributes", reader["extra_attributes"]);
                            if (minIOSVersion != MIN_IOS5_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@local_attributes", reader["local_attributes"]);
                            }
                            targetCmd.Parameters.AddWithValue("@fetched_icon", reader["fetched_icon"]);
                            targetCmd.Parameters.AddWithValue("@icon", reader["icon"]);
                            targetCmd.Parameters.AddWithValue("@dav_generation", reader["dav_generation"]);
                            if (minIOSVersion != MIN_IOS5_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@locally_added", reader["locally_added"]);
                                targetCmd.Parameters.AddWithValue("@archive_status", reader["archive_status"]);
                            }
                            if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@syncable", reader["syncable"]);
                                targetCmd.Parameters.AddWithValue("@web_filter_status", reader["web_filter_status"]);
                            }
                            targetCmd.ExecuteNonQuery();
                            targetCmd.CommandText = "select id from bookmarks where external_uuid=@external_uuid";
                            targetCmd.Parameters.AddWithValue("@external_uuid", reader["external_uuid"]);
                            object tmpRowId = targetCmd.ExecuteScalar();
                            if (tmpRowId != DBNull.Value)
                            {
                                rowid = Convert.ToInt32(tmpRowId);
                                sourceTargetIDs[Convert.ToInt32(reader["id"])] = rowid;
                            }
                            #region 过滤source重复的foldder id
                            if (Convert.ToInt32(reader["type"]) == 1 && !fUrlChildren.ContainsKey(Convert.ToInt32(reader["id"])))
                            {
                                fUrlChildren.Add(Convert.ToInt32(reader["id"]), rowid);
                            }
                            #endregion
                            if (!updateRecordMap.ContainsKey(rowid))
                                updateRecordMap.Add(rowid, Convert.ToInt32(reader["parent"]));
                        }
                    }
                    foreach (KeyValuePair<int, int> update in fUrlUpdate)
                    {
                        targetCmd.CommandText = "update bookmarks set num_children=(select count(id) from bookmarks where parent=@id) where id=@id";
                        targetCmd.Parameters.AddWithValue("@id", update.Value);
                        targetCmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    using (SQLiteDataReader reader = sourceCmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS8;
                            }
                            if (minIOSVersion == MIN_IOS6_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS6;
                            }
                            if (minIOSVersion == MIN_IOS7_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS8;
                            }
                            if (minIOSVersion == MIN_IOS5_VERSION)
                            {
                                targetCmd.CommandText = targetSQLQueryIOS5;
                            }
                            targetCmd.Parameters.AddWithValue("@special_id", reader["special_id"]);
                            targetCmd.Parameters.AddWithValue("@parent", reader["parent"]);
                            targetCmd.Parameters.AddWithValue("@type", reader["type"]);
                            targetCmd.Parameters.AddWithValue("@title", reader["title"]);
                            targetCmd.Parameters.AddWithValue("@url", reader["url"]);
                            targetCmd.Parameters.AddWithValue("@num_children", reader["num_children"]);
                            targetCmd.Parameters.AddWithValue("@editable", reader["editable"]);
                            targetCmd.Parameters.AddWithValue("@deletable", reader["deletable"]);
                            targetCmd.Parameters.AddWithValue("@hidden", reader["hidden"]);
                            targetCmd.Parameters.AddWithValue("@hidden_ancestor_count", reader["hidden_ancestor_count"]);
                            targetCmd.Parameters.AddWithValue("@order_index", reader["order_index"]);
                            targetCmd.Parameters.AddWithValue("@external_uuid", reader["external_uuid"]);
                            targetCmd.Parameters.AddWithValue("@read", reader["read"]);
                            targetCmd.Parameters.AddWithValue("@last_modified",
                                reader.GetValue(14) == DBNull.Value ? reader.GetValue(14) : reader.GetDouble(14));
                            targetCmd.Parameters.AddWithValue("@server_id", reader["server_id"]);
                            targetCmd.Parameters.AddWithValue("@sync_key", reader["sync_key"]);
                            targetCmd.Parameters.AddWithValue("@sync_data", reader["sync_data"]);
                            targetCmd.Parameters.AddWithValue("@added", reader["added"]);
                            targetCmd.Parameters.AddWithValue("@deleted", reader["deleted"]);
                            targetCmd.Parameters.AddWithValue("@extra_attributes", reader["extra_attributes"]);
                            if (minIOSVersion != MIN_IOS5_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@local_attributes", reader["local_attributes"]);
                            }
                            targetCmd.Parameters.AddWithValue("@fetched_icon", reader["fetched_icon"]);
                            targetCmd.Parameters.AddWithValue("@icon", reader["icon"]);
                            targetCmd.Parameters.AddWithValue("@dav_generation", reader["dav_generation"]);
                            if (minIOSVersion != MIN_IOS5_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@locally_added", reader["locally_added"]);
                                targetCmd.Parameters.AddWithValue("@archive_status", reader["archive_status"]);
                            }
                            if (minIOSVersion == MIN_IOS7_VERSION || minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
                            {
                                targetCmd.Parameters.AddWithValue("@syncable", reader["syncable"]);
                                targetCmd.Parameters.AddWithValue("@web_filter_status", reader["web_filter_status"]);
                            }
                            targetCmd.ExecuteNonQuery();
                            targetCmd.CommandText = "select id from bookmarks where external_uuid=@external_uuid";
                            targetCmd.Parameters.AddWithValue("@external_uuid", reader["external_uuid"]);
                            object tmpRowId = targetCmd.ExecuteScalar();
                            if (tmpRowId != DBNull.Value)
                            {
                                rowid = Convert.ToInt32(tmpRowId);
                                sourceTargetIDs[Convert.ToInt32(reader["id"])] = rowid;
                            }
                            if (Convert.ToInt32(reader["type"]) == 1)
                            {
                                fUrlChildren.Add(Convert.ToInt32(reader["id"]), rowid);
                            }
                            updateRecordMap.Add(rowid, Convert.ToInt32(reader["parent"]));
                        }
                    }
                }
                foreach (KeyValuePair<int, int> ids in sourceTargetIDs)
                {
                    InsertBookmarkTitleWordsRecord(ids.Key, ids.Value, sourceCmd, targetCmd, minIOSVersion);
                }
                if(fUrlChildren.Count>0)
                {
                    foreach (KeyValuePair<int, int> record in updateRecordMap)
                    {
                        KeyValuePair<int, int> itemid = fUrlChildren.FirstOrDefault(i => i.Key == record.Value);
                        if (itemid.Key != 0)
                        {
                            targetCmd.CommandText = "update bookmarks set parent=@newID where id=@id";
                            targetCmd.Parameters.AddWithValue("@newID", itemid.Value);
                            targetCmd.Parameters.AddWithValue("@id", record.Key);
                            targetCmd.ExecuteNonQuery();
                        }
                    }
                }
                #endregion
            }
            return updateRecordMap;
        }

        private static bool CompareBookmarksTitle(string sourceTitle, SQLiteCommand targetCmd, string minIOSVersion, out int rowId)
        {
            rowId = -1;
            string queryBookmarksRecordsIOS8 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status, syncable, web_filter_status FROM bookmarks";
            string queryBookmarksRecordsIOS6 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, local_attributes, fetched_icon, icon, dav_generation, locally_added, archive_status FROM bookmarks";
            string queryBookmarksRecordsIOS5 = "SELECT id, special_id, parent, type, title, url, num_children, editable, deletable, hidden, hidden_ancestor_count, order_index, external_uuid, read, last_modified, server_id, sync_key, sync_data, added, deleted, extra_attributes, fetched_icon, icon, dav_generation FROM bookmarks";
            
            bool isFind=false;
            if (minIOSVersion == MIN_IOS8_VERSION || minIOSVersion == MIN_IOS9_VERSION)
            {
                targetCmd.CommandText = queryBookmarksRecordsIOS8;
            }
            if (minIOSVersion == MIN_IOS6_VERSION)
            {
                targetCmd.CommandText = queryBookmarksRecordsIOS6;
            }
            if (minIOSVersion == MIN_IOS7_VERSION)
            {
                targetCmd.CommandText = queryBookmarksRecordsIOS8;
            }
            if (minIOSVersion == MIN_IOS5_VERSION)
            {
                targetCmd.CommandText = queryBookmarksRecordsIOS5;
            }
            targetCmd.CommandText += " where title not in('Root')";

            using (SQLiteDataReader targetCmdReader = targetCmd.ExecuteReader())
            {
                while (targetCmdReader.Read())
                {
                    string targetTitle = targetCmdReader["title"].ToString();
                    if (targetTitle != sourceTitle)
                    {
                        isFind = false;
                        continue;
                    }
                    else
                    {
                        isFind = true;
                        rowId = Convert.ToInt32(targetCmdReader["id"]);
                        break;
                    }
                }
            }

            return isFind;
        }
    }
}

/*
 * Clones iOS backup data between a source and a target backup folder. CopyDBWhileCloneData picks a
 * direction from the two iOS versions and calls TransferDbData once per database kind.
 * TransferDbData maps each kind to a file in both folders, opens both with SQLite, hands them to a
 * per-kind table copier, then updates the target's manifest record for that file. When the source
 * version is higher, unselected databases are copied from the target backup into the source
 * backup; otherwise selected databases go from source to target. FilterRestoreAppRecord prunes app
 * records and their files from a backup manifest, and the folder_ancestors copier clears a target
 * table and refills it from the source inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SQLite;
using calriVioHelper;
using ToolsHelper;
using ToolsHelper.SysLog;
using BackupLibrary;

namespace BackupLibrary
{
	public partial class DBCloneTool
	{
		/// <summary>
		/// Backup file names of the databases, used both to build paths under each backup folder
		/// and as the manifest key passed to UpdateTargetBackupItemMBDBFile.
		/// </summary>
		const string MESSAGE_DB_NAME = "3d0d7e5fb2ce288813306e4d4636395e047a3d28";
		const string CONTACT_DB_NAME = "31bb7ba8914766d4ba40d6dfb6113c8b614be442";
		const string CONTACT_HEADER_DB_NAME = "cd6702cea29fe89cf280a76794405adb17f9a0ee";
		const string NOTE_DB_NAME = "ca3bc056d4da0bbf88b5fb3be254f3b7147e639c";
		const string NEW_NOTE_DB_NAME = "4f98687d8ab0d6d1a371110e6b7300f6e465bef2";
		const string OLD_CALLHISTORY_DB_NAME = "2b2b0084a1bc3a5ac8c27afdf14afb42c61a19ca";
		const string NEW_CALLHISTORY_DB_NAME = "5a4935c78a5255723f707230a451d79c540d2741";
		const string CALENDAR_DB_NAME = "2041457d5fe04d39d0ab481178355df6781e6858";
		const string VOICEMAIL_DB_NAME = "992df473bbb9e132f4b3b6e4d33f72171e97bc7a";
		const string BOOKMARK_DB_NAME = "d1f062e2da26192a6625d968274bfda8d07821e4";
		const string CAMERAROLL_NAME = "12b144c0bd44f2b3dffd9186d3f9c05b917cee25";
		const string KVS_DB_NAME = "af0a461cff85322d0c029fedc42e7841ecbd5b9f";
		const string ACCOUNTS3_DB_NAME = "943624fd13e27b800cc6d9ce1100c22356ee365c";
		const string ITUNESSTORE2_DB_NAME = "9143d986a77ab8cf5878e4e9ac80627477eb6674";

		const string PREFERENCES_PLIST_NAME = "8218978e4ab0a48035bb92653145a6be872ea858";
		const string MOBILEGESTALT_PLIST_NAME = "13fcec800c483aa9cc21b0f0e731757ac0f2dea9";
		const string PROBE_PLIST_NAME = "cab0fbe1d07b5a8af69c5c7488a883550d95fb05";
		const string ACCOUNTSEXIST_PLIST_NAME = "b9bbf00a7585f7118bb06be0ce521fe3be3d7a76";
		const string WIFI_PLIST_NAME = "ade0340f576ee14793c607073bd7e8e409af07a8";
		const string OSTHERMALSTATUS_PLIST_NAME = "b5b73da26a6d2e9b8d702a31478ce35802e8985d";

		/// <summary>
		/// Major-version thresholds; TransferDbData appends ".0" to build a System.Version, so "9"
		/// becomes 9.0 and a device version such as "9.0.1" compares as at least 9.0.
		/// </summary>
		const string MIN_IOS9_VERSION = "9";
		const string MIN_IOS8_VERSION = "8";
		const string MIN_IOS7_VERSION = "7";
		const string MIN_IOS6_VERSION = "6";
		const string MIN_IOS5_VERSION = "5";

		/// <summary>
		/// Static, so they are shared by every instance and hold the versions from the most recent
		/// TransferDbData call.
		/// </summary>
		static String sIOSVersion;
		static String tIOSVersion;

		public delegate void MessageNotificationHandler(BackupDataBaseEnum cloneEnum);
		public delegate void CloneDataResultHandler(BackupDataBaseEnum cloneEnum, bool isSuccess);

		/// <summary>
		/// Raised only in the higher-to-lower path, once per unselected database and before it is
		/// copied.
		/// </summary>
		public event MessageNotificationHandler MessageNotificationEvent;
		/// <summary>
		/// Raised only in the lower-or-equal path, after each selected database, with
		/// TransferDbData's success flag.
		/// </summary>
		public event CloneDataResultHandler CloneDataResultEvent;

		/// <summary>
		/// clone transferred data include backupitem record and database
		/// </summary>
		public void CopyDBWhileCloneData(CloneBaseModel cloneBaseModel)
		{
			// Candidate databases for the higher-to-lower path; VoiceMail and CameraRoll are never
			// candidates, and CallHistory is added only when both devices are iPhones.
			List<BackupDataBaseEnum> remainCloneDbList = new List<BackupDataBaseEnum>();
			remainCloneDbList.Add(BackupDataBaseEnum.Bookmarks);
			remainCloneDbList.Add(BackupDataBaseEnum.Calendar);
			remainCloneDbList.Add(BackupDataBaseEnum.Contacts);
			if (cloneBaseModel.IsBothIphone)
			{
				remainCloneDbList.Add(BackupDataBaseEnum.CallHistory);
			}
			remainCloneDbList.Add(BackupDataBaseEnum.Message);
			remainCloneDbList.Add(BackupDataBaseEnum.Notes);
			remainCloneDbList.Add(BackupDataBaseEnum.KVS);
			remainCloneDbList.Add(BackupDataBaseEnum.Itunesstore2);
			remainCloneDbList.Add(BackupDataBaseEnum.Accounts3);

			// Candidates the user did not select, e.g. with Contacts and Notes selected,
			// Bookmarks, Calendar, Message and the rest land here.
			List<BackupDataBaseEnum> cloneRemoveDbList = new List<BackupDataBaseEnum>();
			foreach (BackupDataBaseEnum dbe in remainCloneDbList)
			{
				if (!cloneBaseModel.SelectedBackupDBs.Contains(dbe))
				{
					cloneRemoveDbList.Add(dbe);
				}
			}
			LogMessager.WriteInfo("-----------------start clone device database and system files-----------------------");
			LogMessager.WriteInfo("source version:" + cloneBaseModel.SourceIOSVersion + " target version:" + cloneBaseModel.TargetIOSVersion);

			// A null result means the versions could not be compared; the method logs and returns
			// before any database is touched.
			bool? isHigherToLower = Utils.CheckCloneIsHighToLow(cloneBaseModel.SourceIOSVersion, cloneBaseModel.TargetIOSVersion);
			if (!isHigherToLower.HasValue)
			{
				LogMessager.WriteInfo("Read Device iOS Version Error.");
				return;
			}
			int iSrc = Convert.ToInt32(cloneBaseModel.SourceIOSVersion.Substring(0, 1));
			int iTarg = Convert.ToInt32(cloneBaseModel.TargetIOSVersion.Substring(0, 1));

			//从同类型设备转换到低版本设备
			//高版本-------->低版本
			if (isHigherToLower.Value)
			{
				// Paths and versions are passed in swapped order, so for each unselected database
				// the target backup's copy is written into the source backup; the success flag is
				// not used here.
				foreach (BackupDataBaseEnum bdbe in cloneRemoveDbList)
				{
					if (MessageNotificationEvent != null)
						MessageNotificationEvent(bdbe);
					TransferDbData(cloneBaseModel.TargetBackupPath, cloneBaseModel.SourceBackupPath, cloneBaseModel.TargetIOSVersion, cloneBaseModel.SourceIOSVersion, bdbe);
				}

				//首先判断是否转移，若不转移则复制目标机备份数据
				int indexOfCameraRoll = cloneBaseModel.SelectedBackupDBs.IndexOf(BackupDataBaseEnum.CameraRoll);
				// When CameraRoll was not selected, camera roll data is still handled with
				// direction flag 0 and the flag false.
				if (indexOfCameraRoll < 0)
				{
					UpdateCameraRollBackupData(cloneBaseModel.SourceBackupPath, cloneBaseModel.TargetBackupPath, 0, false);
				}
			}
			else//从低版本或者相同版本设备转移到高版本设备
			{
				// Only the selected databases are copied, source to target, and each outcome is
				// reported through CloneDataResultEvent.
				foreach (BackupDataBaseEnum bdbe in cloneBaseModel.SelectedBackupDBs)
				{
					bool result = TransferDbData(cloneBaseModel.SourceBackupPath, cloneBaseModel.TargetBackupPath, cloneBaseModel.SourceIOSVersion, cloneBaseModel.TargetIOSVersion, bdbe);

					if (CloneDataResultEvent != null)
						CloneDataResultEvent(bdbe, result);
				}

				// Runs once after every selected database has been attempted, whatever the
				// individual results were.
				UpdateDeviceSystemRecord(cloneBaseModel.TargetBackupPath, cloneBaseModel.SourceBackupPath, cloneBaseModel.SourceDeviceName);
			}
			LogMessager.WriteInfo("-----------------end clone device database and system files-----------------------");
		}
		/// <summary>
		/// 相同类型和不同类型之间的克隆数据库
		/// </summary>
		/// <param name="sourceBackupPath"></param>
		/// <param name="targetBackupPath"></param>
		/// <param name="sourceIOSVersion"></param>
		/// <param name="targetIOSVersion"></param>
		/// <param name="backupDb"></param>
		/// <returns></returns>
		private bool TransferDbData(string sourceBackupPath, string targetBackupPath, string sourceIOSVersion, string targetIOSVersion, BackupDataBaseEnum backupDb)
		{
			// Stays true unless one of the caught exceptions below occurs; a failure while opening
			// a connection is not caught here and propagates to the caller.
			bool cloneRet = true;
			LogMessager.WriteInfo("-----Step-----:Clone migrate DB" + backupDb.ToString());
			string minIosVersion = "";
			string sourceDbFile = "";
			string targetDbFile = "";
			string targetDbKey = "";
			sIOSVersion = sourceIOSVersion;
			tIOSVersion = targetIOSVersion;
			// Only the first character is parsed, e.g. "8.4" gives 8; Convert.ToInt32 throws
			// FormatException if that character is not a digit.
			int iSrc = Convert.ToInt32(sourceIOSVersion.Substring(0, 1));
			int iTarg = Convert.ToInt32(targetIOSVersion.Substring(0, 1));

			//比较源和目的的版本。克隆是取版本低的。
			if (iSrc < iTarg)
			{
				minIosVersion = sourceIOSVersion.Substring(0, 1);
			}
			else
			{
				minIosVersion = targetIOSVersion.Substring(0, 1);
			}
			LogMessager.WriteInfo("MinIosVersion:" + minIosVersion);
			// Resolves each kind to the source file, target file and the manifest key used at the
			// end of this method.
			switch (backupDb)
			{
				case BackupDataBaseEnum.Message:
					sourceDbFile = Path.Combine(sourceBackupPath, MESSAGE_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, MESSAGE_DB_NAME);
					targetDbKey = MESSAGE_DB_NAME;
					break;
				case BackupDataBaseEnum.Contacts:
					sourceDbFile = Path.Combine(sourceBackupPath, CONTACT_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, CONTACT_DB_NAME);
					targetDbKey = CONTACT_DB_NAME;
					break;
				case BackupDataBaseEnum.Notes:
					// Source and target files are picked independently, so a 9.x source can feed
					// an 8.x target's older notes file; targetDbKey always ends up as the target's
					// file name because the second branch overwrites it.
					if (new Version(sourceIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
					{
						sourceDbFile = Path.Combine(sourceBackupPath, NEW_NOTE_DB_NAME);
						targetDbKey = NEW_NOTE_DB_NAME;
					}
					else
					{
						sourceDbFile = Path.Combine(sourceBackupPath, NOTE_DB_NAME);
						targetDbKey = NOTE_DB_NAME;
					}
					if (new Version(targetIOSVersion) >= new Version(MIN_IOS9_VERSION + ".0"))
					{
						targetDbFile = Path.Combine(targetBackupPath, NEW_NOTE_DB_NAME);
						targetDbKey = NEW_NOTE_DB_NAME;
					}
					else
					{
						targetDbFile = Path.Combine(targetBackupPath, NOTE_DB_NAME);
						targetDbKey = NOTE_DB_NAME;
					}
					break;
				case BackupDataBaseEnum.CallHistory:
					// Same split as Notes with an 8.0 threshold: a 7.x source reads the old
					// call-history file while an 8.x target writes the new one.
					if (new Version(sourceIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
					{
						sourceDbFile = Path.Combine(sourceBackupPath, NEW_CALLHISTORY_DB_NAME);
						targetDbKey = NEW_CALLHISTORY_DB_NAME;
					}
					else
					{
						sourceDbFile = Path.Combine(sourceBackupPath, OLD_CALLHISTORY_DB_NAME);
						targetDbKey = OLD_CALLHISTORY_DB_NAME;
					}
					if (new Version(targetIOSVersion) >= new Version(MIN_IOS8_VERSION + ".0"))
					{
						targetDbFile = Path.Combine(targetBackupPath, NEW_CALLHISTORY_DB_NAME);
						targetDbKey = NEW_CALLHISTORY_DB_NAME;
					}
					else
					{
						targetDbFile = Path.Combine(targetBackupPath, OLD_CALLHISTORY_DB_NAME);
						targetDbKey = OLD_CALLHISTORY_DB_NAME;
					}
					break;
				case BackupDataBaseEnum.Calendar:
					sourceDbFile = Path.Combine(sourceBackupPath, CALENDAR_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, CALENDAR_DB_NAME);
					targetDbKey = CALENDAR_DB_NAME;
					break;
				case BackupDataBaseEnum.VoiceMail:
					sourceDbFile = Path.Combine(sourceBackupPath, VOICEMAIL_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, VOICEMAIL_DB_NAME);
					targetDbKey = VOICEMAIL_DB_NAME;
					break;
				case BackupDataBaseEnum.Bookmarks:
					sourceDbFile = Path.Combine(sourceBackupPath, BOOKMARK_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, BOOKMARK_DB_NAME);
					targetDbKey = BOOKMARK_DB_NAME;
					break;
				case BackupDataBaseEnum.KVS:
					sourceDbFile = Path.Combine(sourceBackupPath, KVS_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, KVS_DB_NAME);
					targetDbKey = KVS_DB_NAME;
					break;
				case BackupDataBaseEnum.Itunesstore2:
					sourceDbFile = Path.Combine(sourceBackupPath, ITUNESSTORE2_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, ITUNESSTORE2_DB_NAME);
					targetDbKey = ITUNESSTORE2_DB_NAME;
					break;
				case BackupDataBaseEnum.Accounts3:
					sourceDbFile = Path.Combine(sourceBackupPath, ACCOUNTS3_DB_NAME);
					targetDbFile = Path.Combine(targetBackupPath, ACCOUNTS3_DB_NAME);
					targetDbKey = ACCOUNTS3_DB_NAME;
					break;
				// Kinds with no case, including CameraRoll, leave the file paths empty.
				default: break;
			}
			string sourceConnString = "";
			string targetConnString = "";
			// CameraRoll has no database of its own here; it is handled further down without
			// SQLite.
			if (backupDb != BackupDataBaseEnum.CameraRoll)
			{
				// Foreign key enforcement is off on both connections, so rows can be inserted and
				// tables cleared without constraint checks on references.
				sourceConnString = "Data Source=" + sourceDbFile + ";Version=3;Foreign Keys=False;";
				targetConnString = "Data Source=" + targetDbFile + ";Version=3;Foreign Keys=False;";
				LogMessager.WriteInfo("source connstr:" + sourceConnString);
				LogMessager.WriteInfo("target connstr:" + targetConnString);
				// Both connections stay open for the whole copy and are disposed once the copier
				// returns or throws.
				using (SQLiteConnection sourceConn = new SQLiteConnection(sourceConnString))
				{
					sourceConn.Open();

					using (SQLiteConnection targetConn = new SQLiteConnection(targetConnString))
					{
						targetConn.Open();
						// Passed by ref to the Message, Contacts and Notes copiers; their values
						// are not read after the switch.
						int totalAppCount = 0;
						int appFolderSize = 0;
						switch (backupDb)
						{
							case BackupDataBaseEnum.Message:
								// Each copier's exception is caught, logged and turned into a
								// false result so the caller's loop continues with the next
								// database.
								try
								{
									TransferMessageDbTables(sourceConn, targetConn, minIosVersion, sourceBackupPath, targetBackupPath, ref totalAppCount, ref appFolderSize);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Message DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Contacts:
								try
								{
									TransferContactDbTables(sourceConn, targetConn, minIosVersion, ref totalAppCount, ref appFolderSize);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Contact DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Notes:
								try
								{
									TransferNoteDbTables(sourceConn, targetConn, minIosVersion, sourceBackupPath, targetBackupPath, ref totalAppCount, ref appFolderSize);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Note DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.CallHistory:
								try
								{
									TransferCallHistoryTables(sourceConn, targetConn, minIosVersion, sourceIOSVersion, targetIOSVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer CallHistory DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Calendar:
								try
								{
									TransferCalendarTables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Calendar DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.VoiceMail:
								try
								{
									TransferVoiceMailTables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer VoiceMail DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Bookmarks:
								try
								{
									TransferBookmarkDbTables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Bookmark DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.KVS:
								try
								{
									TransferKVSTables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer KVS DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Itunesstore2:
								try
								{
									TransferiTunesstored2Tables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Itunesstore2 DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							case BackupDataBaseEnum.Accounts3:
								try
								{
									TransferAccount3Tables(sourceConn, targetConn, minIosVersion);
								}
								catch (Exception ex)
								{
									cloneRet = false;
									LogMessager.WriteInfo("-----Error-----:Clone transfer Accounts3 DB ex:" + ex.StackTrace.ToString() + ex.Message);
								}
								break;
							default: break;
						}
					}
				}
			}
			//contact header db
			if (backupDb == BackupDataBaseEnum.Contacts)
			{
				sourceDbFile = Path.Combine(sourceBackupPath, CONTACT_HEADER_DB_NAME);
				targetDbFile = Path.Combine(targetBackupPath, CONTACT_HEADER_DB_NAME);
				sourceConnString = "Data Source=" + sourceDbFile + ";Version=3;Foreign Keys=False;";
				targetConnString = "Data Source=" + targetDbFile + ";Version=3;Foreign Keys=False;";
				try
				{
					using (SQLiteConnection sourceConn = new SQLiteConnection(sourceConnString))
					{
						sourceConn.Open();
						using (SQLiteConnection targetConn = new SQLiteConnection(targetConnString))
						{
							targetConn.Open();
							TransferContactHeaderTables(sourceConn, targetConn, minIosVersion);
						}
					}
				}
				catch (Exception ex)
				{
					cloneRet = false;
					LogMessager.WriteInfo("-----Error-----:Clone transfer Accounts3 DB ex:" + ex.StackTrace.ToString() + ex.Message);
				}
				// The header file's manifest record is updated even when the header copy failed.
				UpdateTargetBackupItemMBDBFile(targetBackupPath, CONTACT_HEADER_DB_NAME);
			}
			//camera roll data
			bool isupdateManifestdb = true;
			// Camera roll data is moved by UpdateCameraRollBackupData instead of table copying.
			if (backupDb == BackupDataBaseEnum.CameraRoll)
			{
				targetDbKey = MESSAGE_DB_NAME;
				//if src version is high , is needed to transfer photos from target device backup
				try
				{
					//0--src -> target,1---target -> src
					int isSrc2Target = 0;
					// Direction flag: 0 when the source major is lower, with paths in
					// source-then-target order; otherwise the paths are swapped and the flag is 1
					// for equal majors or 2 when the source is higher, e.g. source 9, target 8
					// gives 2.
					if (iSrc < iTarg)
					{
						isSrc2Target = 0;
						UpdateCameraRollBackupData(sourceBackupPath, targetBackupPath, isSrc2Target, true);
					}
					else
					{
						isSrc2Target = iSrc == iTarg ? 1 : 2;
						UpdateCameraRollBackupData(targetBackupPath, sourceBackupPath, isSrc2Target, true);
					}
				}
				catch (Exception ex)
				{
					cloneRet = false;
					LogMessager.WriteInfo("-----Error-----:Clone transfer Accounts3 DB ex:" + ex.StackTrace.ToString() + ex.Message);
				}
				// Camera roll skips the manifest update at the end of this method.
				isupdateManifestdb = false;
			}

			// For Contacts this updates the main contacts file's record, the header's having been
			// done above.
			if (isupdateManifestdb) UpdateTargetBackupItemMBDBFile(targetBackupPath, targetDbKey);
			return cloneRet;
		}
		/// <summary>
		/// find untransfer app domain
		/// </summary>
		/// <param name="sourceBackupPath"></param>
		/// <param name="appKeys"></param>
		private void FilterRestoreAppRecord(string sourceBackupPath, List<string> appKeys)
		{
			// Each guard logs and returns without changing any file when there is nothing to
			// filter.
			if (appKeys == null || appKeys.Count == 0)
			{
				LogMessager.WriteInfo("target device does not exist apps.");
				return;
			}
			List<MBFileRecord> manifestMbdbRecords = mbdb.ReadMBDB(sourceBackupPath);
			if (manifestMbdbRecords == null || manifestMbdbRecords.Count == 0)
			{
				LogMessager.WriteInfo("read source manifest file failed!");
				return;
			}

			// This list serves only as a check that the backup has any app domain outside
			// AppDomain-com.apple; the grouping below uses all records.
			List<MBFileRecord> appDomainRecord = manifestMbdbRecords.FindAll(t => t.Domain.Contains("AppDomain-") && !t.Domain.Contains("AppDomain-com.apple"));
			if (appDomainRecord == null || appDomainRecord.Count == 0)
			{
				LogMessager.WriteInfo("restore device does not exist appdomain record.");
				return;
			}
			List<string> filterAppKeyList = new List<string>();
			// Each domain group contributes the first app key it contains, so one key can be
			// collected more than once if several domains contain it.
			var appGroups = manifestMbdbRecords.GroupBy(t => t.Domain);
			foreach (var item in appGroups)
			{
				string appKey = appKeys.Find(a => item.Key.Contains(a));
				if (!string.IsNullOrEmpty(appKey))
				{
					filterAppKeyList.Add(appKey);
				}
			}
			if (filterAppKeyList.Count == 0)
			{
				LogMessager.WriteInfo("not find filter app info.");
				return;
			}
			foreach (var item in filterAppKeyList)
			{
				// Removal needs an exact domain match, e.g. key "AppDomain-a.b" is collected for
				// domain "AppDomain-a.b.c" via Contains but removes only records whose domain is
				// exactly "AppDomain-a.b".
				List<MBFileRecord> removeRecords = manifestMbdbRecords.FindAll(s => s.Domain == item);
				if (removeRecords != null && removeRecords.Count > 0)
				{
					for (int i = 0; i < removeRecords.Count; i++)
					{
						// A record's key is its file name inside the backup folder; the file is
						// deleted if present and the record is dropped from the in-memory list
						// either way.
						string filePath = Path.Combine(sourceBackupPath, removeRecords[i].key);
						if (File.Exists(filePath))
						{
							File.Delete(filePath);
						}
						//remove item
						manifestMbdbRecords.Remove(removeRecords[i]);
					}
				}
			}

			// The manifest is rewritten from the records that remain.
			WriteNewBackupItemMbdbFiles(manifestMbdbRecords, sourceBackupPath);
		}
		/// <summary>
		/// 移动Bookmark相关的DB表
		/// </summary>
		/// <param name="sourceConn"></param>
		/// <param name="targetConn"></param>
		/// <param name="minIosVersion"></param>
		private void TransferBookmarkDbTables(SQLiteConnection sourceConn, SQLiteConnection targetConn, string minIosVersion)
		{
			LogMessager.WriteInfo("----Step----:Clone Transfer Bookmark DB");
			// One command per connection is shared by the three table copies, which run in this
			// order and each set their own CommandText.
			using (SQLiteCommand srcCommand = new SQLiteCommand(sourceConn))
			{
				using (SQLiteCommand targetCommand = new SQLiteCommand(targetConn))
				{
					TransferBookmarksTable(srcCommand, targetCommand, minIosVersion);
					TransferFolderAncestorsTable(srcCommand, targetCommand, minIosVersion);
					TransferBookmark_title_wordsTable(srcCommand, targetCommand, minIosVersion);
				}
			}
		}
		/// <summary>
		/// empty the table of the target
		/// </summary>
		private void ClearTable(SQLiteCommand targetCmd, string tableName)
		{
			// Deletes every row but keeps the table and its sqlite_sequence entry.
			targetCmd.CommandText = "delete from " + tableName;
			try
			{
				targetCmd.ExecuteNonQuery();
			}
			catch (SQLiteException ex)
			{
				LogMessager.WriteInfo("-----Error-----:Clear table " + tableName + " ex:" + ex.Message);
			}
		}
		/// <summary>
		/// set the table's sqlite_sequence value
		/// </summary>
		private void ResetAutoIncrementValue(SQLiteCommand targetCmd, string tableName, int value)
		{
			// If sqlite_sequence has no row for the table, the update changes nothing; SQLite then
			// gives the next AUTOINCREMENT row one more than the larger of seq and the largest
			// existing rowid, so value 0 on an empty table yields id 1.
			targetCmd.CommandText = "update sqlite_sequence set seq=" + value + " where name='" + tableName + "'";
			targetCmd.ExecuteNonQuery();
		}
		/// <summary>
		/// 克隆folder_ancestors表
		/// </summary>
		/// <param name="sourceCmd"></param>
		/// <param name="targetCmd"></param>
		private void TransferFolderAncestorsTable(SQLiteCommand sourceCmd, SQLiteCommand targetCmd, string minIosVersion)
		{
			LogMessager.WriteInfo("----Step----:Clone Transfer folder_ancestors table");
			// Clearing has to come first because ClearTable overwrites the shared CommandText
			// before the insert text is set.
			ClearTable(targetCmd, "folder_ancestors");
			sourceCmd.CommandText = "SELECT id, folder_id, ancestor_id FROM folder_ancestors;";
			targetCmd.CommandText = "insert into folder_ancestors(id, folder_id, ancestor_id )values(@id, @folder_id, @ancestor_id )";
			// The delete in ClearTable ran before this transaction began, so it is not undone if
			// the copy fails.
			using (SQLiteTransaction myTrans = targetCmd.Connection.BeginTransaction())
			{
				using (SQLiteDataReader dataReader = sourceCmd.ExecuteReader())
				{
					while (dataReader.Read())
					{
						// Source ids are copied as they are, so the target rows keep the same ids
						// as the source rows.
						targetCmd.Parameters.AddWithValue("@id", dataReader["id"]);
						targetCmd.Parameters.AddWithValue("@folder_id", dataReader["folder_id"]);
						targetCmd.Parameters.AddWithValue("@ancestor_id", dataReader["ancestor_id"]);
						targetCmd.ExecuteNonQuery();
					}
				}
				// Commits only after every row is inserted; if an exception leaves the block
				// first, disposing the transaction rolls back the inserts.
				myTrans.Commit();
			}
		}
	}
}

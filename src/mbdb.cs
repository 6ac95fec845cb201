/*
 * Reads and rebuilds the Manifest.mbdb index of a backup: a six-byte header followed by
 * back-to-back records made of big-endian numbers and length-prefixed strings. ReadMBDB turns the
 * file into MBFileRecord objects and keys each one by the SHA-1 of "Domain-Path". WriteMBDB emits
 * the same fields in the same order. ReadString/WriteString and ReadNumber/WriteNumber are mirror
 * pairs that fix that layout, and UpdateMBDBContentFileInfo refreshes a record after its backing
 * file has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BackupLibrary
{
    /// <summary>
    /// one record of Manifest.mbdb
    /// </summary>
    public class MBFileRecord
    {
        /// <summary>
        /// Lowercase hex SHA-1 set by ReadMBDB; WriteMBDB does not store it.
        /// </summary>
        public string key;
        public string Domain;
        public string Path;
        public string LinkTarget;
        /// <summary>
        /// Binary fields are kept as lowercase hex strings and are null when the file stores the FF
        /// FF length marker.
        /// </summary>
        public string DataHash;
        public string EncryptionKey;
        /// <summary>
        /// On-disk widths: Mode uses 2 bytes, Inode and FileLength 8, ids and times 4,
        /// ProtectionClass 1.
        /// </summary>
        public ushort Mode;
        public ulong Inode;
        public uint UserId;
        public uint GroupId;
        /// <summary>
        /// Times are Unix seconds, the form UpdateMBDBContentFileInfo stores.
        /// </summary>
        public uint LastModifiedTime;
        public uint LastAccessedTime;
        public uint CreatedTime;
        public ulong FileLength;
        public byte ProtectionClass;
        /// <summary>
        /// Name/value pairs in file order; names are UTF-8 text and values are binary hex.
        /// </summary>
        public List<KeyValuePair<string, string>> Properties = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// read and write Manifest.mbdb of an iOS 5-9 backup
    /// </summary>
    public static class mbdb
    {
        /// <summary>
        /// The magic "mbdb" followed by bytes 5 and 0; a file that does not start with these six
        /// bytes is rejected.
        /// </summary>
        static readonly byte[] HEADER = { (byte)'m', (byte)'b', (byte)'d', (byte)'b', 5, 0 };

        /// <summary>
        /// Returns null if the file is missing, has a wrong header or ends mid-record; otherwise
        /// returns every record in file order.
        /// </summary>
        public static List<MBFileRecord> ReadMBDB(string backupFolder)
        {
            string mbdbPath = System.IO.Path.Combine(backupFolder, "Manifest.mbdb");
            if (!File.Exists(mbdbPath))
                return null;
            byte[] data = File.ReadAllBytes(mbdbPath);
            for (int h = 0; h < HEADER.Length; h++)
            {
                // The length test comes first inside the loop, so a file shorter than six bytes
                // returns null before data[h] can go out of range.
                if (data.Length < HEADER.Length || data[h] != HEADER[h])
                    return null;
            }
            List<MBFileRecord> records = new List<MBFileRecord>();
            int pos = HEADER.Length;
            try
            {
                while (pos < data.Length)
                {
                    MBFileRecord record = new MBFileRecord();
                    record.Domain = ReadString(data, ref pos, false);
                    // A null Path becomes "", so it is written back with length 0 rather than the
                    // FF FF marker.
                    record.Path = ReadString(data, ref pos, false) ?? "";
                    record.LinkTarget = ReadString(data, ref pos, false);
                    record.DataHash = ReadString(data, ref pos, true);
                    record.EncryptionKey = ReadString(data, ref pos, true);
                    record.Mode = (ushort)ReadNumber(data, ref pos, 2);
                    record.Inode = ReadNumber(data, ref pos, 8);
                    record.UserId = (uint)ReadNumber(data, ref pos, 4);
                    record.GroupId = (uint)ReadNumber(data, ref pos, 4);
                    record.LastModifiedTime = (uint)ReadNumber(data, ref pos, 4);
                    record.LastAccessedTime = (uint)ReadNumber(data, ref pos, 4);
                    record.CreatedTime = (uint)ReadNumber(data, ref pos, 4);
                    record.FileLength = ReadNumber(data, ref pos, 8);
                    record.ProtectionClass = (byte)ReadNumber(data, ref pos, 1);
                    // The property count is a single byte, so a record holds at most 255
                    // properties.
                    int propertyCount = (int)ReadNumber(data, ref pos, 1);
                    for (int i = 0; i < propertyCount; i++)
                    {
                        string name = ReadString(data, ref pos, false);
                        record.Properties.Add(new KeyValuePair<string, string>(name, ReadString(data, ref pos, true)));
                    }
                    // Domain "D" and Path "a/b" hash the UTF-8 of "D-a/b"; a null Domain adds
                    // nothing to the string.
                    record.key = Sha1Hex(Encoding.UTF8.GetBytes(record.Domain + "-" + record.Path));
                    records.Add(record);
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Both ReadNumber indexing past the end and ReadString's bounds check raise this
                // exception, so a cut-off file returns null instead of partial records.
                ToolsHelper.SysLog.LogMessager.WriteInfo("Manifest.mbdb is truncated:" + mbdbPath);
                return null;
            }
            return records;
        }

        /// <summary>
        /// write the complete index to newPath
        /// </summary>
        public static void WriteMBDB(List<MBFileRecord> records, string currentManifestPath, string newPath)
        {
            // The whole file is built in memory and written in one call that replaces any file at
            // newPath. Records are written in list order.
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(HEADER, 0, HEADER.Length);
                foreach (MBFileRecord record in records)
                {
                    WriteString(ms, record.Domain, false);
                    WriteString(ms, record.Path, false);
                    WriteString(ms, record.LinkTarget, false);
                    WriteString(ms, record.DataHash, true);
                    WriteString(ms, record.EncryptionKey, true);
                    WriteNumber(ms, record.Mode, 2);
                    WriteNumber(ms, record.Inode, 8);
                    WriteNumber(ms, record.UserId, 4);
                    WriteNumber(ms, record.GroupId, 4);
                    WriteNumber(ms, record.LastModifiedTime, 4);
                    WriteNumber(ms, record.LastAccessedTime, 4);
                    WriteNumber(ms, record.CreatedTime, 4);
                    WriteNumber(ms, record.FileLength, 8);
                    WriteNumber(ms, record.ProtectionClass, 1);
                    WriteNumber(ms, (ulong)record.Properties.Count, 1);
                    foreach (KeyValuePair<string, string> property in record.Properties)
                    {
                        WriteString(ms, property.Key, false);
                        WriteString(ms, property.Value, true);
                    }
                }
                File.WriteAllBytes(newPath, ms.ToArray());
            }
        }

        /// <summary>
        /// refresh size and time of the record from its file, return the file's new hash
        /// </summary>
        public static string UpdateMBDBContentFileInfo(string filePath, MBFileRecord record)
        {
            // Length and modification time come from the file system, and the access time is set
            // equal to the modification time. The SHA-1 of the full contents is returned as
            // lowercase hex; DataHash is left for the caller to change.
            FileInfo fileInfo = new FileInfo(filePath);
            record.FileLength = (ulong)fileInfo.Length;
            // The cast keeps the low 32 bits of the Unix seconds.
            record.LastModifiedTime = (uint)new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeSeconds();
            record.LastAccessedTime = record.LastModifiedTime;
            return Sha1Hex(File.ReadAllBytes(filePath));
        }

        static string Sha1Hex(byte[] data)
        {
            return Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();
        }

        //binary fields (hashes, keys, property values) as lowercase hex, text fields as UTF-8; FF FF is null
        static string ReadString(byte[] data, ref int pos, bool isBinary)
        {
            // The length is a 2-byte big-endian prefix. Bytes 00 03 'a' 'b' 'c' read as "abc", and
            // FF FF reads as null with nothing else consumed.
            int length = (int)ReadNumber(data, ref pos, 2);
            if (length == 0xFFFF)
                return null;
            // A length that runs past the end throws here, and ReadMBDB treats that as truncation.
            if (pos + length > data.Length)
                throw new IndexOutOfRangeException();
            string value = isBinary ? Convert.ToHexString(data, pos, length).ToLowerInvariant() : Encoding.UTF8.GetString(data, pos, length);
            pos += length;
            return value;
        }

        static void WriteString(Stream stream, string value, bool isBinary)
        {
            if (value == null)
            {
                WriteNumber(stream, 0xFFFF, 2);
                return;
            }
            // Binary values must be valid hex, since Convert.FromHexString throws on anything
            // else.
            byte[] bytes = isBinary ? Convert.FromHexString(value) : Encoding.UTF8.GetBytes(value);
            WriteNumber(stream, (ulong)bytes.Length, 2);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Big-endian: bytes 01 02 with size 2 give 0x0102 = 258. An index past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        static ulong ReadNumber(byte[] data, ref int pos, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
                value = (value << 8) | data[pos++];
            return value;
        }

        static void WriteNumber(Stream stream, ulong value, int size)
        {
            // Writes the low size bytes, most significant first, so value 258 with size 2 emits 01
            // 02 and any higher bytes are dropped.
            for (int i = size - 1; i >= 0; i--)
                stream.WriteByte((byte)(value >> (8 * i)));
        }
    }
}

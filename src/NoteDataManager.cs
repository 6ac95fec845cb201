/*
 * Extracts a note's text from gzip-compressed protobuf bytes and can turn it into HTML lines.
 * AnalysisNoteData decompresses the bytes, then calls FindField three times to descend through
 * nested messages, and FindField scans tags with ReadVarint. A missing field, an unsupported wire
 * type or a size past the end yields an empty string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace BackupLibrary
{
    /// <summary>
    /// reads the text of an iOS 9 note (ZICNOTEDATA.ZDATA)
    /// </summary>
    public static class NoteDataManager
    {
        /// <summary>
        /// ZDATA is a gzip-compressed protobuf: document(2) > note(3) > text(2)
        /// </summary>
        /// <param name="isHtml">true: lines as an old ZNOTEBODY.ZCONTENT holds them, the first plain and each other in a div</param>
        public static string AnalysisNoteData(byte[] data, bool isHtml)
        {
            // Null or empty input returns an empty string before any decompression is attempted.
            if (data == null || data.Length == 0)
                return "";
            byte[] proto;
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    zip.CopyTo(output);
                }
                proto = output.ToArray();
            }
            // Each pass replaces proto with the payload of the field it found, so the path 2, 3, 2
            // is followed through nested messages, and the last payload is the raw UTF-8 text.
            foreach (int field in new int[] { 2, 3, 2 })
            {
                proto = FindField(proto, field);
                if (proto == null)
                    return "";
            }
            string text = Encoding.UTF8.GetString(proto);
            if (!isHtml)
                return text;
            // For "a\n\nb" the result is "a<div><br></div><div>b</div>": the first line stays
            // bare, empty lines become <br>, and all other text is HTML-encoded.
            string[] lines = text.Split('\n');
            StringBuilder sb = new StringBuilder(WebUtility.HtmlEncode(lines[0]));
            for (int i = 1; i < lines.Length; i++)
                sb.Append("<div>").Append(lines[i].Length == 0 ? "<br>" : WebUtility.HtmlEncode(lines[i])).Append("</div>");
            return sb.ToString();
        }

        //the bytes of the first length-delimited field with that number
        static byte[] FindField(byte[] message, int fieldNumber)
        {
            // Only length-delimited fields (wire type 2) can match. Varint values are read and
            // skipped, and fixed fields skip 8 or 4 bytes. Any other wire type returns null.
            int pos = 0;
            while (pos < message.Length)
            {
                ulong tag = ReadVarint(message, ref pos);
                int wireType = (int)(tag & 7);
                ulong size = 0;
                switch (wireType)
                {
                    case 0: ReadVarint(message, ref pos); break;
                    case 1: size = 8; break;
                    case 2: size = ReadVarint(message, ref pos); break;
                    case 5: size = 4; break;
                    default: return null;
                }
                if (pos + (long)size > message.Length)
                    return null;
                // The field number is tag >> 3: tag 0x1A is field 3 with wire type 2.
                if (wireType == 2 && (int)(tag >> 3) == fieldNumber)
                {
                    byte[] value = new byte[size];
                    Array.Copy(message, pos, value, 0, (int)size);
                    return value;
                }
                pos += (int)size;
            }
            return null;
        }

        /// <summary>
        /// Reads base-128 little-endian: each byte adds its low 7 bits at the next shift, and a
        /// byte below 0x80 ends the number. Bytes 96 01 give 22 + 1·128 = 150. If the data runs
        /// out, the loop stops and returns what was read.
        /// </summary>
        static ulong ReadVarint(byte[] data, ref int pos)
        {
            ulong value = 0;
            for (int shift = 0; pos < data.Length; shift += 7)
            {
                byte b = data[pos++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                    break;
            }
            return value;
        }
    }
}

/*
 * Wraps SharpZipLib for one zip at a time: reading goes through an SZ.ZipFile over a FileStream,
 * writing through a ZipOutputStream, and ZipOpen tells which is live. Both open methods call
 * ZipFileClose first, so an instance can be reused. Reading is ZipFileOpenRead, then the indexed
 * accessors and ZipFileTest. Writing is ZipFileCreate, then entries copied from a zip open for
 * reading, then ZipFileClose, which finishes the file. Open and test failures come back as
 * ZipReturn codes, while the writing methods let exceptions through.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Checksum;
using SZ = ICSharpCode.SharpZipLib.Zip;

namespace ROMVault
{
    public enum ZipReturn
    {
        ZipGood,
        ZipErrorOpeningFile,
        ZipFileNameToLong,
        ZipCentralDirError,
        ZipErrorGettingDataStream,
        ZipDecodeError,
        ZipCRCDecodeError,
        ZipReadingFromOutputFile
    }

    public enum ZipOpenType
    {
        Closed,
        OpenRead,
        OpenWrite
    }

    /// <summary>
    /// One zip of a rom set, open either for reading or for writing. The zip format itself is
    /// handed on to SharpZipLib.
    /// </summary>
    public class ZipFile
    {
        public string ZipFilename = "";
        public ZipOpenType ZipOpen = ZipOpenType.Closed;
        public bool Trrntzip;

        private SZ.ZipFile zRead;
        private SZ.ZipOutputStream zWrite;
        /// <summary>
        /// Entries added since ZipFileCreate, counted by hand so LocalFilesCount can answer in
        /// write mode.
        /// </summary>
        private int writeCount;

        public ZipReturn ZipFileOpenRead(string filename)
        {
            ZipFileClose();
            FileStream fs;
            try
            {
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (PathTooLongException)
            {
                return ZipReturn.ZipFileNameToLong;
            }
            catch (Exception)
            {
                return ZipReturn.ZipErrorOpeningFile;
            }
            try
            {
                zRead = new SZ.ZipFile(fs);
            }
            catch (Exception)
            {
                // No SZ.ZipFile holds the stream when its constructor fails, so it is closed here;
                // a plain text file gives this code, as the tests expect.
                fs.Close();
                return ZipReturn.ZipCentralDirError;
            }
            ZipFilename = filename;
            ZipOpen = ZipOpenType.OpenRead;
            // The stream stays open, held by zRead, and is read again here to check the comment.
            Trrntzip = TrrntzipCheck(fs, zRead.ZipFileComment);
            return ZipReturn.ZipGood;
        }

        /// <summary>
        /// The comment must be "TORRENTZIPPED-" and the CRC32 of the central directory bytes in
        /// upper-case hex. With that 22-byte comment the end record starts 44 bytes from the end.
        /// </summary>
        private static bool TrrntzipCheck(FileStream fs, string comment)
        {
            if (comment.Length != 22 || !comment.StartsWith("TORRENTZIPPED-")) return false;
            byte[] eocd = new byte[22];
            // Within the end record, the four bytes at 12 give the central directory's size and
            // those at 16 its offset from the start of the file.
            fs.Position = fs.Length - 44;
            fs.Read(eocd, 0, 22);
            byte[] centralDir = new byte[BitConverter.ToUInt32(eocd, 12)];
            fs.Position = BitConverter.ToUInt32(eocd, 16);
            fs.Read(centralDir, 0, centralDir.Length);
            Crc32 crc = new Crc32();
            crc.Update(centralDir);
            // Substring(14) skips the prefix, leaving the eight hex digits; X8 gives upper case,
            // so a lower-case comment does not match.
            return comment.Substring(14) == crc.Value.ToString("X8");
        }

        public int LocalFilesCount()
        {
            return ZipOpen == ZipOpenType.OpenWrite ? writeCount : (int)zRead.Count;
        }

        public string SFilename(int i)
        {
            return zRead[i].Name;
        }

        public ulong RUncompressedSize(int i)
        {
            return (ulong)zRead[i].Size;
        }

        public uint Rcrc32(int i)
        {
            // SharpZipLib keeps the CRC as a long; the cast keeps its low 32 bits.
            return (uint)zRead[i].Crc;
        }

        /// <summary>
        /// Decompresses entry i and checks its CRC against the directory. MD5 and SHA1 are given
        /// in lower-case hex when asked for, else "".
        /// </summary>
        public ZipReturn ZipFileTest(int i, bool testMD5, bool testSHA1, out string MD5, out string SHA1)
        {
            MD5 = "";
            SHA1 = "";
            if (ZipOpen != ZipOpenType.OpenRead) return ZipReturn.ZipReadingFromOutputFile;

            Stream sIn;
            try
            {
                sIn = zRead.GetInputStream(i);
            }
            catch (Exception)
            {
                return ZipReturn.ZipErrorGettingDataStream;
            }

            Crc32 crc = new Crc32();
            HashAlgorithm md5 = testMD5 ? System.Security.Cryptography.MD5.Create() : null;
            HashAlgorithm sha1 = testSHA1 ? System.Security.Cryptography.SHA1.Create() : null;
            // One pass over 64 KiB chunks feeds the CRC and any requested hashes from the same
            // buffer.
            byte[] buffer = new byte[65536];
            try
            {
                int n;
                while ((n = sIn.Read(buffer, 0, buffer.Length)) > 0)
                {
                    crc.Update(new ArraySegment<byte>(buffer, 0, n));
                    if (testMD5) md5.TransformBlock(buffer, 0, n, null, 0);
                    if (testSHA1) sha1.TransformBlock(buffer, 0, n, null, 0);
                }
            }
            catch (Exception)
            {
                // A failure while reading the data returns here, and finally still closes the
                // entry stream on this path.
                return ZipReturn.ZipDecodeError;
            }
            finally
            {
                sIn.Close();
            }
            // A stored entry with a changed byte reads without error but fails here, since the
            // directory still holds the old CRC.
            if ((uint)crc.Value != Rcrc32(i)) return ZipReturn.ZipCRCDecodeError;

            if (testMD5) MD5 = Hex(md5);
            if (testSHA1) SHA1 = Hex(sha1);
            return ZipReturn.ZipGood;
        }

        private static string Hex(HashAlgorithm hash)
        {
            // The empty final block completes the hash before Hash is read; bytes 0A FF come out
            // as 0A-FF and end as 0aff.
            hash.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(hash.Hash).Replace("-", "").ToLower();
        }

        public void ZipFileCreate(string filename)
        {
            ZipFileClose();
            CreateDirForFile(filename);
            zWrite = new SZ.ZipOutputStream(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite));
            writeCount = 0;
            ZipFilename = filename;
            ZipOpen = ZipOpenType.OpenWrite;
            Trrntzip = false;
        }

        /// <summary>
        /// Copies entry index of the open source zip into this one under name. compression 0
        /// stores, 1 to 9 deflate at that level.
        /// </summary>
        public void ZipFileAddFileFromZip(ZipFile source, int index, string name, int compression)
        {
            SZ.ZipEntry sourceEntry = source.zRead[index];
            SZ.ZipEntry entry = new SZ.ZipEntry(name);
            entry.DateTime = sourceEntry.DateTime;
            entry.Size = sourceEntry.Size;
            // Size and CRC are copied from the source entry, since the data is the same even under
            // a new name.
            entry.Crc = sourceEntry.Crc;
            entry.CompressionMethod = compression == 0 ? SZ.CompressionMethod.Stored : SZ.CompressionMethod.Deflated;
            // The level is set per entry; compression 0 selects Stored, so no deflate level
            // applies.
            zWrite.SetLevel(compression);
            zWrite.PutNextEntry(entry);
            using (Stream sIn = source.zRead.GetInputStream(index))
            {
                // The source stream gives decompressed data, which the output stream compresses
                // again by the entry's method.
                sIn.CopyTo(zWrite);
            }
            zWrite.CloseEntry();
            writeCount++;
        }

        public void ZipFileAddDirectory(string name)
        {
            SZ.ZipEntry entry = new SZ.ZipEntry(name);
            entry.CompressionMethod = SZ.CompressionMethod.Stored;
            entry.Size = 0;
            entry.Crc = 0;
            zWrite.PutNextEntry(entry);
            zWrite.CloseEntry();
            writeCount++;
        }

        /// <summary>
        /// Finishes a written zip or closes a read one; does nothing on a zip that is not open.
        /// </summary>
        public void ZipFileClose()
        {
            if (zRead != null) zRead.Close();
            // Closing the output stream finishes the zip by writing its central directory; the
            // nulls and the Closed state let the next open start clean.
            if (zWrite != null) zWrite.Close();
            zRead = null;
            zWrite = null;
            ZipOpen = ZipOpenType.Closed;
        }

        public static void CreateDirForFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
        }

        public static string ZipErrorMessageText(ZipReturn zr)
        {
            switch (zr)
            {
                case ZipReturn.ZipGood: return "No error";
                case ZipReturn.ZipErrorOpeningFile: return "Error opening the file";
                case ZipReturn.ZipFileNameToLong: return "Filename too long";
                case ZipReturn.ZipCentralDirError: return "Not a readable zip file";
                case ZipReturn.ZipErrorGettingDataStream: return "Error getting the data stream";
                case ZipReturn.ZipDecodeError: return "Error decoding the data";
                case ZipReturn.ZipCRCDecodeError: return "CRC error in the data";
                case ZipReturn.ZipReadingFromOutputFile: return "The zip is open for writing";
            }
            // Any value without a case, such as an int cast to ZipReturn, falls back to its name
            // or number.
            return zr.ToString();
        }
    }
}

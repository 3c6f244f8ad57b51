/*
 * Keeps the program's dat list in memory, each dat holding its games and each game its roms, and
 * saves it to and loads it from one binary cache file. write() lays the records out in the same
 * nested order that ReadCache() reads them back, then adds a block of one selection int per dat at
 * the end and records each int's byte offset in SelectPointer, so datUpdateSelected and
 * datUpdateAllSelected can later overwrite those ints in place. SetGotTotals counts roms into
 * status buckets per game, adds those up per dat, and adds the dat totals into the static arrays.
 * Merge sorts order dats, games, roms and files, and the binary searches (GameSearchName,
 * RomSearchName, RomSearchCRCSize) need lists already sorted by the same compare function. Dats[0]
 * is the ToSort entry created by OpenDB, and DatSortName and DatSetToSortFound both depend on it
 * staying at that index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace RomVault
{
    public static class Database
    {
        /// <summary>
        /// Overall count per rom DatStatus, summed by SetGotTotals; GameSetGotTotals indexes by
        /// (int)rDatStatus, so every value must be below 4.
        /// </summary>
        public static int[] arrrDatStatus = new int[4];
        /// <summary>
        /// Overall count per rom GotStatus, indexed by (int)rGotStatus the same way, so every value
        /// must be below 12.
        /// </summary>
        public static int[] arrrGotStatus = new int[12];

        /// <summary>
        /// Stays null until OpenDB runs, and ReadCache calls Dats.Clear() on it, so OpenDB must run
        /// first.
        /// </summary>
        public static List<DatFile> Dats;        
        
        /// <summary>
        /// Replaces the list with a single ToSort entry, which ends up at index 0.
        /// </summary>
        public static void OpenDB()
        {
            Dats = new List<DatFile>();
            DatFile d = new DatFile();
            d.Filename = "ToSort";
            d.Directory = "ToSort";
            d.Selected = DatSelect.Selected;
            d.Name = "ToSort";
            Dats.Add(d);
        }


        /// <summary>
        /// Overwrites one dat's 4-byte selection value in the existing cache without rewriting the
        /// file; FileMode.Open does not truncate, so the other bytes stay as they are. A
        /// SelectPointer of -1 means no offset has been recorded yet, and a recorded offset only
        /// fits the cache file that write or ReadCache last handled.
        /// </summary>
        public static void datUpdateSelected(ref DatFile tDat)
        {
            if (!File.Exists(Settings.CacheFile)) return;
            if (tDat.SelectPointer == -1) return;

            FileStream fs = new FileStream(Settings.CacheFile, FileMode.Open, FileAccess.Write);
            BinaryWriter BW = new BinaryWriter(fs);

            fs.Position = tDat.SelectPointer;
            BW.Write((int)tDat.Selected);

            BW.Close();
            fs.Close();
            fs.Dispose();
        }

        /// <summary>
        /// Same in-place patch as datUpdateSelected, done for every dat that has an offset, through
        /// a single open stream.
        /// </summary>
        public static void datUpdateAllSelected()
        {
            if (!File.Exists(Settings.CacheFile)) return;
            FileStream fs = new FileStream(Settings.CacheFile, FileMode.Open, FileAccess.Write);
            BinaryWriter BW = new BinaryWriter(fs);

            for (int i = 0; i < Dats.Count; i++)
            {
                DatFile tDat = Dats[i];
                if (tDat.SelectPointer == -1) continue;
                fs.Position = tDat.SelectPointer;
                BW.Write((int)tDat.Selected);
            }
            BW.Close();
            fs.Close();
            fs.Dispose();
        }

        /// <summary>
        /// Windows-1252 encoding, used by TrrntZipStringCompare to turn names into single bytes
        /// before comparing them.
        /// </summary>
        public static Encoding Codepage1252=Encoding.GetEncoding(1252);

        /// <summary>
        /// A missing cache file leaves Dats untouched. A version mismatch leaves Dats with just the
        /// ToSort entry from OpenDB. Otherwise Dats is rebuilt from the file, including the ToSort
        /// entry that write saved at index 0.
        /// </summary>
        public static void ReadCache()
        {
            if (!File.Exists(Settings.CacheFile)) return;

            FileStream fs = new FileStream(Settings.CacheFile, FileMode.Open, FileAccess.Read);
            BinaryReader BR = new BinaryReader(fs);

            // Has to match the version written by write(); any other value drops all cached data.
            int version = BR.ReadInt32();
            Dats.Clear();
            if (version != 10)
            {
                MessageBox.Show("Data Cache version is out of date you should now rescan your dat directory and roms directory.");
                Database.OpenDB();
            }
            else
            {
                int tDatListCount = BR.ReadInt32();
                for (int i = 0; i < tDatListCount; i++)
                {
                    readDat(BR);
                }

                // The selection block comes after every dat record, so each offset is taken from
                // the stream position right before its int is read. Dats[i] matches record i only
                // because Dats was cleared and readDat adds in file order.
                for (int i = 0; i < tDatListCount; i++)
                {
                    DatFile tDat = Dats[i];
                    tDat.SelectPointer = BR.BaseStream.Position;
                    tDat.Selected = (DatSelect)BR.ReadInt32();
                }
            }
            BR.Close();
            fs.Close();
            fs.Dispose();                 
        }

        /// <summary>
        /// Reads one dat in exactly the field order of writeDat. Empty strings come back as "" and
        /// not as null, because EmptyIfNull turned nulls into "" on save.
        /// </summary>
        private static void readDat(BinaryReader BR)
        {
            DatFile tDat = new DatFile();

            tDat.Filename = BR.ReadString();
            tDat.FullName = BR.ReadString();
            tDat.Directory = BR.ReadString();
            tDat.dirAdd = BR.ReadBoolean();
            tDat.TimeStamp = BR.ReadString();
            tDat.Name = BR.ReadString();
            tDat.Description = BR.ReadString();
            tDat.Category = BR.ReadString();
            tDat.Version = BR.ReadString();
            tDat.Date = BR.ReadString();
            tDat.Author = BR.ReadString();
            tDat.Email = BR.ReadString();
            tDat.HomePage = BR.ReadString();
            tDat.URL = BR.ReadString();
            // The game count is read right after the dat fields, the same order writeDat uses.
            tDat.DuplicatesRemoved = BR.ReadInt32();
            int gameCount = BR.ReadInt32();
            for (int g = 0; g < gameCount; g++)
            {
                readGame(BR, ref tDat);
            }
            Dats.Add(tDat);
        }

        private static void readGame(BinaryReader BR, ref DatFile tDat)
        {
            // The game gets its dat when it is constructed, and it is added to lGame only after
            // all of its roms have been read.
            cGame tGame = new cGame(ref tDat);

            tGame.Name = BR.ReadString();
            tGame.SourceFile = BR.ReadString();
            tGame.IsBios = BR.ReadBoolean();
            tGame.CloneOf = BR.ReadString();
            tGame.RomOf = BR.ReadString();
            tGame.SampleOf = BR.ReadString();
            tGame.Board = BR.ReadString();
            tGame.Description = BR.ReadString();
            tGame.Year = BR.ReadString();
            tGame.Manufacturer = BR.ReadString();
            // Enums are stored as Int32, so the order of enum values must not change between
            // writing and reading a cache.
            tGame.GotStatus = (gGotStatus)BR.ReadInt32();
            tGame.TimeStamp = BR.ReadString();
            tGame.IsTorrentZip = BR.ReadBoolean();            
                        
            int romCount = BR.ReadInt32();
            for (int g = 0; g < romCount; g++)             
            {
                readRom(BR, ref tGame);
            }
            tDat.lGame.Add(tGame);
        }

        private static void readRom(BinaryReader BR, ref cGame tGame)
        {
            // The rom is linked to its game when constructed and added to that game's Roms once
            // every field has been read.
            Rom tRom = new Rom(ref tGame);

            tRom.Name = BR.ReadString();
            // Read as 8 bytes, so writeRom's BW.Write(tRom.Size) has to keep writing an unsigned
            // 8-byte value.
            tRom.Size= BR.ReadUInt64();
            tRom.Crc = BR.ReadString();
            tRom.Sha1 = BR.ReadString();
            tRom.Md5 = BR.ReadString();
            tRom.Merge = BR.ReadString();
            tRom.Status = BR.ReadString();
            tRom.DatStatus = (rDatStatus)BR.ReadInt32();
            tRom.GotStatus = (rGotStatus)BR.ReadInt32();
            tRom.ZipFileIndex = BR.ReadInt32();
            tGame.Roms.Add(tRom);            
        }

        /// <summary>
        /// Any existing cache is deleted first so that FileMode.CreateNew cannot fail on an
        /// existing file.
        /// </summary>
        public static void write()
        {
            if (File.Exists(Settings.CacheFile)) File.Delete(Settings.CacheFile);               
            
            FileStream fs = new FileStream(Settings.CacheFile, FileMode.CreateNew, FileAccess.Write);
            BinaryWriter BW = new BinaryWriter(fs);

            // Must match the version check in ReadCache.
            int version = 10;
            BW.Write(version);

            int tDatListCount= Dats.Count;
            BW.Write(tDatListCount);

            for (int i = 0; i < tDatListCount; i++)
            {
                DatFile tDat = Dats[i];

                writeDat(BW,ref tDat);
            }

            // Each dat's selection is written as a 4-byte int after all the records, and its
            // position is saved for in-place updates later. Example: if the dat records end at
            // byte 500 and there are three dats, the pointers are 500, 504 and 508.
            for (int i = 0; i < tDatListCount; i++)
            {
                DatFile tDat = Dats[i];                
                tDat.SelectPointer = BW.BaseStream.Position;
                BW.Write((int)tDat.Selected);
            }

            BW.Close();
            fs.Close();
            fs.Dispose();
        }
        
        /// <summary>
        /// Field order and types have to match readDat exactly, since the file has no field tags.
        /// </summary>
        private static void writeDat(BinaryWriter BW,ref DatFile tDat)
        {
            BW.Write(EmptyIfNull(tDat.Filename));
            BW.Write(EmptyIfNull(tDat.FullName));
            BW.Write(EmptyIfNull(tDat.Directory));
            BW.Write(tDat.dirAdd);
            BW.Write(EmptyIfNull(tDat.TimeStamp));
            BW.Write(EmptyIfNull(tDat.Name));
            BW.Write(EmptyIfNull(tDat.Description));
            BW.Write(EmptyIfNull(tDat.Category));
            BW.Write(EmptyIfNull(tDat.Version));
            BW.Write(EmptyIfNull(tDat.Date));
            BW.Write(EmptyIfNull(tDat.Author));
            BW.Write(EmptyIfNull(tDat.Email));
            BW.Write(EmptyIfNull(tDat.HomePage));
            BW.Write(EmptyIfNull(tDat.URL));
            BW.Write(tDat.DuplicatesRemoved);

            // The count goes before the games so readDat knows how many to read.
            int gameCount = tDat.lGame.Count;
            BW.Write(gameCount);
            for (int g = 0; g < gameCount; g++)
            {
                cGame tGame = tDat.lGame[g];
                writeGame(BW,ref tGame);
            }

        }

        /// <summary>
        /// Mirrors readGame field by field, including the Int32 GotStatus and the rom count before
        /// the roms.
        /// </summary>
        private static void writeGame(BinaryWriter BW,ref cGame tGame)
        {
            BW.Write(EmptyIfNull(tGame.Name));
            BW.Write(EmptyIfNull(tGame.SourceFile));
            BW.Write(tGame.IsBios);
            BW.Write(EmptyIfNull(tGame.CloneOf));
            BW.Write(EmptyIfNull(tGame.RomOf));
            BW.Write(EmptyIfNull(tGame.SampleOf));
            BW.Write(EmptyIfNull(tGame.Board));
            BW.Write(EmptyIfNull(tGame.Description));
            BW.Write(EmptyIfNull(tGame.Year));
            BW.Write(EmptyIfNull(tGame.Manufacturer));
            BW.Write((int)tGame.GotStatus);
            BW.Write(EmptyIfNull(tGame.TimeStamp));
            BW.Write(tGame.IsTorrentZip);            
            
            int romCount = tGame.Roms.Count;
            BW.Write(romCount);
            for (int g = 0; g < romCount; g++)
            {
                Rom tRom = tGame.Roms[g];
                writeRom(BW,ref tRom);
            }
        }

        /// <summary>
        /// Mirrors readRom; a change here needs the same change there.
        /// </summary>
        private static void writeRom(BinaryWriter BW,ref Rom tRom)
        {     
            BW.Write(EmptyIfNull(tRom.Name));
            BW.Write(tRom.Size);
            BW.Write(EmptyIfNull(tRom.Crc));
            BW.Write(EmptyIfNull(tRom.Sha1));
            BW.Write(EmptyIfNull(tRom.Md5));
            BW.Write(EmptyIfNull(tRom.Merge));
            BW.Write(EmptyIfNull(tRom.Status));
            BW.Write((int)tRom.DatStatus);
            BW.Write((int)tRom.GotStatus);
            BW.Write(tRom.ZipFileIndex);
        }

        /// <summary>
        /// BinaryWriter.Write(string) throws on null, so every optional string field goes through
        /// this.
        /// </summary>
        private static String EmptyIfNull(string v)
        {
            if (v == null) return "";
            return v;
        }

        /// <summary>
        /// Finds the rom folder for the dat and checks its length against 248 characters and each
        /// game's zip path against 260. OK on a warning keeps checking and disables the dat at the
        /// end, while Cancel disables it and stops at once. If nothing is too long, a dat that was
        /// Disabled on entry is set back to Selected, whatever the reason it had been disabled.
        /// </summary>
        public static void CheckDATNameToLong(DatFile tDat)
        {
            DatSelect ds = tDat.Selected;
            bool noWay = false;
            string dirRoms = GetDirForRoms(tDat.Directory);
            if (dirRoms.Length >= 248)
            {
                DialogResult dRes = MessageBox.Show ("The Directory for DAT " + tDat.Name + " is to long, it must be less than 248 characters. RomVault will be disabled until this problem is fixed. (" + dirRoms + ")","RomVault Dir to Long",MessageBoxButtons.OKCancel , MessageBoxIcon.Asterisk); 
                noWay = true;
                if (dRes == DialogResult.Cancel)
                {
                    tDat.Selected = DatSelect.Disabled;
                    return;
                }
            }

            for (int g = 0; g < tDat.lGame.Count; g++)
            {
                // If GetDirForRoms found no mapping and returned "", this path is just the game
                // name plus ".zip".
                string fullPath = Path.Combine (dirRoms, tDat.lGame[g].Name + ".zip");
                
                if (fullPath.Length  >= 260)
                {
                    DialogResult dRes = MessageBox.Show("The Full Path Name for Game \"" + tDat.lGame[g].Name + "\" in Set \"" + tDat.Name + "\" is to long (" + fullPath.Length + " Characters), it must be less than 260 characters.  RomVault will be disabled until this problem is fixed. (" + fullPath + ")", "RomVault Filename to Long", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk); 
                    noWay = true;
                    if (dRes == DialogResult.Cancel)
                    {
                        tDat.Selected = DatSelect.Disabled;
                        return;
                    }
                }
            }
            if (noWay)
            {
                tDat.Selected = DatSelect.Disabled;
                return;
            }

            if (ds == DatSelect.Disabled) tDat.Selected=DatSelect.Selected;
        }

        /// <summary>
        /// Checks every dat in order, the ToSort entry included, and each one can show its own
        /// message boxes.
        /// </summary>
        public static void CheckNamesToLong()
        {
            for (int i = 0; i < Dats.Count; i++)
            {
                DatFile tDat = Dats[i];
                CheckDATNameToLong(tDat);
            }
        }
        
        /// <summary>
        /// Maps a dat directory to a rom directory using the DirPathMap entry with the longest
        /// matching key prefix, and returns "" when no key matches. Example: key "DatRoot" mapped
        /// to "D:\Roms" and RootPath "DatRoot\MAME" give "D:\Roms\MAME". When two keys have the
        /// same length the first one wins, because the test is a strict less-than.
        /// </summary>
        public static string GetDirForRoms(string RootPath)
        {

            string strDirPathRoms = "";
            int root_longest = 0;
            for (int i = 0; i < Settings.DirPathMap.Count; i++)
            {
                string key = Settings.DirPathMap[i].DirKey;
                int len = key.Length;
                if (RootPath.Length >= len)
                {
                    // This is a plain character prefix test, and the Substring(len + 1) below
                    // skips the one character after the key, which is expected to be the
                    // separator.
                    if ((RootPath.Substring(0, len).CompareTo(key) == 0) && (root_longest < len))
                    {
                        string mapping = Settings.DirPathMap[i].DirPath;
                        root_longest = len;
                        if (RootPath == key)
                            strDirPathRoms=mapping; // direct match
                        else
                            strDirPathRoms = Path.Combine(mapping, RootPath.Substring(len + 1));
                    }
                }
            }

            return strDirPathRoms;
        }
       
        /// <summary>
        /// Recomputes all counts from the roms up: game buckets, then dat sums, then the static
        /// totals. The loops use the static array lengths to index each dat's arrays, so those
        /// arrays must be at least as long.
        /// </summary>
        public static void SetGotTotals()
        {
            for (int i = 0; i < arrrGotStatus.Length; i++) arrrGotStatus[i] = 0;
            for (int i = 0; i < arrrDatStatus.Length; i++) arrrDatStatus[i] = 0;

            for (int d = 0; d < Dats.Count; d++)
            {
                DatSetGotTotals(Dats[d]);
                for (int i = 0; i < arrrGotStatus.Length; i++)
                    arrrGotStatus[i] += Dats[d].arrrGotStatus[i];
                for (int i = 0; i < arrrDatStatus.Length; i++)
                    arrrDatStatus[i] += Dats[d].arrrDatStatus[i];
            }
        }

        /// <summary>
        /// Resets the dat's counters and adds in each game's counts, after GameSetGotTotals has
        /// recomputed them.
        /// </summary>
        private static void DatSetGotTotals(DatFile tDat)
        {
            for (int i = 0; i < tDat.arrrGotStatus.Length; i++) tDat.arrrGotStatus[i] = 0;
            for (int i = 0; i < tDat.arrrDatStatus.Length; i++) tDat.arrrDatStatus[i] = 0;

            for (int g = 0; g < tDat.lGame.Count; g++)
            {
                GameSetGotTotals(tDat.lGame[g]);
                for (int i = 0; i < tDat.arrrGotStatus.Length; i++)
                    tDat.arrrGotStatus[i] += tDat.lGame[g].arrrGotStatus[i];
                for (int i = 0; i < tDat.arrrDatStatus.Length; i++)
                    tDat.arrrDatStatus[i] += tDat.lGame[g].arrrDatStatus[i];
            }
        }

        /// <summary>
        /// Puts each rom into one bucket per array, keyed by its enum value as an int.
        /// </summary>
        private static void GameSetGotTotals(cGame tGame)
        {
            for (int i = 0; i < tGame.arrrGotStatus.Length; i++) tGame.arrrGotStatus[i] = 0;
            for (int i = 0; i < tGame.arrrDatStatus.Length; i++) tGame.arrrDatStatus[i] = 0;

            foreach (Rom tRom in tGame.Roms)
            {
                tGame.arrrDatStatus[((int)tRom.DatStatus)]++;
                tGame.arrrGotStatus[((int)tRom.GotStatus)]++;
            }
        }

        /// <summary>
        /// Linear search for the first dat with the same FullName and dirAdd flag; tDat is null
        /// when there is none.
        /// </summary>
        public static void DatFind(string FullName, bool addDir, out DatFile tDat)
        {
            for (int d = 0; d < Dats.Count; d++)
            {
                if (Dats[d].FullName == FullName && Dats[d].dirAdd == addDir)
                {
                    tDat = Dats[d];
                    return;
                }
            }
            tDat = null;
        }

        /// <summary>
        /// Starts a mark-and-sweep: clear every Found flag, mark the dats that are still present,
        /// then call DatDeleteNotFound.
        /// </summary>
        public static void DatSetNoneFound()
        {
            foreach (DatFile tDat in Database.Dats)
            {
                tDat.Found = false;
            }
        }
        /// <summary>
        /// Keeps the ToSort entry at index 0 from being removed by DatDeleteNotFound.
        /// </summary>
        public static void DatSetToSortFound()
        {
            Database.Dats[0].Found = true;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        /// </summary>
        public static void DatDeleteNotFound()
        {
            for (int d = Database.Dats.Count - 1; d >= 0; d--)
            {
                if (!(Database.Dats[d].Found))
                {
                    Database.Dats.RemoveAt(d);
                    continue;
                }
            }
        }

        /// <summary>
        /// Gathers every rom from dats whose state is Selected and sorts them by CRC then size, the
        /// order RomSearchFindFixes needs for lstRom.
        /// </summary>
        public static void RomGetSelectedSortCRC(out List<Rom> lstRomTable)
        {
            lstRomTable = new List<Rom>();
            for (int d = 0; d < Dats.Count; d++)
            {
                if (Dats[d].Selected == DatSelect.Selected)
                {
                    for (int g = 0; g < Dats[d].lGame.Count; g++)
                    {
                        for (int h = 0; h < Dats[d].lGame[g].Roms.Count; h++)
                        {
                            lstRomTable.Add(Dats[d].lGame[g].Roms[h]);
                        }
                    }
                }
            }
            RomSortCRCSize(lstRomTable);
        }

        /// <summary>
        /// The new list holds the same Rom objects in the same order, so changing a rom through one
        /// list shows up in the other.
        /// </summary>
        public static void RomListGetCopy(ref List<Rom> lstRom , out List<Rom> lstRomOut)
        {

            lstRomOut = new List<Rom>();
            for (int i = 0; i < lstRom.Count; i++)
            {
                lstRomOut.Add(lstRom[i]);
            }
        }


        /// <summary>
        /// Sets every rom's GotStatus back to a base value: Delete, MoveOutToSort, OneNeeded and
        /// OneNeededLocal become Incorrect, CanBeFixed becomes Missing, and any other status is
        /// left alone.
        /// </summary>
        public static void RomResetGotStatus()
        {
            for (int d = 0; d < Dats.Count; d++)
            {
                for (int g = 0; g < Dats[d].lGame.Count; g++)
                {
                    for (int r = 0; r < Dats[d].lGame[g].Roms.Count; r++)
                    {

                        switch (Dats[d].lGame[g].Roms[r].GotStatus)
                        {

                            case rGotStatus.Delete:
                            case rGotStatus.MoveOutToSort:
                            case rGotStatus.OneNeeded:
                            case rGotStatus.OneNeededLocal:
                                Dats[d].lGame[g].Roms[r].GotStatus = rGotStatus.Incorrect;
                                break;
                            case rGotStatus.CanBeFixed:
                                Dats[d].lGame[g].Roms[r].GotStatus = rGotStatus.Missing;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks each rom of the game UnScanned and sets the CRC of FromDatBad roms to "00000000",
        /// the same value RomSetGotStatus uses.
        /// </summary>
        public static void RomSetGotStatusUnknown(ref cGame tGame)
        {
            foreach (Rom tRom in tGame.Roms)
            {
                if (tRom.DatStatus == rDatStatus.FromDatBad) tRom.Crc = "00000000";
                tRom.GotStatus = rGotStatus.UnScanned;
            }
        }
        
        /// <summary>
        /// Walks backwards because roms may be removed. Unless All is set, only roms whose
        /// GotStatus is still UnScanned are touched. A NotFromDat rom is removed outright, and
        /// the other dat states get their starting GotStatus.
        /// </summary>
        public static void RomSetGotStatus(ref cGame tGame,bool All)
        {
            for (int r = tGame.Roms.Count - 1; r >= 0; r--)
            {
                if (All || tGame.Roms[r].GotStatus == rGotStatus.UnScanned)
                {
                    if (tGame.Roms[r].DatStatus == rDatStatus.NotFromDat)
                        tGame.Roms.RemoveAt(r);
                    else if (tGame.Roms[r].DatStatus == rDatStatus.FromDatMerged)
                        tGame.Roms[r].GotStatus=rGotStatus.NotCollected;
                    else if (tGame.Roms[r].DatStatus == rDatStatus.FromDatBad)
                    {
                        tGame.Roms[r].GotStatus = rGotStatus.NotCollected; // bad Data 
                        tGame.Roms[r].Crc = "00000000";
                    }
                    else if (tGame.Roms[r].DatStatus == rDatStatus.FromDatCollect)
                        tGame.Roms[r].GotStatus = rGotStatus.Missing;
                }
            }
        }
 
        /// <summary>
        /// A separator is added to both sides so that only whole path components match. Example:
        /// strPath "C:\A" matches the directory "C:\A\B" but not "C:\AB".
        /// </summary>
        public static void FindDir(string strPath, out bool PathFound)
        {
            for (int d = 0; d < Dats.Count; d++)
            {
                // The length check keeps Substring within range, because Directory plus the
                // separator is then at least strPath.Length + 1 characters long; equal paths also
                // match.
                if (Dats[d].Directory.Length  >= strPath.Length  && (Dats[d].Directory + Path.DirectorySeparatorChar).Substring(0, strPath.Length + 1) == strPath + Path.DirectorySeparatorChar)
                {
                    PathFound = true;
                    return;
                }
            }
            PathFound = false;
        }

        /// <summary>
        /// Compares game name, dat name and dat directory rather than object identity, so roms from
        /// different objects that describe the same game count as the same.
        /// </summary>
        public static bool RomFromSameGame(Rom A, Rom B)
        {
            return (A.Game.Name == B.Game.Name && A.Game.Dat.Name == B.Game.Dat.Name && A.Game.Dat.Directory == B.Game.Dat.Directory);
        }

        /// <summary>
        /// Sorts games by case-insensitive name and each game's roms with RomSortName, the orders
        /// that GameSearchName and RomSearchName expect; lists with one rom are already sorted and
        /// are skipped.
        /// </summary>
        public static void DatSetSort(ref DatFile tDat)
        {
            List<cGame> lstGames=tDat.lGame ;
            GameSortName(lstGames);
            for (int i = 0; i < lstGames.Count; i++)
            {
                List<Rom> lstRoms = tDat.lGame[i].Roms;
                if (lstRoms.Count>1)RomSortName(lstRoms);
            }
        }

        /// <summary>
        /// Sorting starts at index 1, so the ToSort entry at index 0 never moves.
        /// </summary>
        public static void DatSortName()
        {
            DatSortName(1, Dats.Count, Dats);
        }

        /// <summary>
        /// Top-down merge sort over the half-open range [intBase, intTop). Example: base 0 and top
        /// 5 split at 2 into [0,2) and [2,5). On ties the left half is taken first, since the test
        /// is &lt; 1, so the sort is stable.
        /// </summary>
        private static void DatSortName(int intBase, int intTop, List<DatFile> lstDat)
        {
            if (intTop - intBase <= 1)
            {
                return;
            }
            int intMid = (intTop + intBase) / 2;

            DatSortName(intBase, intMid, lstDat);
            DatSortName(intMid, intTop, lstDat);

            int L1 = intMid - intBase;
            int L2 = intTop - intMid;

            List<DatFile> lstD1 = new List<DatFile>();
            List<DatFile> lstD2 = new List<DatFile>();
            int itt;
            for (itt = 0; itt < L1; itt++) lstD1.Add(lstDat[intBase + itt]);
            for (itt = 0; itt < L2; itt++) lstD2.Add(lstDat[intMid + itt]);

            int i1 = 0;
            int i2 = 0;
            int i0 = intBase;

            while (i1 < L1 && i2 < L2)
            {
                if (DatSortFuncName(lstD1[i1], lstD2[i2]) < 1)
                {
                    lstDat[i0++] = lstD1[i1++];
                }
                else
                {
                    lstDat[i0++] = lstD2[i2++];
                }
            }
            while (i1 < L1)
            {
                lstDat[i0++] = lstD1[i1++];
            }
            while (i2 < L2)
            {
                lstDat[i0++] = lstD2[i2++];
            }
        }

        /// <summary>
        /// Orders by directory, then by name, using culture-sensitive string.CompareTo.
        /// </summary>
        private static int DatSortFuncName(DatFile A, DatFile B)
        {
            int comp = (A.Directory.CompareTo(B.Directory));
            if (comp == 0) comp = A.Name.CompareTo(B.Name);
            return comp;
        }

        /// <summary>
        /// Removes only the first dat with the same Filename and Directory; nothing happens when
        /// there is no match.
        /// </summary>
        public static void DeleteDat(DatFile tDat)
        {
            for (int i = 0; i < Dats.Count; i++)
            {
                if (Dats[i].Filename == tDat.Filename && Dats[i].Directory == tDat.Directory)
                {
                    Dats.RemoveAt(i);
                    return;
                }
            }
        }

        private static void GameSortName(List<cGame> lstGame)
        {
            GameSortName(0, lstGame.Count , lstGame);
        }
        /// <summary>
        /// Same stable merge sort as DatSortName, ordering games by GameSortNameFunc.
        /// </summary>
        private static void GameSortName(int intBase, int intTop, List<cGame> lstGame)
        {
            if (intTop - intBase <= 1)
            {
                return;
            }
            int intMid = (intTop + intBase) / 2;

            GameSortName(intBase, intMid, lstGame);
            GameSortName(intMid, intTop, lstGame);

            int L1 = intMid - intBase;
            int L2 = intTop - intMid;

            List<cGame> lstD1 = new List<cGame>();
            List<cGame> lstD2 = new List<cGame>();
            int itt;
            for (itt = 0; itt < L1; itt++) lstD1.Add(lstGame[intBase + itt]);
            for (itt = 0; itt < L2; itt++) lstD2.Add(lstGame[intMid + itt]);

            int i1 = 0;
            int i2 = 0;
            int i0 = intBase;

            while (i1 < L1 && i2 < L2)
            {
                if (GameSortNameFunc(lstD1[i1], lstD2[i2]) < 1)
                {
                    lstGame[i0++] = lstD1[i1++];
                }
                else
                {
                    lstGame[i0++] = lstD2[i2++];
                }
            }
            while (i1 < L1)
            {
                lstGame[i0++] = lstD1[i1++];
            }
            while (i2 < L2)
            {
                lstGame[i0++] = lstD2[i2++];
            }
        }

        /// <summary>
        /// Orders by dat directory, then dat name, then game name.
        /// </summary>
        public static int GameCompareFunc(cGame A, cGame B)
        {
            int compare = A.Dat.Directory.CompareTo(B.Dat.Directory);            
            if (compare == 0) compare = A.Dat.Name.CompareTo(B.Dat.Name);
            if (compare == 0) compare = A.Name.CompareTo(B.Name);

            return compare;
        }

        /// <summary>
        /// Lowercases both names, so names that differ only in case compare equal.
        /// </summary>
        private static int GameSortNameFunc(cGame A, cGame B)
        {            
            int compare = A.Name.ToLower().CompareTo(B.Name.ToLower());            
 
            return compare;
        }
        
        /// <summary>
        /// Lower-bound binary search that finds the first game whose name is not below tGame's and
        /// returns the compare result there, 0 meaning a match. Example: names a, c, e and target d
        /// end at index 2 with a positive result; target f also ends at index 2, with a negative
        /// result because every name is smaller. An empty list gives index -1 and returns -1.
        /// </summary>
        public static int GameSearchName(ref cGame tGame, ref List<cGame> lstGame, out int index)
        {
            if (lstGame.Count == 0)
            {
                index = -1;
                return -1;
            }
            int mx1 = -1;
            int mx2 = lstGame.Count - 1;
            int m1, R;
            // Invariant: everything at or below mx1 is smaller than the target, and mx2 is the
            // candidate answer, which starts at the last element.
            while (mx1 + 1 < mx2)
            {
                m1 = (mx1 + mx2 + 1) / 2;
                R = GameSortNameFunc(lstGame[m1], tGame);
                if (R >= 0)
                    mx2 = m1;
                else
                    mx1 = m1;
            }
            mx1 += 1;
            index = mx1;
            return GameSortNameFunc(lstGame[mx1], tGame);
        }

        /// <summary>
        /// Needs tDat.lGame sorted in GameSortName order and removes the game found only if its
        /// name matches case-insensitively.
        /// </summary>
        public static void GameDelete(ref cGame tGame)
        {
            DatFile tDat = tGame.Dat;
            int index;
            int ret = GameSearchName(ref tGame, ref tDat.lGame, out index);
            if (ret == 0)
            {
                tDat.lGame.RemoveAt(index);
            }
        }
        
        public static void RomSortName(List<Rom> lstRom)
        {            
            RomSortName(0, lstRom.Count, lstRom);
        }
        /// <summary>
        /// Same stable merge sort as the others, ordering roms by RomSortNameFunc with CRC
        /// included.
        /// </summary>
        private static void RomSortName(int intBase, int intTop, List<Rom> lstRom)
        {
            if (intTop - intBase <= 1)
            {
                return;
            }
            int intMid = (intTop + intBase) / 2;

            RomSortName(intBase, intMid, lstRom);
            RomSortName(intMid, intTop, lstRom);

            int L1 = intMid - intBase;
            int L2 = intTop - intMid;

            List<Rom> lstR1 = new List<Rom>();
            List<Rom> lstR2 = new List<Rom>();
            int itt;
            for (itt = 0; itt < L1; itt++) lstR1.Add(lstRom[intBase + itt]);
            for (itt = 0; itt < L2; itt++) lstR2.Add(lstRom[intMid + itt]);

            int i1 = 0;
            int i2 = 0;
            int i0 = intBase;

            while (i1 < L1 && i2 < L2)
            {
                if (RomSortNameFunc(lstR1[i1], lstR2[i2], true) < 1)
                {
                    lstRom[i0] = lstR1[i1];
                    i0++;
                    i1++;
                }
                else
                {
                    lstRom[i0] = lstR2[i2];
                    i0++;
                    i2++;
                }
            }
            while (i1 < L1)
            {
                lstRom[i0] = lstR1[i1];
                i0++;
                i1++;
            }
            while (i2 < L2)
            {
                lstRom[i0] = lstR2[i2];
                i0++;
                i2++;
            }
        }

        /// <summary>
        /// Compares the Windows-1252 bytes with only ASCII A to Z folded to lowercase by adding 32;
        /// other bytes compare as they are. Example: "ABC" vs "abd" returns -1 at the third byte,
        /// and "ab" vs "abc" returns -1 because the shorter one runs out first.
        /// </summary>
        private static int TrrntZipStringCompare(string A, string B)
        {
            byte[] bA = Codepage1252.GetBytes(A);
            byte[] bB = Codepage1252.GetBytes(B);

            int Al = bA.Length;
            int Bl = bB.Length;

            int Ai = 0;
            int Bi = 0;

            while (true)
            {
                if (Ai == Al)
                {
                    if(Bi==Bl) return 0;
                    return -1;
                }
                if (Bi == Bl) return 1;
                byte a = bA[Ai++];
                byte b = bB[Bi++];
                if (a>= (byte)'A' && a <= (byte)'Z' )
                    a +=32;
                if (b>= (byte)'A' && b <= (byte)'Z' )
                    b +=32;
                if (a < b)
                    return -1;
                if (a > b)
                    return 1;
            }
        }



        /// <summary>
        /// Folded name first, then culture-sensitive CompareTo to order names that differ only in
        /// case, then size, and when CheckCRC is set the CRC string last.
        /// </summary>
        private static int RomSortNameFunc(Rom A, Rom B, bool CheckCRC)
        {
            int compare = TrrntZipStringCompare(A.Name, B.Name);
            if (compare == 0) compare = A.Name.CompareTo(B.Name);
            if (compare == 0) compare = A.Size.CompareTo(B.Size);
            if (CheckCRC && compare == 0) compare = A.Crc.CompareTo(B.Crc);

            return compare;

        }

        /// <summary>
        /// Same lower-bound search as GameSearchName but using RomSortNameFunc. A one-item list is
        /// compared directly at index 0, and an empty list gives index -1 and returns -1.
        /// </summary>
        public static int RomSearchName(ref Rom tRom, ref List<Rom> lstRom, out int index, bool CheckCRC)
        {
            int Count = lstRom.Count ;
            if (Count == 0)
            {
                index = -1;
                return -1;
            }
            if (Count == 1)
            {
                index = 0;
                return RomSortNameFunc(lstRom[0], tRom, CheckCRC);
            }
            int mx1 = -1;
            int mx2 = Count-1 ;
            int m1, R;
            while (mx1 + 1 < mx2)
            {
                m1 = (mx1 + mx2 + 1) / 2;
                R = RomSortNameFunc(lstRom[m1], tRom, CheckCRC);
                if (R >= 0)
                    mx2 = m1;
                else
                    mx1 = m1;
            }
            mx1 += 1;
            index = mx1; 
            return RomSortNameFunc(lstRom[mx1], tRom, CheckCRC);
        }

        /// <summary>
        /// Searches the game's rom list by name, size and CRC and removes whichever rom sits at the
        /// index found when it compares equal, so the list must be in RomSortName order.
        /// </summary>
        public static void RomDelete(ref Rom tRom)
        {
            cGame tGame = tRom.Game;
            int index;
            int ret = RomSearchName(ref tRom, ref tGame.Roms, out index, true);
            if (ret == 0)
            {
                tGame.Roms.RemoveAt(index);
            }
        }

        private static void RomSortCRCSize(List<Rom> lstRom)
        {
            RomSortCRCSize(0, lstRom.Count, lstRom);
        }
        /// <summary>
        /// Same stable merge sort, ordering roms by CRC string then size.
        /// </summary>
        private static void RomSortCRCSize(int intBase, int intTop, List<Rom> lstRom)
        {
            if (intTop - intBase <= 1)
            {
                return;
            }
            int intMid = (intTop + intBase) / 2;

            RomSortCRCSize(intBase, intMid, lstRom);
            RomSortCRCSize(intMid, intTop, lstRom);

            int L1 = intMid - intBase;
            int L2 = intTop - intMid;

            List<Rom> lstR1 = new List<Rom>();
            List<Rom> lstR2 = new List<Rom>();
            int itt;
            for (itt = 0; itt < L1; itt++) lstR1.Add(lstRom[intBase + itt]);
            for (itt = 0; itt < L2; itt++) lstR2.Add(lstRom[intMid + itt]);

            int i1 = 0;
            int i2 = 0;
            int i0 = intBase;

            while (i1 < L1 && i2 < L2)
            {
                if (RomSortCRCSizeFunc(lstR1[i1], lstR2[i2]) < 1)
                {
                    lstRom[i0] = lstR1[i1];
                    i0++;
                    i1++;
                }
                else
                {
                    lstRom[i0] = lstR2[i2];
                    i0++;
                    i2++;
                }
            }
            while (i1 < L1)
            {
                lstRom[i0] = lstR1[i1];
                i0++;
                i1++;
            }
            while (i2 < L2)
            {
                lstRom[i0] = lstR2[i2];
                i0++;
                i2++;
            }
        }


        /// <summary>
        /// CRC is compared as a string, so CRC strings in a list must all use the same case and
        /// format to sort together.
        /// </summary>
        private static int RomSortCRCSizeFunc(Rom A, Rom B)
        {
            int compare = A.Crc.CompareTo(B.Crc);
            if (compare == 0) compare = A.Size.CompareTo(B.Size);
            return compare;
        }

        /// <summary>
        /// Lower-bound search by CRC and size. Unlike the other searches, an empty list gives index
        /// 0 and returns -1.
        /// </summary>
        private static int RomSearchCRCSize(ref Rom tRom, ref List<Rom> lstRom, out int index)
        {
            if (lstRom.Count == 0)
            {
                index = 0;
                return -1;
            }
            int mx1 = -1;
            int mx2 = lstRom.Count-1;
            int m1, R;
            while (mx1 + 1 < mx2)
            {
                m1 = (mx1 + mx2 + 1) / 2;
                R = RomSortCRCSizeFunc(lstRom[m1], tRom);
                if (R >= 0)
                    mx2 = m1;
                else
                    mx1 = m1;
            }
            mx1 += 1;
            index= mx1 ;
            return RomSortCRCSizeFunc(lstRom[mx1], tRom);
        }


        /// <summary>
        /// Starts at the first rom matching tRom's CRC and size, then walks forward through the run
        /// of equal entries and collects those whose GotStatus is Correct, Delete, OneNeeded or
        /// OneNeededLocal. lstRom must be sorted by RomSortCRCSize, for example by
        /// RomGetSelectedSortCRC. With no match the output list is empty.
        /// </summary>
        public static void RomSearchFindFixes(ref Rom tRom, ref List<Rom> lstRom, out List<Rom> lstRomOut)
        {
            int index;
            int count=RomSearchCRCSize(ref tRom, ref lstRom, out index);
            lstRomOut=new List<Rom>();
            while (count == 0)
            {
                switch (lstRom[index].GotStatus)
                {
                    case rGotStatus.Correct:
                    case rGotStatus.Delete:
                    case rGotStatus.OneNeeded:
                    case rGotStatus.OneNeededLocal:
                        lstRomOut.Add(lstRom[index]);
                        break;
                    default:
                        break;
                }
                index++;
                if (index < lstRom.Count)
                {
                    count = RomSortCRCSizeFunc(lstRom[index], tRom);
                }
                else
                {
                    // Reaching the end of the list ends the run; any nonzero value stops the loop.
                    count=1;
                }
            }
        }

        public static void FileSortName(List<cFile> lstFile)
        {
            FileSortName(0, lstFile.Count, lstFile);
        }
        /// <summary>
        /// Same stable merge sort, ordering files by FileSortNameFunc.
        /// </summary>
        private static void FileSortName(int intBase, int intTop, List<cFile> lstFile)
        {
            if (intTop - intBase <= 1)
            {
                return;
            }
            int intMid = (intTop + intBase) / 2;

            FileSortName(intBase, intMid, lstFile);
            FileSortName(intMid, intTop, lstFile);

            int L1 = intMid - intBase;
            int L2 = intTop - intMid;

            List<cFile> lstD1 = new List<cFile>();
            List<cFile> lstD2 = new List<cFile>();
            int itt;
            for (itt = 0; itt < L1; itt++) lstD1.Add(lstFile[intBase + itt]);
            for (itt = 0; itt < L2; itt++) lstD2.Add(lstFile[intMid + itt]);

            int i1 = 0;
            int i2 = 0;
            int i0 = intBase;

            while (i1 < L1 && i2 < L2)
            {
                if (FileSortNameFunc(lstD1[i1], lstD2[i2]) < 1)
                {
                    lstFile[i0++] = lstD1[i1++];
                }
                else
                {
                    lstFile[i0++] = lstD2[i2++];
                }
            }
            while (i1 < L1)
            {
                lstFile[i0++] = lstD1[i1++];
            }
            while (i2 < L2)
            {
                lstFile[i0++] = lstD2[i2++];
            }
        }


        /// <summary>
        /// Lowercases both names before comparing, as GameSortNameFunc does, so case alone does not
        /// set the order.
        /// </summary>
        private static int FileSortNameFunc(cFile A, cFile B)
        {
            int compare = A.Name.ToLower().CompareTo(B.Name.ToLower());

            return compare;
        }

    }
}

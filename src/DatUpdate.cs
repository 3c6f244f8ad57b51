/*
 * Loads the DAT files under Settings.DatRoot into Database.Dats on a progress window's worker
 * thread, then has the database recompute its derived data and write its cache. UpdateDat brackets
 * the walk: ReadDatDir recurses through the folders, and it or ReadDat sets Found on every dat
 * that is kept or read. DatDeleteNotFound runs only after the whole walk, and the tests expect a
 * dat whose file has gone to be dropped. ReadDat parses one XML file into a DatFile of cGame and
 * Rom entries and appends it, with Element and Attribute turning an absent node into an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace RomVault
{
    /// <summary>
    /// Update DATs: reads the Logiqx XML DAT files under Settings.DatRoot into the database.
    /// </summary>
    static class DatUpdate
    {
        public static void UpdateDat(object status)
        {
            ProgressWindow ui = status as ProgressWindow;

            Database.DatSetNoneFound();
            Database.DatSetToSortFound();
            // The walk starts with the directory name RomVault, so DatRoot/Arcade/a.dat ends up in
            // RomVault/Arcade/a, as the tests expect.
            ReadDatDir(ui, new DirectoryInfo(Settings.DatRoot), "RomVault");
            Database.DatDeleteNotFound();
            Database.DatSortName();
            Database.CheckNamesToLong();
            Database.SetGotTotals();
            // ui.End closes the window through Invoke, which ends the ShowDialog the caller waits
            // in, so it has to come after the cache is written.
            ui.SetText("Updating Cache");
            Database.write();
            ui.End();
        }

        /// <summary>
        /// A folder holding more than one DAT gives each its own directory below the folder's.
        /// An unchanged DAT is kept as it is, a changed one is read again.
        /// </summary>
        private static void ReadDatDir(ProgressWindow ui, DirectoryInfo oDir, string strDir)
        {
            List<FileInfo> lstDats = new List<FileInfo>();
            foreach (FileInfo fi in oDir.GetFiles())
            {
                // The extension is lower-cased first, so a.DAT and b.XML count too; any other file
                // in the folder is ignored.
                string strExt = fi.Extension.ToLower();
                if (strExt == ".dat" || strExt == ".xml") lstDats.Add(fi);
            }
            // With the tests' layout, Arcade holds a.dat and b.xml, so they get RomVault/Arcade/a
            // and RomVault/Arcade/b, while Console holds only c.dat, whose games stay in
            // RomVault/Console.
            bool dirAdd = lstDats.Count > 1;
            foreach (FileInfo fi in lstDats)
            {
                ui.SetText(fi.FullName);
                DatFile tDat;
                Database.DatFind(fi.FullName, dirAdd, out tDat);
                // Change is judged by the write time's text alone, in the same form ReadDat
                // stores, so any different time, earlier or later, makes the file be read again,
                // while an edit that keeps the time is not seen.
                if (tDat != null && tDat.TimeStamp == fi.LastWriteTime.ToString())
                {
                    tDat.Found = true;
                    continue;
                }
                // The old entry is deleted before reading, so a file that then fails to parse
                // leaves no entry behind.
                if (tDat != null) Database.DeleteDat(tDat);
                try
                {
                    ReadDat(fi, dirAdd ? strDir + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(fi.Name) : strDir, dirAdd);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error reading DAT " + fi.FullName + ", it will be skipped. " + e.Message, "DAT Update Error");
                }
            }
            foreach (DirectoryInfo d in oDir.GetDirectories())
                ReadDatDir(ui, d, strDir + Path.DirectorySeparatorChar + d.Name);
        }

        private static void ReadDat(FileInfo fi, string strDir, bool dirAdd)
        {
            XmlReaderSettings xrs = new XmlReaderSettings();
            // Ignore lets a DAT's DOCTYPE line pass where the default Prohibit would throw, and
            // the null resolver keeps any external reference from being fetched.
            xrs.DtdProcessing = DtdProcessing.Ignore;
            xrs.XmlResolver = null;
            XmlDocument doc = new XmlDocument();
            using (XmlReader xr = XmlReader.Create(fi.FullName, xrs))
                doc.Load(xr);

            DatFile tDat = new DatFile();
            tDat.Filename = fi.Name;
            tDat.FullName = fi.FullName;
            tDat.Directory = strDir;
            tDat.dirAdd = dirAdd;
            tDat.TimeStamp = fi.LastWriteTime.ToString();
            tDat.Selected = DatSelect.Selected;
            XmlNode xHead = doc.SelectSingleNode("datafile/header");
            tDat.Name = Element(xHead, "name");
            tDat.Description = Element(xHead, "description");
            tDat.Category = Element(xHead, "category");
            tDat.Version = Element(xHead, "version");
            tDat.Date = Element(xHead, "date");
            tDat.Author = Element(xHead, "author");
            tDat.Email = Element(xHead, "email");
            tDat.HomePage = Element(xHead, "homepage");
            tDat.URL = Element(xHead, "url");

            foreach (XmlNode xGame in doc.SelectNodes("datafile/game"))
            {
                cGame tGame = new cGame(ref tDat);
                tGame.Name = Attribute(xGame, "name");
                tGame.SourceFile = Attribute(xGame, "sourcefile");
                tGame.IsBios = Attribute(xGame, "isbios") == "yes";
                tGame.CloneOf = Attribute(xGame, "cloneof");
                tGame.RomOf = Attribute(xGame, "romof");
                tGame.SampleOf = Attribute(xGame, "sampleof");
                tGame.Board = Attribute(xGame, "board");
                tGame.Description = Element(xGame, "description");
                tGame.Year = Element(xGame, "year");
                tGame.Manufacturer = Element(xGame, "manufacturer");
                foreach (XmlNode xRom in xGame.SelectNodes("rom"))
                {
                    Rom tRom = new Rom(ref tGame);
                    tRom.Name = Attribute(xRom, "name");
                    // A missing or unparsable size leaves Size at 0, as TryParse sets its out
                    // value to zero on failure.
                    ulong.TryParse(Attribute(xRom, "size"), out tRom.Size);
                    // Hashes are lower-cased so that a CRC written as ABCD1234 compares equal to
                    // the x8 form; absent ones become empty strings.
                    tRom.Crc = Attribute(xRom, "crc").ToLower();
                    tRom.Sha1 = Attribute(xRom, "sha1").ToLower();
                    tRom.Md5 = Attribute(xRom, "md5").ToLower();
                    tRom.Merge = Attribute(xRom, "merge");
                    tRom.Status = Attribute(xRom, "status");
                    // nodump is tested first, so a nodump rom that also names a merge counts as
                    // bad, not merged.
                    if (tRom.Status == "nodump")
                        tRom.DatStatus = rDatStatus.FromDatBad;
                    else if (tRom.Merge != "")
                        tRom.DatStatus = rDatStatus.FromDatMerged;
                    else
                        tRom.DatStatus = rDatStatus.FromDatCollect;
                    tGame.Roms.Add(tRom);
                }
                tDat.lGame.Add(tGame);
            }

            Database.DatSetSort(ref tDat);
            foreach (cGame g in tDat.lGame)
            {
                cGame tGame = g;
                // the roms are sorted by name, size and CRC, so duplicates lie next to each other
                for (int r = tGame.Roms.Count - 1; r > 0; r--)
                {
                    Rom A = tGame.Roms[r - 1];
                    Rom B = tGame.Roms[r];
                    if (A.Name == B.Name && A.Size == B.Size && A.Crc == B.Crc)
                    {
                        tGame.Roms.RemoveAt(r);
                        tDat.DuplicatesRemoved++;
                    }
                }
                Database.RomSetGotStatus(ref tGame, true);
            }
            tDat.Found = true;
            Database.Dats.Add(tDat);
        }

        private static string Element(XmlNode xNode, string name)
        {
            XmlNode x = xNode == null ? null : xNode.SelectSingleNode(name);
            return x == null ? "" : x.InnerText;
        }

        private static string Attribute(XmlNode xNode, string name)
        {
            XmlAttribute x = xNode.Attributes[name];
            return x == null ? "" : x.Value;
        }
    }
}

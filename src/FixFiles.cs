/*
 * Rebuilds the zip files of each selected DAT so that every set holds just the roms it should: it
 * pulls missing roms from other zips, moves unwanted ones into a new ToSort zip and drops deleted
 * ones. fixfiles first renames zips whose name differs from the set name only in case. It then
 * uses findFilesToFix to queue each game whose roms are not all in a settled state, and keeps
 * running fixfile over that queue until the queue is empty or the user aborts. fixfile writes a
 * temporary zip beside the set, deletes the old zip, moves the temporary file into its place and
 * then writes the new rom statuses and zip indexes back. Games whose roms served as fix sources
 * are put back in the queue so their unneeded copies get removed. Failures come back as return
 * codes above 2, with the message left in the shared error field.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using ROMVault;

namespace RomVault
{
    static class FixFiles
    {
        /// <summary>
        /// Message for the last failure inside fixfile or OpenOriginalZip; fixfiles shows it when a
        /// fix returns a status above 2.
        /// </summary>
        private static string error;

        /// <summary>
        /// Entry point for the fix run; state must be the ProgressWindowFix that receives text,
        /// range, per-rom and progress updates, and End is called on every exit path.
        /// </summary>
        public static void fixfiles(object state)
        {
            ProgressWindowFix callback = state as ProgressWindowFix;

            // Queue of games still to be fixed; fixfile may push more games into it while the
            // queue is being worked.
            List<cGame> fixGames = new List<cGame>();
            // Roms sorted by CRC, searched by RomSearchFindFixes to find a source for each
            // CanBeFixed rom.
            List<Rom> lstRomTableSortedCRC;
            List<cGame> toDeleteList = new List<cGame>();

            callback.SetText("Loading Rom List");

            //load current list
            Database.RomGetSelectedSortCRC(out lstRomTableSortedCRC);



            callback.SetText("Fixing Files");

            callback.Begin(0, Database.Dats.Count);
            // Runs j from 1 to Count and maps j == Count to index 0, so Dats[0] is visited last;
            // with three DATs the order is 1, 2, 0.
            for (int j = 1; j <= Database.Dats.Count; j++)
            {
                DatFile lDat;
                if (j == Database.Dats.Count)
                {
                    lDat = Database.Dats[0];
                }
                else
                {
                    lDat = Database.Dats[j];
                }

                // Only DATs the user selected are scanned, although fixfile can still queue games
                // from other DATs through toDeleteList.
                if (lDat.Selected != DatSelect.Selected)
                {
                    continue;
                }

                List<cGame> lstGame = lDat.lGame;
                for (int i = 0; i < lstGame.Count; i++)
                {
                    cGame tGame = lstGame[i];
                    if (tGame.GotStatus == gGotStatus.Rename)
                    {
                        //this is for the rename of zips to corrected zip file names
                        string destName = Path.Combine(Database.GetDirForRoms(lDat.Directory), tGame.Name + ".zip");
                        // The zip on disk has the set's name in another case.
                        string srcName = Array.Find(Directory.GetFiles(Path.GetDirectoryName(destName)), f => f.ToLower() == destName.ToLower());
                        log.writelog("Renaming : " + destName);
                            File.Move(srcName, destName);
                        // After the case-only rename the game counts as Correct, and
                        // findFilesToFix below still checks its roms for any other work.
                        tGame.GotStatus = gGotStatus.Correct;
                    }

                    // Return value 0 means nothing to do, 1 means the game needs fixing, and 3
                    // means a rom is Corrupt or NotScanned.
                    int stat = findFilesToFix(ref tGame);
                    if (stat == 1)
                    {
                        fixGames.Add(tGame);
                    }
                    else if (stat > 2)
                    {
                        // A corrupt or unscanned rom stops the whole run before any zip is
                        // touched, and the database is not written.
                        MessageBox.Show("Error Zips must be rescanned before continuing.");
                        callback.End();
                        return;
                    }
                }
            }


            // Size of the initial queue, used as the progress range; games added later through
            // toDeleteList are not counted in it.
            int total = fixGames.Count;
            callback.SetRange(0, total);

            // Set when a full pass fixed nothing, so the next pass lets fixfile go ahead with sets
            // that have Rename roms instead of deferring them.
            bool Force = false;

            // Games that return 2 stay in the queue, so the loop repeats until every game has
            // returned 0 or 1, an error occurs, or the user aborts.
            while (fixGames.Count > 0)
            {
                bool gotOneThisCycle = false;

                for (int i = 0; i < fixGames.Count; i++)
                {
                    cGame tGame = fixGames[i];
                    callback.SetText("Fixing File " + tGame.Name);

                    // Cleared before each call, because fixfile only appends to it the source
                    // games touched by this one fix.
                    toDeleteList.Clear();
                    // Codes: 0 means nothing to do, 1 means fixed, 2 means deferred or still
                    // holding OneNeeded roms, and above 2 means failure, with the text in error.
                    int status = fixfile(callback, ref lstRomTableSortedCRC, ref tGame, Force, ref toDeleteList);
                    if (status > 2)
                    {
                        MessageBox.Show(error + "\n You should rescan your roms and try again.");
                        callback.SetText("Updating Cache");
                        Database.write();
                        callback.SetText("Failed (Click Close)");
                        callback.End();
                        return;
                    }
                    // Only a game that returned 0 or 1 leaves the queue; a game that returned 2 is
                    // retried in a later pass.
                    if (status != 2)
                    {
                        fixGames.RemoveAt(i);
                        i--;
                        gotOneThisCycle = true;
                        Force = false;
                        // i was just decremented, so each source game goes in at the current
                        // position and is handled next in this same pass; inserting each at i + 1
                        // leaves them in reverse order.
                        for (int j = 0; j < toDeleteList.Count; j++)
                        {
                            fixGames.Insert(i + 1, toDeleteList[j]);
                        }
                        // Progress is the starting total minus what remains, so queued source
                        // games move the bar back.
                        callback.StepTo(total - fixGames.Count);
                    }

                    // An abort is checked after each game, so a zip that is being rebuilt is
                    // always finished before the run stops.
                    if (callback.IsAborting)
                    {
                        break;
                    }
                }
                Force = !gotOneThisCycle; //if we got no roms on this round force one in the next round
                if (callback.IsAborting)
                {
                    break;
                }
            }


            // Reached on normal completion and on abort, so the totals and the cache reflect every
            // game fixed so far.
            Database.SetGotTotals();

            callback.SetText("Updating Cache");
            Database.write();
            callback.SetText("Done (Click Close)");
            callback.End();
        }


        /// <summary>
        /// Same classification as the start of fixfile, but without the Rename deferral: 3 if any
        /// rom is Corrupt or NotScanned, 0 if every rom is in one of the five settled statuses,
        /// otherwise 1.
        /// </summary>
        private static int findFilesToFix(ref cGame tGame)
        {
            // Counts roms per status, using the numeric value of rGotStatus as the array index.
            uint[] nGots = new uint[12];
            int n = 0;
            foreach (Rom tr in tGame.Roms)
            {
                nGots[(int)tr.GotStatus]++;
                n++;
            }

            if (nGots[(int)rGotStatus.Corrupt] > 0 || nGots[(int)rGotStatus.NotScanned] > 0)
            {
                return 3;
            }

            // Example: a game with roms Correct, Missing and CanBeFixed sums to 2 of 3, so it
            // returns 1 and the game is queued.
            if (nGots[(int)rGotStatus.Correct] + nGots[(int)rGotStatus.Deleted] + nGots[(int)rGotStatus.Missing] + nGots[(int)rGotStatus.OneNeededLocal] + nGots[(int)rGotStatus.ToSort] == n)
            {
                return 0;
            }

            return 1;
        }



        //types of zips
        //
        //OriginalZip   this is the zip that orignally contained the roms, this is where we get the roms that were correct from
        //
        //TempZip       this is the new version of the zip file that is built as a temp file in the same directory
        //              when it is finished it is moved into place overwriting any thing that is there

        private static int fixfile(ProgressWindowFix callback, ref List<Rom> lstRomTableSortedCRC, ref cGame tGame, bool force, ref List<cGame> toDeleteList)
        {
            // Per-status counts over the game's rom list, used for the early exits below.
            uint[] nGots = new uint[12];
            int n = 0;
            List<Rom> tableRoms;
            // Works on the list returned by RomListGetCopy, and the status and index updates at
            // the end are made on that list.
            Database.RomListGetCopy(ref tGame.Roms, out tableRoms);


            foreach (Rom tr in tableRoms)
            {
                nGots[(int)tr.GotStatus]++;
                n++;
            }

            // A rom waiting on a rename defers the whole set with code 2 until fixfiles passes
            // force after a pass with no progress.
            if (nGots[(int)rGotStatus.Rename] > 0 && !force)
            {
                return 2;
            }
            if (nGots[(int)rGotStatus.Corrupt] > 0 || nGots[(int)rGotStatus.NotScanned] > 0)
            {
                return 3;
            }

            //do nothing if all roms in this set are correct
            if (nGots[(int)rGotStatus.Correct] + nGots[(int)rGotStatus.Deleted] + nGots[(int)rGotStatus.Missing] + nGots[(int)rGotStatus.OneNeededLocal] + nGots[(int)rGotStatus.ToSort] == n)
            {
                return 0;
            }

            // Set when a OneNeeded rom is kept, so the game returns 2 and stays in the queue.
            bool needOneNeeded = false;


            // Four zips are in play: the set's current zip, the new temp zip, a new zip in the
            // ToSort folder, and whichever other set's zip a fix is copied from; each error path
            // closes all four.
            ZipFile OriginalZip = new ZipFile();
            ZipFile TempZip = new ZipFile();

            ZipFile ToSortZip = new ZipFile();

            ZipFile SourceZip = new ZipFile();

            // Fails with 4 if the current zip is missing or changed on disk; for a Missing game
            // nothing is opened.
            int err = OpenOriginalZip(tGame, ref OriginalZip);
            if (err != 0)
            {
                OriginalZip.ZipFileClose();
                TempZip.ZipFileClose();
                ToSortZip.ZipFileClose();
                SourceZip.ZipFileClose();
                return err;
            }



            cGame toSortGame = null;


            //these two tables are filled as we go through the files
            //with the correct local source zip indexes and status's
            int[] nSourceZip = new int[n];
            // For each rom, its new status; nSourceZip holds its index in TempZip, or -1 when it
            // will not be in the new zip.
            rGotStatus[] eSourceStatus = new rGotStatus[n + 1];
            // Every rom is sorted into one of the switch cases below, and what goes into TempZip
            // is added in the order of tableRoms.
            for (int i = 0; i < tableRoms.Count; i++)
            {
                switch (tableRoms[i].GotStatus)
                {
                    case rGotStatus.NotCollected:
                        eSourceStatus[i] = rGotStatus.NotCollected;
                        nSourceZip[i] = -1;
                        break;
                    case rGotStatus.Missing:
                        eSourceStatus[i] = rGotStatus.Missing;
                        nSourceZip[i] = -1;
                        break;
                    case rGotStatus.Correct:
                        // The temp zip is created on the first rom that needs it; a set with no
                        // kept roms never creates one and ends up Missing.
                        err = OpenTempZip(tGame, ref TempZip);
                        if (err != 0)
                        {
                            OriginalZip.ZipFileClose();
                            TempZip.ZipFileClose();
                            ToSortZip.ZipFileClose();
                            SourceZip.ZipFileClose();
                            return err;
                        }

                        log.writelog("Correct : Adding to Zip file : " + tableRoms[i].Name + "  From :" + tableRoms[i].ZipFileIndex + " : " + tableRoms[i].Name);
                        TempZip.ZipFileAddFileFromZip(OriginalZip, tableRoms[i].ZipFileIndex, tableRoms[i].Name, Settings.CompType);
                        eSourceStatus[i] = rGotStatus.Correct;
                        // LocalFilesCount() - 1 is the index of the entry just added, which
                        // becomes the rom's new ZipFileIndex.
                        nSourceZip[i] = TempZip.LocalFilesCount() - 1;
                        break;

                    case rGotStatus.ToSort:
                        // A zero-length rom with a zero CRC is not copied into the zip, only
                        // marked Deleted.
                        if (tableRoms[i].Size == 0 && tableRoms[i].Crc == "00000000")
                        {
                            //for 0 size files just flag them as if deleted
                            eSourceStatus[i] = rGotStatus.Deleted;
                            nSourceZip[i] = -1;
                        }
                        else
                        {
                            err = OpenTempZip(tGame, ref TempZip);
                            if (err != 0)
                            {
                                OriginalZip.ZipFileClose();
                                TempZip.ZipFileClose();
                                ToSortZip.ZipFileClose();
                                SourceZip.ZipFileClose();
                                return err;
                            }

                            log.writelog("ToSort : Adding to Zip file : " + tableRoms[i].Name + "  From :" + tableRoms[i].ZipFileIndex + " : " + tableRoms[i].Name);
                            TempZip.ZipFileAddFileFromZip(OriginalZip, tableRoms[i].ZipFileIndex, tableRoms[i].Name, Settings.CompType);
                            eSourceStatus[i] = rGotStatus.ToSort;
                            nSourceZip[i] = TempZip.LocalFilesCount() - 1;
                        }
                        break;
                    // Not copied into TempZip, so the rom drops out of the rebuilt zip.
                    case rGotStatus.Delete:
                        log.writelog("Deleting File : " + tableRoms[i].Name);
                        eSourceStatus[i] = rGotStatus.Deleted;
                        nSourceZip[i] = -1;
                        break;

                    case rGotStatus.MoveOutToSort:
                        // One ToSort zip and one matching game are made per fixed set and reused
                        // for all of its MoveOutToSort roms.
                        if (toSortGame == null)
                        {
                            string toSortName = Path.Combine(Settings.ToSort(), tGame.Name + ".zip");
                            string toSortGameName = tGame.Name;
                            int sortindex = 0;
                            // Picks a free name by adding a counter, so if game.zip already exists
                            // in ToSort it tries game1.zip, then game2.zip and so on.
                            while (File.Exists(toSortName))
                            {
                                sortindex++;
                                toSortName = Path.Combine(Settings.ToSort(), tGame.Name + sortindex + ".zip");
                                toSortGameName = tGame.Name + sortindex;
                            }
                            err = OpenToSortZip(toSortName, ref ToSortZip);
                            if (err != 0)
                            {
                                OriginalZip.ZipFileClose();
                                TempZip.ZipFileClose();
                                ToSortZip.ZipFileClose();
                                SourceZip.ZipFileClose();
                                return err;
                            }

                            // The ToSort game belongs to Dats[0], and it is added to that DAT's
                            // game list after ToSortZip is closed.
                            DatFile ldat = Database.Dats[0];
                            toSortGame = new cGame(ref ldat);
                            toSortGame.Name = toSortGameName;
                            toSortGame.IsBios = false;
                            toSortGame.GotStatus = gGotStatus.NotFromDat;
                            toSortGame.Roms = new List<Rom>();
                        }

                        // Entry recording the moved rom inside the ToSort game as NotFromDat and
                        // ToSort.
                        Rom tmpRom = new Rom(ref toSortGame);
                        tmpRom.Name = tableRoms[i].Name;
                        tmpRom.Size = tableRoms[i].Size;
                        tmpRom.Crc = tableRoms[i].Crc;
                        tmpRom.DatStatus = rDatStatus.NotFromDat;
                        tmpRom.GotStatus = rGotStatus.ToSort;
                        // Read before the file is added, so this count equals the index the rom
                        // will get in ToSortZip.
                        tmpRom.ZipFileIndex = ToSortZip.LocalFilesCount();

                        int Rindex2;
                        // The compare result picks where the new rom goes: 1 inserts at Rindex2,
                        // otherwise it goes one place after it.
                        int RComp2 = Database.RomSearchName(ref tmpRom, ref toSortGame.Roms, out Rindex2, true);
                        if (RComp2 == 1)
                        {
                            toSortGame.Roms.Insert(Rindex2, tmpRom);
                        }
                        else
                        {
                            toSortGame.Roms.Insert(Rindex2 + 1, tmpRom);
                        }

                        callback.AddRom(tGame.Dat.Directory, tGame.Name, tableRoms[i].Name, "-->", "ToSort", toSortGame.Name, tableRoms[i].Name);

                        log.writelog("MoveOutToSort : Adding to Zip file : " + tableRoms[i].Name + "  From :" + tableRoms[i].ZipFileIndex + " : " + tableRoms[i].Name);
                        // Copied out of the original zip into ToSort; in the set itself the rom
                        // becomes Deleted and has no index.
                        ToSortZip.ZipFileAddFileFromZip(OriginalZip, tableRoms[i].ZipFileIndex, tableRoms[i].Name, Settings.CompType);
                        eSourceStatus[i] = rGotStatus.Deleted;
                        nSourceZip[i] = -1;

                        break;


                    case rGotStatus.CanBeFixed:
                        err = OpenTempZip(tGame, ref TempZip);
                        if (err != 0)
                        {
                            return err;
                        }

                        log.writelog("CanBeFixed : " + tableRoms[i].Name);


                        // Search key holding only CRC and size, used to find a rom with the same
                        // content elsewhere.
                        Rom tRom = new Rom();
                        tRom.Crc = tableRoms[i].Crc;
                        tRom.Size = tableRoms[i].Size;

                        List<Rom> foundTable;

                        Database.RomSearchFindFixes(ref tRom, ref lstRomTableSortedCRC, out foundTable);


                        // A name ending in "/" with zero size and a zero CRC is a directory entry,
                        // which is written as a directory rather than copied.
                        if ((tableRoms[i].Name.Length > 0) &&
                            (tableRoms[i].Name.Substring(tableRoms[i].Name.Length - 1, 1) == "/") &&
                            tableRoms[i].Size == 0 && tableRoms[i].Crc == "00000000")
                        {
                            log.writelog("CanBeFixed : Adding to Zip file : " + tableRoms[i].Name);

                            TempZip.ZipFileAddDirectory(tableRoms[i].Name);
                            eSourceStatus[i] = rGotStatus.Correct;
                            nSourceZip[i] = TempZip.LocalFilesCount() - 1;
                        }
                        else if (foundTable.Count >= 1)
                        {
                            // The first match is used as the source for the copy; the loop below
                            // checks every match to see whether it is now redundant.
                            Rom dRom = foundTable[0];


                            string sSrcDir = Database.GetDirForRoms(dRom.Game.Dat.Directory);
                            string sSrcGameFilename = dRom.Game.Name;
                            string sSrcGameTimeStamp = dRom.Game.TimeStamp;


                            string sFullName = Path.Combine(sSrcDir, sSrcGameFilename + ".zip");


                            // The source zip is reopened only when the match lies in a different
                            // file or the zip is not open for reading, so roms that share a source
                            // zip reuse one open handle.
                            if ((SourceZip.ZipFilename.CompareTo(sFullName) != 0) || (SourceZip.ZipOpen != ZipOpenType.OpenRead))
                            {

                                if (!File.Exists(sFullName))
                                {
                                    error = "Could not find fixing file :" + sFullName;
                                    OriginalZip.ZipFileClose();
                                    TempZip.ZipFileClose();
                                    ToSortZip.ZipFileClose();
                                    SourceZip.ZipFileClose();
                                    return 4;
                                }


                                FileInfo fiDest = new FileInfo(sFullName);

                                DateTime fiTime = fiDest.LastWriteTime;

                                // The file's last write time, as a string, must equal the one
                                // stored at scan time; otherwise the indexes in the database may
                                // no longer match the zip.
                                if (fiTime.ToString() != sSrcGameTimeStamp)
                                {
                                    error = "File timestamp has changed of fixing file :" + sFullName;
                                    OriginalZip.ZipFileClose();
                                    TempZip.ZipFileClose();
                                    ToSortZip.ZipFileClose();
                                    SourceZip.ZipFileClose();
                                    return 4;
                                }

                                log.writelog("Opening SourceZip : " + sFullName);
                                SourceZip.ZipFileOpenRead(sFullName);
                            }

                            callback.AddRom(tGame.Dat.Directory, tGame.Name, tableRoms[i].Name, "<--", dRom.Game.Dat.Directory, dRom.Game.Name, dRom.Name);

                            log.writelog("CanBeFixed : Adding to Zip file : " + tableRoms[i].Name + "  From :" + dRom.ZipFileIndex + " : " + SourceZip.SFilename(dRom.ZipFileIndex));
                            // Copies by the source rom's ZipFileIndex but stores it under this
                            // set's rom name.
                            TempZip.ZipFileAddFileFromZip(SourceZip, dRom.ZipFileIndex, tableRoms[i].Name, Settings.CompType);
                            eSourceStatus[i] = rGotStatus.Correct;
                            nSourceZip[i] = TempZip.LocalFilesCount() - 1;
                        }
                        else
                        {
                            MessageBox.Show("Error finding Fixing Rom, Database is corrupt.");
                        }

                        foreach (Rom rom in foundTable)
                        {
                            //the roms that were a source for this fix are no longer needed there,
                            //so tag them as Delete and queue their games to be fixed again
                            if (rom.GotStatus == rGotStatus.OneNeeded ||
                                rom.GotStatus == rGotStatus.OneNeededLocal ||
                                rom.GotStatus == rGotStatus.ToSort)
                            {
                                rom.GotStatus = rGotStatus.Delete;

                                // A game already queued for this fix is matched with
                                // GameCompareFunc and is not added a second time.
                                bool alreadyInDeletelist = false;
                                for (int j = 0; j < toDeleteList.Count; j++)
                                {
                                    if (Database.GameCompareFunc(toDeleteList[j], rom.Game) == 0)
                                    {
                                        alreadyInDeletelist = true;
                                        break;
                                    }
                                }
                                if (!alreadyInDeletelist)
                                {
                                    toDeleteList.Add(rom.Game);
                                }
                            }
                        }
                        break;
                    // A OneNeeded rom is kept in the new zip, and needOneNeeded makes the game
                    // return 2 so it comes round again.
                    case rGotStatus.OneNeeded:
                        err = OpenTempZip(tGame, ref TempZip);
                        if (err != 0)
                        {
                            OriginalZip.ZipFileClose();
                            TempZip.ZipFileClose();
                            ToSortZip.ZipFileClose();
                            SourceZip.ZipFileClose();
                            return err;
                        }

                        log.writelog("OneNeeded : Adding to Zip file : " + tableRoms[i].Name + "  From :" + tableRoms[i].ZipFileIndex + " : " + tableRoms[i].Name);
                        TempZip.ZipFileAddFileFromZip(OriginalZip, tableRoms[i].ZipFileIndex, tableRoms[i].Name, Settings.CompType);
                        eSourceStatus[i] = rGotStatus.OneNeeded;
                        nSourceZip[i] = TempZip.LocalFilesCount() - 1;
                        needOneNeeded = true;
                        break;
                    case rGotStatus.OneNeededLocal:
                        log.writelog("Skipping OneNeededLocal : " + tableRoms[i].Name);
                        eSourceStatus[i] = rGotStatus.Deleted;  // This is not a mistake it will become a deleted file
                        nSourceZip[i] = -1;
                        break;
                    case rGotStatus.Deleted:
                        log.writelog("Skipping Deleted : " + tableRoms[i].Name);
                        eSourceStatus[i] = rGotStatus.Deleted;
                        nSourceZip[i] = -1;
                        break;

                    default:
                        MessageBox.Show("Unknown type");
                        break;
                }

            }



            // Final paths: the temp file lives in the set's own directory under a fixed name, and
            // it is renamed to the set's zip once that zip is deleted.
            string SrcDir = Database.GetDirForRoms(tGame.Dat.Directory);
            string SrcName = Path.Combine(Database.GetDirForRoms(tGame.Dat.Directory), tGame.Name + ".zip");

            string destFilename = Path.Combine(SrcDir, "__RomVault.tmp");


            // All read handles are closed before the original zip is deleted below.
            if (SourceZip.ZipOpen != ZipOpenType.Closed)
            {
                log.writelog("Closing SourceZip :" + SourceZip.ZipFilename);
                SourceZip.ZipFileClose();
            }

            // Closing finishes the ToSort zip, and only then is the new ToSort game registered in
            // Dats[0] at its search position.
            if (ToSortZip.ZipOpen != ZipOpenType.Closed)
            {
                log.writelog("Closing ToSortZip :" + ToSortZip.ZipFilename);
                ToSortZip.ZipFileClose();
                int Gindex;
                int GComp = Database.GameSearchName(ref toSortGame, ref Database.Dats[0].lGame, out Gindex);
                if (GComp == 1)
                {
                    Database.Dats[0].lGame.Insert(Gindex, toSortGame);
                }
                else
                {
                    Database.Dats[0].lGame.Insert(Gindex + 1, toSortGame);
                }
            }

            if (OriginalZip.ZipOpen != ZipOpenType.Closed)
            {
                log.writelog("Closing LocalSourceZip :" + OriginalZip.ZipFilename);
                OriginalZip.ZipFileClose();
            }


            // The old zip must be gone first, because File.Move throws when the destination
            // already exists.
            if (File.Exists(SrcName))
            {
                log.writelog("Deleting OriginalFilename :" + SrcName);
                // Clearing the attributes first lets File.Delete remove a read-only zip.
                File.SetAttributes(SrcName, FileAttributes.Normal);
                File.Delete(SrcName);

                if (Settings.ClearEmptyDirs)
                {
                    ClearEmptyDir(Path.Combine(tGame.Dat.Directory, tGame.Name + ".zip"));
                }
            }


            // The temp zip is open only if at least one rom or directory was added; otherwise the
            // set ends with no file on disk.
            if (TempZip.ZipOpen != ZipOpenType.Closed)
            {
                log.writelog("Closing DestinationZip :" + TempZip.ZipFilename);
                TempZip.ZipFileClose();

                log.writelog("Renaming File :" + destFilename + " to " + SrcName);
                // Creates the target folder in case ClearEmptyDir above removed it.
                ZipFile.CreateDirForFile(SrcName);
                File.Move(destFilename, SrcName);

                FileInfo fi = new FileInfo(SrcName);

                tGame.GotStatus = gGotStatus.Correct;
                // Stored as LastWriteTime.ToString(), the same form OpenOriginalZip and the source
                // check compare against on the next fix.
                tGame.TimeStamp = fi.LastWriteTime.ToString();
                tGame.IsTorrentZip = TempZip.Trrntzip;
            }
            else
            {
                // No entries were written, so the set now has no zip on disk and is recorded as
                // Missing with no timestamp.
                tGame.GotStatus = gGotStatus.Missing;
                tGame.TimeStamp = "";
                tGame.IsTorrentZip = false;
            }



            // Counts roms removed from the game; if it reaches n, the game itself is removed
            // below.
            int nDel = 0;

            for (int i = 0; i < n; i++)
            {
                // Writes back only the roms whose status or index changed in this fix.
                if (tableRoms[i].GotStatus != eSourceStatus[i] || tableRoms[i].ZipFileIndex != nSourceZip[i])
                {
                    tableRoms[i].ZipFileIndex = nSourceZip[i];
                    tableRoms[i].GotStatus = eSourceStatus[i];

                    // How a Deleted rom is handled depends on its DAT status: NotFromDat roms are
                    // removed, bad or merged roms revert to NotCollected.
                    if (eSourceStatus[i] == rGotStatus.Deleted)
                    {

                        switch (tableRoms[i].DatStatus)
                        {
                            case rDatStatus.NotFromDat:
                                //remove files that were not wanted in the ROM
                                Rom newrom1 = tableRoms[i];
                                Database.RomDelete(ref newrom1);
                                nDel++;
                                break;
                            case rDatStatus.FromDatBad:
                            case rDatStatus.FromDatMerged:
                                //this is the best we can do as the dat file
                                //knows more about the bad files than the rom vault
                                tableRoms[i].GotStatus = rGotStatus.NotCollected;
                                break;
                            case rDatStatus.FromDatCollect:
                                MessageBox.Show("This Delete case should never happen, you do not delete a rom you collect.");
                                break;
                            default:
                                MessageBox.Show("This Delete case should never happen, help " + tableRoms[i].DatStatus);
                                break;
                        }
                    }
                }
            }

            // Example: a NotFromDat game with 2 roms, both deleted, gives nDel = 2 = n, so the
            // game is removed.
            if (nDel == n)
            {
                Database.GameDelete(ref tGame);
            }


            if (needOneNeeded)
            {
                return 2;
            }
            return 1;
        }

        /// <summary>
        /// Opens the set's current zip for reading, depending on the game status; returns 0 on
        /// success or when there is nothing to open, and 4 with error set when the file on disk
        /// does not match what the database expects.
        /// </summary>
        private static int OpenOriginalZip(cGame tGame, ref ZipFile OriginalZip)
        {
            string SrcDir = Database.GetDirForRoms(tGame.Dat.Directory);
            string SrcName = Path.Combine(SrcDir, tGame.Name + ".zip");

            switch (tGame.GotStatus)
            {
                case gGotStatus.Correct:
                case gGotStatus.Rename:
                case gGotStatus.NotFromDat:
                    if (File.Exists(SrcName))
                    {
                        FileInfo fi = new FileInfo(SrcName);
                        // The stored timestamp string must match the file's last write time
                        // exactly; any change since the scan stops the fix.
                        if (fi.LastWriteTime.ToString() != tGame.TimeStamp)
                        {
                            log.writelog("Opening LocalSourceZip Failed Timestamp : " + SrcName + " , " + fi.LastWriteTime + " - " + tGame.TimeStamp);
                            error = "File TimeStamp has changed in file " + SrcName;
                            return 4;
                        }
                        log.writelog("Opening LocalSourceZip : " + SrcName);
                        OriginalZip.ZipFileOpenRead(SrcName);
                    }
                    else
                    {
                        log.writelog("Opening LocalSourceZip Does Not Exist");
                        error = "File not found :" + SrcName + " did you delete it?";

                        return 4;
                    }
                    break;
                case gGotStatus.UnScanned:
                    log.writelog("Trying to open an UnScanned File to fix it.");
                    error = "Trying to open an unscanned file :" + SrcName;
                    return 4;
                // A Missing game has no zip to read, and finding a file there means the disk does
                // not match the database.
                case gGotStatus.Missing:
                    if (File.Exists(SrcName))
                    {
                        log.writelog("A file was found that is listed as missing.");
                        error = "Found an unknown file :" + SrcName;
                        return 4;
                    }
                    break;
                default:
                    log.writelog("Error in check");
                    return 4;
            }

            return 0;
        }

        /// <summary>
        /// Creates the temp zip for the set on the first call; later calls in the same fix see
        /// OpenWrite and do nothing, and in every case it returns 0.
        /// </summary>
        private static int OpenTempZip(cGame tGame, ref ZipFile TempZip)
        {
            if (TempZip.ZipOpen != ZipOpenType.OpenWrite)
            {
                string SrcDir = Database.GetDirForRoms(tGame.Dat.Directory);
                string destFilename = Path.Combine(SrcDir, "__RomVault.tmp");

                // Removes a directory with the temp file's name so that the zip can be created at
                // that path.
                if (Directory.Exists(destFilename))
                    Directory.Delete(destFilename);

                log.writelog("Opening DestinationZip : " + destFilename);
                TempZip.ZipFileCreate(destFilename);
            }
            return 0;
        }

        /// <summary>
        /// Creates the ToSort zip on the first call only, the same way OpenTempZip does, and
        /// returns 0.
        /// </summary>
        private static int OpenToSortZip(string fullname, ref ZipFile ToSortZip)
        {
            if (ToSortZip.ZipOpen != ZipOpenType.OpenWrite)
            {
                log.writelog("Opening ToSortFile : " + fullname);
                ToSortZip.ZipFileCreate(fullname);
            }
            return 0;
        }


        /// <summary>
        /// Removes empty directories upward from the folder of filename, stopping at the first
        /// folder that holds files or subfolders.
        /// </summary>
        public static void ClearEmptyDir(string filename)
        {
            string sFullPath = filename;

            // Drops the last path part, the zip name, leaving its folder.
            sFullPath = sFullPath.Substring(0, sFullPath.LastIndexOf(Path.DirectorySeparatorChar));

            // The loop stops when no separator is left, so the first path part is never deleted;
            // for A\B\game.zip it checks A\B, and once it trims to A it stops.
            while (sFullPath.Contains(Path.DirectorySeparatorChar.ToString()))
            {
                // Each relative path is mapped through GetDirForRoms to the real directory before
                // it is checked and deleted.
                string sFullPath1 = Database.GetDirForRoms(sFullPath);
                if (Directory.GetFiles(sFullPath1).Length > 0)
                    return;
                if (Directory.GetDirectories(sFullPath1).Length > 0)
                    return;

                Directory.Delete(sFullPath1);

                // Moves up one level for the next pass.
                sFullPath = sFullPath.Substring(0, sFullPath.LastIndexOf(Path.DirectorySeparatorChar));
            }
        }
    }
}

/*
 * Scans the rom folders of each selected dat, matches the zip files found there against the dat's
 * games and roms, and offers to move unknown folders and files into ToSort. DoScan needs a
 * ProgressWindow. It first builds a list of the dats' parent directories and checks each one with
 * CheckBadDir. It then resets got-status, runs ScanDir for each selected dat, updates the totals
 * and writes the database. ScanDir lists zips through DirGetFileList, or through
 * DirGetFileListToSort for the ToSort dat, then walks the sorted games and files together and
 * calls UpdateRomsInZip to read each zip's entries. Moves go through FileMove and DirectoryMove,
 * which create missing destination folders first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ROMVault;

namespace RomVault
{
    static class FileScanning
    {
        /// <summary>
        /// If status is not a ProgressWindow, the scan returns without doing anything. deepScan
        /// forces every zip with a matching game to be reread and tests the matched roms' data.
        /// </summary>
        public static void DoScan(object status, bool deepScan)
        {
            ProgressWindow ui = status as ProgressWindow;
            if (ui==null)
                return;
            
            List<string> lstScanDirs = new List<string>();                 // List of Dir that we need to scan for Bad Files
            
            // so start by adding all the DatRoot Paths to the lstScanDirs
            for (int i = 1; i < Database.Dats.Count; i++)
            {
				// This loop starts at index 1, so only the dats from index 1 on add their folders
				// here.
				DatFile tDat = Database.Dats[i];
				if (tDat.Selected == DatSelect.Selected)
				{
					String strBaseDirectory = tDat.Directory;
					// Cuts off the last path segment so the dat's parent folder is listed, e.g. a
					// directory of A\B\C gives A\B. A directory with no separator adds nothing.
					int iLevel = strBaseDirectory.LastIndexOf(Path.DirectorySeparatorChar);
					if (iLevel >= 0)
					{
						strBaseDirectory = strBaseDirectory.Substring(0, iLevel);
						BuildDirScanList(strBaseDirectory, ref lstScanDirs);
					}
				}
            }
            // Each listed folder is checked for files and subfolders the database doesn't know
            // about, and all of these checks finish before any dat is scanned.
            for (int i = 0; i < lstScanDirs.Count; i++)
            {
                ui.SetText("Scanning for Unknown Dir & Files.");
                ui.StepTo(i);
                CheckBadDir(lstScanDirs[i]);

            }

            // now Scan all the selected DirTrees
			Database.RomResetGotStatus();
            // ioMax counts every selected dat, including index 0, so it equals the final ioCnt of
            // the loop below when that loop isn't aborted.
            int ioMax = 0;
            int ioCnt = 0;
            for (int i = 0; i < Database.Dats.Count; i++)
            {
                if (Database.Dats[i].Selected == DatSelect.Selected)
                    ioMax++;
            }
            ui.SetRange(0,ioMax);
			for (int i = 1; i <= Database.Dats.Count; i++)
			{
				// lets rescan "DatRoot" at the end for no real reason at all other than it was my original order.
				DatFile tDat = (i == Database.Dats.Count) ? Database.Dats[0] : Database.Dats[i];

				if (tDat.Selected == DatSelect.Selected)
				{
					ioCnt += 1;
					ui.StepTo(ioCnt);
					ui.SetText(tDat.Name);
					ScanDir(ref ui, ref tDat, Database.GetDirForRoms(tDat.Directory), deepScan);
				}
				// An abort stops any further dats, but the totals and the cache write below still
				// run.
				if (ui.IsAborting) break;

			}
            Database.SetGotTotals();
            ui.SetText("Updating Cache");
			Database.write();
			ui.End();
		}


		#region file scanning

		/// <summary>
		/// Lists the .zip files directly inside oDir into lstScanFiles, and prompts about each
		/// subfolder and each other file there that no exclude pattern matches.
		/// </summary>
		private static void DirGetFileList(DirectoryInfo oDir, ref List<cFile> lstScanFiles)
		{
            // first we will scan for unknown directories that may be in the directory
			DirectoryInfo[] d = oDir.GetDirectories();
			for (int i = 0; i < d.Length; i++)
			{
				frmFileDialog f = new frmFileDialog();
				f.frmSet("Unkown Extra Directory Found at " + d[i].FullName + ". Should this directory be moved to ToSort?");
				if (f.res)
				{
					// A taken destination gets a number appended: if ToSort already holds Foo, the
					// move goes to Foo1, then Foo2, and so on.
					int ToSortCnt = 0;
					string strDestinationDir = Path.Combine(Settings.ToSort(), d[i].Name);
					while (Directory.Exists(strDestinationDir))
					{
						ToSortCnt++;
						strDestinationDir = Path.Combine(Settings.ToSort(), d[i].Name + ToSortCnt);
					}
					DirectoryMove(d[i], strDestinationDir);
				}
				f.Dispose();
			}

			FileInfo[] fi = oDir.GetFiles();
			List<FileInfo> badFiles = new List<FileInfo>();
			for (int i = 0; i < fi.Length; i++)
			{
				cFile tFile = new cFile();
				tFile.FileName = fi[i].Name;
				// Names of four characters or fewer are neither listed nor treated as unknown
				// files; they are skipped entirely.
				if (tFile.FileName.Length > 4)
				{
					// Extention keeps the last four characters as found, so the .zip test
					// lower-cases them: GAME.ZIP is listed with the Name GAME.
					tFile.Extention = tFile.FileName.Substring(tFile.FileName.Length - 4);
					if (tFile.Extention.ToLower() == ".zip")
					{
						tFile.Name = tFile.FileName.Substring(0, tFile.FileName.Length - 4);
						tFile.FullName = oDir.FullName + Path.DirectorySeparatorChar + fi[i].Name;
						// If reading or formatting the write time throws, the file is left out of
						// the scan and a message is shown.
						try
						{
							tFile.LastWriteTime = fi[i].LastWriteTime.ToString();
							lstScanFiles.Add(tFile);
						}
						catch
						{
							MessageBox.Show("File " + tFile.FullName + " have an invalid LastWriteTime value and will be ignored.");
						}
					}
					else
					{
						badFiles.Add(fi[i]);
					}
				}
			}
            // Files whose lower-cased name matches any exclude pattern are dropped, and j-- makes
            // the element shifted into slot j be tested next.
            for (int j = 0; j < badFiles.Count; j++)
            {
                for (int i = 0; i < Settings.lstFilesExcludeRE.Count; i++)
                {
                    if (Settings.lstFilesExcludeRE[i].IsMatch(badFiles[j].Name.ToLower()))
                    {
                        badFiles.RemoveAt(j);
                        j--;
                        break;
                    }
                }
            }

			if (badFiles.Count > 0)
			{
				frmFileDialog f = new frmFileDialog();
				for (int i = 0; i < badFiles.Count; i++)
				{
					// While f.all is set, the dialog isn't shown again and f.res from the last
					// prompt decides each remaining file.
					if (!f.all)
					{
						// n counts this file and those after it, and the dialog is given n - 1;
						// with 3 bad files, the first prompt passes 2.
						int n = badFiles.Count - i;
						if (n == 1)
						{
							f.frmSet("Unknown file found " + badFiles[i].FullName + " Should this file be moved to ToSort?");
						}
						else
						{
							f.frmSet("Unknown file found " + badFiles[i].FullName + " Should this file be moved to ToSort?", n - 1);
						}
					}
					if (f.res)
					{

						string dir = Settings.ToSort();
						FileMove(badFiles[i].FullName, dir, badFiles[i].Name);
					}
				}

				f.Dispose();
			}
		}

		/// <summary>
		/// Recursively collects .zip files under dir, skipping any subfolder named corruptzips in
		/// any letter case. Each FileName and Name is relative to basedir.
		/// </summary>
		private static void DirGetFileListToSort(DirectoryInfo dir, DirectoryInfo basedir, ref List<cFile> lstFile)
		{
            DirectoryInfo[] d;
            try
            {
                d = dir.GetDirectories();
                for (int i = 0; i < d.Length; i++)
                {
                    if (d[i].Name.ToLower() != "corruptzips")
                    {
                        DirGetFileListToSort(d[i], basedir, ref lstFile);
                    }
                }
            }
            catch (PathTooLongException)
            {
                // On a too-long path the subfolders of dir are skipped, but the files directly in
                // dir are still read below.
                MessageBox.Show("The directories in " + dir.FullName + " are to long. No further sub directories will be scanned.", "File Scanning Error");
            }

			FileInfo[] fi = dir.GetFiles();
			for (int i = 0; i < fi.Length; i++)
			{
				cFile tFile = new cFile();
                string strFullName = dir.FullName + Path.DirectorySeparatorChar + fi[i].Name;
				// Strips basedir and its separator: basedir C:\T and file C:\T\a\b.zip give the
				// FileName a\b.zip and the Name a\b.
				tFile.FileName = strFullName.Substring(basedir.FullName.Length + 1);
				if (tFile.FileName.Length > 4)
				{
					tFile.Extention = tFile.FileName.Substring(tFile.FileName.Length - 4);
					if (tFile.Extention.ToLower() == ".zip")
					{
						tFile.Name = tFile.FileName.Substring(0, tFile.FileName.Length - 4);
						tFile.FullName = strFullName;
						try
						{
							tFile.LastWriteTime = fi[i].LastWriteTime.ToString();
							lstFile.Add(tFile);
						}
						catch
						{
							MessageBox.Show("File " + tFile.FullName + " have an invalid LastWriteTime value and will be ignored.");
						}
					}
				}
			}
		}

		/// <summary>
		/// Brings tDat.lGame in line with the zips in strPath by walking the games and the
		/// name-sorted files together, like a merge. The walk relies on lGame being in the same
		/// order as the files.
		/// </summary>
		private static void ScanDir(ref ProgressWindow callback, ref DatFile tDat, string strPath, bool deepScan)
		{
			List<cFile> alFile = new List<cFile>();
			// A missing folder leaves alFile empty, so unless the scan is aborted, every dat game
			// is marked Missing and every NotFromDat game is removed.
			if (Directory.Exists(strPath))
			{
				callback.SetRange2(0, 0);
				callback.SetText2("Loading Files.");
				callback.Range2Visible(true);
				DirectoryInfo oDir = new DirectoryInfo(strPath);
				// The ToSort dat is listed recursively with relative names, and it gets no prompts
				// about unknown content.
				if (tDat.Name == "ToSort")
				{
                    DirGetFileListToSort(oDir, oDir, ref alFile);
				}
				else
				{
					DirGetFileList(oDir, ref alFile);
				}
			}

			callback.SetText2("Sorting Files.");
			Database.FileSortName(alFile);

			List<cGame> lGame = tDat.lGame;

			int i = 0, j = 0;
			callback.SetText2("Checking Files.");
			callback.SetRange2(0, alFile.Count);
			// Each pass sets Diff to 0 when the current game and file share a name ignoring case.
			// It sets +1 when the file has no game (the file sorts first, or the games ran out)
			// and -1 when the game has no file.
			while (i < lGame.Count || j < alFile.Count)
			{
				cGame tGame = null;
				cFile tFile = null;
				int Diff = 0;
				if ((i < lGame.Count) && (j < alFile.Count))
				{
					tGame = lGame[i];
					tFile = alFile[j];
					Diff = tGame.Name.ToLower().CompareTo(tFile.Name.ToLower());
				}
				else if (j < alFile.Count)
				{
					tFile = alFile[j];
					Diff = +1;
				}
                else if (i < lGame.Count)
                {
                    tGame = lGame[i];
                    Diff = -1;
                }

				if (Diff == 0)
				{
					// Names that are equal apart from case mark the game Rename, so that Fix ROMs
					// gives the zip the set's name.
					int CaseDiff = tGame.Name.CompareTo(tFile.Name);
					gGotStatus gs = (CaseDiff == 0) ? gGotStatus.Correct : gGotStatus.Rename;
					// The zip is reread only on a deep scan or when its write time differs from
					// the TimeStamp stored by the last successful read. Otherwise the stored rom
					// results are kept.
					if (deepScan || (tFile.LastWriteTime != tGame.TimeStamp))
					{
						callback.SetText2(tFile.Name);
						callback.StepTo2(j);
						bool b = UpdateRomsInZip(ref tGame, ref tFile, deepScan);
						if (b)
						{

							tGame.GotStatus = gs;
                            j++; i++;
						}
						else
						{
							// The checks below are separate ifs, so Diff -1 makes the -1 block
							// mark this game Missing in the same pass, while the unreadable file
							// is skipped.
							Diff = -1;
							j++;
						}
					}
					else
					{
						tGame.GotStatus = gs;
						j++; i++;
					}
				}

				if (Diff == 1)
				{
					// A zip with no dat game becomes a NotFromDat game inserted at i, and i++
					// keeps i on the same dat game. If the zip can't be read, nothing is inserted
					// and only the file is skipped.
					tGame = new cGame(ref tDat);
					tGame.Name = tFile.Name;
					tGame.IsBios = false;
					tGame.GotStatus = gGotStatus.NotFromDat;
					tGame.Roms = new List<Rom>();
					callback.SetText2(tFile.Name);
					callback.StepTo2(j);
					bool b = UpdateRomsInZip(ref tGame, ref tFile, false);
					if (b)
					{
						lGame.Insert(i, tGame);
						i++;
					}
					j++;
				}

				if (Diff == -1)
				{
					// A NotFromDat game whose zip is gone is removed. i stays put because the next
					// game shifts into slot i.
					if (tGame.GotStatus == gGotStatus.NotFromDat)
					{
						lGame.RemoveAt(i);
					}
					else
					{
						// The reset below runs only when a game first goes Missing; a game that is
						// already Missing is left as it is.
						if (tGame.GotStatus != gGotStatus.Missing)
						{
							tGame.GotStatus = gGotStatus.Missing;
							tGame.TimeStamp = "";
							tGame.IsTorrentZip = false;
							Database.RomSetGotStatus(ref tGame, true);
						}
						i++;
					}
				}

				if (callback.IsAborting) return;
			}
		}

		/// <summary>
		/// Reads the entries of tFile's zip into tGame.Roms and returns true on success. Every
		/// failure returns false with TimeStamp left empty, so that zip is read again on the next
		/// scan.
		/// </summary>
		private static bool UpdateRomsInZip(ref cGame tGame, ref cFile tFile, bool deepScan)
		{
			tGame.TimeStamp = "";
			Database.RomSetGotStatusUnknown(ref tGame);

			ROMVault.ZipFile zLocal = new ROMVault.ZipFile();
			ROMVault.ZipReturn ZR = zLocal.ZipFileOpenRead(tFile.FullName);
			if (ZR != ROMVault.ZipReturn.ZipGood)
			{
				if (ZR == ROMVault.ZipReturn.ZipFileNameToLong)
				{
					MessageBox.Show("Error Reading " + tFile.FullName + "," + ROMVault.ZipFile.ZipErrorMessageText(ZR) + ". This filename is to long, this ZIP file cannot be open, and will be ignored or marked as unknown.", "File Scan Error");
					tGame.TimeStamp = "";
					tGame.IsTorrentZip = false;
					return false;
				}
				else if (ZR == ROMVault.ZipReturn.ZipErrorOpeningFile)
				{
					MessageBox.Show("Error Opening " + tFile.FullName + "," + ROMVault.ZipFile.ZipErrorMessageText(ZR) + ". Error Opening file, this file will be set to unknown.", "File Scan Error");
					tGame.TimeStamp = "";
					tGame.IsTorrentZip = false;
					return false;
				}
				else
				{

					// Other open errors offer to move the zip into ToSort's CorruptZips folder.
					// Whatever the answer, the call returns false.
					DialogResult dr = MessageBox.Show("Error Reading " + tFile.FullName + "," + ROMVault.ZipFile.ZipErrorMessageText(ZR) + ". Do you want to moved this file to ToSort\\\\CorruptZips.", "File Scan Error", MessageBoxButtons.YesNo);
					zLocal.ZipFileClose();
					if (dr == DialogResult.Yes)
					{
						try
						{
                            string dir = Path.Combine(Settings.ToSort(), "CorruptZips");
							FileMove(tFile.FullName, dir, Path.GetFileName(tFile.FullName));
							tGame.TimeStamp = "";
							tGame.IsTorrentZip = false;
							Database.RomSetGotStatus(ref tGame, false);
						}
						catch
						{
							MessageBox.Show("Error Moving " + tFile.FullName + "," + ROMVault.ZipFile.ZipErrorMessageText(ZR) + ". Error Moving file, this file will be set to unknown.", "File Scan Error");
							tGame.TimeStamp = "";
							tGame.IsTorrentZip = false;
							return false;
						}
					}
					else
					{
						tGame.TimeStamp = "";
						tGame.IsTorrentZip = false;
					}
					return false;
				}
			}
			// Each zip entry is built as a Rom from its name, uncompressed size and CRC, then
			// looked up in tGame.Roms.
			for (int i = 0; i < zLocal.LocalFilesCount(); i++)
			{
				Rom tRom = new Rom();
				tRom.Name = zLocal.SFilename(i);
				tRom.Size = zLocal.RUncompressedSize(i);
				tRom.Crc = varfix.HexIntToString(zLocal.Rcrc32(i));

				int R1, R2;
				int Rom_Found_Status_1;
				// A status of 0 means a matching rom was found at R1; other values leave R1 as the
				// place for a new rom.
				Rom_Found_Status_1 = Database.RomSearchName(ref tRom, ref tGame.Roms, out R1, true);

				if (Rom_Found_Status_1 != 0)
				{
					int Rom_Found_Status_2 = Database.RomSearchName(ref tRom, ref tGame.Roms, out R2, false);

					// If the first lookup fails but the second finds a dat rom marked FromDatBad,
					// that rom counts as found and takes the CRC read from the zip.
					if ((Rom_Found_Status_2 == 0) && (tGame.Roms[R2].DatStatus == rDatStatus.FromDatBad))
					{
						Rom_Found_Status_1 = 0;
						R1 = R2;
						tGame.Roms[R1].Crc = tRom.Crc;
					}
				}


				if (Rom_Found_Status_1 == 0)
				{
					tRom = tGame.Roms[R1];
					// A deep scan tests the entry. MD5 and SHA1 are computed and compared only
					// where the dat rom has them, and a mismatch or error is only reported, never
					// stored in the rom's status.
					if (deepScan)
					{
						bool tstMD5 = !string.IsNullOrEmpty(tRom.Md5);
						bool tstSHA1 = !string.IsNullOrEmpty(tRom.Sha1);

						string MD5, SHA1;
						ZipReturn zr = zLocal.ZipFileTest(i, tstMD5, tstSHA1, out MD5, out SHA1);

						if (zr != ZipReturn.ZipGood)
						{
							switch (zr)
							{
								case ZipReturn.ZipCRCDecodeError:
									MessageBox.Show("CRC Error found " + zLocal.ZipFilename + "," + zLocal.SFilename(i));
									break;
								case ZipReturn.ZipErrorGettingDataStream:
									MessageBox.Show("Unable to open Data Stream " + zLocal.ZipFilename + "," + zLocal.SFilename(i));
									break;
								case ZipReturn.ZipDecodeError:
									MessageBox.Show("Error Decoding Zip File " + zLocal.ZipFilename + "," + zLocal.SFilename(i));
									break;
								case ZipReturn.ZipReadingFromOutputFile:
									MessageBox.Show("Unable to open Zip File " + zLocal.ZipFilename + "," + zLocal.SFilename(i));
									break;
							}
						}
						else
						{
							if (tstMD5 && (MD5 != tRom.Md5)) MessageBox.Show("MD5 Error found " + zLocal.ZipFilename + "," + zLocal.SFilename(i));
							if (tstSHA1 && (SHA1 != tRom.Sha1)) MessageBox.Show("SHA1 Error found" + zLocal.ZipFilename + "," + zLocal.SFilename(i));
						}
					}
					rGotStatus gs;
					// Dat roms marked FromDatCollect or FromDatBad count as Correct. Other matched
					// roms count as Incorrect, or as InToSort in the ToSort dat.
					if (tRom.DatStatus == rDatStatus.FromDatCollect)
						gs = rGotStatus.Correct;
					else if (tRom.DatStatus == rDatStatus.FromDatBad)
						gs = rGotStatus.Correct;
					else
						gs = (tGame.Dat.Name == "ToSort") ? rGotStatus.InToSort : rGotStatus.Incorrect;
					tRom.GotStatus = gs;
					// ZipFileIndex records which entry of the zip holds this rom.
					tRom.ZipFileIndex = i;
				}
				else
				{
					// An entry with no matching dat rom is added as a NotFromDat rom, InToSort in
					// the ToSort dat and Incorrect elsewhere, at a position taken from the
					// lookup's R1.
					rGotStatus gs = (tGame.Dat.Name == "ToSort") ? rGotStatus.InToSort : rGotStatus.Incorrect;
					tRom = new Rom(ref tGame);
					tRom.Name = zLocal.SFilename(i);
					tRom.Size = zLocal.RUncompressedSize(i);
					tRom.Crc = varfix.HexIntToString(zLocal.Rcrc32(i));
					tRom.DatStatus = rDatStatus.NotFromDat;
					tRom.GotStatus = gs;
					tRom.ZipFileIndex = i;
					if (Rom_Found_Status_1 == 1)
					{
						tGame.Roms.Insert(R1, tRom);
					}
					else
					{
						tGame.Roms.Insert(R1 + 1, tRom);
					}
				}
			}

			zLocal.ZipFileClose();
			Database.RomSetGotStatus(ref tGame, false);
			// Storing the zip's write time lets ScanDir skip this zip on later scans while the
			// file is unchanged.
			tGame.TimeStamp = tFile.LastWriteTime;
			tGame.IsTorrentZip = zLocal.Trrntzip;
			return true;
		}

		/// <summary>
		/// Adds strDir and then each shorter parent path, stopping at the first one already listed
		/// or at an empty path; A\B adds A\B, then A.
		/// </summary>
		private static void BuildDirScanList(string strDir, ref List<string> lstDir)
		{
			bool exists = false;
			for (int i = 0; i < lstDir.Count; i++)
			{
				if (lstDir[i] == strDir)
				{
					exists = true;
					break;
				}
			}
			if (!exists)
			{
				if (strDir == "" || strDir == null) return;

				lstDir.Add(strDir);
				int iDepth = strDir.LastIndexOf(Path.DirectorySeparatorChar);
				string strPath = (iDepth < 0) ? "" : strDir.Substring(0, iDepth);
				BuildDirScanList(strPath, ref lstDir);
			}
		}

		/// <summary>
		/// Subfolders of the mapped folder whose key path FindDir doesn't report as found are
		/// offered for moving to ToSort.
		/// </summary>
		private static void CheckBadDir(string strDir)
		{
			string BaseDir = Database.GetDirForRoms(strDir);
			if (Directory.Exists(BaseDir))
			{
				DirectoryInfo oDir = new DirectoryInfo(BaseDir);
				// first we will scan for unknown directories that may be in the directory
				DirectoryInfo[] d = oDir.GetDirectories();
				for (int i = 0; i < d.Length; i++)
				{
					string tstDir = Path.Combine(strDir, d[i].Name);
					bool found;
					Database.FindDir(tstDir, out found);
					if (!found)
					{
						frmFileDialog f = new frmFileDialog();
						f.frmSet("Unkown Extra Directory Found at " + tstDir + ". Should this directory be moved to ToSort?");
						if (f.res)
						{
							int ToSortCnt = 0;
							// The path under ToSort is the key with its first nine characters
							// dropped. A taken name gets a counter appended, as in DirGetFileList.
							string strDestinationDir = Path.Combine(Settings.ToSort(), tstDir.Substring(9));
							while (Directory.Exists(strDestinationDir))
							{
								ToSortCnt++;
								strDestinationDir = Path.Combine(Settings.ToSort(), tstDir.Substring(9) + ToSortCnt);
							}
							DirectoryMove(d[i], strDestinationDir);
						}
						f.Dispose();
					}
				}

				FileInfo[] fi = oDir.GetFiles();
                if (fi.Length > 0)
                {
                    // Here every file counts as unknown, zip or not, unless an exclude pattern
                    // matches it.
                    List<FileInfo> badFiles = new List<FileInfo>(fi);
                    for (int j = 0; j < badFiles.Count; j++)
                    {
                        for (int i = 0; i < Settings.lstFilesExcludeRE.Count; i++)
                        {
                            if (Settings.lstFilesExcludeRE[i].IsMatch(badFiles[j].Name.ToLower()))
                            {
                                badFiles.RemoveAt(j);
                                j--;
                                break;
                            }
                        }
                    }
					if (badFiles.Count > 0)
					{
						frmFileDialog f = new frmFileDialog();
						for (int i = 0; i < badFiles.Count; i++)
						{
							if (!f.all)
							{
								if (badFiles.Count == 1)
								{
									f.frmSet("Unknown file found " + badFiles[0].FullName + " Should this file be moved to ToSort?");
								}
								else
								{
									// The number of files still left after this one.
									f.frmSet("Unknown file found " + badFiles[i].FullName + " Should this file be moved to ToSort?", badFiles.Count - 1 - i);
								}
							}
							if (f.res)
							{
								// Files go under ToSort at strDir minus its first nine characters,
								// or straight into ToSort for keys shorter than nine.
								string dir = Path.Combine(Settings.ToSort(), strDir.Length < 9 ? "" : strDir.Substring(9));
								FileMove(badFiles[i].FullName, dir, badFiles[i].Name);
							}
						}
						f.Dispose();
					}
				}
			}
		}

		#endregion

		#region filemove

		/// <summary>
		/// Creates sDir level by level. With C:\A existing and C:\A\B\C wanted, it walks back to
		/// C:\A, then creates C:\A\B and C:\A\B\C.
		/// </summary>
		private static void DirectoryCreate(string sDir)
		{
			string sDir2 = sDir;
			// The trailing separator lets both loops below treat the last folder like any other
			// level and end once it is created.
			if (!sDir2.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				sDir2 = sDir2 + Path.DirectorySeparatorChar;
			}
			// we find the level of the directory tree that already exists
			string strCreate = sDir2;
			if (System.IO.Directory.Exists(strCreate)) return;

			while (!System.IO.Directory.Exists(strCreate))
			{
				strCreate = strCreate.Substring(0, strCreate.LastIndexOf(Path.DirectorySeparatorChar));
			}

			// now we create that tree
			while (sDir2.IndexOf(Path.DirectorySeparatorChar, strCreate.Length + 1) > 0)
			{
				strCreate = sDir2.Substring(0, sDir2.IndexOf(Path.DirectorySeparatorChar, strCreate.Length + 1));
				System.IO.Directory.CreateDirectory(strCreate);
			}
		}


		/// <summary>
		/// Moves source into destinationDir under destinationFilename, creating the folder first
		/// and picking a free name if that one is taken.
		/// </summary>
		private static void FileMove(string source, string destinationDir, string destinationFilename)
		{
			// create the destination directory
			DirectoryCreate(destinationDir);

			// now get the full destination filename
			string destFilename = Path.Combine(destinationDir, destinationFilename);

			// if there is already a file there then we need to find a different file name to use the move to
			if (File.Exists(destFilename))
			{
				// An existing "x.zip" becomes "x(1).zip", then "x(2).zip"; without a dot in the
				// file name the number is simply appended, as in "x1".
				int iDir = destFilename.LastIndexOf('.');
				// A dot before the last separator belongs to a folder name, so the file is treated
				// as having no extension.
				if (iDir < destFilename.LastIndexOf(Path.DirectorySeparatorChar)) iDir = -1;
				string fBase, fExt;
				if (iDir == -1)
				{
					fBase = destFilename;
					fExt = "";
				}
				else
				{
					fBase = destFilename.Substring(0, iDir);
					fExt = destFilename.Substring(iDir);
				}
				int i = 0;
				while (File.Exists(destFilename))
				{
					i++;
					if (iDir == -1)
					{
						destFilename = fBase + i.ToString();
					}
					else
					{
						destFilename = fBase + "(" + i + ")" + fExt;
					}
				}
			}
			File.Move(source, destFilename);
		}

		/// <summary>
		/// Directory.Move can't cross volumes. On the same root it moves after creating the parent;
		/// on a different root it copies the tree and deletes the source.
		/// </summary>
		private static void DirectoryMove(DirectoryInfo sourceDir, string destinationDir)
		{
			string source = sourceDir.FullName;
			if (Directory.GetDirectoryRoot(source) == Directory.GetDirectoryRoot(destinationDir))
			{
				string strDestinationParent = Directory.GetParent(destinationDir).FullName;
				DirectoryCreate(strDestinationParent);
				Directory.Move(source, destinationDir);
			}
			else
			{
				DirectoryCreate(destinationDir);
				DirectoryCopy(sourceDir, new DirectoryInfo(destinationDir), true);
			}
		}

		/// <summary>
		/// Copies sourceDir's tree into destinationDir, subfolders first. With delete, each file is
		/// removed after copying and each folder once it is emptied, clearing attributes first so
		/// read-only items can be deleted.
		/// </summary>
		private static void DirectoryCopy(DirectoryInfo sourceDir, DirectoryInfo destinationDir, bool delete)
		{
			DirectoryInfo[] directories = sourceDir.GetDirectories();

			for (int i = 0; i < directories.Length; i++)
			{
				string newDestDir = Path.Combine(destinationDir.FullName, directories[i].Name);
				DirectoryInfo destSubDir = (!System.IO.Directory.Exists(newDestDir)) ? System.IO.Directory.CreateDirectory(newDestDir) : new DirectoryInfo(newDestDir);

				DirectoryCopy(directories[i], destSubDir, delete);
			}

			FileInfo[] files = sourceDir.GetFiles();
			for (int j = 0; j < files.Length; j++)
			{
				// CopyTo here doesn't overwrite, so an existing file of the same name makes it
				// throw.
				files[j].CopyTo(Path.Combine(destinationDir.FullName, files[j].Name));
				if (delete)
				{
					files[j].Attributes = FileAttributes.Normal;
					files[j].Delete();
				}
			}

			if (delete)
			{
				sourceDir.Attributes = FileAttributes.Normal;
				sourceDir.Delete();
			}
		}
		#endregion
	}

}

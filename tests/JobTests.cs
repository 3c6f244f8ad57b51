/*
 * Runs the real jobs end to end in a fresh folder under the temp path. The constructor writes a
 * RomVault.cfg that maps RomVault to RomRoot and ToSort to ToSort, reads it and opens the
 * database. Prepare writes three DATs and some zips whose contents come from Data, so CRCs are
 * known, then runs Update DATs. Run drives a job window and answers its questions by clicking
 * buttons from a timer. Settings and Database are static and each test replaces their state, so
 * tests don't run in parallel; after Prepare, Database.Dats holds ToSort, SetA, SetB and SetC at
 * indexes 0 to 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Checksum;
using ROMVault;
using Xunit;
using SZ = ICSharpCode.SharpZipLib.Zip;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RomVault.Tests
{
    /// <summary>
    /// Each test lays out its own DAT, rom and ToSort folders and runs the jobs in their windows,
    /// as the main window does, answering the scan's questions like a user.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder named with 32
        /// hex digits.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "rv.test" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(root);
            File.WriteAllLines(Path.Combine(root, "RomVault.cfg"), new[] { "CacheFile=RomVault.cache", "DatRoot=DatRoot", "DirMap=RomVault|RomRoot", "DirMap=ToSort|ToSort", "CompType=9" });
            // ReadSettings adds DirMap entries to the list, so it is emptied first to keep only
            // this test's two maps.
            Settings.DirPathMap.Clear();
            Settings.ReadSettings(Path.Combine(root, "RomVault.cfg"));
            Database.OpenDB();
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string P(string rel)
        {
            return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string D(string dir)
        {
            return dir.Replace('/', Path.DirectorySeparatorChar);
        }

        private static byte[] Data(string file)
        {
            // The file's name repeated 50 times, so r1.bin holds 300 bytes and each file's content
            // differs and is known in advance.
            return Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(file, 50)));
        }

        private static string Crc(string file)
        {
            Crc32 crc = new Crc32();
            crc.Update(Data(file));
            return crc.Value.ToString("x8");
        }

        private static string Rom(string file)
        {
            // The CRC is written in upper case, which ReadDat lower-cases; r1.bin gives size 300.
            return "<rom name=\"" + file + "\" size=\"" + Data(file).Length + "\" crc=\"" + Crc(file).ToUpper() + "\"/>";
        }

        private void Dat(string rel, string name, string games)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            // Each DAT carries a DOCTYPE line, which ReadDat's reader settings let pass.
            File.WriteAllText(P(rel), "<?xml version=\"1.0\"?>\n<!DOCTYPE datafile PUBLIC \"-//Logiqx//DTD ROM Management Datafile//EN\" \"http://www.logiqx.com/Dats/datafile.dtd\">\n<datafile><header><name>" + name + "</name></header>" + games + "</datafile>");
        }

        private void Zip(string rel, params string[] files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            using (SZ.ZipOutputStream zs = new SZ.ZipOutputStream(File.Create(P(rel))))
            {
                foreach (string file in files)
                {
                    SZ.ZipEntry e = new SZ.ZipEntry(file);
                    // Stored entries keep the data as plain bytes in the file, which the damage
                    // tests rely on to find and change a byte.
                    e.CompressionMethod = SZ.CompressionMethod.Stored;
                    zs.PutNextEntry(e);
                    zs.Write(Data(file), 0, Data(file).Length);
                }
            }
        }

        /// <summary>
        /// SetA's game1 has its two roms and one extra file, game2 lacks the same r1.bin; SetB
        /// needs t1.bin, which lies in ToSort; two unknown files sit beside SetC's zip.
        /// </summary>
        private void Prepare()
        {
            // game2 lists r1.bin twice and adds a nodump rom, for the duplicate and bad-rom
            // checks.
            Dat("DatRoot/Arcade/a.dat", "SetA", "<game name=\"game1\">" + Rom("r1.bin") + Rom("r2.bin") + "</game><game name=\"game2\">" + Rom("r1.bin") + Rom("r1.bin") + "<rom name=\"bad.bin\" size=\"5\" crc=\"12345678\" status=\"nodump\"/></game>");
            Dat("DatRoot/Arcade/b.xml", "SetB", "<game name=\"bgame\">" + Rom("t1.bin") + "</game>");
            Dat("DatRoot/Console/c.dat", "SetC", "<game name=\"cgame\">" + Rom("c1.bin") + "</game>");
            // The zip sits in RomRoot/Arcade/a because a.dat shares its folder with b.xml, so SetA
            // gets a directory of its own.
            Zip("RomRoot/Arcade/a/game1.zip", "r1.bin", "r2.bin", "extra.txt");
            Zip("RomRoot/Console/cgame.zip", "c1.bin");
            Zip("ToSort/stuff.zip", "t1.bin");
            File.WriteAllText(P("RomRoot/Console/junk1.txt"), "junk");
            File.WriteAllText(P("RomRoot/Console/junk2.txt"), "junk");
            Run(new ProgressWindow(DatUpdate.UpdateDat));
        }

        /// <summary>
        /// Shows the job's window modally, clicks one of the answers in every question that comes up
        /// and Close when Fix ROMs is done. Any other question fails the test, after it is closed.
        /// Gives the text of each question it answered. A job that has not ended after a minute (its
        /// thread died, say) is closed and fails the test.
        /// </summary>
        private static List<string> Run(ProgressWindow w, params string[] answers)
        {
            // Keyed by window, so a question seen on several ticks before it closes is counted
            // once.
            Dictionary<Form, string> answered = new Dictionary<Form, string>();
            List<string> unexpected = new List<string>();
            DateTime deadline = DateTime.Now.AddMinutes(1);
            // A Windows Forms timer ticks on the UI thread inside ShowDialog's message loop, which
            // is how it reaches the job's questions.
            Timer t = new Timer();
            t.Interval = 100;
            t.Tick += delegate
            {
                if (DateTime.Now > deadline)
                {
                    unexpected.Add("the job did not end");
                    // Closing the job window ends ShowDialog; the message is added on each tick
                    // until then, and the assert fails either way.
                    w.BeginInvoke((MethodInvoker)w.Close);
                }
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    // A question offering only Yes and No while the answers are N&o to all has no
                    // match and is treated as unexpected.
                    Button b = Buttons(f).FirstOrDefault(x => x.Visible && (answers.Contains(x.Text) || x.Text == "&Close"));
                    if (b != null)
                    {
                        if (f != w) answered[f] = Message(f);
                        // The click is posted rather than made here, so a dialog it opens or
                        // closes runs after the tick handler returns.
                        f.BeginInvoke((MethodInvoker)b.PerformClick);
                    }
                    else if (f != w && !(f is FrmMain) && f.Visible)
                    {
                        unexpected.Add(Message(f));
                        f.BeginInvoke((MethodInvoker)f.Close);
                    }
                }
            };
            t.Start();
            // Blocks until the job window closes, pumping the messages the timer needs.
            w.ShowDialog();
            t.Dispose();
            w.Dispose();
            // The check comes after the window is disposed, so a failed test leaves no window
            // open.
            Assert.Empty(unexpected);
            return answered.Values.ToList();
        }

        /// <summary>
        /// The text of a question: Mono's message box keeps it in a private field, other windows in their controls.
        /// </summary>
        private static string Message(Form f)
        {
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            // For other windows the texts of the top-level controls are joined, e.g. the question
            // label and the empty text of the button panel.
            return text != null ? (string)text.GetValue(f) : string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text));
        }

        private static IEnumerable<Button> Buttons(Control c)
        {
            // Recursive because frmFileDialog and FrmMain keep their buttons inside panels.
            return c.Controls.Cast<Control>().SelectMany(x => x is Button ? new[] { (Button)x } : Buttons(x));
        }

        private void ScanAndFindFixes()
        {
            // No to all keeps the unknown files where they are, which the later checks rely on.
            Run(new ProgressWindow(s => FileScanning.DoScan(s, false)), "N&o to all");
            Run(new ProgressWindow(FindFixes.scanroms));
        }

        private static Rom RomOf(int dat, string game, string rom)
        {
            // Single also checks that exactly one such game and rom exist.
            return Database.Dats[dat].lGame.Single(g => g.Name == game).Roms.Single(r => r.Name == rom);
        }

        /// <summary>
        /// The names in the zip, each entry tested for its CRC.
        /// </summary>
        private string[] ZipNames(string rel)
        {
            ROMVault.ZipFile z = new ROMVault.ZipFile();
            Assert.Equal(ZipReturn.ZipGood, z.ZipFileOpenRead(P(rel)));
            string[] names = new string[z.LocalFilesCount()];
            for (int i = 0; i < names.Length; i++)
            {
                string md5, sha1;
                // Each entry is decompressed and checked against its CRC, so a damaged rebuilt zip
                // fails the test.
                Assert.Equal(ZipReturn.ZipGood, z.ZipFileTest(i, false, false, out md5, out sha1));
                names[i] = z.SFilename(i);
            }
            z.ZipFileClose();
            return names;
        }

        [Fact]
        public void UpdateDats_ReadsEachDatIntoItsDirectoryAndRereadsOnlyChangedOnes()
        {
            Prepare();
            // ToSort comes first and the three DATs follow by name.
            Assert.Equal(new[] { "ToSort", "SetA", "SetB", "SetC" }, Database.Dats.Select(d => d.Name));
            Assert.Equal(new[] { "ToSort", D("RomVault/Arcade/a"), D("RomVault/Arcade/b"), D("RomVault/Console") }, Database.Dats.Select(d => d.Directory));
            // SetA keeps game1's r1.bin and r2.bin and game2's single r1.bin as missing; bad.bin
            // is a nodump rom and counts as not collected, giving 3.
            Assert.Equal(3, Database.Dats[1].arrrGotStatus[(int)rGotStatus.Missing]);
            Assert.Equal(1, Database.Dats[1].DuplicatesRemoved);
            Rom bad = RomOf(1, "game2", "bad.bin");
            Assert.Equal(rGotStatus.NotCollected, bad.GotStatus);
            Assert.Equal("00000000", bad.Crc);
            Assert.Equal(Crc("r1.bin"), RomOf(1, "game2", "r1.bin").Crc);

            DatFile setA = Database.Dats[1];
            DatFile setB = Database.Dats[2];
            Dat("DatRoot/Arcade/b.xml", "SetB", "<game name=\"bgame2\">" + Rom("t1.bin") + "</game>");
            // The write time moves a minute ahead so its text differs from the stored one even
            // when both writes fall in the same second.
            File.SetLastWriteTime(P("DatRoot/Arcade/b.xml"), DateTime.Now.AddMinutes(1));
            File.Delete(P("DatRoot/Console/c.dat"));
            // An unclosed root fails to parse; its message box is the one answered with OK below.
            File.WriteAllText(P("DatRoot/broken.dat"), "<datafile>");
            Run(new ProgressWindow(DatUpdate.UpdateDat), "OK");

            Assert.Equal(new[] { "ToSort", "SetA", "SetB" }, Database.Dats.Select(d => d.Name));
            // The unchanged a.dat keeps its object, while the rewritten b.xml gets a new one.
            Assert.Same(setA, Database.Dats[1]);
            Assert.NotSame(setB, Database.Dats[2]);
            Assert.Equal("bgame2", Database.Dats[2].lGame[0].Name);
        }

        [Fact]
        public void ScanRoms_ListsEachZipsRomsAndMovesUnknownFilesOnYesToAll()
        {
            Prepare();
            File.WriteAllText(P("RomRoot/Console/junkfile"), "new");
            // With junkfile already in ToSort, the moved file arrives as junkfile1 and the old one
            // keeps its name.
            File.WriteAllText(P("ToSort/junkfile"), "old");
            Run(new ProgressWindow(s => FileScanning.DoScan(s, false)), "Yes to &all");

            Assert.True(File.Exists(P("ToSort/junk1.txt")));
            Assert.Equal("new", File.ReadAllText(P("ToSort/junkfile1")));
            Assert.True(File.Exists(P("ToSort/junk2.txt")));
            int[] setA = Database.Dats[1].arrrGotStatus;
            // Correct 2 for game1's r1 and r2, Incorrect 1 for extra.txt, Missing 1 for game2's
            // r1, whose zip does not exist.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { setA[(int)rGotStatus.Correct], setA[(int)rGotStatus.Incorrect], setA[(int)rGotStatus.Missing] });
            Assert.Equal(Crc("extra.txt"), RomOf(1, "game1", "extra.txt").Crc);
            // The zip in ToSort shows up as a game named stuff in the ToSort dat.
            Assert.Equal(rGotStatus.ToSort, RomOf(0, "stuff", "t1.bin").GotStatus);
        }

        [Fact]
        public void FindFixes_MarksWhatFixRomsMovesCopiesAndDeletes()
        {
            Prepare();
            ScanAndFindFixes();

            Assert.True(File.Exists(P("RomRoot/Console/junk1.txt")));
            // extra.txt is to go out to ToSort, game2's r1.bin can be fixed from game1's copy, and
            // bgame's t1.bin from the one in ToSort.
            Assert.Equal(rGotStatus.MoveOutToSort, RomOf(1, "game1", "extra.txt").GotStatus);
            Assert.Equal(rGotStatus.CanBeFixed, RomOf(1, "game2", "r1.bin").GotStatus);
            Assert.Equal(rGotStatus.OneNeeded, RomOf(0, "stuff", "t1.bin").GotStatus);
            Assert.Equal(rGotStatus.CanBeFixed, RomOf(2, "bgame", "t1.bin").GotStatus);
        }

        [Fact]
        public void FixRoms_RebuildsTheZipsMovesExtraFilesToToSortAndLogsIt()
        {
            Prepare();
            // The renamed zip differs from the DAT's game name only in case; afterwards only
            // cgame.zip is expected.
            File.Move(P("RomRoot/Console/cgame.zip"), P("RomRoot/Console/CGame.zip"));
            ScanAndFindFixes();
            Run(new ProgressWindowFix(FixFiles.fixfiles));

            Assert.Equal(new[] { "r1.bin", "r2.bin" }, ZipNames("RomRoot/Arcade/a/game1.zip"));
            Assert.Equal(new[] { "r1.bin" }, ZipNames("RomRoot/Arcade/a/game2.zip"));
            Assert.Equal(new[] { "t1.bin" }, ZipNames("RomRoot/Arcade/b/bgame.zip"));
            // extra.txt leaves game1 for a zip of the same name in ToSort, and stuff.zip goes once
            // its only rom is used.
            Assert.Equal(new[] { "extra.txt" }, ZipNames("ToSort/game1.zip"));
            Assert.Equal(new[] { "cgame.zip" }, Directory.GetFiles(P("RomRoot/Console"), "*.zip").Select(Path.GetFileName));
            Assert.False(File.Exists(P("ToSort/stuff.zip")));
            // game1's two roms plus game2's rebuilt r1.bin make 3.
            Assert.Equal(3, Database.Dats[1].arrrGotStatus[(int)rGotStatus.Correct]);
            Assert.Contains("MoveOutToSort : Adding to Zip file : extra.txt", File.ReadAllText(P("RomVault.log")));
        }

        private FrmMain ShowMain()
        {
            Prepare();
            // SetB is disabled in memory only, before the window builds its rows.
            Database.Dats[2].Selected = DatSelect.Disabled;
            FrmMain f = new FrmMain();
            f.Show();
            return f;
        }

        private static DatSelect[] Selection()
        {
            return Database.Dats.Select(d => d.Selected).ToArray();
        }

        /// <summary>
        /// Reading the cache back shows what was written, not what is held in memory.
        /// </summary>
        private static void Reopen()
        {
            Database.OpenDB();
            Database.ReadCache();
        }

        [Fact]
        public void MainWindow_KeepsAnUntickAndRefusesToTickADisabledDat()
        {
            using (FrmMain f = ShowMain())
            {
                ListView lv = f.Controls.OfType<ListView>().Single();
                lv.Items[3].Checked = false;
                // SetB is disabled, so this tick is undone by the window.
                lv.Items[2].Checked = true;
            }
            Assert.Equal(DatSelect.Disabled, Database.Dats[2].Selected);

            Reopen();
            // The test expects SetB to read Selected after reopening: its Disabled was set only in
            // memory, and the refused tick returns before datUpdateSelected.
            Assert.Equal(new[] { DatSelect.Selected, DatSelect.Selected, DatSelect.Selected, DatSelect.UnSelected }, Selection());
        }

        [Fact]
        public void MainWindow_SelectAllAndNoneSetEveryDatButADisabledOneAndKeepIt()
        {
            using (FrmMain f = ShowMain())
            {
                Buttons(f).Single(b => b.Text == "Select &none").PerformClick();
                Reopen();
                // The test expects the cache to hold SetB's Disabled once a select button has been
                // used.
                Assert.Equal(new[] { DatSelect.UnSelected, DatSelect.UnSelected, DatSelect.Disabled, DatSelect.UnSelected }, Selection());

                Buttons(f).Single(b => b.Text == "Select &all").PerformClick();
                Reopen();
                Assert.Equal(new[] { DatSelect.Selected, DatSelect.Selected, DatSelect.Disabled, DatSelect.Selected }, Selection());
            }
        }

        [Fact]
        public void DeepScan_ReportsARomWhoseDataNoLongerMatchesItsCrc()
        {
            Prepare();
            byte[] bytes = File.ReadAllBytes(P("RomRoot/Console/cgame.zip"));
            // One byte inside the stored zip becomes x while the zip's directory keeps the old
            // CRC.
            bytes[Encoding.ASCII.GetString(bytes).IndexOf("c1.binc1.bin") + 3] = (byte)'x';
            File.WriteAllBytes(P("RomRoot/Console/cgame.zip"), bytes);

            // Scan ROMs trusts the zip's directory: a CRC message there would be an unexpected question.
            Run(new ProgressWindow(s => FileScanning.DoScan(s, false)), "N&o to all");
            // The deep scan's CRC message is answered with OK, and the returned question texts
            // must include it.
            Assert.Contains("CRC Error found " + P("RomRoot/Console/cgame.zip") + ",c1.bin", Run(new ProgressWindow(s => FileScanning.DoScan(s, true)), "N&o to all", "OK"));
        }

        [Fact]
        public void ZipFileTest_ReportsDamagedDataAndGivesHashesInLowerCase()
        {
            Zip("t.zip", "r1.bin", "r2.bin");
            ROMVault.ZipFile z = new ROMVault.ZipFile();
            Assert.Equal(ZipReturn.ZipGood, z.ZipFileOpenRead(P("t.zip")));
            string md5, sha1;
            Assert.Equal(ZipReturn.ZipGood, z.ZipFileTest(0, true, true, out md5, out sha1));
            // Both hashes are compared in lower-case hex, computed over the same 300 bytes.
            Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(Data("r1.bin"))).Replace("-", "").ToLower(), md5);
            Assert.Equal(BitConverter.ToString(SHA1.Create().ComputeHash(Data("r1.bin"))).Replace("-", "").ToLower(), sha1);
            z.ZipFileClose();

            byte[] bytes = File.ReadAllBytes(P("t.zip"));
            // Three copies in a row can start no earlier than the six-byte name, so 10 bytes on
            // lands inside r2.bin's stored data.
            int at = Encoding.ASCII.GetString(bytes).IndexOf("r2.binr2.binr2.bin") + 10;
            bytes[at] = (byte)'x';
            File.WriteAllBytes(P("t.zip"), bytes);
            Assert.Equal(ZipReturn.ZipGood, z.ZipFileOpenRead(P("t.zip")));
            // Stored data reads without a decode error, so only the CRC check catches the change.
            Assert.Equal(ZipReturn.ZipCRCDecodeError, z.ZipFileTest(1, false, false, out md5, out sha1));
            z.ZipFileClose();

            File.WriteAllText(P("t.zip"), "not a zip");
            Assert.Equal(ZipReturn.ZipCentralDirError, z.ZipFileOpenRead(P("t.zip")));
        }

        [Fact]
        public void FindDir_MatchesWholeFolderNamesOnly()
        {
            Prepare();
            bool found;
            Database.FindDir(D("RomVault/Arcade"), out found);
            Assert.True(found);
            // A folder path that only starts like RomVault/Arcade is not found.
            Database.FindDir(D("RomVault/Arc"), out found);
            Assert.False(found);
        }
    }
}

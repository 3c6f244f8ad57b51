/*
 * Shows each dat in Database.Dats as a ticked or unticked row with its counts for five statuses,
 * and runs each job in a modal progress window, rebuilding the rows when that window closes. A
 * tick or untick changes the dat's Selected value and hands the dat to Database.datUpdateSelected,
 * while the select buttons set all dats at once. The filling flag is raised while rows are built
 * or a tick is undone, so the ItemChecked events raised then are not taken as the user's.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RomVault
{
    /// <summary>
    /// The main window: the dats with their tick boxes and counts, and a button for each job.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// The two arrays go by index: the column headers follow shownNames and each row's counts
        /// follow shownStatus, so a new column needs an entry in both.
        /// </summary>
        private static readonly rGotStatus[] shownStatus = { rGotStatus.Correct, rGotStatus.Missing, rGotStatus.CanBeFixed, rGotStatus.Incorrect, rGotStatus.ToSort };
        private static readonly string[] shownNames = { "Correct", "Missing", "Can be fixed", "Incorrect", "To sort" };

        private readonly ListView lvDats = new ListView();
        private readonly FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
        private readonly Label lblTotals = new Label();
        private bool filling;

        public FrmMain()
        {
            Text = "RomVault";
            ClientSize = new Size(900, 500);
            lvDats.Dock = DockStyle.Fill;
            lvDats.View = View.Details;
            lvDats.CheckBoxes = true;
            lvDats.FullRowSelect = true;
            lvDats.Columns.Add("Name", 220);
            lvDats.Columns.Add("Directory", 220);
            foreach (string name in shownNames)
                lvDats.Columns.Add(name, 80);
            lvDats.ItemChecked += lvDats_ItemChecked;
            pnlButtons.Dock = DockStyle.Top;
            pnlButtons.AutoSize = true;
            lblTotals.Dock = DockStyle.Bottom;
            lblTotals.Height = 24;
            // The Fill list is added first because docked controls are laid out from the last
            // added, so the top panel and bottom label take their edges before the list fills the
            // rest.
            Controls.Add(lvDats);
            Controls.Add(pnlButtons);
            Controls.Add(lblTotals);

            AddButton("&Update DATs", delegate { RunJob(new ProgressWindow(DatUpdate.UpdateDat)); });
            AddButton("&Scan ROMs", delegate { RunJob(new ProgressWindow(s => FileScanning.DoScan(s, false))); });
            AddButton("&Deep Scan", delegate { RunJob(new ProgressWindow(s => FileScanning.DoScan(s, true))); });
            AddButton("&Find Fixes", delegate { RunJob(new ProgressWindow(FindFixes.scanroms)); });
            AddButton("Fi&x ROMs", delegate { RunJob(new ProgressWindowFix(FixFiles.fixfiles)); });
            AddButton("Select &all", delegate { SelectAll(DatSelect.Selected); });
            AddButton("Select &none", delegate { SelectAll(DatSelect.UnSelected); });
            FillList();
        }

        private void AddButton(string text, System.EventHandler click)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Click += click;
            pnlButtons.Controls.Add(b);
        }

        /// <summary>
        /// ShowDialog returns once the job closes its window, or for Fix ROMs once Close is
        /// clicked; only then are the rows rebuilt with the new counts.
        /// </summary>
        private void RunJob(ProgressWindow job)
        {
            job.ShowDialog(this);
            job.Dispose();
            FillList();
        }

        private void SelectAll(DatSelect selected)
        {
            // A disabled dat keeps its state whichever select button is pressed.
            foreach (DatFile tDat in Database.Dats)
                if (tDat.Selected != DatSelect.Disabled) tDat.Selected = selected;
            Database.datUpdateAllSelected();
            FillList();
        }

        private void FillList()
        {
            filling = true;
            lvDats.Items.Clear();
            foreach (DatFile tDat in Database.Dats)
            {
                ListViewItem lvi = new ListViewItem(new[] { tDat.Name, tDat.Directory });
                foreach (rGotStatus gs in shownStatus)
                    lvi.SubItems.Add(tDat.arrrGotStatus[(int)gs].ToString());
                lvi.Checked = tDat.Selected == DatSelect.Selected;
                if (tDat.Selected == DatSelect.Disabled) lvi.ForeColor = SystemColors.GrayText;
                lvi.Tag = tDat;
                lvDats.Items.Add(lvi);
            }
            filling = false;

            string totals = "Total:";
            for (int i = 0; i < shownStatus.Length; i++)
                totals += "  " + shownNames[i] + " " + Database.arrrGotStatus[(int)shownStatus[i]];
            lblTotals.Text = totals;
        }

        private void lvDats_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (filling) return;
            DatFile tDat = (DatFile)e.Item.Tag;
            if (tDat.Selected == DatSelect.Disabled)
            {
                // a disabled dat can't be ticked
                filling = true;
                // Undoing the tick raises ItemChecked again; filling makes that call return at
                // once.
                e.Item.Checked = false;
                filling = false;
                return;
            }
            tDat.Selected = e.Item.Checked ? DatSelect.Selected : DatSelect.UnSelected;
            Database.datUpdateSelected(ref tDat);
        }
    }
}

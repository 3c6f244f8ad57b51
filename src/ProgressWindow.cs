/*
 * Each call a job makes, such as SetText, Begin or StepTo, runs its change on the window's thread
 * through Invoke and waits for it, so the job thread never touches a control itself. Cancel only
 * raises IsAborting, which a job has to poll. End closes the window and so ends the caller's
 * ShowDialog. ProgressWindowFix adds a list of fixes and changes End so the button becomes Close
 * instead.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace RomVault
{
    /// <summary>
    /// Runs a job on a worker thread, with itself as the job's argument, and shows its progress.
    /// Every call from the job is marshalled to the window's own thread.
    /// </summary>
    public class ProgressWindow : Form
    {
        /// <summary>
        /// Written on the window's thread and only read by the job; nothing here stops the thread.
        /// </summary>
        public bool IsAborting;

        private readonly ParameterizedThreadStart job;
        private readonly Label lblText = new Label();
        private readonly Label lblText2 = new Label();
        private readonly ProgressBar pb = new ProgressBar();
        private readonly ProgressBar pb2 = new ProgressBar();
        protected readonly Button btnCancel = new Button();

        public ProgressWindow(ParameterizedThreadStart job)
        {
            this.job = job;
            Text = "RomVault";
            ClientSize = new Size(440, 150);
            // With no close box, the window goes away only through End or, in the Fix window, the
            // Close button.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            lblText.SetBounds(12, 10, 416, 20);
            pb.SetBounds(12, 32, 416, 20);
            lblText2.SetBounds(12, 60, 416, 20);
            pb2.SetBounds(12, 82, 416, 20);
            pb2.Visible = false;
            btnCancel.SetBounds(348, 114, 80, 26);
            btnCancel.Text = "&Cancel";
            btnCancel.Click += btnCancel_Click;
            foreach (Control c in new Control[] { lblText, pb, lblText2, pb2, btnCancel })
            {
                c.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                Controls.Add(c);
            }
            // Set after the loop so the button keeps its width instead of stretching with the
            // form.
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The thread starts only once the window is shown, so its handle exists when the job's
            // first Invoke arrives; as a background thread it does not keep the process alive.
            Thread t = new Thread(job);
            t.IsBackground = true;
            t.Start(this);
        }

        protected virtual void btnCancel_Click(object sender, EventArgs e)
        {
            IsAborting = true;
            btnCancel.Enabled = false;
        }

        protected void UI(MethodInvoker m)
        {
            Invoke(m);
        }

        private static void Step(ProgressBar bar, int value)
        {
            // Out-of-range values are clamped, since ProgressBar.Value throws outside Minimum to
            // Maximum: with 0 to 100, 150 shows 100 and -5 shows 0.
            bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value));
        }

        public void SetText(string text)
        {
            UI(delegate { lblText.Text = text; });
        }

        public void SetText2(string text)
        {
            UI(delegate { lblText2.Text = text; });
        }

        public void SetRange(int min, int max)
        {
            UI(delegate { pb.Minimum = min; pb.Maximum = max; });
        }

        public void Begin(int min, int max)
        {
            // Unlike SetRange this also puts the bar back at its start.
            UI(delegate { pb.Minimum = min; pb.Maximum = max; pb.Value = min; });
        }

        public void SetRange2(int min, int max)
        {
            UI(delegate { pb2.Minimum = min; pb2.Maximum = max; });
        }

        public void StepTo(int value)
        {
            UI(delegate { Step(pb, value); });
        }

        public void StepTo2(int value)
        {
            UI(delegate { Step(pb2, value); });
        }

        public void Range2Visible(bool visible)
        {
            UI(delegate { pb2.Visible = visible; });
        }

        public virtual void End()
        {
            UI(Close);
        }
    }

    /// <summary>
    /// The progress window of Fix ROMs, with a list of what went where. It stays open at the end
    /// until Close is clicked.
    /// </summary>
    public class ProgressWindowFix : ProgressWindow
    {
        private readonly ListView lvFixes = new ListView();
        private bool ended;

        public ProgressWindowFix(ParameterizedThreadStart job) : base(job)
        {
            ClientSize = new Size(760, 420);
            btnCancel.Location = new Point(668, 384);
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lvFixes.SetBounds(12, 64, 736, 312);
            lvFixes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lvFixes.View = View.Details;
            foreach (string col in new[] { "Dir", "Set", "Rom", "", "From Dir", "From Set", "From Rom" })
                lvFixes.Columns.Add(col, col == "" ? 30 : 100);
            Controls.Add(lvFixes);
            // The list spans y 64 to 376, over the second label and bar; bringing it to the front
            // keeps it on top of them.
            lvFixes.BringToFront();
        }

        public void AddRom(string dir, string game, string rom, string arrow, string srcDir, string srcGame, string srcRom)
        {
            UI(delegate { lvFixes.Items.Add(new ListViewItem(new[] { dir, game, rom, arrow, srcDir, srcGame, srcRom })); });
        }

        protected override void btnCancel_Click(object sender, EventArgs e)
        {
            // Before End the button cancels as in the base class; after it, the same button closes
            // the window.
            if (ended)
                Close();
            else
                base.btnCancel_Click(sender, e);
        }

        public override void End()
        {
            UI(delegate
            {
                ended = true;
                btnCancel.Text = "&Close";
                btnCancel.Enabled = true;
            });
        }
    }
}

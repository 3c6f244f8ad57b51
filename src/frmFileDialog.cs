using System.Drawing;
using System.Windows.Forms;

namespace RomVault
{
    /// <summary>
    /// The scan's Yes or No question about moving a folder or file to ToSort.
    /// </summary>
    public class frmFileDialog : Form
    {
        public bool res;
        public bool all;

        private readonly Label lblText = new Label();
        private readonly FlowLayoutPanel pnlButtons = new FlowLayoutPanel();
        private readonly Button btnYesAll;
        private readonly Button btnNoAll;

        public frmFileDialog()
        {
            Text = "RomVault";
            ClientSize = new Size(520, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            lblText.Dock = DockStyle.Fill;
            lblText.Padding = new Padding(12);
            pnlButtons.Dock = DockStyle.Bottom;
            pnlButtons.Height = 40;
            pnlButtons.FlowDirection = FlowDirection.RightToLeft;
            Controls.Add(lblText);
            Controls.Add(pnlButtons);
            btnNoAll = AddButton("N&o to all", false, true);
            btnYesAll = AddButton("Yes to &all", true, true);
            AddButton("&No", false, false);
            AcceptButton = AddButton("&Yes", true, false);
        }

        private Button AddButton(string text, bool yes, bool toAll)
        {
            Button b = new Button();
            b.Text = text;
            b.AutoSize = true;
            b.Click += delegate
            {
                res = yes;
                all = toAll;
                Close();
            };
            pnlButtons.Controls.Add(b);
            return b;
        }

        public void frmSet(string text)
        {
            frmSet(text, 0);
        }

        /// <summary>
        /// others is the number of other files waiting for the same question; with any, Yes to all
        /// and No to all are offered too.
        /// </summary>
        public void frmSet(string text, int others)
        {
            lblText.Text = others > 0 ? text + "\n\n" + others + " other files are waiting." : text;
            btnYesAll.Visible = others > 0;
            btnNoAll.Visible = others > 0;
            res = false;
            ShowDialog();
        }
    }
}

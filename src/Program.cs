/*
 * Reads RomVault.cfg from the program's folder, opens the database, loads its cache and totals,
 * then runs the main window until it closes.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RomVault
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Settings.ReadSettings(Path.Combine(Application.StartupPath, "RomVault.cfg"));
            Database.OpenDB();
            Database.ReadCache();
            Database.SetGotTotals();
            Application.EnableVisualStyles();
            Application.Run(new FrmMain());
        }
    }
}

/*
 * Works out, for each selected rom, what a fix pass should do with it. It groups rows that share
 * CRC and size, then rewrites each row's GotStatus from the mix of statuses in its group. scanroms
 * resets statuses, loads the selected rows in CRC order from Database, walks the list to find each
 * run of equal CRC and size, and hands every run to listcheck. listcheck counts the statuses in
 * its run, picks one of sixteen cases from whether Got, Incorrect, Missing and MoveToSort are
 * present, and writes the new statuses back into the shared Rom objects. The unknownRomWarning
 * flag is shared by both methods, so the unknown-status message appears at most once per scan.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace RomVault
{
    
    /// <summary>
    /// Both methods are static; the only state kept between calls is unknownRomWarning.
    /// </summary>
    internal static class FindFixes
    {
        /// <summary>
        /// scanroms sets this back to true at the start of each call, and listcheck clears it after
        /// the first group holding an Unknown row, so the message box shows at most once per scan
        /// rather than once per group.
        /// </summary>
        private static bool unknownRomWarning = true;  //  Only warn about unknown roms one time

        /// <summary>
        /// The untyped argument must be a ProgressWindow, since every progress call goes through
        /// the result of the as cast below. Nothing is returned; the outcome is visible only
        /// through the rom statuses and totals left in Database.
        /// </summary>
        public static void scanroms(object status)
        {
            ProgressWindow pbStatus = status as ProgressWindow;
            // Statuses are reset before the list is read because listcheck returns false for any
            // group still holding a search status such as ToFix or ToFindMove.
            Database.RomResetGotStatus();
            unknownRomWarning = true;

            pbStatus.SetText("Loading Rom List");
            List<Rom> lstRomTableSortedCRC;
            // The grouping loop below needs rows with equal CRC to sit next to each other, which
            // is why the CRC-sorted list is used.
            Database.RomGetSelectedSortCRC(out lstRomTableSortedCRC);

            pbStatus.SetText("Scanning for Fixes");
            // The bar's range is the row count, but StepTo runs only on multiples of 100, so rows
            // past the last multiple of 100 are not stepped before End.
            pbStatus.Begin(0, lstRomTableSortedCRC.Count);
            // start marks the first row of the current group; i begins at 1 because row 0 opens
            // the first group.
            int start = 0;
            for (int i = 1; i < lstRomTableSortedCRC.Count; i++)
            {
                if (i % 100 == 0)
                    pbStatus.StepTo(i);

                // A group ends when a row differs from the group's first row in CRC or in Size.
                // Example: CRC/size pairs (A,10),(A,10),(A,20),(B,5) give a group at start 0 with
                // length 2, then start 2 with length 1, and a trailing group at start 3 that is
                // handled after the loop.
                if ((lstRomTableSortedCRC[start].Crc != lstRomTableSortedCRC[i].Crc) || (lstRomTableSortedCRC[start].Size != lstRomTableSortedCRC[i].Size))
                {
                    // Length i - start covers rows start through i-1; the row at i opens the next
                    // group.
                    if (!listcheck(lstRomTableSortedCRC, start, i - start))
                    {
                        // Groups handled before the failing one already had their new statuses
                        // written back by listcheck. They go through the same reset as at the
                        // start before totals are recomputed and the progress window closes.
                        Database.RomResetGotStatus();
                        Database.SetGotTotals();
                        pbStatus.End();
                        return;
                    }
                    start = i;
                }
            }
            // Handles the last group, which the loop never closes. For an empty list this is
            // listcheck(list, 0, 0), which sees all-zero counts and returns true, so an empty
            // selection just recomputes totals.
            if (!listcheck(lstRomTableSortedCRC, start, lstRomTableSortedCRC.Count - start))
            {
                Database.RomResetGotStatus();
                Database.SetGotTotals();
                pbStatus.End();
                return;
            }
            // Totals are recomputed only once every group has been processed.
            Database.SetGotTotals();
            pbStatus.End();
            return;
        }

        /****************************************************************************************************************
         *  This is a sub routine that does the searching of all the CRC matches for corrupt files, and later files to be moved.
         *  
         *  The subroutine loads the current status of all the roms into the list "strGot", then it runs the checks at the bottom
         *      for each possible combination of GotStatus, and it uses the above logic to determine what is Found, needs Fixing, etc.
         */
        private static bool listcheck(List<Rom> lstRomTableSortedCRC, int start, int length)
        {
            // Works on a copy of the group's statuses; the Rom objects change only in the final
            // write-back. The range start to start+length-1 must lie inside the list.
            rGotStatus[] strGot = new rGotStatus[length];
            for (int j = 0; j < length; j++)
                strGot[j] = lstRomTableSortedCRC[start + j].GotStatus;

            // Counts are indexed by each status's numeric value, so every rGotStatus value met
            // here must be below 12.
            int[] cnt = new int[12];
            for (int j = 0; j < length; j++)
                cnt[(int)strGot[j]]++;

            // A leftover search-result status anywhere in the group aborts the whole scan with a
            // message. Nothing in this group is written back, and false makes scanroms stop.
            if ((cnt[(int)rGotStatus.ToFix] > 0) || (cnt[(int)rGotStatus.Corrupt] > 0) || (cnt[(int)rGotStatus.ToFindFix] > 0) || (cnt[(int)rGotStatus.ToFindMIA] > 0) || (cnt[(int)rGotStatus.ToFindBad] > 0) || (cnt[(int)rGotStatus.ToFindMove] > 0))
            {
                MessageBox.Show("Search Status Needed reset before use.");
                return false;
            }

            // Unknown rows are counted but do not affect which case is chosen below; the cases
            // test only the Got, Incorrect, Missing and MoveToSort counts.
            if ((cnt[(int)rGotStatus.Unknown] > 0) && (FindFixes.unknownRomWarning))
            {
                MessageBox.Show("Unknown Roms Found. ROM's with unknown status will be ignored, you should rescan your roms sets.");
                FindFixes.unknownRomWarning = false;
            }

            // Each branch from here tests the four counts for zero or non-zero, so the sixteen
            // branches cover every combination exactly once. This first case has none of the four
            // and returns before write-back, which loses nothing because no status changed.
            if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
            {
                return true;
            }
            else
                if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                {
                    //nothing or just good roms
                    return true;
                }
                else
                    if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                    {
                        //Inc -> MoveToSort
                        for (int l = 0; l < length; l++)
                        {
                            // Only Incorrect copies are present and no row is Missing, so the
                            // Incorrect rows are marked MoveOutToSort.
                            if (strGot[l] == rGotStatus.Incorrect)
                            {
                                strGot[l] = rGotStatus.MoveOutToSort;
                            }
                        }
                    }
                    else
                        if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                        {
                            //Inc -> Delete
                            for (int l = 0; l < length; l++)
                            {
                                // A Got copy already holds this data, so Incorrect copies become
                                // Delete.
                                if (strGot[l] == rGotStatus.Incorrect)
                                {
                                    strGot[l] = rGotStatus.Delete;
                                }
                            }
                        }
                        else
                            if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                            {
                                // Missing empty directory entries -> CanBeFixed
                                for (int l = 0; l < length; l++)
                                {
                                    // Only rows that look like directory entries, with a name
                                    // ending in "/", size 0 and CRC "00000000", become CanBeFixed.
                                    // Other Missing rows stay Missing because no copy of the data
                                    // exists in the group. Example: "Dir/" becomes CanBeFixed,
                                    // while "file.bin" stays Missing. The Name.Length > 0 test
                                    // keeps Substring from getting a negative start on an empty
                                    // name.
                                    if ((lstRomTableSortedCRC[start + l].Name.Length > 0) && (lstRomTableSortedCRC[start + l].Name.Substring(lstRomTableSortedCRC[start + l].Name.Length - 1, 1) == @"/") && (lstRomTableSortedCRC[start + l].Size == 0) && (lstRomTableSortedCRC[start + l].Crc == "00000000"))
                                        strGot[l] = rGotStatus.CanBeFixed;
                                }
                            }
                            else
                                if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                                {
                                    // Missing -> Fix
                                    for (int l = 0; l < length; l++)
                                    {
                                        // A Got copy holds the data, so every Missing row becomes
                                        // CanBeFixed.
                                        if (strGot[l] == rGotStatus.Missing)
                                            strGot[l] = rGotStatus.CanBeFixed;
                                    }
                                }
                                else
                                    if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                                    {
                                        // Inc -> OneNeeded and Missing -> CanBeFixed
                                        for (int l = 0; l < length; l++)
                                        {
                                            // With no Got copy, the Incorrect rows are the only
                                            // source of the data, so they become OneNeeded while
                                            // Missing rows become CanBeFixed. A row matches at
                                            // most one of the two tests, so their order does not
                                            // matter.
                                            if (strGot[l] == rGotStatus.Incorrect)
                                                strGot[l] = rGotStatus.OneNeeded;

                                            if (strGot[l] == rGotStatus.Missing)
                                                strGot[l] = rGotStatus.CanBeFixed;
                                        }

                                        // Go through all the rows make a list of those Required Roms that can be found or fixed localy

                                        for (int l = 0; l < length; l++)
                                        {
                                            // This second pass is quadratic in group length. For
                                            // each CanBeFixed row l, every OneNeeded row i that
                                            // RomFromSameGame matches with l becomes
                                            // OneNeededLocal. Example: rows 0 Missing, 1 Incorrect
                                            // and 2 Incorrect become CanBeFixed, OneNeeded and
                                            // OneNeeded. If RomFromSameGame is true only for rows
                                            // 0 and 1, row 1 ends as OneNeededLocal and row 2
                                            // stays OneNeeded.
                                            rGotStatus k = strGot[l];
                                            for (int i = 0; i < length; i++)
                                            {
                                                rGotStatus j = strGot[i];
                                                if (k == rGotStatus.CanBeFixed && j == rGotStatus.OneNeeded)
                                                {
                                                    // k is read once per outer row, which works because
                                                    // CanBeFixed rows are never changed in this pass.
                                                    // Once a row turns OneNeededLocal it no longer
                                                    // matches OneNeeded, so later CanBeFixed rows skip
                                                    // it.
                                                    if (Database.RomFromSameGame(lstRomTableSortedCRC[start + l], lstRomTableSortedCRC[start + i]))
                                                        strGot[i] = rGotStatus.OneNeededLocal;
                                                }
                                            }
                                        }


                                    }
                                    else
                                        if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] == 0))
                                        {
                                            // Missing -> Fix, Inc -> Delete
                                            for (int l = 0; l < length; l++)
                                            {
                                                // A Got copy is present, so Missing rows can be
                                                // fixed from it and Incorrect copies are deleted.
                                                if (strGot[l] == rGotStatus.Missing)
                                                    strGot[l] = rGotStatus.CanBeFixed;

                                                if (strGot[l] == rGotStatus.Incorrect)
                                                    strGot[l] = rGotStatus.Delete;
                                            }
                                        }
                                        else
                                            if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                            {
                                                //only roms to sort, nothing to fix
                                                return true;
                                            }
                                            else
                                                if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                {
                                                    //MoveToSort -> Delete
                                                    for (int l = 0; l < length; l++)
                                                    {
                                                        // ToSort and MoveToSort are one status. It
                                                        // becomes Delete because a Got copy already holds
                                                        // this data.
                                                        if (strGot[l] == rGotStatus.ToSort)
                                                            strGot[l] = rGotStatus.Delete;
                                                    }
                                                }
                                                else
                                                    if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                    {
                                                        // Inc -> Delete
                                                        for (int l = 0; l < length; l++)
                                                        {
                                                            // Only Incorrect rows become Delete here; rows to
                                                            // sort keep their status.
                                                            if (strGot[l] == rGotStatus.Incorrect)
                                                                strGot[l] = rGotStatus.Delete;
                                                        }
                                                    }
                                                    else
                                                        if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] == 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                        {
                                                            // Inc -> Delete, MoveToSort -> Delete
                                                            for (int l = 0; l < length; l++)
                                                            {
                                                                // Both tests run on the same row, and a row set to
                                                                // Delete by the first test no longer matches the
                                                                // second.
                                                                if (strGot[l] == rGotStatus.Incorrect)
                                                                {
                                                                    strGot[l] = rGotStatus.Delete;
                                                                }
                                                                if (strGot[l] == rGotStatus.ToSort)
                                                                {
                                                                    strGot[l] = rGotStatus.Delete;
                                                                }
                                                            }
                                                        }
                                                        else
                                                            if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                            {
                                                                // M2S -> OneNeeded
                    for (int l = 0; l < length; l++)
                                                                {
                                                                    // With no Got or Incorrect copy, rows with the
                                                                    // ToSort status become OneNeeded and Missing rows
                                                                    // become CanBeFixed. This case has no second
                                                                    // OneNeededLocal pass.
                                                                    if (strGot[l] == rGotStatus.ToSort)
                                                                        strGot[l] = rGotStatus.OneNeeded;
                                                                    // Missing -> CanBeFixed
                    if (strGot[l] == rGotStatus.Missing)
                                                                        strGot[l] = rGotStatus.CanBeFixed;
                                                                }
                                                            }
                                                            else
                                                                if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] == 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                                {
                                                                    // Missing -> Fix, M2S -> Delete
                    for (int l = 0; l < length; l++)
                                                                    {
                                                                        // A Got copy is present, so ToSort rows are
                                                                        // redundant and become Delete, and Missing rows
                                                                        // become CanBeFixed.
                                                                        if (strGot[l] == rGotStatus.Missing)
                                                                            strGot[l] = rGotStatus.CanBeFixed;

                                                                        if (strGot[l] == rGotStatus.ToSort)
                                                                            strGot[l] = rGotStatus.Delete;
                                                                    }
                                                                }
                                                                else
                                                                    if ((cnt[(int)rGotStatus.Got] == 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                                    {
                                                                        // Missing -> Fix, Inc -> OneNeeded, M2S -> OneNeeded
                    for (int l = 0; l < length; l++)
                                                                        {
                                                                            // Incorrect and ToSort rows both become OneNeeded,
                                                                            // so the pass below can promote either kind to
                                                                            // OneNeededLocal.
                                                                            if (strGot[l] == rGotStatus.Missing)
                                                                                strGot[l] = rGotStatus.CanBeFixed;

                                                                            if (strGot[l] == rGotStatus.Incorrect)
                                                                                strGot[l] = rGotStatus.OneNeeded;

                                                                            if (strGot[l] == rGotStatus.ToSort)
                                                                                strGot[l] = rGotStatus.OneNeeded;
                                                                        }
                                                                        // Go through all the rows make a list of those Required Roms that can be found or fixed localy
                                                                        for (int l = 0; l < length; l++)
                                                                        {
                                                                            // This is the same pairing pass as in the
                                                                            // Incorrect-and-Missing case: OneNeeded rows from
                                                                            // the same game as some CanBeFixed row become
                                                                            // OneNeededLocal.
                                                                            rGotStatus k = strGot[l];
                                                                            for (int i = 0; i < length; i++)
                                                                            {
                                                                                rGotStatus j = strGot[i];
                                                                                if (k == rGotStatus.CanBeFixed && j == rGotStatus.OneNeeded)
                                                                                {
                                                                                    if (Database.RomFromSameGame(lstRomTableSortedCRC[start + l], lstRomTableSortedCRC[start + i]))
                                                                                        strGot[i] = rGotStatus.OneNeededLocal;
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                        if ((cnt[(int)rGotStatus.Got] > 0) && (cnt[(int)rGotStatus.Incorrect] > 0) && (cnt[(int)rGotStatus.Missing] > 0) && (cnt[(int)rGotStatus.MoveToSort] > 0))
                                                                        {
                                                                            // Missing -> fix, Inc -> Delete, M2S -> Delete
                                                                            for (int l = 0; l < length; l++)
                                                                            {
                                                                                // All four kinds are present, and the Got copy
                                                                                // supplies every Missing row, so Incorrect and
                                                                                // ToSort rows become Delete.
                                                                                if (strGot[l] == rGotStatus.Missing)
                                                                                    strGot[l] = rGotStatus.CanBeFixed;

                                                                                if (strGot[l] == rGotStatus.Incorrect)
                                                                                    strGot[l] = rGotStatus.Delete;

                                                                                if (strGot[l] == rGotStatus.ToSort)
                                                                                    strGot[l] = rGotStatus.Delete;
                                                                            }
                                                                        }

            // Every branch that changes a status reaches this write-back, which copies strGot into
            // the shared Rom objects that scanroms and Database read afterwards.
            for (int l = 0; l < length; l++)
                lstRomTableSortedCRC[start + l].GotStatus = strGot[l];

            // true tells scanroms to go on to the next group.
            return true;
        }
    }
}

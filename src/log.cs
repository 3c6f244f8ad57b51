using System;
using System.IO;

namespace RomVault
{
    public static class log
    {
        /// <summary>
        /// Appends the line to RomVault.log, in the folder of the cache file.
        /// </summary>
        public static void writelog(string s)
        {
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Settings.CacheFile), "RomVault.log"), s + Environment.NewLine);
        }
    }
}

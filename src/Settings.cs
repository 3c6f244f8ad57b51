/*
 * Holds the program's settings in static fields filled by ReadSettings. ReadSettings splits each
 * line at its first '=' and trims both sides, skipping lines without '=' and unknown keys. Calling
 * it again adds to DirPathMap and the exclude list rather than replacing them.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace RomVault
{
    /// <summary>
    /// The settings, read from a file of Key=Value lines. Relative paths are taken from the folder
    /// of that file, and DatRoot and the mapped folders are made when missing.
    /// </summary>
    public static class Settings
    {
        public static string CacheFile;
        public static string DatRoot;
        public static List<DirMap> DirPathMap = new List<DirMap>();
        public static List<Regex> lstFilesExcludeRE = new List<Regex>();
        public static int CompType = 9;
        public static bool ClearEmptyDirs;

        public static string ToSort()
        {
            return Database.GetDirForRoms("ToSort");
        }

        public static void ReadSettings(string strFilename)
        {
            string strDir = Path.GetDirectoryName(Path.GetFullPath(strFilename));
            foreach (string strLine in File.ReadAllLines(strFilename))
            {
                // Only the first '=' splits, so FilesExclude=a=b gives the pattern a=b.
                int iEq = strLine.IndexOf('=');
                if (iEq < 0) continue;
                string strValue = strLine.Substring(iEq + 1).Trim();
                switch (strLine.Substring(0, iEq).Trim())
                {
                    case "CacheFile":
                        CacheFile = Path.Combine(strDir, strValue);
                        break;
                    case "DatRoot":
                        // CreateDirectory returns the folder whether or not it existed, and
                        // FullName turns DatRoot beside the file into an absolute path.
                        DatRoot = Directory.CreateDirectory(Path.Combine(strDir, strValue)).FullName;
                        break;
                    case "DirMap":
                        // For RomVault|RomRoot the key is RomVault, and the folder RomRoot beside
                        // the file is made.
                        int iBar = strValue.IndexOf('|');
                        DirPathMap.Add(new DirMap(strValue.Substring(0, iBar), Directory.CreateDirectory(Path.Combine(strDir, strValue.Substring(iBar + 1))).FullName));
                        break;
                    case "FilesExclude":
                        lstFilesExcludeRE.Add(new Regex(strValue));
                        break;
                    case "CompType":
                        // int.Parse and bool.Parse throw on bad text, which ends the read at that
                        // line.
                        CompType = int.Parse(strValue);
                        break;
                    case "ClearEmptyDirs":
                        ClearEmptyDirs = bool.Parse(strValue);
                        break;
                }
            }
        }
    }
}

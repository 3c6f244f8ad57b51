/*
 * Defines the game and rom records held under a DatFile: a cGame keeps a back link to its DatFile
 * and a list of Rom entries, and each Rom can link back to its cGame. The constructors only set
 * these links and create an empty Roms list; they do not add the game to the dat's lGame.
 */
using System.Collections.Generic;

namespace RomVault
{
    public class cGame
    {
        public DatFile Dat;

        public string Name;
        public string SourceFile;
        public bool IsBios;
        public string CloneOf;
        public string RomOf;
        public string SampleOf;
        public string Board;

        public string Description;
        public string Year;
        public string Manufacturer;

        public gGotStatus GotStatus;

        public string TimeStamp;
        public bool IsTorrentZip;

        public List<Rom> Roms;
        public int[] arrrDatStatus = new int[4];
        public int[] arrrGotStatus = new int[12];

        public cGame()
        {
            Roms = new List<Rom>();
        }
        public cGame(ref DatFile tDat)
        {
            Dat = tDat;
            Roms = new List<Rom>();
        }
    }
    public class Rom
    {
        public cGame Game;
        /// <summary>
        /// Name, hashes and Merge start as empty strings, not null.
        /// </summary>
        public string Name = "";
        public ulong Size;

        public string Crc = "";
        public string Sha1 = "";
        public string Md5 = "";

        public string Merge = "";

        public string Status;

        public rDatStatus DatStatus;
        public rGotStatus GotStatus;

        public int ZipFileIndex;

        public Rom()
        {
        }
        public Rom(ref cGame tGame)
        {
            Game = tGame;
        }
    }
}

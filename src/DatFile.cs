/*
 * Plain record of a dat's file details, header text and game list, with no methods; cGame entries
 * can point back to it through their Dat field.
 */
using System;
using System.Collections.Generic;

namespace RomVault
{
    public class DatFile
    {
        public string Filename;
        public string FullName;
        public string Directory;
        public bool dirAdd;
        public string TimeStamp;
        public bool Found;
        /// <summary>
        /// Starts at -1 until a value is assigned.
        /// </summary>
        public long SelectPointer = -1;
        public DatSelect Selected;
        public List<cGame> lGame = new List<cGame>();
        public string Name;
        public string Description;
        public string Category;
        public string Version;
        public string Date;
        public string Author;
        public string Email;
        public string HomePage;
        public string URL;
        public int DuplicatesRemoved;
        /// <summary>
        /// Fixed at 4 and 12 slots, the same sizes cGame uses for its arrays.
        /// </summary>
        public int[] arrrDatStatus = new int[4];
        public int[] arrrGotStatus = new int[12];
    }
}

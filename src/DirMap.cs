/*
 * Pairs a directory key with a path, and instances sort by comparing DirKey alone.
 */
using System;

namespace RomVault
{
	public class DirMap : IComparable<DirMap>
	{
        public string DirKey;
		public string DirPath;
		public DirMap(string Key, string Path)
		{
			DirKey = Key;
			DirPath = Path;
		}

		public int CompareTo(DirMap obj)
        {
            return DirKey.CompareTo(obj.DirKey);
        }
	}
}

namespace RomVault
{
    /// <summary>
    /// Every field starts as null, since none has a default.
    /// </summary>
    public class cFile
    {
        public string Name;          // short name
        public string Extention;
        public string FileName;      // short name
        public string FullName;      // long name
        public string LastWriteTime; // file datetime
    }
}

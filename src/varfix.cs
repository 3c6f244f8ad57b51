namespace RomVault
{
    public static class varfix
    {
        /// <summary>
        /// The CRC as 8 lower-case hex digits, the form the DATs are stored in.
        /// </summary>
        public static string HexIntToString(uint v)
        {
            return v.ToString("x8");
        }
    }
}

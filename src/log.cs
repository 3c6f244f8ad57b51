namespace RomVault
{
    public static class log
    {
        /// <summary>
        /// Has no body, so every log call in the fix does nothing.
        /// </summary>
        public static void writelog(string s)
        {
        }
    }
}

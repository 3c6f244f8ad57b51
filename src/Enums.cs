namespace RomVault
{
    /// <summary>
    /// The state of a rom on disk. The values are indexes into the int[12] count arrays, so the
    /// twelve distinct values run from 0 to 11 and the other names are aliases.
    /// </summary>
    public enum rGotStatus
    {
        UnScanned = 0,
        Correct,
        Incorrect,
        Missing,
        NotCollected,
        ToSort,
        Delete,
        Deleted,
        MoveOutToSort,
        OneNeeded,
        OneNeededLocal,
        CanBeFixed,

        NotScanned = UnScanned,
        Unknown = UnScanned,
        Corrupt = UnScanned,
        Rename = UnScanned,
        Got = Correct,
        InToSort = ToSort,
        MoveToSort = ToSort,
        ToFix = CanBeFixed,
        ToFindFix = OneNeeded,
        ToFindMIA = OneNeededLocal,
        ToFindBad = Delete,
        ToFindMove = MoveOutToSort
    }

    /// <summary>
    /// Where a rom entry came from; indexes the int[4] count arrays.
    /// </summary>
    public enum rDatStatus
    {
        NotFromDat = 0,
        FromDatCollect,
        FromDatMerged,
        FromDatBad
    }

    public enum gGotStatus
    {
        UnScanned = 0,
        Correct,
        Corrupt,
        Missing,
        NotFromDat,
        Rename
    }

    /// <summary>
    /// Stored as Int32 in the cache.
    /// </summary>
    public enum DatSelect
    {
        Selected,
        UnSelected,
        Disabled
    }
}

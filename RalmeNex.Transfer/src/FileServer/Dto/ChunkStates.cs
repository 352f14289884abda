namespace RalmeNex.Transfer.FileServer.Dto
{
    /// <summary>
    /// Where a chunk sits in a file sent in chunks: the first, one in the middle, the last, or the
    /// only chunk of the file.
    /// </summary>
    public enum ChunkStates
    {
        First,
        Middle,
        Last,
        Only
    }
}

/*
 * ACH record type digits, from file header (1) to file control (9).
 */
namespace RalmeNex.FileHandler.ACH
{
    public enum RecordType
    {
        FileHeader = 1,
        BatchHeader = 5,
        EntryDetail = 6,
        EntryDetailAddenda = 7,
        BatchControlTotal = 8,
        FileControl = 9,
    }
}

using System.IO;


namespace RalmeNex.FileHandler.ACH
{
    #region FieldLen
    /// <summary>
    /// FieldLen allows us the maninentance of a single place from which
    /// to read and configure the lengths of NACHA fields.
    /// </summary>
    public static class FieldLen
    {
        #region control fields
        //"control" fields help us define blocks and batches

        #region block fields
        public static readonly int BatchCount = 6;
        /// <summary>
        /// These are character widths in a fixed-width text record, not byte counts; values are
        /// padded out to these widths with the characters defined in Padding.
        /// </summary>
        public static readonly int BlockCount = 6;
        public static readonly int TotalItemCount = 8;
        /// <summary>
        /// The entry hash is kept to its rightmost 10 characters, so a sum with more digits is cut
        /// to this width.
        /// </summary>
        public static readonly int FileEntryHash = 10;
        /// <summary>
        /// Twelve digits of dollars and cents, so the largest total that fits is 9999999999.99.
        /// </summary>
        public static readonly int TotalDebitAmount = 12;
        public static readonly int TotalCreditAmount = 12;
        /// <summary>
        /// Filler that brings the file control record up to the full fixed record length.
        /// </summary>
        public static readonly int FileControlReserved = 39;
        #endregion

        #region header-related fields
        public static readonly int PriorityCode = 2;
        public static readonly int Destination = 10;
        public static readonly int Origin = 10;
        /// <summary>
        /// Record size and blocking factor are written into the header as text of these widths, for
        /// example "094" and "10".
        /// </summary>
        public static readonly int RecordSize = 3;
        public static readonly int BlockingFactor = 2;

        /// <summary>
        /// The field needs to contain the identification 
        /// of the File Sharing Network (when applicable) 
        /// used to distribute the file OR the name 
        /// (to the extent possible) for the originating receiver.
        /// </summary>
        public static readonly int DestinationName = 23;

        /// <summary>
        /// This field is used to provide information about the originator of the file.
        /// </summary>
        public static readonly int OriginName = 23;

        /// <summary>
        /// A field that is left as a reference for exchanged of information.
        /// </summary>
        public static readonly int ReferenceCode = 8;

        #endregion

        #region batch-related fields
        /// <summary>
        /// Batch header widths; the writer must pad or cut each value so the record stays aligned
        /// to its fixed positions.
        /// </summary>
        public static readonly int CompanyName = 16;
        public static readonly int CompanyID = 10;
        public static readonly int DiscretionaryData = 20;
        public static readonly int StandardEntryCode = 3;
        public static readonly int OriginStatusCode = 1;
        public static readonly int SettlementDate = 3;
        public static readonly int CompanyDescription = 10;

        #endregion
        #endregion

        #region entry fields

        /// <summary>
        /// The dollar amount being transferred within an entry.
        /// </summary>
        public static readonly int Amount = 10;

        /// <summary>
        /// Up to 17 characters are used for a depository account number.
        /// </summary>
        public static readonly int DFIAccountNumber = 17;

        /// <summary>
        /// The Receiver Name field identifies the Receiver of the funds transfer of an Entry.
        /// </summary>
        public static readonly int ReceiverName = 22;

        /// <summary>
        /// The field is used to distinguish between multiple ACH Files
        /// created by the same originator on the same day.
        /// </summary>
        public static readonly int FileIdModifier = 1;


        /// <summary>
        /// Message Authentication Code
        /// </summary>
        /// <remarks>
        /// The field is used by RDFIs to authenticaed an entry.
        /// </remarks>
        public static readonly int MessageAuthCode = 19;

        /// <summary>
        /// Individual IDs are used by Originators to identify their customers.
        /// </summary>
        public static readonly int IndividualId = 15;
        #endregion

        #region batch control fields
        public static readonly int BatchEntryCount = 6;
        public static readonly int BatchEntryHash = 10;
        public static readonly int BatchDebitAmount = 12;
        public static readonly int BatchCreditAmount = 12;
        public static readonly int BatchOriginatingDFIID = 8;
        public static readonly int BatchNumber = 7;
        #endregion

        #region entry detail fields
        public static readonly int TranCode = 2;
        public static readonly int ReceivingDFI = 8;
        public static readonly int CheckDigit = 1;
        /// <summary>
        /// The trace number is 15 characters long: an 8-character DFI identifier followed by a
        /// 7-digit sequence.
        /// </summary>
        public static readonly int TraceNumber = 15;
        #endregion
    }
    #endregion

    #region Padding
    /// <summary>
    /// ACH Files are heavily padded, as one might imagine given their 
    /// format requirements.
    /// </summary>
    public static class Padding
    {
        /// <summary>
        /// Character used to pad numeric fields.
        /// </summary>
        public static readonly char NumericChar = '0';

        /// <summary>
        /// Character used to pad alphanumeric fields.
        /// </summary>
        public static readonly char AlphaChar = ' ';

        /// <summary>
        /// Character used to fill blocks.
        /// </summary>
        public static readonly char BlockChar = '9';
    }
    #endregion
}

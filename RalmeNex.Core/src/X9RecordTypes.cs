/*
 * Bit flags, one per X9 record type, so any set of record types fits in one int. The bit is not
 * the record number: members run in record-number order from bit 0 (0x00000001, type 01) to bit 24
 * (0x01000000, type 99), with NoRecords as zero. For example, FileHeaderRecord_Type01 |
 * FileControlRecord_Type99 is 0x01000001.
 */
using System;

namespace RalmeNex
{
	///<summary>
	///</summary>
	[Flags]
	public enum X9RecordTypes
	{
		NoRecords = 0x00000000,
		FileHeaderRecord_Type01 = 0x00000001,
		CashLetterHeaderRecord_Type10 = 0x00000002,
		BundleHeaderRecord_Type20 = 0x00000004,
		CheckDetailRecord_Type25 = 0x00000008,
		CheckDetailAddendumARecord_Type26 = 0x00000010,
		CheckDetailAddendumBRecord_Type27 = 0x00000020,
		CheckDetailAddendumCRecord_Type28 = 0x00000040,
		ReturnRecord_Type31 = 0x00000080,
		ReturnAddendumARecord_Type32 = 0x00000100,
		ReturnAddendumBRecord_Type33 = 0x00000200,
		ReturnAddendumCRecord_Type34 = 0x00000400,
		ReturnAddendumCRecord_Type35 = 0x00000800,
		AccountTotalsDetailRecord_Type40 = 0x00001000,
		NonHitTotalsDetailRecord_Type41 = 0x00002000,
		ImageViewDetailRecord_Type50 = 0x00004000,
		ImageViewDataRecord_Type52 = 0x00008000,
		ImageViewAnalysisRecord_Type54 = 0x00010000,
		UnparsedMICRRecord_Type60 = 0x00020000,
		CreditDetailRecord_Type61 = 0x00040000,
		RDMUserRecord_Type64 = 0x00080000,
		BundleControlRecord_Type70 = 0x00100000,
		BoxSummaryRecord_Type75 = 0x00200000,
		RoutingNumberSummaryRecord_Type85 = 0x00400000,
		CashLetterControlRecord_Type90 = 0x00800000,
		FileControlRecord_Type99 = 0x01000000
	}
}

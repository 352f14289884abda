/*
 * None is 0 and the barcode symbologies take implicit values 1 to 22. The other recognition kinds
 * run from an explicit 100 to 107, so new barcode types added after IntelligentMail still fall
 * below 100.
 */
namespace RalmeNex
{
	/// <summary>
	/// 
	/// </summary>
	public enum RecognitionTypes
	{
		None,
		Barcode_Code11,
		Barcode_Code39,
		Barcode_Code39Extended,
		Barcode_Code93,
		Barcode_Code128,
		Barcode_Codabar,
		Barcode_Interleaved2of5,
		Barcode_PatchCode,
		Barcode_EAN13,
		Barcode_EAN8,
		Barcode_UPCA,
		Barcode_UPCE,
		Barcode_Plus2,
		Barcode_Plus5,
		Barcode_PDF417,
		Barcode_DataMatrix,
		Barcode_QRCode,
		Barcode_PostNet,
		Barcode_Planet,
		Barcode_RM4SCC,
		Barcode_AustraliaPost,
		Barcode_IntelligentMail,
		CarLar = 100,
		OCR = 101,
		RawMICR = 102,
		OCR_ENG = 103,
		OCR_MICR = 104,
		OCRA = 105,
		OCRB = 106,
		Raw = 107
	}
}

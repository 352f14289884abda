#region Using Directives

using System;

#endregion

namespace RalmeNex
{
	public enum ScannerTypes
		: short
	{
		/// <summary>
		/// A short value of -1 marks an unknown scanner, distinct from Simulator at 0.
		/// </summary>
		Unknown = -1,
		Simulator = 0,
		DCCTellerScanScanners = 1,
		PaniniMyVisionXScanners = 2,
		Ranger = 3,
		X9_37 = 4,
		RDM_ECSeries = 5,
		[Obsolete("Use Panini Specific enums instead", false)]
		PaniniScanners = 18,			// Please use PaniniMyVisionXScanners
		X9 = 19,
		Twain = 20,
		CanonP150 = 21,
		SOHO = 22,
		/// <summary>
		/// MIDeal and PaniniMIDeal share 25, so converting 25 to a name may return either one.
		/// </summary>
		MIDeal = 25,				    // Please use PaniniMIDeal
		PaniniMIDeal = 25,				// New name
		X9Split = 26,					// Same as X9, but splits into separate fields
		PaniniVisionNext = 27,
		PaniniIDeal = 28,
		PaniniWIDeal = 29,
		PaniniVisionX = 30,
		VirtualItem = 31,				
		EpsonTMS1000 = 32,
		EpsonTMS2000 = 33,
		EpsonTMS9000 = 34,
		VirtualModelItem = 35,
		DCCSmartSourceScanners = 36,
		/// <summary>
		/// NoScanner uses 1000, which is far from the device values.
		/// </summary>
		NoScanner = 1000
	}
}

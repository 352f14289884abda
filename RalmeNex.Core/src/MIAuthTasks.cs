using System;
using System.Collections.Generic;

namespace RalmeNex
{
	/// <summary>
	/// The set of known MICR Imaging 6.0 authorization task names. To be used throughout the MICR Imaging WEB
	/// Systems to refer to tasks performed.
	/// </summary>
	/// <remarks>
	/// Many of our applications have ways to have things done to them. For instance, the MIResearch research
	/// screen may have a Delete Items button on it. What if a customer gets mad when he 'accidentally' deletes 
	/// some items? Well, this allows you as the developer the ability to give the screen creator the ability to
	/// lock people out of even seeing the button on the UI, let alone using it. When the user has clicked on
	/// the button to START the Delete Item process, we would like to be able to say the text, so that if the
	/// user figured out how to get to the right code by clicking that stupid button, they'd see that something
	/// wasn't executed at their behest. Each task can be assigned to a Role. We will provide another class
	/// that contains that data, but for now, we need something for the developer to keep track of a) the
	/// text version of the task and b) the actual code value of the task. We would have to say, CaptureRepair.DelItems
	/// which is lame.
	/// </remarks>
	public static class MIAuthTasks
	{
		/// <summary>
		/// Pairs a short code with its full task name text.
		/// </summary>
		public class CodeAndValue
		{
			public readonly string Code;
			public readonly string Value;

			public CodeAndValue(string code, string value)
			{
				this.Code = code;
				this.Value = value;
			}
		}

		#region Statics

		/// <summary>
		/// Each text must stay identical to the task name in the authorization store; renaming the
		/// field is fine, but changing the string is not.
		/// </summary>
		public readonly static string MIR = "MIResearch Execute";
		public readonly static string MIRUpdate = "MIResearch Update Items";
		public readonly static string MIRDelete = "MIResearch Delete Items";
		public readonly static string MIRUpdateDate = "MIResearch Update Posted Date";
		public readonly static string MIRReturns = "MIResearch Return Items";
		public readonly static string MIRResubmit = "MIResearch Resubmit Items";

		public readonly static string MIWebR = "MIWebResearch Execute";

		public readonly static string MIC = "MICapture Execute";
		public readonly static string MICTabCapture = "MICapture Capture Tab";
		public readonly static string MICImaging = "MICapture Image Tab";
		public readonly static string MICMICR = "MICapture MICR Tab";
		public readonly static string MICItemTypes = "MICapture ItemTypes Tab";
		public readonly static string MICSort = "MICapture Sort Pattern Tab";
		public readonly static string MICCustomSort = "MICapture Custom Sort Pattern Tab";
		public readonly static string MICEndorsements = "MICapture Endorsements Tab";

		public readonly static string MIP = "MIRepair Execute";
		public readonly static string MIPDeleteItem = "MIRepair Delete Item";
		public readonly static string MIPDeleteBatch = "MIRepair Delete Batch";
		public readonly static string MIPUnlockTxn = "MIRepair Unlock Transaction";
		public readonly static string MIPLockBatch = "MIRepair Lock Batch";
		public readonly static string MIPLockRun = "MIRepair Lock Run";
		public readonly static string MIPUserOnly = "MIRepair View Users Items Only";

		public readonly static string MIS = "MIStatement Execute";
		public readonly static string MIA = "MIAdmin Execute";
		public readonly static string ABAMaint = "MIAdmin ABA Maintenance";
		public readonly static string AccountDist = "MIAdmin Account Distribution";
		public readonly static string AcctImport = "MIAdmin Account Import";
		public readonly static string AccountMaint = "MIAdmin Account Maintenance";
		public readonly static string ArchiveData = "MIAdmin Archive Data";
		public readonly static string DocTemplates = "MIAdmin Doc Templates";
		public readonly static string HostRecordLayout = "MIAdmin Host Record Layouts";
		public readonly static string ImageStateSetup = "MIAdmin Image Statement Setup";
		public readonly static string ImportFileDef = "MIAdmin Import File Definitions";
		public readonly static string LicenseAdmin = "MIAdmin License Admin";
		public readonly static string LockUnlock = "MIAdmin Lock/Unlock Items";
		public readonly static string PurgeData = "MIAdmin Purge Data";
		public readonly static string RemoveBatch = "MIAdmin Remove Batch";
		public readonly static string RemoveRun = "MIAdmin Remove Run";
		public readonly static string RemoveStateRun = "MIAdmin Remove Statement Run";
		public readonly static string ReturnCodeDef = "MIAdmin Return Code Definition";
		public readonly static string SigCardAssign = "MIAdmin Signature Card Assignment";
		public readonly static string SortPatterns = "MIAdmin Sort Patterns";
		public readonly static string UpdatePostDate = "MIAdmin Update Posted Date";
		public readonly static string UserAdmin = "MIAdmin User Admin";
		public readonly static string LocAdmin = "MIAdmin Location Admin";
		public readonly static string VBatchDev = "MIAdmin Virtual Batch Definition";

		public readonly static string RptV = "Report Viewer Execute";
		public readonly static string RptSet = "Report Viewer Settings";
		public readonly static string DepMgr = "Deposit Manager Execute";
		public readonly static string DepSet = "Deposit Manager Settings";

		/// <summary>
		/// The error flag set on Obsolete makes any use fail to compile, and these values are left
		/// out of the code map.
		/// </summary>
		[Obsolete("This value is not legal. Don't use.", true)]
		public readonly static string RptUpdate = "JDMS COLD SETTING - UNUSED";
		[Obsolete("This value is not legal. Don't use.", true)]
		public readonly static string RptDelete = "JDMS COLD SETTING - UNUSED";

		#endregion

		#region Backwards compatibility code for MIAuthEnum

		/// <summary>
		/// Maps the short code, which is the field name, to the full task text; the lookup is
		/// case-sensitive.
		/// </summary>
		private static Dictionary<string, string> _codeToValueDict = new Dictionary<string, string>();

		/// <summary>
		/// Add throws on a repeated code, and since this is a static constructor, a duplicate would
		/// leave the whole class unusable with TypeInitializationException.
		/// </summary>
		static MIAuthTasks()
		{
			_codeToValueDict.Add("MIR", MIAuthTasks.MIR);
			_codeToValueDict.Add("MIRUpdate", MIAuthTasks.MIRUpdate);
			_codeToValueDict.Add("MIRDelete", MIAuthTasks.MIRDelete);
			_codeToValueDict.Add("MIRUpdateDate", MIAuthTasks.MIRUpdateDate);
			_codeToValueDict.Add("MIRReturns", MIAuthTasks.MIRReturns);
			_codeToValueDict.Add("MIRResubmit", MIAuthTasks.MIRResubmit);
			_codeToValueDict.Add("MIWebR", MIAuthTasks.MIWebR);
			_codeToValueDict.Add("MIC", MIAuthTasks.MIC);
			_codeToValueDict.Add("MICTabCapture", MIAuthTasks.MICTabCapture);
			_codeToValueDict.Add("MICImaging", MIAuthTasks.MICImaging);
			_codeToValueDict.Add("MICMICR", MIAuthTasks.MICMICR);
			_codeToValueDict.Add("MICItemTypes", MIAuthTasks.MICItemTypes);
			_codeToValueDict.Add("MICSort", MIAuthTasks.MICSort);
			_codeToValueDict.Add("MICCustomSort", MIAuthTasks.MICCustomSort);
			_codeToValueDict.Add("MICEndorsements", MIAuthTasks.MICEndorsements);
			_codeToValueDict.Add("MIP", MIAuthTasks.MIP);
			_codeToValueDict.Add("MIPDeleteItem", MIAuthTasks.MIPDeleteItem);
			_codeToValueDict.Add("MIPDeleteBatch", MIAuthTasks.MIPDeleteBatch);
			_codeToValueDict.Add("MIPUnlockTxn", MIAuthTasks.MIPUnlockTxn);
			_codeToValueDict.Add("MIPLockBatch", MIAuthTasks.MIPLockBatch);
			_codeToValueDict.Add("MIPLockRun", MIAuthTasks.MIPLockRun);
			_codeToValueDict.Add("MIPUserOnly", MIAuthTasks.MIPUserOnly);
			_codeToValueDict.Add("MIS", MIAuthTasks.MIS);
			_codeToValueDict.Add("MIA", MIAuthTasks.MIA);
			_codeToValueDict.Add("ABAMaint", MIAuthTasks.ABAMaint);
			_codeToValueDict.Add("AccountDist", MIAuthTasks.AccountDist);
			_codeToValueDict.Add("AcctImport", MIAuthTasks.AcctImport);
			_codeToValueDict.Add("AccountMaint", MIAuthTasks.AccountMaint);
			_codeToValueDict.Add("ArchiveData", MIAuthTasks.ArchiveData);
			_codeToValueDict.Add("DocTemplates", MIAuthTasks.DocTemplates);
			_codeToValueDict.Add("HostRecordLayout", MIAuthTasks.HostRecordLayout);
			_codeToValueDict.Add("ImageStateSetup", MIAuthTasks.ImageStateSetup);
			_codeToValueDict.Add("ImportFileDef", MIAuthTasks.ImportFileDef);
			_codeToValueDict.Add("LicenseAdmin", MIAuthTasks.LicenseAdmin);
			_codeToValueDict.Add("LockUnlock", MIAuthTasks.LockUnlock);
			_codeToValueDict.Add("PurgeData", MIAuthTasks.PurgeData);
			_codeToValueDict.Add("RemoveBatch", MIAuthTasks.RemoveBatch);
			_codeToValueDict.Add("RemoveRun", MIAuthTasks.RemoveRun);
			_codeToValueDict.Add("RemoveStateRun", MIAuthTasks.RemoveStateRun);
			_codeToValueDict.Add("ReturnCodeDef", MIAuthTasks.ReturnCodeDef);
			_codeToValueDict.Add("SigCardAssign", MIAuthTasks.SigCardAssign);
			_codeToValueDict.Add("SortPatterns", MIAuthTasks.SortPatterns);
			_codeToValueDict.Add("UpdatePostDate", MIAuthTasks.UpdatePostDate);
			_codeToValueDict.Add("UserAdmin", MIAuthTasks.UserAdmin);
			_codeToValueDict.Add("LocAdmin", MIAuthTasks.LocAdmin);
			_codeToValueDict.Add("VBatchDev", MIAuthTasks.VBatchDev);
			_codeToValueDict.Add("RptV", MIAuthTasks.RptV);
			_codeToValueDict.Add("RptSet", MIAuthTasks.RptSet);
			_codeToValueDict.Add("DepMgr", MIAuthTasks.DepMgr);
			_codeToValueDict.Add("DepSet", MIAuthTasks.DepSet);
		}

		/// <summary>
		/// Returns null for an unknown code; a null code throws ArgumentNullException from the
		/// dictionary.
		/// </summary>
		public static string GetValue(string code)
		{
			if (_codeToValueDict.ContainsKey(code))
			{
				return _codeToValueDict[code];
			}
			return null;
		}

		#endregion
	}
}

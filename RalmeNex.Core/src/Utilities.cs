#region Using Directives

using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.IO;
using log4net;
using System.Configuration;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml;
using RalmeNex.GlobalResources;
using System.Data.Odbc;
using System.Security.Cryptography;

#endregion

namespace RalmeNex
{
	public static partial class Utilities
	{
		/// <summary>
		/// The kind of member access performed by <see cref="CallByName"/>.
		/// </summary>
		public enum CallType : int
		{
			Get = 0,
			Set = 1,
			Method = 2,
		}

		#region Formatting Methods

		/// <summary>
		/// Formats the string from object.
		/// </summary>
		/// <param name="format">The format.</param>
		/// <param name="o">The object.</param>
		/// <returns>The string</returns>
		public static string FormatStringFromObject(string format,
			object o)
		{
			// UniversalDateTime and DateTime take the format as a plain pattern such as
			// "yyyyMMdd"; every other value goes through string.Format, so the pattern is wrapped
			// as a composite item below.
			if (o is UniversalDateTime)
			{
				UniversalDateTime utc = (UniversalDateTime)o;
				return utc.ToString(format);
			}
			else if (o is DateTime)
			{
				DateTime dt = (DateTime)o;
				return dt.ToString(format);
			}
			else
			{
				// A braced format such as "{N2}" becomes "{0:N2}", and a bare pattern such as "N2"
				// becomes "{0:N2}". A format already starting with "{0:" is used as given.
				if (format.StartsWith("{") && format.EndsWith("}"))
				{
					if (!format.StartsWith("{0:"))
					{
						// Replace rewrites every "{" in the string, so a format holding more than
						// one braced item gets each turned into a reference to argument 0.
						format = format.Replace("{", "{0:");
					}
				}
				else
				{
					format = "{0:" + format + "}";
				}

				return string.Format(format, o);
			}
		}

		public static string FromBase64(this string base64)
		{
			byte[] bytes = Convert.FromBase64String(base64);
			return System.Text.Encoding.UTF8.GetString(bytes);
		}

		public static string ToBase64(this string value)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);

			return Convert.ToBase64String(bytes);
		}

		/// <summary>
		/// Builds and logs out the application version information.
		/// </summary>
		public static void LogProgramVersion()
		{
			AssemblyData data = new AssemblyData(Assembly.GetEntryAssembly().Location);

			_log.Info(data);
		}

		/// <summary>
		/// Gets the assembly name.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns></returns>
		public static string GetAssemblyName(this Assembly assembly)
		{
			string codeBase = Path.GetDirectoryName(new Uri(assembly.CodeBase).LocalPath);
			string aName = Path.GetFileNameWithoutExtension(assembly.CodeBase);

			Uri uri = new Uri(Path.Combine(codeBase, aName));
			return uri.LocalPath;
		}


		#endregion

		#region Validation

		/// <summary>
		/// Normalizes the name of the application. See <see cref="ApplicationInfoAttribute.FriendlyName"/> for more information.
		/// </summary>
		/// <param name="applicationName">Name of the application.</param>
		/// <returns>The noprmalized application name or the original application name if it does not start with a special flag character.</returns>
		public static string NormalizeApplicationName(string applicationName)
		{
			// Null and empty names come back unchanged, so Substring(0, 1) below always has a
			// character to read.
			if (string.IsNullOrEmpty(applicationName)) return applicationName;

			string flag = applicationName.Substring(0, 1);
			if (CommonValidation.SpecialChars.Contains(flag))
			{
				// Only the first character is dropped, so a name beginning with two flag
				// characters keeps the second one.
				return applicationName.Substring(1);
			}
			else return applicationName;
		}


		private static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(Utilities));

		/// <summary>
		/// Determines whether the specified file is a managed .Net assembly.
		/// </summary>
		/// <param name="fileName">Name of the file to determine whether it is a .Net Asssembly.</param>
		/// <returns><c>true</c> if  the specified file is a .Net Assembly; otherwise, <c>false</c>.</returns>
		public static bool IsManagedAssembly(string fileName)
		{
			#region Implementation

			// The stream is closed in finally on every path, including the early returns, so the
			// Close calls inside try run a second time there.
			FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
			try
			{
				BinaryReader binaryReader = new BinaryReader(fileStream);

				// Offset 0x3c of a PE file holds the file offset of the "PE\0\0" signature; the
				// COFF header fields read below follow it directly.
				fileStream.Position = 0x3c;
				uint peHeaderLocation = binaryReader.ReadUInt32();

				fileStream.Position = peHeaderLocation;
				uint signature = binaryReader.ReadUInt32();

				ushort machine = binaryReader.ReadUInt16();
				ushort numberOfSections = binaryReader.ReadUInt16();
				uint timeDateStamp = binaryReader.ReadUInt32();
				uint pointerToSymbolTable = binaryReader.ReadUInt32();
				uint numberOfSymbols = binaryReader.ReadUInt32();
				ushort sizeOfOptionalHeader = binaryReader.ReadUInt16();
				ushort characteristics = binaryReader.ReadUInt16();

				long locInFile = fileStream.Position;
				// The optional header magic tells PE32 (0x10b) from PE32+ (0x20b). The data
				// directories start 96 bytes into a PE32 optional header and 112 bytes into a
				// PE32+ one.
				ushort preamble = binaryReader.ReadUInt16();

				int offset = 96;

				if (preamble == 0x20b)
				{
					offset = 112;
				}

				fileStream.Position = locInFile;

				UInt32[] dataDirRva = new UInt32[16];
				UInt32[] dataDirSize = new UInt32[16];
				// Both conversions to UInt16 throw OverflowException when the position goes past
				// 65535; the catch below then reports the file as unmanaged.
				UInt16 filePos = Convert.ToUInt16(Convert.ToUInt16(fileStream.Position) + offset);
				fileStream.Position = filePos;

				for (int i = 0; i < 15; i++)
				{
					dataDirRva[i] = binaryReader.ReadUInt32();
					dataDirSize[i] = binaryReader.ReadUInt32();
				}

				// Data directory 14 is the CLI header. A zero RVA means the image carries no CLR
				// metadata, so it is native code.
				if (dataDirRva[14] == 0)
				{
					fileStream.Close();
					return false;
				}

				fileStream.Close();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				fileStream.Close();
			}
			#endregion
		}

		public static bool IsUniqueFlag(int i)
		{
			// True only for a positive power of two, i.e. exactly one bit set. For example 8 & 7
			// == 0 gives true, 6 & 5 == 4 gives false, and zero or negative input gives false.
			return (i > 0) && ((i & (i - 1)) == 0);
		}


		#endregion

		#region Byte[] Extensions

		#region FormatByteArray()
		/// <summary>
		/// Formats the byte array.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="separator">The separator.</param>
		/// <returns></returns>
		public static string FormatByteArray(byte[] bytes, string separator)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in bytes)
			{
				// Hex digits are not zero padded and a separator follows every byte, the last one
				// too. For example {0x0A, 0xFF} with "-" gives "a-ff-".
				sb.AppendFormat("{0:x}{1}", b, separator);
			}
			return sb.ToString();
		}
		#endregion

		#endregion

		#region Exception Handling
		/// <summary>
		/// Formats information from a <see cref="SqlException"/>.
		/// </summary>
		/// <param name="exception">The exception.</param>
		/// <returns></returns>
		public static string FormatSqlExceptionLog(SqlException exception)
		{
			StringBuilder sb = new StringBuilder();

			foreach (SqlError e in exception.Errors)
			{
				sb.AppendLine(string.Format("{0} ({1}) [{2}, {3}] - line: {4}{5}", 
					e.Message,
					e.Number,
					e.Class,
					e.State,
					e.LineNumber,
					string.IsNullOrEmpty(e.Procedure) ? string.Empty : string.Format(" in {0}", e.Procedure)));
			}
			return sb.ToString();

		}
		#endregion

		#region Misc

		#region FormatDaysOfWeek()
		/// <summary>
		/// Formats the name of the days of week into a string.
		/// </summary>
		/// <param name="days">The days.</param>
		/// <returns></returns>
		public static string FormatDaysOfWeek(DayOfWeek[] days)
		{
			StringBuilder sb = new StringBuilder();
			foreach (DayOfWeek d in days)
			{
				sb.AppendFormat("{0}{1}", sb.Length > 0 ? "," : string.Empty, d.ToString());
			}
			return sb.ToString();
		}
		#endregion

		/// <summary>
		/// Determines the full name of the file from the passed format and expression..
		/// </summary>
		/// <param name="outputFolder">The directory in which the file will be stored.</param>
		/// <param name="fileNameFormat">The file name format.</param>
		/// <param name="inputs">The inputs to replace tokens in the file name format.</param>
		/// <returns></returns>
		public static string DetermineFileName(string outputFolder,
			string fileNameFormat,
			object[] inputs)
		{
			// Tokens in the folder are expanded before the existence check, and the folder is
			// created when missing, so the returned path always has a directory to write into.
			outputFolder = RalmeNex.Text.ReplacementExpression.ProcessExpression(outputFolder, inputs);

			if (!Directory.Exists(outputFolder))
			{
				Directory.CreateDirectory(outputFolder);
			}

			string fileName = RalmeNex.Text.ReplacementExpression.ProcessExpression(fileNameFormat, inputs);

			return Path.Combine(outputFolder, fileName);
		}

		/// <summary>
		/// Resolves a relative path.
		/// </summary>
		/// <remarks>
		/// If the passed string is not a valid path the method will return null.
		/// A passed path that is rooted (e.g. fully qualified) is simply returned.
		/// A relative path is resolved relative to <see cref="Path.GetDirectoryName(string)"/>( <see cref="Assembly.GetExecutingAssembly()"/>)
		/// </remarks>
		/// <param name="path">The path.</param>
		/// <returns>The resolved path.</returns>
		public static string ResolveRelativePath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}
			else
			{
				if (Path.IsPathRooted(path))
				{
					return path;
				}
				else
				{
					// The folder comes from the CodeBase URI's local path. Combining it with the relative
					// path and reading Uri.LocalPath gives a normalized local file system path.
					string baseDir = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
					Uri uri = new Uri(Path.Combine(baseDir, path));
					return uri.LocalPath;
				}
			}
		}

		/// <summary>
		/// Gets the name of the host.
		/// </summary>
		/// <value>The name of the host.</value>
		public static string HostName
		{
			get { return System.Net.Dns.GetHostName(); }
		}

		private static System.Collections.Specialized.NameValueCollection _defaultProviderConfig = null;

		private static Dictionary<string, DbProviderFactory> _providerFactoryCache = null;

		private static object _providerCacheLock = new object();

		private static StringBuilder _providerFactoryList = new StringBuilder();

		/// <summary>
		/// Gets the default providre config.
		/// </summary>
		/// <value>The default providre config.</value>
		public static System.Collections.Specialized.NameValueCollection DefaultProviderConfig
		{
			get
			{
				// The defaults are built only once. Later changes to appSettings are not seen, and
				// two threads reaching this check together can both build the collection.
				if (_defaultProviderConfig == null)
				{
					_defaultProviderConfig
						= new System.Collections.Specialized.NameValueCollection();

					bool? configValue;
					configValue = GetConfigurationSettingBoolean("DoVirtualDeletes");
					if (configValue.HasValue) _defaultProviderConfig.Add("VirtualDeletes", configValue.Value.ToString());
					else _defaultProviderConfig.Add("VirtualDeletes", "false");
					configValue = GetConfigurationSettingBoolean("UseTransactions");
					if (configValue.HasValue) _defaultProviderConfig.Add("UseTransactions", configValue.Value.ToString());
					else _defaultProviderConfig.Add("UseTransactions", "false");
					if (GetSystemConfigurationMode() == SystemConfigurationMode.Xml)
					{
						string path = ConfigurationManager.AppSettings["XmlDataStorePath"];
						_defaultProviderConfig.Add("XmlDataStorePath", path);
					}

					uint? val = GetConfigurationSettingUInt32(RalmeNex.Providers.ProvidersCommon.Config_ItemAccumulationTrigger);
					if (val.HasValue)
					{
						// The collection is fresh at this point and the trigger key has not been
						// added, so this branch only matters if that key was added earlier in the
						// build.
						if (_defaultProviderConfig.HasKeys() && !IsNullOrEmpty(_defaultProviderConfig[RalmeNex.Providers.ProvidersCommon.Config_ItemAccumulationTrigger]))
						{
							_defaultProviderConfig[RalmeNex.Providers.ProvidersCommon.Config_ItemAccumulationTrigger] = val.Value.ToString();
						}
						else
						{
							_defaultProviderConfig.Add(RalmeNex.Providers.ProvidersCommon.Config_ItemAccumulationTrigger, val.Value.ToString());
						}
					}
					else
					{
						_defaultProviderConfig.Add(RalmeNex.Providers.ProvidersCommon.Config_ItemAccumulationTrigger, "0");
					}
				}

				// A copy is returned so callers cannot change the cached defaults.
				return new System.Collections.Specialized.NameValueCollection(_defaultProviderConfig);
			}
		}


		/// <summary>
		/// Merges the default provider configuration into the passed configuration. If the passed value contains no entries or is null
		/// the default provider config is returned.
		/// </summary>
		/// <remarks>
		///	This may return a new, separate collection. Use the return value and don't assume that the method directly alters a value stored in the config reference.
		/// </remarks>
		/// <param name="config">The configuration.</param>
		public static void MergeProviderConfiguration(ref System.Collections.Specialized.NameValueCollection config)
		{
			// Read once because each access to DefaultProviderConfig builds a new copy.
			System.Collections.Specialized.NameValueCollection defaultConfig = DefaultProviderConfig; // DefaultProviderConfig clones the _defaultProviderConfig, so we need to get this once to avoid creating many instances
			// A reference equal to the defaults is swapped for an empty collection, so the loop
			// below does not add keys into the collection it is reading.
			if (config == null || config == defaultConfig) config = new System.Collections.Specialized.NameValueCollection();

			bool exists = false;
			foreach (string key in defaultConfig.AllKeys)
			{
				exists = false;
				foreach (string curKey in config.AllKeys)
				{
					// Keys are matched ignoring case, so a caller's "virtualdeletes" stops the
					// default "VirtualDeletes" from being added; values the caller supplied always
					// win.
					if (curKey.Equals(key, StringComparison.InvariantCultureIgnoreCase))
					{
						exists = true;
						break;
					}
				}

				if (!exists)
				{
					config.Add(key, defaultConfig[key]);
				}
 			}
		}

		public static string FormulatePasswordValidationRegex(ushort minLength, ushort minLower, ushort minUpper, ushort minNumeric, ushort minSpecial)
		{
			string regex = string.Empty;

			// Each count is a lookahead, so the requirements can be met in any order. Doubled
			// braces survive string.Format as literal quantifiers: minLength 8 and minLower 1 give
			// "(?=.{8,})(?=(.*[a-z]){1,})...". The pattern has no anchors or consuming part, so it
			// only tests the conditions.
			regex = string.Format(
				@"(?=.{{{0},}})(?=(.*[a-z]){{{1},}})(?=(.*[A-Z]){{{2},}})(?=(.*[0-9]){{{3},}})(?=(.*\W){{{4},}})",
				minLength,
				minLower,
				minUpper,
				minNumeric,
				minSpecial);

			return regex;
		}

		/// <summary>
		/// Gets the system configuration mode.
		/// </summary>
		/// <remarks>
		/// This method now simply reads the ApplicationSettings:ConfigurationType element. If it is empty
		/// or not defined within the enum, Framework is assumed. This serves primarily to convert a ConfigurationType element
		/// into a <see cref="SystemConfigurationMode"/> enum value.
		/// </remarks>
		/// <returns>The system configuration mode.</returns>
		[Obsolete("All system mode decisions should now be based on the systemModes config section and be done by name!")]
		public static SystemConfigurationMode GetSystemConfigurationMode()
		{
			string configMode = ConfigurationManager.AppSettings["ConfigurationType"];
			if (string.IsNullOrEmpty(configMode))
			{
				return SystemConfigurationMode.Framework;
			}
			else
			{
				// Enum.IsDefined is case-sensitive, so "xml" falls back to Framework when the
				// member is named Xml.
				if (Enum.IsDefined(typeof(SystemConfigurationMode), configMode))
				{
					return (SystemConfigurationMode)Enum.Parse(typeof(SystemConfigurationMode), configMode);
				}
				else
				{
					return SystemConfigurationMode.Framework;
				}
			}
		}

		/// <summary>
		/// Gets the already parsed value of the configuration setting of the specified name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The boolean value if not null; otherwise null.</returns>
		public static bool? GetConfigurationSettingBoolean(string name)
		{
			bool? value = null;
			string configEntry = ConfigurationManager.AppSettings[name];
			// A missing or empty setting gives null; text that is present but not a boolean throws
			// rather than being read as false.
			if (!string.IsNullOrEmpty(configEntry))
			{
				bool val;
				if (bool.TryParse(configEntry, out val))
				{
					value = val;
				}
				else
				{
					throw new ConfigurationErrorsException(string.Format(CommonErrors.ERR_CONFIG_PARAM_INVALID, name, configEntry));
				}
			}
			return value;
		}

		/// <summary>
		/// Gets the already parsed value of the configuration setting of the specified name.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <returns>The <see cref="System.UInt32 "/> value if not null; otherwise null.</returns>
		public static uint? GetConfigurationSettingUInt32(string name)
		{
			uint? value = null;
			string configEntry = ConfigurationManager.AppSettings[name];
			// A negative or non-numeric value throws ConfigurationErrorsException instead of
			// returning null.
			if (!string.IsNullOrEmpty(configEntry))
			{
				uint val;
				if (uint.TryParse(configEntry, out val))
				{
					value = val;
				}
				else
				{
					throw new ConfigurationErrorsException(string.Format(CommonErrors.ERR_CONFIG_PARAM_INVALID, name, configEntry));
				}
			}
			return value;
		}

		/// <summary>
		/// Formats a string value for use in a file name, by replacing all invalid file name characters with the specified character.
		/// </summary>
		/// <param name="value">The value to be formatted.</param>
		/// <param name="replacement">The character used to replace all invalid characters.</param>
		/// <returns></returns>
		/// <remarks>If no replacement character is specified, the invalid character is removed from the string (and file name).</remarks>
		public static string FormatForFileName(string value, char replacement)
		{
			string retVal = value;
			// The null character means "no replacement": invalid characters are removed instead of
			// replaced.
			if (replacement == default(char))
			{
				// Replacment char not specified so simply remove invalid chars
				int pos = 0;
				foreach (char c in value)
				{
					bool removed = false;
					foreach (char invalidPathChar in Path.GetInvalidFileNameChars())
					{
						if (c == invalidPathChar)
						{
							// pos tracks the index in the shrinking retVal and moves on only when
							// nothing was removed, so the two strings stay aligned. For example
							// "a:b" loses ':' at pos 1 and 'b' is then found at pos 1.
							retVal = retVal.Remove(pos, 1);
							removed = true;
						}
					}
					if (!removed) pos++;
				}
			}
			else
			{
				foreach (char invalidPathChar in Path.GetInvalidFileNameChars())
				{
					retVal = retVal.Replace(invalidPathChar, replacement);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Formats a string value for use in a file name, by replacing all invalid file name characters with the specified character.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="replacement">The replacement.</param>
		/// <param name="removedups">If set to <c>true</c>, remove duplicate occurances of the given replacement character.</param>
		/// <returns></returns>
		/// <remarks>If no replacement character is specified, the invalid character is removed from the string (and file name).</remarks>
		public static string FormatForFileName(string value, char replacement, bool removedups)
		{
			string retVal = FormatForFileName(value, replacement);

			if (removedups)
			{
				string[] split = { replacement.ToString() };
				// Splitting with RemoveEmptyEntries and joining again folds runs of the
				// replacement character and also drops leading and trailing ones. For example
				// "_a__b_" becomes "a_b".
				retVal = string.Join(replacement.ToString(), retVal.Split(split, StringSplitOptions.RemoveEmptyEntries));
			}

			return retVal;
		}

		/// <summary>
		/// Formats a string value for potentially missing a decimal point, assuming implied decimal point.
		/// </summary>
		/// <param name="value">The value to be formatted.</param>
		/// <returns></returns>
		public static string FormatForMissingDecimalPoint(string value)
		{
			return FormatForMissingDecimalPoint(value, true);
		}

		/// <summary>
		/// Formats a string value for potentially missing a decimal point, following specified decimal point rule.
		/// </summary>
		/// <param name="value">The value to be be formatted.</param>
		/// <param name="impliedDecimalPoint">If specified, assumes an implied decimal point (2 decimal places assumed).</param>
		/// <returns></returns>
		/// <remarks>If no implied decimal point rule is specified, missing decimals and decimal points will simply be filled in with 2 zeros.</remarks>
		public static string FormatForMissingDecimalPoint(string value, bool impliedDecimalPoint)
		{
			string retVal = value;
			if (!IsNullOrEmpty(value))
			{
				// Keeps only digits, '-', '?', '+' and '.'; inside a character class these symbols
				// are literal, so '?' and '+' pass through too.
				value = Regex.Replace(value, @"[^-?\d+\.]", "");
				int decPos = -1;
				if ((decPos = value.IndexOf(".")) < 0)
				{
					// There is no decimal point
					if (impliedDecimalPoint)
					{
						// The value is 100 times what's shown (we'll assume an implied decimal place)
						if (value.Length > 2)
							retVal = string.Format("{0}.{1}", value.Substring(0, value.Length - 2), value.Substring(value.Length - 2));
						else
							retVal = string.Format(".{0}", value.PadLeft(2, '0'));
					}
					else
					{
						// Without an implied point the digits are the whole part: "00125" gives
						// "125.00". All-zero input gives ".00".
						retVal = string.Format("{0}.00", value.TrimStart('0'));
					}
				}
				else
				{
					// There is a decimal point
					int nextDecPos = value.IndexOf(".", decPos + 1) - decPos;
					if (nextDecPos < 3)
					{
						// Remove the second decimal point
						string left = value.Substring(0, decPos + 1);
						string right = value.Substring(decPos + 1, value.Length - decPos - 1);
						value = left + right.Replace(".", "");
					}
					if (decPos == 0)
					{
						// value starts with the decimal point
						if (value.Length < 3)
						{
							// A value starting with a point gets a leading zero and is cut or
							// padded to two decimals: ".5" gives "0.50", ".123" gives "0.12".
							retVal = string.Format("0{0}", value.PadRight(3, '0'));
						}
						else
						{
							retVal = string.Format("0{0}", value.Substring(0, decPos + 3));
						}
					}
					else
					{
						// value does not start with dec point
						int numFractionalDigits = value.Length - decPos;
						if (numFractionalDigits < 3)
						{
							retVal = value.PadRight(decPos + 3, '0');
						}
						else
						{
							retVal = value.Substring(0, decPos + 3);
						}
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Builds an IID string based off a run number, batch number and sequence number.
		/// </summary>
		/// <param name="runNumber">The run number.</param>
		/// <param name="batchNumber">The batch number.</param>
		/// <param name="sequenceNumber">The sequence number.</param>
		/// <returns>The constructed IID.</returns>
		public static string BuildIID(int runNumber, int batchNumber, int sequenceNumber)
		{
			// The run number has no padding and the batch and sequence are padded to 4 and 5
			// digits. For example 7, 12, 345 gives "7001200345". Larger values widen their part,
			// so the pieces can no longer be split by position.
			return String.Format("{0}{1:D4}{2:D5}", runNumber, batchNumber, sequenceNumber);
		}

		/// <summary>
		/// Coerces a string value into a strictly numerical string value.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns></returns>
		public static string CoerceToNumericalString(string input)
		{
			if (input == null) input = string.Empty;
			return Regex.Replace(input, @"[^0-9]", string.Empty);
		}

		/// <summary>
		/// Gets the database connection from the corresponding connection settings.
		/// </summary>
		/// <param name="connectionSettings">The connection settings.</param>
		/// <returns>The <see cref="DbConnection"/> object.</returns>
		public static DbConnection GetConnection(ConnectionStringSettings connectionSettings)
		{
			if (connectionSettings == null)
			{
				throw new ArgumentNullException("connectSettings");
			}
			if (string.IsNullOrEmpty(connectionSettings.ConnectionString)
				|| string.IsNullOrEmpty(connectionSettings.ConnectionString.Trim()))
			{
				throw new ConfigurationErrorsException(String.Format(CommonErrors.ERR_CONFIG_CONNSTR_NOTSET, connectionSettings.Name));
			}

			DbProviderFactory providerFactory = null;
			DbConnection connection = null;
			// Checked before the lock so the common case takes no lock. Inside, only null is
			// checked, so a cache that was built empty is never rebuilt.
			if (_providerFactoryCache == null || _providerFactoryCache.Count == 0)
			{
				lock (_providerCacheLock)
				{
					if (_providerFactoryCache == null)
					{
						Dictionary<string, DbProviderFactory> cache = new Dictionary<string, DbProviderFactory>();

						DbProviderFactory factory = null;
						DataTable dt = DbProviderFactories.GetFactoryClasses();
						if (dt.Rows.Count > 0)
						{
							foreach (DataRow row in dt.Rows)
							{
								factory
									= null;

								try
								{
									factory
										= DbProviderFactories.GetFactory(row);
								}
								catch (Exception fex)
								{
									_log.WarnFormat("Unable to load DbProviderFactory for [{0} ({1}): {2}]: {3}",
										row[0], row[2], row[1], fex);
								}

								if (factory != null)
								{
									if (_log.IsDebugEnabled)
									{
										_log.DebugFormat("Adding provider factory to cache: {0} - {1}",
											row["InvariantName"].ToString(),
											factory.GetType().Name);
									}

									// Dictionary.Add throws when two rows share an InvariantName.
									cache.Add(row["InvariantName"].ToString(), factory);

									if (_providerFactoryList.Length > 0)
										_providerFactoryList.Append("; ");

									_providerFactoryList.AppendFormat("{0} ({1}): {2}",
										row[0],
										row[2],
										row[1]);
								}
							}
						}
						else
						{
							_log.Error("DbFactories.GetFactoryClasses() returned zero (0) rows!");
						}

						_providerFactoryCache = cache;
					}
				}
			}

			// The provider name is matched exactly, case included. An unknown name throws with the
			// list of loaded providers, to make the configuration error easier to find.
			if (_providerFactoryCache.ContainsKey(connectionSettings.ProviderName))
			{
				providerFactory = _providerFactoryCache[connectionSettings.ProviderName];

				if (providerFactory == null)
				{
					throw new ConfigurationErrorsException(String.Format(CommonErrors.ERR_CONNECTION_STRING_NO_PROVIDER,
						connectionSettings.Name,
						_providerFactoryList.ToString()));
				}

				connection = providerFactory.CreateConnection();
				// The connection comes back unopened; the caller owns it and must open and dispose
				// it.
				connection.ConnectionString = connectionSettings.ConnectionString;
			}
			else
			{
				throw new ConfigurationErrorsException(String.Format(CommonErrors.ERR_CONNECTION_STRING_NO_PROVIDER,
					connectionSettings.Name,
					_providerFactoryList.ToString()));
			}

			return connection;
		}

		/// <summary>
		/// Casts the <see cref="DBNull"/> value to the default value.
		/// </summary>
		/// <typeparam name="T">The type of the value to be returned if not null.</typeparam>
		/// <param name="value">The value.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>
		///	The value or, if of type <see cref="Type"/> cast to the specified type (T). If the value is not of type
		///	<see cref="Type"/> the <paramref name="defaultValue"/> is returned.
		/// </returns>
		public static T CastDBNullTo<T>(object value, T defaultValue)
		{
			try
			{
				if (value == null)
				{
					// Null gives default(T), not defaultValue; only DBNull.Value gives
					// defaultValue.
					return default(T);
				}

				// The value is unboxed or cast with no conversion, so an int column read as long
				// throws InvalidCastException, which is wrapped below with both type names.
				return (value != null && value != System.DBNull.Value) ? (T)value : defaultValue;
			}
			catch (InvalidCastException invalidEx)
			{
				throw new InvalidCastException(string.Format(Resources.ERR_TYPECONVERSION_CASTFAILED,
					value.GetType().FullName,
					typeof(T).FullName),
					invalidEx);
			}
		}

		/// <summary>
		/// Simple Microsoft Visual Basic 'CallByName' like method for calling methods.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="methodName">Name of the method.</param>
		/// <param name="callType">Whether this is a getter or a setter or a generic method call.</param>
		/// <param name="args">The args.</param>
		/// <returns>The return value object or argnulloex if target was null.</returns>
		/// <exception cref="ArgumentNullException">The target parameter was null.</exception>
		/// <exception cref="ArgumentException">The specified parameters don't appear to match a public method on the specified method.</exception>
		public static object CallByName(object target,
			string methodName,
			CallType callType,
			params object[] args)
		{

			if (target == null) throw new ArgumentNullException("target");

			switch (callType)
			{
				case CallType.Get:
					// A name that does not exist gives a null PropertyInfo, and the call then
					// throws NullReferenceException instead of ArgumentException.
					PropertyInfo pi = target.GetType().GetProperty(methodName);
					return pi.GetValue(target, args);
				case CallType.Set:
					PropertyInfo psi = target.GetType().GetProperty(methodName);
					// Only args[0] is used, so the property must not be indexed and at least one
					// argument is required.
					psi.SetValue(target, args[0], null);
					return null;
				case CallType.Method:
					// GetMethod by name alone throws AmbiguousMatchException when the method is
					// overloaded.
					MethodInfo mi = target.GetType().GetMethod(methodName);
					return mi.Invoke(target, args);
			}
			return null;
		}

		/// <summary>
		/// Determines if the type has the specified publically accessible member.
		/// </summary>
		/// <param name="targetType"></param>
		/// <param name="memberName"></param>
		/// <param name="requireSetter">If set to true, the method will only return true if it is both a public and has a setter. This has no meaning for field members.</param>
		/// <returns></returns>
		public static bool TypeHasMember(Type targetType,
			string memberName,
			bool requireSetter)
		{
			MemberInfo[] memberInfo = targetType.GetMembers(BindingFlags.Public | BindingFlags.Instance);

			// The accessor name is compared too, so either the property itself or its get_ (or
			// set_ when a setter is required) method counts as a match.
			string setterName = String.Format("get_{0}", memberName);

			if (requireSetter) setterName = String.Format("set_{0}", memberName);

			foreach (MemberInfo mi in memberInfo)
			{
				// When requireSetter is set, a property matches only through its set_ accessor, so
				// a property with no setter does not pass.
				if (mi.Name == memberName && (!requireSetter || mi.MemberType != MemberTypes.Property)) return true;
				if (mi.Name == setterName) return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the assembly based on the passed URI.
		/// </summary>
		/// <param name="uri">The URI.</param>
		/// <returns></returns>
		/// <remarks>
		///	URIs that point to an assembly contain res://, preceding the assembly name.
		///	For example:
		///	<code>
		///		res://Jaguar.Common.Printing, Version=2.2.1.0, Culture=neutral, PublicKeyToken=dbf8ce6c47fe47f0
		///	</code>
		/// </remarks>
		private static Assembly getAssembly(string uri)
		{
			Assembly assembly = null;
			if (!IsNullOrEmpty(uri) && uri.ToLower().Contains("res://"))
			{
				int startPos = uri.IndexOf("res://",
					StringComparison.InvariantCultureIgnoreCase);
				if (uri.Length > startPos + "res://".Length)
				{
					AssemblyName assemblyName = new AssemblyName(uri.Substring(
						startPos + "res://".Length,
						uri.Length - startPos - "res://".Length));
					assembly = Assembly.Load(assemblyName);
				}
			}

			return assembly;
		}

		/// <summary>
		/// Sends the email with the passed source, target, subject and body.
		/// </summary>
		/// <param name="from">Source.</param>
		/// <param name="to">Target.</param>
		/// <param name="subject">Subject.</param>
		/// <param name="body">Body.</param>
		/// <remarks>
		/// Throws an exception if there is any error. Replaced with version accepting string arrays for both to and from.
		/// </remarks>
		public static void SendEmail(string from, string to, string subject, string body)
		{
			MailMessage message = new MailMessage(from, to);
			message.Subject = subject;
			message.Body = body;

			SendEmail(message);
		}

		/// <summary>
		/// Sends the email.
		/// </summary>
		/// <param name="msg"></param>
		public static void SendEmail(MailMessage msg)
		{
			msg.BodyEncoding = System.Text.Encoding.UTF8;
			msg.SubjectEncoding = System.Text.Encoding.UTF8;

			SmtpClient smtp = new SmtpClient();
			string useTLS = System.Configuration.ConfigurationManager.AppSettings["UseTLSForEmail"];
			bool result = false;
			// A missing or unreadable UseTLSForEmail setting leaves TLS off. The SMTP host and
			// credentials come from the system.net mailSettings configuration.
			if (!string.IsNullOrEmpty(useTLS))
				bool.TryParse(useTLS, out result);
			smtp.EnableSsl = result;
			// The SmtpClient is never disposed, and sending throws on any failure.
			smtp.Send(msg);
		}

		/// <summary>
		/// Sends a messaging message by email from the sender to every recipient, with the
		/// message's attachment files.
		/// </summary>
		public static void SendEmail(Messaging.Message message, Messaging.MessagingAddress sender, IEnumerable<Messaging.MessagingAddress> recipients)
		{
			using (MailMessage msg = new MailMessage())
			{
				msg.From = new MailAddress(sender.Address, sender.Name);
				foreach (Messaging.MessagingAddress recipient in recipients)
					msg.To.Add(new MailAddress(recipient.Address, recipient.Name));
				msg.Subject = message.Subject;
				msg.Body = message.Body;
				foreach (string file in message.AttachmentNames)
					msg.Attachments.Add(new Attachment(file));
				SendEmail(msg);
			}
		}


		/// <summary>
		/// Generic helper to test for empty strings.
		/// </summary>
		/// <param name="value">String value.</param>
		/// <returns></returns>
		public static bool IsNullOrEmpty(string value)
		{
			// Whitespace-only strings count as empty here, unlike string.IsNullOrEmpty.
			return (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(value.Trim()));
		}

		/// <summary>
		/// Gets the left <paramref name="numChars"/> characters from the input string.
		/// </summary>
		/// <param name="input">The input string.</param>
		/// <param name="numChars">The number of characters on the left to include.</param>
		/// <returns>A string value with <paramref name="numChars"/> or fewer characters.</returns>
		public static string StringLeft(string input, int numChars)
		{
			if (IsNullOrEmpty(input)) return input;
			else if (input.Length <= numChars) return input;
			else return input.Substring(0, numChars);
		}

		/// <summary>
		/// Gets the right <paramref name="numChars"/> characters from the input string.
		/// </summary>
		/// <param name="input">The input string.</param>
		/// <param name="numChars">The number of characters on the right to include.</param>
		/// <returns>A string value with <paramref name="numChars"/> or fewer characters.</returns>
		public static string StringRight(string input, int numChars)
		{
			if (IsNullOrEmpty(input)) return input;
			else if (input.Length <= numChars) return input;
			else return input.Substring(input.Length - numChars, numChars);
		}

		/// <summary>
		/// Converts an <see cref="IEnumerable"/> type collection of strings to a comma separated string.
		/// </summary>
		/// <param name="list">The collection.</param>
		/// <returns>
		///	A comma separate string of the items in the list, or an empty string if the passed value was null or contained no entries.
		/// </returns>
		public static string CommaSeparatedString(IEnumerable list)
		{
			StringBuilder sb = new StringBuilder();
			if (list != null)
			{
				foreach (object s in list)
				{
					sb.AppendFormat("{0}{1}", (sb.Length > 0 ? "," : ""), s.ToString());
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Sets the MICR LE (Leading Edge) and TE (Trailing Edge) attributes.
		/// </summary>
		/// <param name="micr">The MICR.</param>
		/// <returns>The updated MICR value.</returns>
		public static string SetMICRLeadingEdgeTrailingEdge(string micr)
		{
			string retVal = micr;
			if (!IsNullOrEmpty(micr))
			{
				string testVal = micr.Trim();
				// The checks use the trimmed value but the marks are added to the untrimmed one,
				// so surrounding spaces stay inside the LE...TE marks.
				if (!testVal.StartsWith("LE"))
				{
					// We want to ensure leading-edge mark
					retVal = string.Format("LE{0}", retVal);
				}
				if (!testVal.EndsWith("TE"))
				{
					// We want to ensure trailing-edge mark
					retVal = string.Format("{0}TE", retVal);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Sets the MICR in TOAD format.
		/// </summary>
		/// <param name="micr">The MICR.</param>
		/// <returns></returns>
		public static string SetMICRTOADFormat(string micr)
		{
			if (IsNullOrEmpty(micr))
			{
				throw new ArgumentNullException(nameof(micr));
			}
			if (micr.StartsWith("le", StringComparison.InvariantCultureIgnoreCase))
			{
				micr = micr.Remove(0, 2);
			}
			if (micr.EndsWith("te", StringComparison.InvariantCultureIgnoreCase))
			{
				micr = micr.Remove(micr.Length - 2, 2);
			}
			// The replacements are case-sensitive and happen one after another, so later steps
			// only see characters that earlier ones did not create.
			micr = micr.Replace('d', 'T');
			micr = micr.Replace('c', 'O');
			micr = micr.Replace('b', 'A');
			micr = micr.Replace('-', 'D');
			return micr;
		}

		/// <summary>
		/// Converts a string in CheckPlus MICR format into TOAD MICR format.
		/// </summary>
		/// <param name="micr">The MICR - CheckPlus format</param>
		/// <returns>The TOAD MICR format</returns>
		/// <remarks>
		///	'd' = '-'
		///	'a' = 'd'
		///	Case insensitive.
		/// </remarks>
		public static string SetMICRFormatFromCheckPlus(string micr)
		{
			if (IsNullOrEmpty(micr))
			{
				return micr;
			}
			else
			{
				// Lowercased first so both replacements ignore case. The order matters: 'd' turns
				// into '-' before 'a' turns into 'd', so the new 'd' characters are not changed
				// again.
				micr = micr.ToLower();
				micr = micr.Replace('d', '-');
				micr = micr.Replace('a', 'd');
				return micr;
			}
		}

		/// <summary>
		/// Gets the printed assembly version.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="includeSubDirs">if set to <c>true</c> [include sub directories].</param>
		/// <returns></returns>
		public static List<AssemblyData> GetAssemblyVersions(string path,
			bool includeSubDirs)
		{
			List<AssemblyData> versions = new List<AssemblyData>();

			if (Directory.Exists(path))
			{
				AssemblyName asmName = null;
				FileVersionInfo fi = null;
				DirectoryInfo di = new DirectoryInfo(path);
				FileInfo[] fis = di.GetFiles("*.dll",
					(includeSubDirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
				foreach (FileInfo fileInfo in fis)
				{
					try
					{
						fi = FileVersionInfo.GetVersionInfo(fileInfo.FullName);
						asmName = AssemblyName.GetAssemblyName(fileInfo.FullName);

						versions.Add(new AssemblyData(
							fileInfo.Name,
							fileInfo.LastWriteTime,
							asmName.Version,
							fileInfo.Length,
							fi));
					}
					catch (Exception)
					{
						versions.Add(new AssemblyData(
							fileInfo.Name,
							fileInfo.LastWriteTime,
							null,
							fileInfo.Length,
							fi));
					}
					// Reset so a failure on the next file cannot reuse this file's version info.
					asmName = null;
					fi = null;
				}
			}

			return versions;
		}

		/// <summary>
		/// Searches for an assembly that matches the specified filter.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="includeSubdirectories">if set to <c>true</c> [include subdirectories].</param>
		/// <param name="matches">The matches.</param>
		/// <param name="match">The match.</param>
		public static void SearchAssemblies(string path,
			bool includeSubdirectories,
			List<Assembly> matches,
			Predicate<Assembly> match)
		{
			DirectoryInfo di = new DirectoryInfo(path);
			if (di.Exists)
			{
				SearchOption so = SearchOption.TopDirectoryOnly;
				if (includeSubdirectories)
					so = SearchOption.AllDirectories;

				List<FileInfo> files = new List<FileInfo>();
				files.AddRange(di.GetFiles("*.dll", so));
				files.AddRange(di.GetFiles("*.exe", so));
				foreach (FileInfo fi in files)
				{
					// Any path holding "CheckPlus" is skipped before loading.
					if (!fi.FullName.Contains("CheckPlus"))
					{
						Assembly ass = GetAssembly(fi.FullName);
						if (ass != null && match(ass))
						{
							// If no list was specified, we are only looking for the existance of an assembly
							if (matches == null || !matches.Exists(delegate (Assembly a)
							{
								return ass.Location.Equals(a.Location, StringComparison.OrdinalIgnoreCase);
							}))
							{
								if (matches != null) matches.Add(ass);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// This method replaces <see cref="Assembly.GetAssembly(Type)">Assembly.GetAssembly(Type)</see>
		/// because that method alone will not look in the assembly's directory, which typically won't reside
		/// within the GAC.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns></returns>
		public static Assembly GetAssembly(string fileName)
		{
			Assembly retVal = null;
			try
			{
				if (File.Exists(fileName))
				{
					if (IsManagedAssembly(fileName))
					{
						// LoadFile does not resolve dependencies from the file's folder and can
						// load the same identity again from another path.
						retVal = Assembly.LoadFile(fileName);
					}
					else
					{
						_log.WarnFormat("Detected a file that was not a managed assembly: {0}.", fileName);
					}
				}
				else
				{
					_log.WarnFormat("File not found: {0}.", fileName);
				}
			}
			catch (Exception e)
			{
				_log.Error("Unable to load assembly.", e);
			}
			return retVal;
		}

		/// <summary>
		/// Gets the resource value.
		/// </summary>
		/// <param name="resourceType">Type of the resource.</param>
		/// <param name="resourceKey">The resource key of the embedded resource (good!).</param>
		/// <returns>The string value of the resource.</returns>
		/// <exception cref="InvalidOperationException">Thrown if the type does not have a property with the specified name, or if the type does have the specified resource.</exception>
		/// <remarks>
		///	You might have a Foreign Language type, and a parameter on a web page that
		///	specifies what resource string is to be used by a regular expression validator,
		///	namely, the asp type ErrorMessage field.
		/// 
		/// <code>
		///	&lt;asp:RegularExpressionValidator ID="regEx"
		///		ErrorMessage="&lt;%= RalmeNex.Utilities.GetResourceValue(typeof(CommonResources), &quot;ERR_INVALID_EMAIL_MSG&quot;) %&gt;"/&gt;
		/// </code>
		/// Typically, you'd either have the string hard-coded there, or you'd have
		/// some custom validator for the validation type, but you don't because you
		/// need to get thd foreign language value from the resource.
		/// </remarks>
		public static string GetResourceValue(Type resourceType,
			string resourceKey)
		{
			string retVal = string.Empty;
			if (resourceType != null && resourceKey != null)
			{
				// NonPublic is included because generated resource classes expose their strings
				// through internal static properties.
				PropertyInfo pi = resourceType.GetProperty(resourceKey,
					BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (pi == null)
				{
					throw new InvalidOperationException(
						string.Format("Type [{0}] does not have property [{1}].",
						resourceType,
						resourceKey));
				}
				if (pi.PropertyType != typeof(string))
				{
					throw new InvalidOperationException(string.Format(
						"The [{1}] of [{0}] is not a string.",
						resourceType,
						resourceKey));
				}

				retVal = pi.GetValue(null, null) as string;
			}
			return retVal;
		}

		/// <summary>
		/// Wraps the given SQL string with deadlock retry logic.
		/// </summary>
		/// <param name="command">The command to wrap.</param>
		/// <param name="debugRetries">If set to true, the number of retries will be returned as the first column.</param>
		/// <returns></returns>
		public static StringBuilder WrapWithDeadlockRetry(string command, bool debugRetries)
		{
			StringBuilder retVal = new StringBuilder();
			// The begin part opens a transaction and TRY block, and the end part commits or
			// retries, so the command must not commit or roll back the transaction itself.
			retVal.AppendLine(BuildDeadlockRetryBegin());
			retVal.AppendLine(command);
			retVal.AppendLine(BuildDeadlockRetryEnd(debugRetries));
			return retVal;
		}

		/// <summary>
		/// Build the closing part of a SQL script to be wrapped with deadlock retry.
		/// </summary>
		/// <param name="debugRetries">If set to true, debugging information will be output (RetryCounter). Should be default false for production use!</param>
		/// <returns></returns>
		public static string BuildDeadlockRetryEnd(bool debugRetries)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(" ");
			sb.AppendLine("COMMIT TRANSACTION ");
			sb.AppendLine("END TRY ");
			sb.AppendLine("BEGIN CATCH ");
			sb.AppendLine("IF @@TRANCOUNT > 0 ");
			sb.AppendLine("ROLLBACK TRANSACTION ");
			sb.AppendLine("DECLARE @DoRetry bit; ");
			sb.AppendLine("DECLARE @ErrorMessage varchar(500); ");
			sb.AppendLine("SET @DoRetry = 0; ");
			sb.AppendLine("SET @ErrorMessage = ERROR_MESSAGE() ");
			// Only error 1205 (deadlock victim) is retried. Other errors are raised again at
			// severity 18 after the rollback.
			sb.AppendLine("IF ERROR_NUMBER() = 1205 ");
			sb.AppendLine("BEGIN ");
			sb.AppendLine("SET @DoRetry = 1; ");
			sb.AppendLine("END ");
			sb.AppendLine("IF @DoRetry = 1 ");
			sb.AppendLine("BEGIN ");
			sb.AppendLine("SET @RetryCounter = @RetryCounter + 1; ");
			// The counter starts at 1, so the batch runs at most four times: the first run plus
			// three retries 50 ms apart.
			sb.AppendLine("IF (@RetryCounter > 3) ");
			sb.AppendLine("BEGIN ");
			sb.AppendLine("RAISERROR(@ErrorMessage, 18, 1); ");
			sb.AppendLine("END ");
			sb.AppendLine("ELSE ");
			sb.AppendLine("BEGIN ");
			sb.AppendLine("WAITFOR DELAY '00:00:00.05' ");
			sb.AppendLine("GOTO RETRY ");
			sb.AppendLine("END ");
			sb.AppendLine("END ");
			sb.AppendLine("ELSE ");
			sb.AppendLine("BEGIN ");
			sb.AppendLine("RAISERROR(@ErrorMessage, 18, 1); ");
			sb.AppendLine("END ");
			sb.AppendLine("END CATCH ");
			// The counter counts runs, so subtracting 1 reports retries; 0 means the first run
			// succeeded.
			if (debugRetries) sb.AppendLine("SELECT @RetryCounter - 1 as Retries;");
			return sb.ToString();
		}

		/// <summary>
		/// Builds the beginning part of a SQL script to be wrapped with deadlock retry. Attaches to command using SqlCommand.CommandText or StringBuilder.Insert(0, ...).
		/// </summary>
		/// <returns></returns>
		public static string BuildDeadlockRetryBegin()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("DECLARE @RetryCounter int; ");
			sb.AppendLine("SET @RetryCounter = 1; ");
			// GOTO RETRY jumps back here and begins a new transaction, so the wrapped command must
			// be safe to run again from the start.
			sb.AppendLine("RETRY: ");
			sb.AppendLine("BEGIN TRANSACTION ");
			sb.AppendLine("BEGIN TRY ");
			sb.AppendLine("SET NOCOUNT ON ");
			return sb.ToString();
		}

		/// <summary>
		/// Builds the application lock statement to acquire a critical section semaphore.
		/// </summary>
		/// <param name="lockName">Name of the lock.</param>
		/// <returns></returns>
		public static string BuildAppLockStatementAcquire(string lockName)
		{
			// Single quotes are doubled so the name stays one T-SQL string literal.
			string escapedLockName = lockName == null ? null : lockName.Replace("'", "''");
			return string.Format(@"declare @retlock int;
                               declare @errMsg varchar(500);
                                --obtain application lock (critical section)
                                exec @retlock = sp_getapplock @Resource = '{0}', @LockMode = 'exclusive';
                                if @retlock < 0 
                                    begin
                                        set @errMsg = case @retlock
                                                            when -1 then 'Applock request timed out.'
                                                            when -2 then 'Applock request canceled.'
                                                            when -3 then 'Applock involved in deadlock'
                                                            else 'Parameter validation or other call error.'
                                                        end
                                        raiserror (@errMsg,18,0)
                                    end", escapedLockName);
		}

		/// <summary>
		/// Builds the application lock statement to release a critical section semaphore.
		/// </summary>
		/// <param name="lockName">Name of the lock.</param>
		/// <returns></returns>
		public static string BuildAppLockStatementRelease(string lockName)
		{
			string escapedLockName = lockName == null ? null : lockName.Replace("'", "''");
			return string.Format(@"--release application lock (critical section)
                                exec @retlock = sp_releaseapplock @Resource = '{0}';", escapedLockName);
		}

		/// <summary>
		/// Gets the forms authentication <see cref="System.Web.Configuration.AuthenticationSection"/> forms authentication cookie timeout.
		/// If the cookie timeout is not specified in the web.config, the default timeout (1 hour) is returned.
		/// </summary>
		/// <param name="defaultTimeOut">The default time out.</param>
		/// <returns></returns>
		/// <remarks>
		/// In the web.config file, the following setting needs to be specified:
		/// <code>
		///	&lt;configuration&gt;
		///		&lt;system.web&gt;
		///			&lt;authentication&gt;
		///				&lt;forms timeout="0.25"&gt;&lt;/forms&gt;
		///			&lt;/authentication&gt;
		///		&lt;/system.web&gt;
		///	&lt;/configuration&gt;
		/// </code>
		/// Where <code>timeout</code> is the number of hours the cookie is valid.
		/// </remarks>
		public static double GetCookieTimeout(double defaultTimeOut)
		{
			double timeOut = defaultTimeOut;
			System.Web.Configuration.AuthenticationSection webAuthSection
				= ConfigurationManager.GetSection("system.web/authentication")
				as System.Web.Configuration.AuthenticationSection;

			if (webAuthSection != null)
			{
				// Gives the configured forms timeout, or its built-in default, whenever the
				// section exists; defaultTimeOut is used only when it is missing.
				timeOut = webAuthSection.Forms.Timeout.TotalHours;
			}

			return timeOut;
		}

		/// <summary>
		/// Checkers if the passed value as an int has only one bit set.
		/// </summary>
		/// <param name="val">The value.</param>
		/// <returns>true if at least bit is set and no other bits are set; otherwise false.</returns>
		public static bool ValueHasOnlyOneBitSet(int val)
		{
			return (val > 0 && (val & (val - 1)) == 0);
		}

		public static bool IsSubClassOfGeneric(this Type child, Type parent)
		{
			System.Type[] genericArguments;
			bool hasStaticGenericArguments;

			// A type does not count as a subclass of itself.
			if (child == parent)
				return false;

			if (child.IsSubclassOf(parent))
				return true;

			genericArguments = parent.GetGenericArguments();
			// A generic argument without BeforeFieldInit, or no generic arguments at all, sets
			// this flag; the parent is then matched by open generic definition, interfaces
			// included.
			hasStaticGenericArguments =
				!(genericArguments != null && genericArguments.Length > 0 && (genericArguments[0].Attributes & System.Reflection.TypeAttributes.BeforeFieldInit) == System.Reflection.TypeAttributes.BeforeFieldInit);

			// Walks up the base classes, comparing open generic definitions at each level, because
			// IsSubclassOf does not match a closed type against an open generic parent.
			while (child != null && child != typeof(object))
			{
				var current = GetFullTypeDefinition(child);

				if (parent == current || (
					hasStaticGenericArguments && current.GetInterfaces().Select(i => GetFullTypeDefinition(i)).Contains(GetFullTypeDefinition(parent))))
				{
					return true;
				}
				else if (!hasStaticGenericArguments)
				{
					if (GetFullTypeDefinition(parent) == current && !current.IsInterface)
					{
						if (verifyGenericArguments(GetFullTypeDefinition(parent), current))
							if (verifyGenericArguments(parent, child))
								return true;
					}
					else
						foreach (var i in child.GetInterfaces().Where(i => GetFullTypeDefinition(parent) == GetFullTypeDefinition(i)))
							if (verifyGenericArguments(parent, i))
								return true;
				}

				child = child.BaseType;
			}

			return false;
		}

		/// <summary>
		/// Returns the <see cref="System.Type.GetGenericTypeDefinition"/> if the type's <see cref="Type.IsGenericType"/>
		/// is true; otherwise, it simply returns the same instance.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <returns>The full type definition.</returns>
		public static Type GetFullTypeDefinition(Type type)
		{
			return type.IsGenericType ? type.GetGenericTypeDefinition() : type;
		}

		private static bool verifyGenericArguments(Type parent, Type child)
		{
			Type[] childArguments = child.GetGenericArguments();
			Type[] parentArguments = parent.GetGenericArguments();

			if (childArguments.Length == parentArguments.Length)
				for (int i = 0; i < childArguments.Length; ++i)
					if (childArguments[i].Assembly != parentArguments[i].Assembly
						|| childArguments[i].Name != parentArguments[i].Name
						|| childArguments[i].Namespace != parentArguments[i].Namespace)
						if (!childArguments[i].IsSubclassOf(parentArguments[i]))
							return false;

			return true;
		}

		public static string NormalizePath(string path)
		{
			// A trailing separator is added so "C:\a" and "C:\a\" normalize the same way.
			// Upper-casing makes comparisons ignore case.
			return Path.GetFullPath(new Uri(WithEnding(path, "\\")).LocalPath)
				.ToUpperInvariant();
		}

		public static bool ArePathsEqual(string path1, string path2)
		{
			return (NormalizePath(path1) == NormalizePath(path2));
		}

		public static bool ArePathsEqual(DirectoryInfo dir1, DirectoryInfo dir2)
		{
			return (NormalizePath(dir1.FullName) == NormalizePath(dir2.FullName));
		}

		/// <summary>
		/// Determines whether the given <paramref name="path"/> is a subfolder
		/// of the <paramref name="baseDirPath"/>
		/// </summary>
		/// <param name="path">The outherdir or subdir path.</param>
		/// <param name="baseDirPath">The base dir which have to contains the path.</param>
		/// <returns></returns>
		public static bool IsSubPathOf(string path, string baseDirPath)
		{
			// Both paths end in a separator, so "C:\ab" is not taken as inside "C:\a". A path
			// counts as a sub-path of itself.
			string normalizedPath = NormalizePath(WithEnding(path, "\\"));
			string normalizedBaseDirPath = NormalizePath(WithEnding(baseDirPath, "\\"));
			return normalizedPath.StartsWith(normalizedBaseDirPath,
				StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Adds an ending to a string if the ending is not already there.
		/// </summary>
		/// <param name="str">Source string.</param>
		/// <param name="ending">String to add</param>
		/// <returns>String with ending string.</returns>
		public static string WithEnding(string str, string ending)
		{
			if (str == null)
				return ending;

			string result = str;

			// Right() is 1-indexed, so include these cases
			// * Append no characters
			// * Append up to N characters, where N is ending length
			for (int i = 0; i <= ending.Length; i++)
			{
				string tmp = result + Right(ending, i);
				if (tmp.EndsWith(ending))
					return tmp;
			}

			return result;
		}

		/// <summary>  
		/// Gives the right part of a string  
		/// </summary>  
		/// <param name="value">String to work on</param>  
		/// <param name="length">Maximum number of characters to get</param>  
		/// <returns>The last (rightmost) characters that were asked; if string null error, if 0 or lower string empty, if higher then value string itself</returns>  
		public static string Right(string value, int length)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length", length, "Length is less than zero");
			}

			// A length at or above the string's length gives the whole string.
			return (length < value.Length) ? value.Substring(value.Length - length) : value;
		}
		#endregion
	}
}

/*
 * Supplies a formula value taken from the running process environment. Initialization takes the
 * name given in parentheses in the declaration. Evaluation matches that name, ignoring case, to
 * the machine name, the OS version, the runtime version, the user name or the user domain name.
 */
#region Using directives

using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

#endregion

namespace RalmeNex.Text.Formulas
{
	[Serializable()]
	internal class EnvironmentFormula: ReplacementFormula
	{
		#region Private Variables

		private string _environmentValue = string.Empty;

		#endregion

		public override string OnEvaluate()
		{
			string s = string.Empty;
			// A name that matches no case, including the empty default, evaluates to an empty
			// string.
			switch (_environmentValue.ToLowerInvariant())
			{
				case "hostname":
					s = Environment.MachineName;
					break;

				case "osversion":
					s = Environment.OSVersion.ToString();
					break;

				case "version":
					s = Environment.Version.ToString();
					break;

				case "username":
					s = Environment.UserName;
					break;

				case "userdomainname":
					s = Environment.UserDomainName;
					break;
			}

			return s;
		}

		public override void OnInitialize()
		{
			char[] delimiters = new char[] { '(', ')' };
			string[] bits = Declaration.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

			// The name is set only when the split gives exactly two parts. For example,
			// "Env(UserName)" gives "Env" and "UserName".
			if (bits.Length == 2)
			{
				_environmentValue = bits[1];
			}
		}

		protected override void OnReadXml(XmlReader reader)
		{

		}

		protected override void OnWriteXml(XmlWriter writer)
		{

		}
	}
}

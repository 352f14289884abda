/*
 * Holds one token found in a replacement expression: its inclusive start and end positions, its
 * raw text, and the parts parsed from that text. Setting the text runs the parse again. The parse
 * either creates a formula or splits the bracketed name into a class path, an attribute and an
 * optional format.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;

using RalmeNex.Text.Formulas;

#endregion

namespace RalmeNex.Text
{
	public class ReplacementToken
	{

		#region Private Fields

		private int _startPos;
		private int _endPos;
		private string _token;
		private string _dateFormat;

		#endregion

		#region Constructors
		/// <summary>
		/// Covers only the position start and has empty text, so the parse sets nothing.
		/// </summary>
		public ReplacementToken(int start)
			: this(start, start, string.Empty, string.Empty)
		{ }
		public ReplacementToken(int start, int end, string token)
			: this(start, end, token, string.Empty)
		{ }
		#endregion

		public ReplacementToken(int start, int end, string token, string dateformat)
		{
			_startPos = start;
			_endPos = end;
			_token = token;
			_dateFormat = dateformat;
			setBOData();
		}

		#region Private Fields
		private string _boClass = string.Empty;
		private string _boClassAsIs = string.Empty;
		private string _boAttribute = string.Empty;
		private string _boAttributeAsIs = string.Empty;
		private ReplacementFormula _formula = null;
		
		private string _stringFormat = null;
		#endregion

		public string TokenValue
		{
			get { return _token; }
			set 
			{ 
				_token = value;
				setBOData();
			}
		}

		public int Start
		{
			get { return _startPos; }
		}

		public int End
		{
			get
			{
				return _endPos;
			}
			// Changing End does not run the parse again.
			set 
			{ 
				_endPos = value; 
			}
		}

		public string DateFormat
		{
			get
			{ return _dateFormat; }
		}

		public string BOClass
		{ 
			get
			{
				return _boClass;
			}
		}
		public string BOClassAttribute
		{ 
			get
			{
				return _boAttribute;
			}
		}
		public string BOClassAsIs
		{ 
			get
			{
				return _boClassAsIs;
			}
		}
		public string BOClassAttributeAsIs
		{ 
			get
			{
				return _boAttributeAsIs;
			}
		}
		public string StringFormat
		{
			get { return _stringFormat; }
		}
		public ReplacementFormula Formula
		{
			get
			{
				return _formula;
			}
		}

		private void setBOData()
		{
			_boClass = string.Empty;
			_boAttribute = string.Empty;
			_boClassAsIs = string.Empty;
			_boAttributeAsIs = string.Empty;
			_formula = null;
			_stringFormat = null;

			// Only text starting with '[' is parsed. Every bracket in it is removed before a
			// formula lookup is tried.
			if (_token.StartsWith("["))
			{
				string look = _token.Replace("[", null);
				look = look.Replace("]", null);

				_formula = ReplacementFormula.Create(look);
				if (_formula == null)
				{
					int pos = -1;
					// A format in parentheses takes priority. "[Amount({0:N2})]" gives format
					// "{0:N2}" and name "Amount", since everything from '(' onward is removed from
					// the name. Braces are tried only when there is no '('.
					if (-1 != (pos = look.IndexOf("(")))
					{
						int pos2 = look.IndexOf(")", pos);
						if (pos2 != -1 && pos2 > pos)
						{
							_stringFormat = look.Substring(pos + 1, (pos2 - pos - 1));
						}
						look = look.Remove(pos);
					}
					
					//  Option #2 - C# formatting
					if (pos < 0)
					{
						if (-1 != (pos = look.IndexOf("{")))
						{
							int pos2 = look.IndexOf("}", pos);
							if (pos2 != -1 && pos2 > pos)
							{
								_stringFormat = look.Substring(pos + 1, (pos2 - pos - 1));
							}
							look = look.Remove(pos);
						}
					}

					// When no formula is created, all parts except the last form the class path.
					// "[Item.Transaction.TxnAccount]" gives class "ITEM.TRANSACTION" (as-is
					// "Item.Transaction") and attribute "TXNACCOUNT".
					string[] bits = look.Split('.');
					if (bits.Length >= 2)
					{
						for (int i = 0; i < bits.Length - 1; i++)
						{
							_boClassAsIs = string.Format("{0}{1}{2}", _boClassAsIs, (_boClassAsIs.Length > 0 ? "." : string.Empty), bits[i]);
							_boClass = _boClassAsIs.ToUpper();
						}

						_boAttributeAsIs = bits[bits.Length - 1];
						_boAttribute = _boAttributeAsIs.ToUpper();
					}

					// A name without a dot keeps an empty class and uses the whole name as the
					// attribute.
					if (string.IsNullOrWhiteSpace(_boClass))
					{
						_boAttributeAsIs = look;
						_boAttribute = _boAttributeAsIs.ToUpper();
					}
				}
			}
		}
	}
}

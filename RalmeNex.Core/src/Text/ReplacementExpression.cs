/*
 * Builds output text from a template by finding tokens in it and replacing each one with a value
 * from business objects, the clock or a formula. Process parses the expression into a list of
 * non-overlapping tokens ordered by position, then caches that list with the expression. One
 * replaceTokens overload reads values from a single data source by reflection. The other keys
 * IJSDClass objects by type name and dispatches on the token's class, using credit and debit
 * transactions and their totals. Result and Ignored report the outcome of the latest call.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

using System.Reflection;

using System.Xml.Schema;
using System.Xml.Serialization;

using RalmeNex.Text.Formulas;

#endregion

namespace RalmeNex.Text
{
	[Serializable()]
	public class ReplacementExpression
	{
		#region Private Variables

		/// <summary>
		/// These are plain phrases recognised without brackets. Each has its own pass in
		/// parseTokens, which maps it to a bracketed token. "Date (" opens a date format that runs
		/// to the next ')'.
		/// </summary>
		private const string _BATCH_NUMBER_ = "Batch Number";
		private const string _DATE_ = "Date (";
		private const string _ITEM_ID_ = "Item ID";
		private const string _RUN_NUMBER_ = "Run Number";
		private const string _SEQ_NUMBER_ = "Sequence Number";
		private const string _TXN_ACCT_NUMBER_ = "Txn Account Number";

		private const string _ITEM_TYPE_ = "Item Type";
		private const string _DEPOSIT_LOCATION_ = "Deposit Location";
		/// <summary>
		/// A bracketed token that starts with this text is re-tokenized as a DATE token. Its format
		/// is the text inside its parentheses.
		/// </summary>
		private const string _NEW_DATE_ = "[Date";

		/// <summary>
		/// The expression and its tokens are cached as a pair. Process re-parses only when it is
		/// given a different expression or no tokens exist yet.
		/// </summary>
		private string _expression = null;
		private LinkedList<ReplacementToken> _tokens = null;

		private string _result = string.Empty;
		/// <summary>
		/// Set when a credit or debit token cannot be resolved because that transaction is absent.
		/// It is reset at the start of every Process call.
		/// </summary>
		private bool _ignored = false;
		#endregion

		#region Constructors
		public ReplacementExpression()
		{ }

		/// <summary>
		/// The expression is stored without parsing; tokens are built on the first Process call.
		/// </summary>
		public ReplacementExpression(string expression)
		{
			_expression = expression;
		}
		#endregion

		#region Private Variables

		static log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ReplacementExpression));

		#endregion


		#region Properties
		public string Result
		{
			get
			{
				return _result;
			}
		}

		public bool Ignored
		{ 
			get 
			{ 
				return _ignored; 
			} 
		}
		#endregion

		#region Public Methods
		public string Expression
		{
			get
			{
				return _expression;
			}
		}

		/// <summary>
		/// Processes an expression based on a set of tokens
		/// </summary>
		/// <param name="expression">The full expression to process</param>
		/// <param name="values">Array of objects that may be relevant to the expression</param>
		/// <returns></returns>
		public static string ProcessExpression(string expression, params object[] values)
		{
			// A new instance is used each time, so no parsed tokens carry over between calls.
			ReplacementExpression re = new ReplacementExpression();
			return re.Process(expression, values);
		}
		public string Process(string expression, params object[] values)
		{
			// No credit, debit or totals are passed, so credit and debit tokens can come only from
			// the item's transaction, when an item is among values.
			return Process(expression, null, null, null, null, values);
		}
		public string Process(string expression, IJSDClass txnCredit, IJSDClass txnDebit, 
							  string creditTotal, string debitTotal, params object[] values)
		{
			_result = string.Empty;
			_ignored = false;

			// A null expression returns null and leaves Result empty.
			if (expression == null)
				return null;
			if (!expression.Equals(_expression) || _tokens == null)
			{
				_expression = expression;
				_tokens = parseTokens(expression);
			}

			_result = replaceTokens(_expression, _tokens, txnCredit, txnDebit, creditTotal, debitTotal, values);

			return _result;
		}

		public string Process(object dataSource)
		{
			_result = string.Empty;
			_ignored = false;

			// Only the expression given to the constructor is used, so calling this on an instance
			// built without one throws.
			if(_expression == null)
				throw new System.InvalidOperationException("Expression not set");

			if (_tokens == null)
			{
				_tokens = parseTokens(_expression);
			}

			_result = replaceTokens(_expression, _tokens, dataSource);

			return _result;
		}


		#endregion

		#region Private Methods

		private Dictionary<string, ReplacementFormula> parseFormulae(LinkedList<ReplacementToken> tokens)
		{
			Dictionary<string, ReplacementFormula> formulae = new Dictionary<string, ReplacementFormula>();
			ReplacementFormula formula = null;

			foreach(ReplacementToken token in tokens)
			{
				formula = ReplacementFormula.Create(token);
				if(formula != null)
					formulae.Add(formula.Name, formula);
			}

			return formulae;
		}

		/// <summary>
		/// Finds tokens in several passes: bracketed tokens, then "Date (...)", then each fixed
		/// phrase. Each pass rescans the whole text from the start, and addToken keeps the list
		/// sorted by start position. A token overlapping one already found is dropped, so a phrase
		/// inside brackets, such as "[Item ID]", gets no phrase token of its own.
		/// </summary>
		private LinkedList<ReplacementToken> parseTokens(string expression)
		{
			LinkedList<ReplacementToken> tokens = new LinkedList<ReplacementToken>();
			ReplacementToken token = null;

			if(!Utilities.IsNullOrEmpty(expression))
			{
				int pos = 0;
				int end = 0;
				string name = string.Empty;

				//-------------------------
				//	1.0 Formulae
				//  Let's find all the formulae first!
				while (((pos = expression.IndexOf('[', pos)) != -1))
				{
					// An unmatched '[' ends the bracket pass; the text after it is left to the
					// later passes.
					if (-1 != (end = expression.IndexOf(']', pos)))
					{
						//look to see if it is a formula first

						string subStr = expression.Substring(pos, end - pos + 1);
						//if the formula starts with [Date, we need to re-token it
						if(subStr.StartsWith(_NEW_DATE_))
						{
							// For example, "[Date(yyyyMMdd)]" becomes a "[DATE.DATE]" token over
							// the same span, with format "yyyyMMdd".
							token = new ReplacementToken(pos, end, "[DATE.DATE]", getFormatString(subStr));
							addToken(tokens, token);
						}
						else
						{
							token = new ReplacementToken(pos, end, subStr);
							addToken(tokens, token);
						}

						// The next search resumes at the ']'. For "[a[b]", the single token runs
						// from the first '[' to that ']'.
						pos = end;
					}
					else
						break;
				}

				//------------------------------
				//  2.0 Date

				pos = 0;
				name = _DATE_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					if (-1 != (end = expression.IndexOf(')', pos)))
					{
						// For "Date (MM/dd)" at position 0, the format starts after the six
						// characters of "Date (" and stops before the ')' at 11, giving "MM/dd". A
						// match inside a bracket token is dropped by addToken as an overlap.
						token = new ReplacementToken(pos, end, "[DATE.DATE]", expression.Substring(pos + name.Length, (end - (pos + name.Length))));
						addToken(tokens, token);
						pos = end;
					}
					else
						break;
				}

				//-------------------------------
				//	3.0 Item and BatchTicket Attributes

				//  Batch Number - BatchTicket.BatchNumber
				pos = 0;
				name = _BATCH_NUMBER_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					// Token ends are inclusive. "Batch Number" found at 5 spans 5 to 16, and the
					// search resumes at 17.
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Batch.BatchNumber]");
					addToken(tokens, token);
					pos += name.Length;
				}

				//  Run Number - BatchTicket.RunNumber
				pos = 0;
				name = _RUN_NUMBER_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Batch.RunNumber]");
					addToken(tokens, token);
					pos += name.Length;
				}

				//  Sequence Number - Item.SequenceNumber
				pos = 0;
				name = _SEQ_NUMBER_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Item.SequenceNumber]");
					addToken(tokens, token);
					pos += name.Length;
				}

				//  Txn Account Number - Item.Transaction.TxnAccount
				pos = 0;
				name = _TXN_ACCT_NUMBER_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Item.Transaction.TxnAccount]");
					addToken(tokens, token);
					pos += name.Length;
				}

				//  Item ID - Item.IID
				pos = 0;
				name = _ITEM_ID_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					// These passes run after the bracket pass, so "Item ID" inside "[Item ID]" is
					// skipped as an overlap. So are phrases inside an earlier phrase token.
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Item.IID]");
					addToken(tokens, token);
					pos += name.Length;
				}

				pos = 0;
				name = _DEPOSIT_LOCATION_;
				while (((pos = expression.IndexOf(name, pos)) != -1))
				{
					// This maps to the two-level class "BATCH.LOCATION", which is resolved through
					// the batch's Location property.
					token = new ReplacementToken(pos, pos + name.Length - 1, "[Batch.Location.Name]");
					addToken(tokens, token);
					pos += name.Length;
				}
			}

			return tokens;
		}

		/// <summary>
		/// Returns the text between the first '(' and the next ')', or empty when either one is
		/// missing. "[Date(MMdd)]" gives "MMdd".
		/// </summary>
		private string getFormatString(string subStr)
		{
			int pos = 0;
			int end = 0;
			if (-1 != (pos = subStr.IndexOf('(', pos)))
			{
				if (-1 != (end = subStr.IndexOf(')', pos)))
				{
					return subStr.Substring(pos + 1, (end - pos - 1));
				}
			}

			return string.Empty;
		}


		/// <summary>
		/// Adds a token to the list, keeps tokens in order
		/// </summary>
		/// <param name="tokens"></param>
		/// <param name="token"></param>
		private void addToken(LinkedList<ReplacementToken> tokens, ReplacementToken token)
		{
			// Because ends are inclusive, tokens that share even one character overlap. The token
			// found first is kept, and the new one is discarded without notice.
			foreach (ReplacementToken existing in tokens)
				if (token.Start <= existing.End && token.End >= existing.Start)
					return;
			bool added = false;
			// The new token is inserted before the first token that starts later, keeping the list
			// ordered by Start. The replace loops depend on this order to copy the text between
			// tokens.
			for (LinkedListNode<ReplacementToken> node = tokens.First; node != null; node = node.Next)
			{
				if (token.Start < node.Value.Start)
				{
					tokens.AddBefore(node, token);
					added = true;
					break;
				}
			}

			if (!added)
			{
				tokens.AddLast(token);
			}
		}


		private string replaceTokens(string expression, 
									 LinkedList<ReplacementToken> tokens, 
									 object dataSource)
		{
			// Without tokens or a data source, the expression is returned unchanged.
			if (tokens == null || tokens.Count == 0 || dataSource == null)
			{
				return expression;
			}
			StringBuilder sb = new StringBuilder();

			int lastEnd = 0;

			foreach (ReplacementToken token in tokens)
			{
				// Copies the literal text since the previous token; lastEnd is one past that
				// token's inclusive end. For "Run [Batch.RunNumber] ok", the token spans 4 to 20.
				// So "Run " is copied first, lastEnd becomes 21, and " ok" is appended after the
				// loop.
				if (token.Start > lastEnd)
				{
					sb.Append(expression.Substring(lastEnd, token.Start - lastEnd));
				}

				if(token.Formula == null)
				{
					// DATE tokens are formatted from the current local time using the token's
					// DateFormat.
					if (token.BOClass == "DATE")
					{
						sb.Append(DateTime.Now.ToString(token.DateFormat));
					}
					else if(string.IsNullOrWhiteSpace(token.BOClass))
					{
						// A token with no class names a property of the data source itself,
						// matched ignoring case. A missing or null property keeps the token text.
						string value = getPropertyValue(dataSource, token.BOClassAttributeAsIs, token.StringFormat);
						sb.Append(value ?? token.TokenValue);
					}
					else
					{
						// The class part is read as a public property of the data source, matching
						// case. When it is missing or null, nothing is appended and the token
						// disappears from the output.
						object boClass = getProperty(dataSource, token.BOClassAsIs);
						if (boClass != null)
						{
							string value = getPropertyValue(boClass, token.BOClassAttributeAsIs, token.StringFormat);
							sb.Append(value ?? token.TokenValue);
						}
					}
				}
				else
				{
					sb.Append(token.Formula.Evaluate());
				}

				lastEnd = token.End + 1;
			}

			if (lastEnd < expression.Length)
			{
				sb.Append(expression.Substring(lastEnd, expression.Length - lastEnd));
			}

			return sb.ToString();
		}

		private string replaceTokens(string expression,
									 LinkedList<ReplacementToken> tokens,
									 IJSDClass TxnCredit,
									 IJSDClass TxnDebit,
									 string creditTotal,
									 string debitTotal, params object[] values)
		{
			// Without tokens, the expression is returned unchanged.
			if (tokens == null || tokens.Count == 0)
			{
				return expression;
			}

			Dictionary<string, IJSDClass> bos = new Dictionary<string, IJSDClass>();
			Dictionary<string, ReplacementFormula> formulae = new Dictionary<string, ReplacementFormula>();

			if(values != null)
			{
				foreach (object p in values)
				{
					if (p == null)
					{
						if(_log.IsDebugEnabled)
							_log.Debug("A null object was provided as a replacement value candidate.");
						continue;
					}

					if (p is IJSDClass)
					{
						// An object of type Batch is stored as "batch". Two objects with the same
						// type name make Add throw. Objects of other types are only logged.
						bos.Add(p.GetType().Name.ToLower(), p as IJSDClass);
					}
					else
					{
						if(_log.IsDebugEnabled)
							_log.DebugFormat("An object was provided as a replacement value candidate that is of an unused type: {0}", p.GetType().Name);
					}
				}
			}

			// The credit and debit keys are upper case, matching the token class names, so they
			// cannot collide with the lower-case type-name keys.
			if (TxnCredit != null)
				bos.Add("TXNCREDIT", TxnCredit );
			else
			{
				//  If the transaction credit is not provided, let's try and get the transaction credit from the item
				if(bos.ContainsKey("item"))
				{
					// Without a supplied credit, the item's Transaction.TxnCredit is used when
					// both exist. TxnCredit is reassigned so that the resolve check below sees
					// this fallback.
					IJSDClass itemTransaction = this.getProperty(bos["item"], "Transaction");

					if (itemTransaction != null)
					{
						TxnCredit = this.getProperty(itemTransaction, "TxnCredit");
						if (TxnCredit != null)
							bos.Add("TXNCREDIT", TxnCredit);
					}
				}
			}

			if (TxnDebit != null)
				bos.Add("TXNDEBIT", TxnDebit);
			else
			{
				//  If the transaction debit is not provided, let's try and get it from the item
				if (bos.ContainsKey("item"))
				{
					// The same fallback applies to the debit, through Transaction.TxnDebit.
					IJSDClass itemTransaction = this.getProperty(bos["item"], "Transaction");

					if (itemTransaction != null)
					{
						TxnDebit = this.getProperty(itemTransaction, "TxnDebit");
						if (TxnDebit != null)
							bos.Add("TXNDEBIT", TxnDebit);
					}
				}
			}

			string temp = expression;

			StringBuilder sb = new StringBuilder();

			int lastEnd = 0;

			foreach (ReplacementToken token in tokens)
			{
				if (token.Start > lastEnd)
				{
					sb.Append(temp.Substring(lastEnd, token.Start - lastEnd));
				}

				if (token.Formula == null)
				{

					string attributeValue = null;
					// Dispatches on the upper-case class part. When the needed root object is
					// absent, BATCH, ITEM, ACCOUNT and the two-level classes append nothing, so
					// the token vanishes.
					switch (token.BOClass)
					{
						case "BATCH":
							if (bos.ContainsKey("batch"))
							{
								attributeValue = getAttributeValue(bos["batch"], token.BOClassAttribute, token.StringFormat);
								sb.Append(attributeValue ?? token.TokenValue);
							}
							break;
						case "ITEM":
							if (bos.ContainsKey("item"))
							{
								// Item attributes fall back to the item's Fields collection when
								// neither an attribute nor a string property matches.
								attributeValue = getItemValue(bos["item"], token.BOClassAttribute, token.StringFormat);
								sb.Append(attributeValue ?? token.TokenValue);
							}
							break;
						case "TXNCREDIT":
						case "TXNDEBIT":

							if (_log.IsDebugEnabled)
							{
								_log.DebugFormat("Got a replacement request for [{0}] attributes [{1}]", token.BOClass, token.BOClassAttribute);
							}

							// A missing transaction makes its tokens render as empty text and
							// marks the result as Ignored, so callers can tell the output is
							// incomplete.
							if ((TxnCredit == null && token.BOClass == "TXNCREDIT") ||
								(TxnDebit == null && token.BOClass == "TXNDEBIT"))
							{
								//  We have to ignore this since we can't resolve it.

								attributeValue = string.Empty;
								_ignored = true;
							}
							else
							{
								switch (token.BOClassAttribute)
								{
									case "ITEMTYPE":
										if (!bos.ContainsKey(token.BOClass))
											break;
										IJSDClass itemType = getProperty(bos[token.BOClass], "ItemType");
										if (itemType != null)
											break;
										attributeValue = token.TokenValue;
										break;
									case "SERIALORAUX1":
										if (!bos.ContainsKey(token.BOClass))
											break;
										// SERIALORAUX1 yields the serial number, or AUX1 when the
										// serial number is null or empty.
										string serialNumber = getItemValue(bos[token.BOClass], "SERIALNUMBER", token.StringFormat);
										string aux1 = getItemValue(bos[token.BOClass], "AUX1", token.StringFormat);

										attributeValue = Utilities.IsNullOrEmpty(serialNumber) ? aux1 : serialNumber;
										break;
									case "Account.MasterAccount":
									case "Count":
										break;
									default:
										// Other attributes are read from the transaction, with the
										// Fields fallback. Only attributes starting with
										// TOTALCOMPARE, in any case, take the comparison path
										// below.
										if (!token.BOClassAttribute.StartsWith("TOTALCOMPARE", StringComparison.InvariantCultureIgnoreCase))
										{
											if (bos.ContainsKey(token.BOClass))
												attributeValue = getItemValue(bos[token.BOClass], token.BOClassAttribute, token.StringFormat);
											break;
										}

										//  TOTALCOMPARE(ENCODERLINE.SERIALORAUX1,ENCODERLINE.SERIALORAUX1,ENCODERLINE.SERIALORAUX1)
										string[] formatted = token.StringFormat.Split(new char[] { '(', ',', ')' }, StringSplitOptions.RemoveEmptyEntries);

										if(_log.IsDebugEnabled)
											_log.DebugFormat("{0} resulted in [{1}] attributes ", token.BOClassAttribute, formatted.Length);

										// The format must name exactly three item fields. For
										// example, "[TxnCredit.TotalCompare(A,B,C)]" has
										// StringFormat "A,B,C", which splits into A, B and C. Any
										// other count leaves the value null, so the token text is
										// appended.
										if (formatted.Length == 3)
										{
											//  Clean up formatted values
											for (int i = 0; i < formatted.Length; i++)
												formatted[i] = formatted[i].Trim();

											string v1 = string.Empty;
											string v2 = string.Empty;
											string v3 = string.Empty;

											if (bos.ContainsKey("item"))
											{
												v1 = getItemValue(bos["item"], formatted[0], string.Empty);
												v2 = getItemValue(bos["item"], formatted[1], string.Empty);
												v3 = getItemValue(bos["item"], formatted[2], string.Empty);
											}

											// The three values are read from the item, not the
											// transaction. Text that parses as a decimal is
											// re-rendered by decimal.ToString in the current
											// culture before it is compared with the totals.
											v1 = Utilities.FormatForMissingDecimalPoint(v1);
											v2 = Utilities.FormatForMissingDecimalPoint(v2);
											v3 = Utilities.FormatForMissingDecimalPoint(v3);

											decimal num;
											if (decimal.TryParse(v1, out num))
											{
												v1 = num.ToString();
											}
											if (decimal.TryParse(v2, out num))
											{
												v2 = num.ToString();
											}
											if (decimal.TryParse(v3, out num))
											{
												v3 = num.ToString();
											}


											if(_log.IsDebugEnabled)
											{
												_log.DebugFormat("{0} evaluated to [{1}] ", formatted[0], v1);
												_log.DebugFormat("{0} evaluated to [{1}] ", formatted[1], v2);
												_log.DebugFormat("{0} evaluated to [{1}] ", formatted[2], v3);
											}

											// The first of v1 and v2 that is non-empty and equals
											// the matching total, ignoring case, is chosen;
											// otherwise v3 is used, even when empty. With v1 "7",
											// v2 "125.50" and creditTotal "125.50", the result is
											// "125.50".
											if (token.BOClass.Equals("TXNCREDIT", StringComparison.InvariantCultureIgnoreCase))
											{
												if (!string.IsNullOrEmpty(v1) && v1.Equals(creditTotal, StringComparison.InvariantCultureIgnoreCase))
												{
													attributeValue = v1;
												}
												else
													if (!string.IsNullOrEmpty(v2) && v2.Equals(creditTotal, StringComparison.InvariantCultureIgnoreCase))
													{
														attributeValue = v2;
													}
													else
													{
														attributeValue = v3;
													}
											}
											else
											{
												if (!string.IsNullOrEmpty(v1) && v1.Equals(debitTotal, StringComparison.InvariantCultureIgnoreCase))
												{
													attributeValue = v1;
												}
												else
													if (!string.IsNullOrEmpty(v2) && v2.Equals(debitTotal, StringComparison.InvariantCultureIgnoreCase))
													{
														attributeValue = v2;
													}
													else
													{
														attributeValue = v3;
													}
											}
										}
										break;
								}
							}

							// A null value here, such as from an attribute that matched nothing,
							// falls back to the raw token text.
							sb.Append(attributeValue ?? token.TokenValue);
							break;
						case "ITEM.TRANSACTION":
							if (bos.ContainsKey("item"))
							{
								// Two-level classes step through one property of the root object.
								// If that property is null, the raw token text is appended; if the
								// root itself is missing, nothing is appended.
								IJSDClass itemTransaction = getProperty(bos["item"], "Transaction");
								if (itemTransaction != null)
								{
									attributeValue = getAttributeValue(itemTransaction, token.BOClassAttribute,
																	   token.StringFormat);
									sb.Append(attributeValue ?? token.TokenValue);
								}
								else
									sb.Append(token.TokenValue);
							}
							break;
						case "BATCH.LOCATION":
							if (bos.ContainsKey("batch"))
							{
								IJSDClass location = getProperty(bos["batch"], "Location");
								if (location != null)
								{
									attributeValue = getAttributeValue(location, token.BOClassAttribute,
																	   token.StringFormat);
									sb.Append(attributeValue ?? token.TokenValue);
								}
								else
									sb.Append(token.TokenValue);
							}
							break;
						case "BATCH.ACCOUNT":
							if (bos.ContainsKey("batch"))
							{
								IJSDClass account = getProperty(bos["batch"], "Account");
								if (account != null)
								{
									attributeValue = getAttributeValue(account, token.BOClassAttribute,
																	   token.StringFormat);
									sb.Append(attributeValue ?? token.TokenValue);
								}
								else
									sb.Append(token.TokenValue);
							}
							break;
						case "ITEM.ITEMTYPE":
							if (bos.ContainsKey("item"))
							{
								IJSDClass itemType = getProperty(bos["item"], "ItemType");
								if (itemType != null)
								{
									attributeValue = getAttributeValue(itemType, token.BOClassAttribute, token.StringFormat);
									sb.Append(attributeValue ?? token.TokenValue);
								}
								else
									sb.Append(token.TokenValue);
							}
							break;
						case "DATE":
							sb.Append(DateTime.Now.ToString(token.DateFormat));
							break;
						case "ACCOUNT":
							if (bos.ContainsKey("account"))
							{
								attributeValue = getAttributeValue(bos["account"], token.BOClassAttribute, token.StringFormat);
								sb.Append(attributeValue ?? token.TokenValue);
							}
							break;
						default:
							// An unknown class keeps the token text and logs a warning.
							sb.Append(token.TokenValue);

							_log.WarnFormat("Unhandled Token Class Supplied - [{0}]", token.BOClass);

							break;
					}
				}
				else
				{
					sb.Append(token.Formula.Evaluate());
				}

				lastEnd = token.End + 1;
			}

			if (lastEnd < temp.Length)
			{
				sb.Append(temp.Substring(lastEnd, temp.Length - lastEnd));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Tries an attribute or string property first. If that gives null, it scans the object's
		/// Fields for one whose FieldDefinition.Name matches, ignoring case. A matching empty field
		/// yields an empty string; otherwise the field's ValueToString is called by reflection with
		/// false and the format. If no field matches, the result stays null.
		/// </summary>
		private string getItemValue(IJSDClass boClass, string boClassAttribute, string stringFormat)
		{
			string attributeValue = getAttributeValue(boClass, boClassAttribute, stringFormat);

			if (attributeValue == null)
			{
				IEnumerable fields = getItemFields(boClass);
				foreach (object field in fields)
				{
					IJSDClass fieldDef = getProperty(field as IJSDClass, "FieldDefinition");
					string name = getAttributeValue(fieldDef, "Name", null);

					if (name.Equals(boClassAttribute, StringComparison.InvariantCultureIgnoreCase))
					{
						bool isEmpty = Convert.ToBoolean(getAttributeValue(field as IJSDClass, "IsEmpty", null));
						if (isEmpty)
							attributeValue = string.Empty;
						else
						{
							bool isMethod;
							attributeValue = callStringMethod(field as IJSDClass, "ValueToString", out isMethod, false, stringFormat);
						}
						break;
					}
				}

			}

			return attributeValue;
		}



		/// <summary>
		/// Reads a public instance property by its exact name. The value is returned only when it
		/// is an IJSDClass; a missing property or a value of another type gives null.
		/// </summary>
		private IJSDClass getProperty(IJSDClass obj, string property)
		{
			PropertyInfo pi = obj.GetType().GetProperty(property,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

			if (pi == null)
				return null;

			return pi.GetValue(obj, null) as IJSDClass;

		}

		/// <summary>
		/// The same exact-name lookup for any object, returning the raw value.
		/// </summary>
		private object getProperty(object obj, string property)
		{
			PropertyInfo pi = obj.GetType().GetProperty(property,
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

			if (pi == null)
				return null;

			return pi.GetValue(obj, null);

		}

		/// <summary>
		/// Matches the property name ignoring case and returns the value only if it is a string.
		/// isProperty reports whether the property exists at all.
		/// </summary>
		private string getStringProperty(IJSDClass obj, string property, out bool isProperty)
		{
			PropertyInfo pi = obj.GetType().GetProperty(property,
				BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

			isProperty = pi != null;

			if (pi == null)
				return null;
			return pi.GetValue(obj, null) as string;

		}
		/// <summary>
		/// Finds a public instance method by name, ignoring case, and invokes it with p. A result
		/// that is not a string becomes null.
		/// </summary>
		private string callStringMethod(IJSDClass obj, string method, out bool isMethod, params object[] p)
		{
			MethodInfo mi = obj.GetType().GetMethod(method,
				BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);

			isMethod = mi != null;

			if (mi == null)
				return null;

			return mi.Invoke(obj, p) as string;
		}
		/// <summary>
		/// The format is applied with string.Format, so it needs a placeholder such as "{0:N2}".
		/// Without a format, the value goes through Convert.ToString. A getter that throws is
		/// logged and treated as null.
		/// </summary>
		private string getPropertyValue(object obj, string property, string format)
		{
			PropertyInfo pi = obj.GetType().GetProperty(property,
				BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

			if (pi == null)
				return null;

			object res = null;
			try
			{
				res = pi.GetValue(obj, null);
			}
			catch(Exception e)
			{
				_log.ErrorFormat("An error occurred while accessing an object property [{0}.{1}]; {2}", pi.DeclaringType.FullName, pi.Name, e);
			}

			if (res == null)
				return null;

			if(string.IsNullOrWhiteSpace(format))
				return Convert.ToString(res);
			else
				return string.Format(format, res);
		}

		private IEnumerable getItemFields(IJSDClass obj)
		{
			PropertyInfo pi = obj.GetType().GetProperty("Fields",
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty);

			return pi.GetValue(obj, null) as IEnumerable;

		}

		/// <summary>
		/// An attribute that is present with a value is formatted by its own ToString; one that is
		/// present but null gives an empty string. An absent attribute falls back to a string
		/// property matched ignoring case. Any exception there gives null, so null means nothing
		/// was found.
		/// </summary>
		private string getAttributeValue(IJSDClass bo, string attributeName, string format)
		{
			WELROZOAttributeStates jsdas = bo.GetAttributes();

			if (jsdas.ContainsKey(attributeName))
			{
				WELROZOAttributeState jsda = jsdas[attributeName];

				if (jsda != null && jsda.Value != null)
				{
					return jsda.ToString(format);
				}
				else
					return string.Empty;
			}
			else
			{
				//  Perhaps it is a property?
				try
				{
					bool isProperty;
					return getStringProperty(bo, attributeName, out isProperty);
				}
				catch
				{ }

				return null;
			}
		}
		#endregion
	}
}

using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using log4net;

namespace RalmeNex.Text.Formulas
{
	/// <summary>Base class for all replacement formulas.</summary>
	[Serializable, XmlRootAttribute("ReplacementFormula")]
	public abstract class ReplacementFormula : IXmlSerializable
	{
		#region Fields
		/// <summary>
		/// Static, so one logger is shared by every subclass. It is named after whichever subclass
		/// first reads Log.
		/// </summary>
		private static ILog	_log				= null;
		private string		_declaration		= string.Empty;
		private string		_name				= string.Empty;

		private bool		_initialized		= false;
		#endregion

		#region Public properties
		/// <summary>Gets the formula declaration.</summary>
		public string Declaration 
		{ 
			get { return _declaration; } 
		}

		/// <summary>Gets a value indicating whether the formula has
		/// been initialized.</summary>
		public bool Initialized
		{
			get { return _initialized; }
		}

        /// <summary>Perform any necessary initialization on the formula.</summary>
        /// <param name="declaration">Declaration.</param>
		public void Initialize( string declaration )
		{
			Log.Debug( GlobalResources.Logging.LOG_METHOD_START );

			_declaration = declaration;
			OnInitialize();
			// Set only after OnInitialize returns. If it throws, the formula stays uninitialized
			// and Evaluate(declaration) will try again, although the declaration has already been
			// replaced.
			_initialized = true;

            Log.Debug( GlobalResources.Logging.LOG_METHOD_STOP );
		}

		/// <summary>Gets the name of the formula.</summary>
		public string Name 
		{ 
			get { return _name; } 
			protected set { _name = value; }
		}
		#endregion

		#region Abstract methods
		/// <summary>Called when the formula is to be evaluated.</summary>
		/// <returns>The value of the formula.</returns>
		public abstract string OnEvaluate();

		/// <summary>Called when formula is being evaluated for the first time.</summary>
		public abstract void OnInitialize();

		/// <summary>Called when the formula is being loaded from
		/// a serialized file.</summary>
		/// <param name="reader">XmlReader positioned to the
		/// start of the child element node.</param>
		protected abstract void OnReadXml( XmlReader reader );

		/// <summary>Called when the formula is being serialized to a file.</summary>
		/// <param name="writer">XmlWriter positioned to the start of
		/// the child element node.</param>
		protected abstract void OnWriteXml( XmlWriter writer );
		#endregion

		#region Public methods
		/// <summary>Evaluates the formula.</summary>
		public string Evaluate()
		{
			Log.Debug( GlobalResources.Logging.LOG_METHOD_START );

			string	evaluation;

			evaluation = OnEvaluate();

			Log.Debug( GlobalResources.Logging.LOG_METHOD_STOP );
			return evaluation;
		}

        /// <summary>Evaluates the formula.</summary>
        /// <param name="declaration">Declaration.</param>
		public string Evaluate( string declaration )
		{
			Log.Debug( GlobalResources.Logging.LOG_METHOD_START );

			string	evaluation;

			// Only the first call initializes. Once initialized, any declaration passed to later
			// calls is ignored.
			if ( ! _initialized )
				Initialize( declaration );

			evaluation = OnEvaluate();

			Log.Debug( GlobalResources.Logging.LOG_METHOD_STOP );
			return evaluation;
		}
		#endregion

		#region Protected properties
		/// <summary>Gets a logger instance for the current subclass type.</summary>
		protected ILog Log
		{
			get
			{
				// Created lazily from the runtime type of the first instance that gets here. Later
				// subclasses reuse that logger rather than getting their own.
				if ( _log == null )
					_log = LogManager.GetLogger( GetType() );

				return _log;
			}
		}
		#endregion

		#region Object overrides
		/// <summary>Returns a string that represents the current object.</summary>
		public override string ToString()
		{
			// May be null after deserialization without a declaration attribute.
			return _declaration;
		}
		#endregion
		
		#region Static methods
		/// <summary>Factory method to create a ReplacementFormula instance of the correct
		/// type as defined in the specified ReplacementToken instance.</summary>
		/// <param name="token">ReplacementToken instance containing
		/// the formula to evaluate.</param>
		/// <returns>A newly-created ReplacementFormula instance.</returns>
		public static ReplacementFormula Create( ReplacementToken token )
		{
			ILog				log			= LogManager.GetLogger( typeof( ReplacementFormula ) );

			if ( token == null )
				throw new ArgumentNullException( "token" );

			if ( Utilities.IsNullOrEmpty( token.TokenValue ) )
				throw new ArgumentNullException( "token.TokenValue" );

			// Drops the first and last character of the token value. For example, an 8-character
			// value yields the 6 characters from index 1. A 1-character value makes the length -1,
			// and Substring throws.
			string				formulaText	= token.TokenValue.Substring( 1, token.TokenValue.Length - 2 );
			
			return Create( formulaText );
		}

		// Creates an instance of a ReplacementFormula object based on the
		// contents of the specified declaration; if the formula type can not
		// be identified, null is returned.  All formulae take the general
		// form of: "functionname( arg1, arg2, ..., argn )
		/// <summary>Factory method to create ReplacementFormula instance.</summary>
		/// <param name="declaration">String representation of formula's definition.</param>
		/// <returns>Newly-created ReplacementFormula instance.</returns>
		public static ReplacementFormula Create( string declaration )
		{
			ILog				log			= LogManager.GetLogger( typeof( ReplacementFormula ) );
			// A declaration without "(" returns null. A null declaration throws here.
			int					pos			= declaration.IndexOf( "(" );
			ReplacementFormula	formula		= null;

			if ( pos > -1 )
			{
				// Everything before the first "(" names the function, e.g. " NUM ( 1, 2 )" gives
				// "num".
				string			function	= declaration.Substring(	0,
																		pos
																  ).ToLowerInvariant().Trim();

				switch( function.ToLowerInvariant() )
				{
					case "num":
					{
						formula = new NumericFormula();
						break;
					}
					case "env":
					{
						formula = new EnvironmentFormula();
						break;
					}
					default:
					{
						log.InfoFormat( "Attempt to create a ReplacementFormula failed; unknown type: [{0}]",
										function );
						break;
					}
				}

				// An unknown function leaves formula null, so callers must check the result. The
				// whole declaration, including the function name, goes to Initialize.
				if ( formula != null )
					formula.Initialize( declaration );
			}

			return formula;
		}

        /// <summary>Deserializes a ReplacementFormula object from an XML
        /// file containing a serialized ReplacementFormula object tree.</summary>
        /// <typeparam name="T">Type of formula to expect from deserialization.</typeparam>
        /// <param name="path">Path to file to deserialize.</param>
		/// <returns>Deserialized ReplacementFormula instance.</returns>
		public static T Load<T>( string path )
			where T : ReplacementFormula
		{
			FileInfo									fi		= new FileInfo( path );

			// If the file doesn't exist, throw an exception
			if ( ! fi.Exists )
				throw new FileNotFoundException();

			Stream										stream	= fi.OpenRead();

			// Deserialize the file
			XmlSerializer								xmls	= new XmlSerializer( typeof( T ) );

			T rep = xmls.Deserialize( stream ) as T;

			stream.Close();

			return rep;
		}

        /// <summary>Serializes a ReplacementFormula object tree to an XML file.</summary>
        /// <param name="formula">ReplacementFormula to serialize.</param>
        /// <param name="path">Path to file to serialize to.</param>
		public static void Save( ReplacementFormula formula, string path )
		{
			FileInfo									fi		= new FileInfo( path );

			// If the file exists, delete it
			if ( fi.Exists )
				fi.Delete();

			Stream										stream	= fi.OpenWrite();

			// Serialize the file
			XmlSerializer								xmls	= new XmlSerializer( formula.GetType() );
			xmls.Serialize( stream, formula );

			// Close the stream
			stream.Close();
		}

		#endregion

		#region IXmlSerializable Members

		/// <inheritdoc />
		public XmlSchema GetSchema()
		{
			return null;
		}

        /// <summary>Generates an object from its XML representation.</summary>
        /// <param name="reader">XmlReader positioned to the start of the child
        /// element node.</param>
		public void ReadXml( XmlReader reader )
		{
			// A missing attribute gives null, not an empty string. ReadXml never sets
			// _initialized, so a later Evaluate(declaration) call will overwrite this declaration.
			_declaration	= reader.GetAttribute( "declaration" );
			_name			= reader.GetAttribute( "name" );

			OnReadXml( reader );
		}

        /// <summary>Converts an object into its XML representation.</summary>
        /// <param name="writer">XmlWriter positioned to the start of the child
        /// element node.</param>
		public void WriteXml( XmlWriter writer )
		{
			// Attributes must be written before OnWriteXml adds child content, because XmlWriter
			// rejects attributes after content.
			writer.WriteAttributeString( "declaration", _declaration );
			writer.WriteAttributeString( "name", _name );

			OnWriteXml( writer );
		}
		#endregion
	}
}

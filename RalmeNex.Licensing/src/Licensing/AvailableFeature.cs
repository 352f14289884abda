using System;

namespace RalmeNex.Licensing
{
	/// <summary>
	/// Base of every licensable feature. A feature is identified by the assembly-qualified name of
	/// its type; subclasses give their display name and description and need a public parameterless
	/// constructor, because feature sets and definitions create them with Activator.
	/// </summary>
	[Serializable]
	public abstract class AvailableFeature
	{
		protected AvailableFeature(string name, string description)
		{
			_name = name;
			_description = description;
		}

		public string Name { get { return _name; } }

		public string Description { get { return _description; } }

		/// <summary>Gives the feature class that stands for a value of the older LicensedFeatures enumeration.</summary>
		public static AvailableFeature Translate(LicensedFeatures feature)
		{
			switch (feature)
			{
				case LicensedFeatures.IDAServerPages: return new Features.IdaServerPages();
				case LicensedFeatures.IDAWebService: return new Features.IdaWebService();
				case LicensedFeatures.IDAClient: return new Features.IdaClient();
				case LicensedFeatures.MitekXmlParser: return new Features.MitekXmlParser();
				default: throw new ArgumentOutOfRangeException("feature", feature, "No feature class stands for this licensed feature.");
			}
		}

		private string _name;
		private string _description;
	}
}

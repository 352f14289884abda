using System;
using System.IO;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;
using RalmeNex.GlobalResources;

namespace RalmeNex
{
	public static partial class Utilities
	{
		/// <summary>
		/// Helper methods for <see cref="XmlSchema"/> type.
		/// </summary>
		public static class SchemaHelpers
		{

			/// <summary>
			/// Gets the <see cref="XmlSchemaComplexType"/> from the specified <see cref="XmlSchema"/>.
			/// </summary>
			/// <param name="schema">The schema.</param>
			/// <param name="complexType">Name of the complex type.</param>
			/// <returns>The schema complex type.</returns>
			public static XmlSchemaComplexType GetComplexType(XmlSchema schema, string complexType)
			{
				if (schema == null) throw new ArgumentNullException("schema");
				// An empty name throws ArgumentNullException under the name "typeName", which
				// differs from the parameter name.
				if (string.IsNullOrEmpty(complexType)) throw new ArgumentNullException("typeName");

				foreach (XmlSchemaObject schemaObject in schema.Items)
				{
					XmlSchemaComplexType schemaComplexType = schemaObject as XmlSchemaComplexType;
					// Only top-level named complex types are searched, by exact case-sensitive
					// name; null means not found.
					if (schemaComplexType != null && schemaComplexType.Name == complexType)
					{
						return schemaComplexType;
					}
				}
				return null;
			}


			/// <summary>
			/// Gets the embedded XML schema from the passed assembly.
			/// </summary>
			/// <param name="assembly">The assembly.</param>
			/// <param name="fullSchemaName">Full name of the schema.</param>
			/// <param name="set">The schema set being constructed.</param>
			/// <returns></returns>
			/// <exception cref="ArgumentNullException">No assembly was passed to the method.</exception>
			/// <exception cref="ArgumentException">No schema name was passed to the method.</exception>
			/// <exception cref="MissingEmbeddedResourceException">No schema with the name passed to the method could be found in the passed assembly.</exception>
			public static XmlSchema GetSchema(Assembly assembly,
				string fullSchemaName,
				ref XmlSchemaSet set)
			{
				if (assembly == null) throw new ArgumentNullException("assembly");
				if (string.IsNullOrEmpty(fullSchemaName)) throw new ArgumentNullException("schemaName");

				XmlSchema rootSchema = null;

				// The stream is never disposed.
				Stream s = assembly.GetManifestResourceStream(fullSchemaName);
				if (s != null)
				{
					XmlSerializer sr = new XmlSerializer(typeof(XmlSchema));
					rootSchema = (XmlSchema)sr.Deserialize(s);
					// Without a set only the root schema is returned and imports are not loaded.
					if (set != null)
					{
						Type utilitiesType = typeof(Utilities);
						set.Add(rootSchema);
						if (rootSchema.Includes != null && rootSchema.Includes.Count > 0)
						{
							foreach (XmlSchemaObject includeObject in rootSchema.Includes)
							{
								// The cast expects every include to be an XmlSchemaExternal. Only
								// xs:import is followed; xs:include and xs:redefine are added to
								// nothing.
								XmlSchemaExternal extSchema = (XmlSchemaExternal)includeObject;
								XmlSchemaImport impSchema = extSchema as XmlSchemaImport;
								if (impSchema != null && !set.Contains(impSchema.Namespace))
								{
									try
									{
										Assembly ass = getAssembly(impSchema.SchemaLocation);
										if (ass == null)
										{
											ass = assembly;
										}
										GetSchema(ass, String.Format("{0}.xsd", impSchema.Namespace), ref set);
									}
									catch (MissingEmbeddedResourceException mrex)
									{
										// The imported schema was not found in the referenced (or passed) assembly,
										// so try the assembly that defines this class before giving up.
										try
										{
											// Second place to look: the assembly that defines
											// Utilities. Only if it is missing there too does this
											// throw, carrying the first failure as the inner
											// exception.
											Utilities.SchemaHelpers.GetSchema(utilitiesType.Assembly, String.Format("{0}.xsd", impSchema.Namespace), ref set);
										}
										catch (MissingEmbeddedResourceException)
										{
											throw new MissingEmbeddedResourceException(String.Format(Resources.ERR_NO_EMBEDDED_INCLUDED_SCHEMA,
												fullSchemaName,
												assembly.FullName,
												utilitiesType.Assembly.FullName),
												mrex);
										}
									}
								}
							}
						}
					}

				}
				else
				{
					// A missing resource always throws and never returns null.
					throw new MissingEmbeddedResourceException(String.Format(Resources.ERR_NO_EMBEDDED_SCHEMA, fullSchemaName, assembly.FullName));
				}
				return rootSchema;
			}
		}
	}
}

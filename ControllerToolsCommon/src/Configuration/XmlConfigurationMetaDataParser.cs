/*
 * Reads the identifying metadata held as attributes on the root controllerToolsConfiguration XML
 * element into a ConfigurationMetaData. The constructor checks the element name at once, so
 * ExtractMetaData can assume it has the root node. ExtractMetaData walks the attributes once,
 * converting id, version, name and generated, and throws on anything else.
 */
namespace ControllerTools.Common.Configuration
{
	using System;
	using System.Xml;

	/// <summary>
	/// Parses GUID identifying metadata from a configuration XML file
	/// </summary>
	public class XmlConfigurationMetaDataParser
	{
		public XmlConfigurationMetaDataParser (XmlNode element)
		{
			this.element = element;

			VerifyElement ();
		}

		/// <summary>
		/// Parses metadata from a ControllerTools Configuration xml root node
		/// </summary>
		/// <returns>A fully populated ConfigurationMetaData instance</returns>
		public ConfigurationMetaData ExtractMetaData()
		{
			var metadata = new ConfigurationMetaData();

			// With no attribute collection, all fields stay null, which the Has* checks report as
			// absent.
			if (element.Attributes == null)
				return metadata;

			foreach (XmlAttribute attribute in element.Attributes)
			{
				switch (attribute.LocalName)
				{
					case IdAttribute:
						Guid id;
						// A malformed value aborts the parse instead of leaving the field null;
						// version="1.2", for example, fails int.TryParse and throws.
						if (!Guid.TryParse(attribute.Value, out id))
							throw new InvalidConfigurationException("Cannot parse the id attribute", GetType().FullName);
						
						metadata.Id = id;
						break;

					case VersionAttribute:
						int version;
						if (!int.TryParse(attribute.Value, out version))
							throw new InvalidConfigurationException("Invalid attribute version", GetType().FullName);

						metadata.Version = version;
						break;

					case NameAttribute:
						metadata.Name = attribute.Value;
						break;

					case GeneratedAttribute:
						DateTime ts;
						if (!DateTime.TryParse(attribute.Value, out ts))
							throw new InvalidConfigurationException("Invalid date/time attribute", GetType().FullName);

						metadata.Generated = ts;
						break;

					// Matching uses LocalName, so a prefixed a:id still counts as id; any other
					// name throws.
					default:
						throw new InvalidConfigurationException(
							string.Format("Unexpected attribute {0} in the root application version", attribute.LocalName), 
							GetType().FullName);
				}
			}

			return metadata;
		}

		/// <summary>
		/// Verifies the provided xml node is the application version root node
		/// </summary>
		private void VerifyElement()
		{
			// The check is case-sensitive and ignores any prefix.
			if (element.LocalName != "controllerToolsConfiguration")
				throw new InvalidOperationException("Expecting to parse the root controllerToolsConfiguration element");
		}

		public const string IdAttribute = "id";

		public const string VersionAttribute = "version";

		public const string NameAttribute = "name";

		public const string GeneratedAttribute = "generated";

		private readonly XmlNode element;
	}
}

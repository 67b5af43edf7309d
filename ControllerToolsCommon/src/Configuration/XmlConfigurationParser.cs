/*
 * Reads a controller application configuration from an XML file path and fills one
 * ApplicationConfiguration that the parser creates at construction and exposes through
 * ParsedConfiguration. Parse loads the document, requires exactly one root element and reads its
 * metadata. It then hands each recognised top-level section to its own method: parameters,
 * application, dataPages and dataLogging, each allowed once, while devices and unknown names are
 * passed over. The parameters path recurses through nested categories and builds typed
 * descriptors, with type-specific helpers reading whatever attributes the common code left
 * unhandled. Failures surface as exceptions rather than a false result, and Parse never resets the
 * shared configuration, so lists filled by an earlier call keep their entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ControllerTools.Common.Parameters;
using ControllerTools.DataLogging;
using NLog;
using ControllerTools.Common.LiveData;

namespace ControllerTools.Common.Configuration
{
    /// <summary>
    /// Parses an XML file with the controller application configuration.
    /// </summary>
    public class XmlConfigurationParser
        : IConfigurationParser
    {

        #region  Fields

        /// <summary>
        /// One logger shared by all instances and looked up by name, so every configuration message
        /// lands under that name. Most calls are Debug traces of the parse path; Error and Fatal
        /// are logged only just before an exception is thrown.
        /// </summary>
        private static readonly Logger Log = LogManager.GetLogger("ConfigurationLog");

        #region Node Name Constants

        /// <summary>
        /// Root configuration node.
        /// </summary>
        private const string RootNode = "controllerToolsConfiguration";

        /// <summary>
        /// General application configuration section.
        /// </summary>
        private const string ApplicationNode = "application";

        /// <summary>
        /// Root node for the controller parameters definition.
        /// </summary>
        private const string ParameterRootNode = "parameters";

        /// <summary>
        /// Category of controller parameters.
        /// </summary>
        private const string CategoryNode = "category";

        /// <summary>
        /// Individual controller parameter definition.
        /// </summary>
        private const string ParameterNode = "parameter";

        /// <summary>
        /// XML comment node.
        /// </summary>
        private const string CommentNode = "#comment";

        /// <summary>
        /// Description of a controller parameter.
        /// </summary>
        private const string ParameterDescriptionNode = "description";

        /// <summary>
        /// Element of a struct parameter definition.
        /// </summary>
        private const string StructParameterElementNode = "element";

        /// <summary>
        /// Attribute to indicate if the parameter should be included in the parameter list
        /// view.
        /// </summary>
        private const string ParamIncludeInList = "includeInList";

        /// <summary>
        /// Attribute to indicate the device for which a parameter is intended.
        /// </summary>
        private const string ParamTargetDevice = "device";

        /// <summary>
        /// Attribute to indicate if a parameter is read only.
        /// </summary>
        private const string ParamReadOnly = "readOnly";

        /// <summary>
        /// Root node for the device configuration section.
        /// </summary>
        private const string DevicesRootNode = "devices";
        #endregion

        #region Schema Definition

        #region Node Definitions

        #region Parameter Section
        /// <summary>
        /// The category name attribute has the same text as PARAM_ATTRIBUTE_NAME but is matched
        /// only on category elements, so either constant can change without affecting the other.
        /// </summary>
        private const string PARAM_CATEGORY_NAME = "name";
        #endregion Parameter Section
        #endregion Node Definitions

        #region Attribute Definitions

        #region Parameter Attributes
        /// <summary>
        /// Parameter attribute specifying the friendly name of the parameter
        /// </summary>
        private const string PARAM_ATTRIBUTE_NAME = "name";

        /// <summary>
        /// Parameter attribute to specify the data type.
        /// </summary>
        private const string PARAM_ATTRIBUTE_TYPE = "type";

        /// <summary>
        /// Parameter attribute that specifies the identifier of the parameter.
        /// </summary>
        private const string PARAM_ATTRIBUTE_ID = "id";

        /// <summary>
        /// A parameter attribute indicating if an up/down control should be displayed when the value
        /// to be changed.
        /// </summary>
        private const string ParamAttrUseUpDown = "useUpDownControl";

        /// <summary>
        /// A attribute to indicate the scale to be used when displaying the parameter.
        /// </summary>
        private const string ParameterScaleAttribute = "scale";

        /// <summary>
        /// A parameter attribute to indicate the engineering units for the parameter.
        /// </summary>
        private const string ParameterUnitsAttribute = "units";

        #endregion Parameter Attributes

        #region Device Definitions

        /// <summary>
        /// Root node for the data pages section.
        /// </summary>
        private const string DataPagesRootNode = "dataPages";

        /// <summary>
        /// Data point node definition
        /// </summary>
        private const string DataPointNode = "dataPoint";

        /// <summary>
        /// The title for a data page.
        /// </summary>
        private const string DataPageTitleAttribute = "title";

        /// <summary>
        /// Data page node definition.
        /// </summary>
        private const string DataPageNode = "page";

        /// <summary>
        /// Data logging node definition
        /// </summary>
        private const string DataLoggingNode = "dataLogging";
        #endregion Device Definitions

        #endregion Attribute Definitions

        #endregion Schema Definition

        /// <summary>
        /// The parsed application configuration.
        /// </summary>
        private ApplicationConfiguration _configuration;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlConfigurationParser"/> class.
        /// </summary>
        public XmlConfigurationParser()
        {
            // Each parser owns one configuration object, which Parse fills in place and never
            // replaces, so ParsedConfiguration always returns this same instance, whether or not a
            // parse has finished.
            _configuration = new ApplicationConfiguration();
        }

        #endregion Constructors

        #region Methods

        #region IConfigurationParser Methods

        #region Parse
        /// <summary>
        /// Parses the specified source for a configuration.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>True if the source was successfully parsed, false otherwise.</returns>
        public bool Parse(object source)
        {
            Log.Debug("{0} - Parse()", GetType().Name);
            bool retval = false;
            // Only a string is accepted, and XmlDocument.Load treats it as a path or URI. Any
            // other source, null included, goes to the else branch and throws, so the method
            // either returns true or throws and never returns false.
            if (source is string)
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops Load from fetching external resources such as a referenced
                // DTD or external entities, so only the named file itself is read.
                xmlDoc.XmlResolver = null;
                // Malformed XML or an unreadable file makes Load throw before any section is read,
                // which leaves the configuration as it was.
                xmlDoc.Load((string)source);

                // GetElementsByTagName searches the whole document, not just the top level. An
                // element with the root name nested anywhere therefore also counts and trips the
                // too-many check below.
                XmlNodeList rootNodeList = xmlDoc.GetElementsByTagName(RootNode);
                if (rootNodeList.Count == 0)
                {
                    throw new InvalidConfigurationException("Missing root configuration node", GetType().FullName);
                }
                if (rootNodeList.Count > 1)
                {
                    throw new InvalidConfigurationException("Too many root nodes", GetType().FullName);
                }

                XmlNode rootNode = rootNodeList[0];
                // Root metadata is read first, so a missing configuration id aborts the parse
                // before any section changes the configuration.
                ParseConfigurationRoot(rootNode);

                // One flag per section makes a second occurrence of the same section an error. The
                // sections themselves may appear in any order.
                bool parsedParameters = false;
                bool parsedApplicationConfig = false;
                bool parsedDataPages = false;
                bool parsedDataLogging = false;

                foreach (XmlNode child in rootNode.ChildNodes)
                {
                    // Sections are matched on Name, which includes any namespace prefix. The
                    // switch has no default branch, so comments, text and unrecognised elements at
                    // this level are passed over without error.
                    switch (child.Name)
                    {
                        case ParameterRootNode:
                            if (parsedParameters)
                            {
                                throw new InvalidConfigurationException("Duplicate parameters section", GetType().FullName);
                            }
                            ParseParametersSection(child);
                            parsedParameters = true;
                            break;
                        case ApplicationNode:
                            if (parsedApplicationConfig)
                            {
                                throw new InvalidConfigurationException("Duplicate application section", GetType().FullName);
                            }
                            ParseApplicationSection(child);
                            parsedApplicationConfig = true;
                            break;
                        case DataPagesRootNode:
                            if (parsedDataPages)
                            {
                                throw new InvalidConfigurationException("Duplicate dataPages section", GetType().FullName);
                            }
                            ParseDataPagesSection(child);
                            parsedDataPages = true;
                            break;
                        case DataLoggingNode:
                            if (parsedDataLogging)
                            {
                                throw new InvalidConfigurationException("Duplicate dataLogging section", GetType().FullName);
                            }
                            ParseDataLoggingSection(child);
                            parsedDataLogging = true;
                            break;
                        // The devices section is accepted as a known name but is not read by this
                        // parser, so its contents have no effect on the configuration.
                        case DevicesRootNode:
                            break;

                    }
                }
                Log.Debug("{0} - Parse() completed", GetType().Name);
                // Reached only when the root and every recognised section parsed without throwing.
                retval = true;
            }
            else
            {
                throw new InvalidConfigurationSourceException("string - Filename of XML file to parse", GetType().FullName);
            }
            return retval;
        }

        #endregion Parse
        #region ParseConfigurationRoot

        /// <summary>
        /// Parses the configuration root node.
        /// </summary>
        /// <param name="element"></param>
        private void ParseConfigurationRoot(XmlNode element)
        {
            // The metadata parser works on the root element itself. Its result is stored before
            // the id check, so when the check throws, the configuration already holds the
            // incomplete metadata.
            XmlConfigurationMetaDataParser metaDataParser = new XmlConfigurationMetaDataParser(element);
            _configuration.MetaData = metaDataParser.ExtractMetaData();

            // try to lookup the configuration ID.
            if (_configuration.MetaData != null)
            {
                // The id is checked only when metadata came back. A null result skips the check,
                // and parsing continues without metadata.
                if (!_configuration.MetaData.Id.HasValue)
                {
                    throw new InvalidConfigurationException("id attribute of the configuration is missing, aborting the parsing", GetType().FullName);
                }
            }
        }
        #endregion ParseConfigurationRoot

        #region ParseParametersSection
        /// <summary>
        /// Parses the parameters section into the parsed configuration.
        /// </summary>
        /// <param name="child">The child.</param>
        private void ParseParametersSection(XmlNode child)
        {
            ParameterCategory current = null;

            Log.Debug("ParseParametersSection");
            // All parameters hang under one synthetic top category named Parameters. Categories
            // found below become its children, and loose parameters go straight into its own list.
            ParameterCategory parametersSection = new ParameterCategory { Name = "Parameters" };
            current = parametersSection;
            foreach (XmlNode node in child.ChildNodes)
            {

                // Only category, parameter and comment children are allowed here. Anything else,
                // including stray text content, throws with the offending name in the message.
                switch (node.LocalName)
                {
                    case CategoryNode:
                        // The two-argument overload attaches the new category to parametersSection
                        // itself, so the returned value needs no further handling here.
                        current = ParseParameterCategory(node, parametersSection);
                        break;
                    case ParameterNode:
                        // Parameters placed directly under the section are added as parsed. Unlike
                        // those inside a category, they are not passed through Validate first.
                        ControllerParameterDescriptor descriptor = ParseParameterNode(node, parametersSection);
                        if (descriptor != null)
                        {
                            parametersSection.Parameters.Add(descriptor);
                        }
                        break;
                    case CommentNode:
                        break;
                    default:
                        throw new InvalidConfigurationException(
                            string.Format("Unexpected node of type {0} in parameters section", node.LocalName), 
                            GetType().FullName);
                }
            }
            // Added once per call, so a second Parse on the same parser appends another Parameters
            // tree beside the first.
            _configuration.Parameters.Add(parametersSection);
        }

        /// <summary>
        /// Parses a parameter category node.
        /// </summary>
        /// <param name="categoryNode"></param>
        private ParameterCategory ParseParameterCategory(XmlNode categoryNode)
        {
            // Builds a category with no parent. Unlike the two-argument overload, it attaches the
            // result nowhere, so whoever calls it must store the returned category.
            ParameterCategory category = null;
            foreach (XmlAttribute attr in categoryNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    case PARAM_CATEGORY_NAME:
                        category = new ParameterCategory(null, attr.Value);
                        Log.Debug("ParseParameterCategory - name {0}", attr.Value);
                        break;
                    default:
                        // Any attribute other than name is rejected through
                        // UnknownAttributeException, reported against the category element name.
                        throw new UnknownAttributeException(CategoryNode, attr.LocalName, GetType().FullName);
                } // end switch
            } // end foreach

            // Without a name attribute the category stays null, its children are never looked at,
            // and null is returned.
            if (category != null && categoryNode.HasChildNodes)
            {
                foreach (XmlNode child in categoryNode.ChildNodes)
                {
                    // Only parameter and nested category children are handled; other children are
                    // passed over. Nested categories go through the two-argument overload, which
                    // adds each one to this category's Categories.
                    switch (child.LocalName)
                    {
                        case ParameterNode:
                            Log.Debug("ParseParameterCategory - starting to parse parameter");
                            ControllerParameterDescriptor descriptor = ParseParameterNode(child, category);
                            if (descriptor != null)
                            {
                                category.Parameters.Add(descriptor);
                            }
                            break;
                        case CategoryNode:
                            Log.Debug("ParseParameterCategory {0}, nested category parsing beginning", category.Name);
                            ParseParameterCategory(child, category);
                            break;
                    }
                }
            }
            return category;
        }

        /// <summary>
        /// Parses a parameter category node.
        /// </summary>
        /// <param name="categoryNode"></param>
        /// <param name="parentCategory"></param>
        private ParameterCategory ParseParameterCategory(XmlNode categoryNode, ParameterCategory parentCategory)
        {
            // The category object exists only once its name attribute has been read, so children
            // are parsed only for a named category.
            ParameterCategory category = null;
            Log.Debug("ParseParameterCategory, nested case starting");
            foreach (XmlAttribute attr in categoryNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    case PARAM_CATEGORY_NAME:
                        string categoryName = attr.Value;
                        // A null, empty or whitespace-only name, for example name="  ", throws
                        // instead of creating a category.
                        if (string.IsNullOrWhiteSpace(categoryName))
                        {
                             throw new InvalidConfigurationException("ParseParameterCategory - invalid attribute value (null/empty/whitespace) for category name", GetType().FullName);
                        }

                        category = new ParameterCategory(parentCategory, categoryName);
                        Log.Debug("Found category name {0}", categoryName);
                        break;
                    default:
                        // Any attribute other than name aborts the parse. The message carries only
                        // the method name, not the attribute.
                        throw new InvalidConfigurationException("ParseParameterCategory", GetType().FullName);
                } // end switch
            } // end foreach

            if (category != null && categoryNode.HasChildNodes)
            {
                foreach (XmlNode child in categoryNode.ChildNodes)
                {
                    // Only parameter and category children are handled. Descriptions, comments and
                    // any other child under a category are passed over without error.
                    switch (child.LocalName)
                    {
                        case ParameterNode:
                            Log.Debug("ParseParameterCategory - starting to parse parameter");
                            ControllerParameterDescriptor descriptor = ParseParameterNode(child, category);
                            if (descriptor != null)
                            {
                                // Validate returns null when the descriptor is acceptable and an
                                // error text otherwise. That text is thrown together with the
                                // parameter's name and id so the failing definition can be
                                // located.
                                string error = descriptor.Validate();
                                if (error != null)
                                {
                                    throw new InvalidParameterDefinitionException(error, typeof(XmlConfigurationParser).Name, descriptor.Name, descriptor.Id);
                                }
                                category.Parameters.Add(descriptor);
                            }
                            break;
                        case CategoryNode:
                            Log.Debug("ParseParameterCategory {0}, nested category parsing beginning", category.Name);
                            // The recursion passes this category as the parent. The nested call
                            // adds its own result to category.Categories, so its return value is
                            // not needed here.
                            ParseParameterCategory(child, category);
                            break;
                    }
                }
            }
            // The category is attached to its parent only after all of its children have parsed,
            // so a parent never holds a category whose children threw. An unnamed category stays
            // null and is never attached.
            if (category != null)
            {
                parentCategory.Categories.Add(category);
            }
            return category;
        }
        #region Parameters

        /// <summary>
        /// Parses a parameter node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="category"></param>
        /// <returns></returns>
        private ControllerParameterDescriptor ParseParameterNode(XmlNode node, ParameterCategory category)
        {
            ControllerParameterDescriptor descriptor = null;

             string name = null;

            // Collects every attribute the common switch does not handle, keyed by local name. The
            // type-specific parser reads these entries or rejects them.
            Dictionary<string, string> attributes = new Dictionary<string, string>();

            ParameterType? type = null;
            NumericParameterType? numericType = null;

            uint? id = null;

            // Defaults used when the element leaves the attribute out: an empty description, no
            // target device, writable, and shown in the parameter list.
            string description = string.Empty;
            string targetDevice = null;
            bool readOnly = false;
            bool includeInList = true;

            // Attributes are only collected in this loop, and the required ones are checked after
            // it, so their order in the element does not matter except for the log message below.
            foreach (XmlAttribute attr in node.Attributes)
            {
                switch (attr.LocalName)
                {
                    case PARAM_ATTRIBUTE_NAME:
                        name = attr.Value;
                        Log.Debug("Parameter name {0}", name);
                        break;
                    case PARAM_ATTRIBUTE_TYPE:
                        // The type text may name a ParameterType or a NumericParameterType; in the
                        // second case numericType is also set.
                        type = parseParameterType(attr.Value, out numericType);
                        break;
                    case ParamIncludeInList:
                        // bool.TryParse accepts true or false in any letter case. Any other text,
                        // such as yes or 1, throws.
                        if (!bool.TryParse(attr.Value, out includeInList))
                        {
                            // The id appears in this log only if the id attribute came before
                            // includeInList in the element; otherwise the log shows an empty id.
                            Log.Error("Failed to parse the {0} node for parameter {1}", ParamIncludeInList, id.HasValue ? id.Value.ToString(CultureInfo.InvariantCulture) : string.Empty);
                            throw new InvalidConfigurationException("Could not parse the includeInList attribute", GetType().FullName);
                        }
                        break;
                    case ParamTargetDevice:
                        // An empty or whitespace-only device attribute is an error, while leaving
                        // the attribute out keeps targetDevice null.
                        if (!string.IsNullOrWhiteSpace(attr.Value))
                        {
                            targetDevice = attr.Value;
                        }
                        else
                        {
                            throw new InvalidConfigurationException("Target device name must be specified with device attribute.", GetType().FullName);                            
                        }
                        break;
                    case ParamReadOnly:
                        if (!bool.TryParse(attr.Value, out readOnly))
                        {
                            throw new InvalidConfigurationException(string.Format("Could not parse the readOnly attribute from {0}", attr.Value), GetType().FullName);
                        }
                        break;
                    case PARAM_ATTRIBUTE_ID:
                        uint tmpId;
                        // The id is parsed as an unsigned 32-bit value, so "-1" or "4294967296"
                        // fails and aborts the parse.
                        if (UInt32.TryParse(attr.Value, out tmpId))
                        {
                            id = tmpId;
                        }
                        else
                        {
                            throw new InvalidConfigurationException("Invalid id for the parameter", GetType().FullName);
                        }
                        break;
                    default:
                        // Anything not recognised here, such as minValue or onLabel, is deferred
                        // to the type-specific parser, which decides whether it is allowed.
                        attributes.Add(attr.LocalName, attr.Value);
                        break;
                } // end switch
            } // end foreach attribute

            // Required attributes are checked in the order name, id, type. An element lacking all
            // three therefore reports only the missing name.
            if (name == null)
            {
                throw new InvalidConfigurationException("parameter name missing", GetType().FullName);
            }

            if (!id.HasValue)
            {
                throw new InvalidConfigurationException(string.Format("parameter id missing for parameter {0}", name), GetType().FullName);
            }

            if (!type.HasValue)
            {
                throw new InvalidConfigurationException(string.Format("parameter type missing for parameter {0}", id.Value), GetType().FullName);
            }

            // Child elements are checked against the parameter type. An XML comment inside a
            // parameter element also lands in the default branch and, since #comment matches no
            // allowed pair, throws.
            if (node.HasChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    switch (childNode.LocalName)
                    {
                        case ParameterDescriptionNode:
                            // When several description children exist, the last one wins.
                            description = childNode.InnerText;
                            break;
                        default:
                            // Child nodes other than description are accepted only as "value"
                            // under an Enumeration or "element" under a Struct; any other
                            // combination is rejected with the parameter id and name in the
                            // message.
                            if ((type.Value != ParameterType.Enumeration || childNode.LocalName != "value") &&
                               (type.Value != ParameterType.Struct || childNode.LocalName != StructParameterElementNode))
                            { 
                                throw new InvalidConfigurationException(string.Format("parameter {0}/{1} has unsupported child nodes {2}", id, name, childNode.LocalName), GetType().FullName);
                            }
                            break;
                    } // end switch
                } // end foreach
            } // end if

            // The descriptor is built from the parsed type and numeric subtype; for Boolean it is
            // replaced by a fresh BooleanParameterDescriptor with the same id and name, so any
            // state set on the first instance is dropped before the specifics are applied.
            descriptor = CreateDescriptorForType(type.Value, numericType, id.Value, name);
            switch (type)
            {
                case ParameterType.Boolean:
                    descriptor = new BooleanParameterDescriptor(id.Value, name);
                    ParseParameterSpecifics((BooleanParameterDescriptor)descriptor, attributes);
                    break;

                case ParameterType.Numeric:
                    // Each cast matches the class that CreateDescriptorForType builds for that
                    // type, so each specifics parser receives the concrete descriptor it expects.
                    ParseParameterSpecifics((NumericParameterDescriptor)descriptor, attributes);
                    break;
                case ParameterType.String:
                    ParseParameterSpecifics((StringParameterDescriptor)descriptor, attributes);
                    break;
                case ParameterType.Enumeration:
                    // Enumeration and Struct also receive the element itself, because their
                    // options and fields live in child elements rather than in attributes.
                    ParseParameterSpecifics((EnumerationParameterDescriptor)descriptor, attributes, node);
                    break;
                case ParameterType.Struct:
                    ParseParameterSpecifics((StructParameterDescriptor)descriptor, attributes, node);
                    break;
                default:
                    throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", type.ToString()), GetType().FullName);
            }

            // The common properties are applied after the type-specific parsing. They overwrite
            // any Description that the enumeration parser set from the same child nodes.
            descriptor.Description = description;
            descriptor.IncludeInList = includeInList;
            descriptor.TargetDevice = targetDevice;
            descriptor.ReadOnly = readOnly;

            return descriptor;
        }

        /// <summary>
        /// Parses the parameter type string, setting the parameter type and NumericParameterType interpretation if applicable.
        /// </summary>
        /// <param name="value">The string containing the parameter type.</param>
        /// <param name="numericParameterType">The numeric parameter type to use if the type is numeric.</param>
        /// <returns></returns>
        private ParameterType? parseParameterType(string value, out NumericParameterType? numericParameterType)
        {
            ParameterType? retval = null;
            numericParameterType = null;

            NumericParameterType tmpNumericType;
            // try ParameterType first
            ParameterType tmpType;
            // Matching is case-sensitive, and ParameterType is tried first. A text that names a
            // member of both enums therefore resolves as that ParameterType and leaves the numeric
            // subtype null.
            if (Enum.TryParse(value, false, out tmpType))
            {
                retval = tmpType;
                Log.Debug("Parameter type = {0}", retval);
            }
            // try NumericParameterType next
            else if (Enum.TryParse(value, false, out tmpNumericType))
            {
                // A numeric subtype name implies the Numeric category, and the subtype travels
                // back to the caller through the out parameter.
                retval = ParameterType.Numeric;
                numericParameterType = tmpNumericType;
                Log.Debug("Numeric parameter type = {0}", numericParameterType);
            }
            else
            {
                Log.Debug("{0} is not a recognized type string", value);
                // Unrecognised text throws, so callers never receive null from this method.
                throw new InvalidConfigurationException(string.Format("Could not parse type value {0}", value), GetType().FullName);
            }
            return retval;
        }
        /// <summary>
        /// Creates the ControllerParameterDescriptor for the parameter type.
        /// </summary>
        /// <param name="type">The parameter type.</param>
        /// <param name="numericType">If the parameter is a numeric type, the numeric type to use.</param>
        /// <param name="id">The id to use for the parameter.</param>
        /// <param name="name">The name for the parameter.</param>
        /// <returns></returns>
        private ControllerParameterDescriptor CreateDescriptorForType(ParameterType type, NumericParameterType? numericType, uint id, string name)
        {
            // Every case below either builds a descriptor or throws, so the result is never null.
            ControllerParameterDescriptor descriptor = null;
            switch (type)
            {
                case ParameterType.Boolean:
                    descriptor = new BooleanParameterDescriptor(id, name);
                    break;
                case ParameterType.Numeric:
                    // numericType must have a value whenever type is Numeric; parseParameterType
                    // only returns Numeric from the second branch, where it also sets the subtype.
                    descriptor = new NumericParameterDescriptor(numericType.Value, id, name);
                    break;
                case ParameterType.String:
                    descriptor = new StringParameterDescriptor(id, name);
                    break;
                case ParameterType.Enumeration:
                    descriptor = new EnumerationParameterDescriptor(id, name);
                    break;
                case ParameterType.Struct:
                    descriptor = new StructParameterDescriptor(id, name);
                    break;
                default:
                    // Reached for any ParameterType value outside the five handled here.
                    throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", type.ToString()), GetType().FullName);

            }
            return descriptor;
        }

        /// <summary>
        /// Reads the enumeration's baseType, which fixes how each option's value text is converted,
        /// then collects the options from the value children. The base must be set first because
        /// ParseEnumerationValueNode consults it for every option.
        /// </summary>
        private void ParseParameterSpecifics(EnumerationParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
        {

            // baseType
            if (attributes.ContainsKey("baseType"))
            {
                string baseTypeString = attributes["baseType"];
                NumericParameterType? numericParameterType;
                // baseType accepts the same texts as the type attribute, and an unrecognised text
                // throws inside parseParameterType.
                ParameterType? baseType = parseParameterType(baseTypeString, out numericParameterType);

                // The base descriptor reuses the enumeration's own id and name. It only describes
                // the value type and is stored nowhere but in BaseTypeDescriptor.
                descriptor.BaseTypeDescriptor = CreateDescriptorForType(baseType.Value, numericParameterType, descriptor.Id, descriptor.Name);
                if (descriptor.BaseTypeDescriptor == null)
                {
                    string message = string.Format("Parameter {0} unrecognized baseType value {1}", descriptor.Id,
                                                   baseTypeString ?? string.Empty);
                    throw new InvalidConfigurationException(message, GetType().Name);
                }
            }
            else
            {
                // A missing baseType is an error, because option values could not be converted
                // without it.
                string message = string.Format("Parameter {0} missing baseType attribute",
                                               descriptor.Id);
                throw new InvalidConfigurationException(message, GetType().Name);
            }

            // parse the child nodes - (one description + some number of value nodes)
            if (sourceNode.HasChildNodes)
            {
                // Children other than description and value are passed over here; the callers have
                // already rejected any others.
                foreach (XmlNode child in sourceNode.ChildNodes)
                {
                    switch (child.LocalName)
                    {
                        case ParameterDescriptionNode:
                            descriptor.Description = child.InnerText;
                            break;
                        case "value":
                            // Options that lack a name or a convertible value come back as null
                            // and are dropped without error.
                            EnumerationParameterOption option = ParseEnumerationValueNode(descriptor, child);
                            if (option != null)
                            {
                                descriptor.AllowedValues.Add(option);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one option from a value element's name and value attributes. The label attribute
        /// and any unrecognised attribute are ignored.
        /// </summary>
        private EnumerationParameterOption ParseEnumerationValueNode(EnumerationParameterDescriptor descriptor, XmlNode valueNode)
        {
            EnumerationParameterOption option = new EnumerationParameterOption();

            if (valueNode.Attributes != null)
            {
                foreach (XmlAttribute attr in valueNode.Attributes)
                {
                    // Matched on Name, which includes any prefix, unlike most switches here, which
                    // use LocalName.
                    switch (attr.Name)
                    {
                        case "name":
                            option.Name = attr.Value;
                            break;
                        case "value":
                            // Conversion follows the base descriptor's class. Strings stay as
                            // text, booleans go through bool.Parse, and numbers go through
                            // NumericStringParser with the base's signedness. Any other base class
                            // leaves Value unset, which drops the option.
                            if (descriptor.BaseTypeDescriptor is StringParameterDescriptor)
                            {
                                option.Value = attr.Value;
                            }
                            else if (descriptor.BaseTypeDescriptor is BooleanParameterDescriptor)
                            {
                                try
                                {
                                    option.Value = bool.Parse(attr.Value);
                                }
                                catch (FormatException)
                                {
                                    // bool.Parse throws FormatException for any text other than
                                    // true or false in any letter case, and it is rethrown here as
                                    // a configuration error.
                                    throw new InvalidConfigurationException("Failed to parse a boolean when extracting the EnumerationParameter", GetType().Name);
                                }
                            }
                            else if (descriptor.BaseTypeDescriptor is NumericParameterDescriptor)
                            {
                                try
                                {
                                    bool signed = ((NumericParameterDescriptor)descriptor.BaseTypeDescriptor).Signed;
                                    option.Value = NumericStringParser.Parse(attr.Value, 64, signed);
                                }
                                catch (ArgumentException)
                                {
                                    // Only ArgumentException is converted; any other exception
                                    // from NumericStringParser propagates unchanged.
                                    throw new InvalidConfigurationException("Failed to parse a numeric parameter when extracting the enumeration parameter value", GetType().Name);
                                }
                            }
                            break;
                        case "label":
                            // nothing to do
                            break;
                    }
                }
            }

            // Both name and value must end up set. For example, <value name="Off"/> with no value
            // attribute returns null.
            if (option.Value != null && option.Name != null)
            {
                return option;
            }
            return null;
        }

        /// <summary>
        /// Turns each element child into a field descriptor, appended to Elements in document
        /// order.
        /// </summary>
        private void ParseParameterSpecifics(StructParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
        {
            // sequence becomes each field's id, so the first element gets 0, the second 1, and so
            // on. It advances only when a field was added.
            uint sequence = 0;
            if (sourceNode.HasChildNodes)
            {
                foreach (XmlNode child in sourceNode.ChildNodes)
                {
                    // Children other than element, such as description, are skipped here.
                    if (child.LocalName == StructParameterElementNode)
                    {
                        ControllerParameterDescriptor element = ParseStructElementNode(child, sequence);
                        if (element != null)
                        {
                            descriptor.Elements.Add(element);
                            sequence++;
                        }
                    }
                }           
            }
        }

        /// <summary>
        /// Works like ParseParameterNode, except that the id is the position passed in rather than
        /// an attribute, and the device attribute is not read.
        /// </summary>
        private ControllerParameterDescriptor ParseStructElementNode(XmlNode elementNode, uint elementCount)
        {
            ControllerParameterDescriptor descriptor = null;

            string name = null;

            Dictionary<string, string> attributes = new Dictionary<string, string>();

            ParameterType? type = null;
            NumericParameterType? numericType = null;

            string description = string.Empty;
            bool readOnly = false;
            bool includeInList = true;

            if (elementNode.Attributes != null)
            {
                foreach (XmlAttribute attr in elementNode.Attributes)
                {
                    // Only name, type, includeInList and readOnly are read. Other attributes are
                    // ignored and never reach the attributes dictionary, which therefore stays
                    // empty for the specifics parsers below.
                    switch (attr.Name)
                    {
                        case PARAM_ATTRIBUTE_NAME:
                            name = attr.Value;
                            Log.Debug("Parameter name {0}", name);
                            break;
                        case PARAM_ATTRIBUTE_TYPE:
                            type = parseParameterType(attr.Value, out numericType);
                            break;
                        case ParamIncludeInList:
                            if (!bool.TryParse(attr.Value, out includeInList))
                            {
                                Log.Error("Failed to parse the {0} node for element {1}", attr.Name, name);
                                throw new InvalidConfigurationException(
                                    "Could not parse the includeInList attribute",
                                    GetType().FullName);
                            }
                            break;
                        case ParamReadOnly:
                            if (!bool.TryParse(attr.Value, out readOnly))
                            {
                                throw new InvalidConfigurationException(
                                    string.Format("Could not parse the readOnly attribute from {0}", attr.Value),
                                    GetType().FullName);
                            }
                            break;
                    }
                }
            }

            if (name == null)
            {
                throw new InvalidConfigurationException("parameter name missing", GetType().FullName);
            }

            if (!type.HasValue)
            {
                throw new InvalidConfigurationException(
                    string.Format("parameter type missing for element {0}", name),
                    GetType().FullName);
            }

            if (elementNode.HasChildNodes)
            {
                foreach (XmlNode childNode in elementNode.ChildNodes)
                {
                    switch (childNode.LocalName)
                    {
                        case ParameterDescriptionNode:
                            description = childNode.InnerText;
                            break;
                        default:
                            // Only Enumeration fields may have value children. Any other child, an
                            // XML comment included, throws with the field name.
                            if (type.Value != ParameterType.Enumeration || childNode.LocalName != "value")
                            {
                                throw new InvalidConfigurationException(
                                    string.Format("Element {0} has unsupported child nodes {1}", name,
                                                  childNode.LocalName), GetType().FullName);
                            }
                            break;
                    } // end switch
                } // end foreach
            } // end if

            // The element's position, not an attribute, becomes the id of the descriptor.
            descriptor = CreateDescriptorForType(type.Value, numericType, elementCount, name);
            switch (type)
            {
                case ParameterType.Boolean:
                    descriptor = new BooleanParameterDescriptor(elementCount, name);
                    ParseParameterSpecifics((BooleanParameterDescriptor)descriptor, attributes);
                    break;

                case ParameterType.Numeric:
                    ParseParameterSpecifics((NumericParameterDescriptor)descriptor, attributes);
                    break;
                case ParameterType.String:
                    ParseParameterSpecifics((StringParameterDescriptor)descriptor, attributes);
                    break;
                case ParameterType.Enumeration:
                    ParseParameterSpecifics((EnumerationParameterDescriptor)descriptor, attributes, elementNode);
                    break;
                // A field of type Struct reaches this branch, so a struct cannot contain another
                // struct.
                default:
                    throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", type.ToString()), GetType().FullName);
            }

            descriptor.Description = description;
            descriptor.IncludeInList = includeInList;
            // TargetDevice is not set for struct fields and keeps whatever the descriptor class
            // starts with.
            descriptor.ReadOnly = readOnly;

            return descriptor;
        }

        /// <summary>
        /// Applies the optional numeric attributes useUpDownControl, scale, units, minValue and
        /// maxValue. Unlike the string and boolean parsers, this one ignores unknown keys rather
        /// than rejecting them.
        /// </summary>
        private void ParseParameterSpecifics(NumericParameterDescriptor descriptor, Dictionary<string, string> attributes)
        {
            // useUpDown (bool optional)
            // minValue/maxValue
            // scale (optional)
            foreach (KeyValuePair<string, string> attr in attributes)
            {
                string attribute = attr.Key.Trim();

                // UseUpDownControl
                if (attribute == ParamAttrUseUpDown)
                {
                    ParseUpDownAttribute(descriptor, attr.Value);
                    continue;
                }

                // Scale
                if (attribute == ParameterScaleAttribute)
                {
                    ParseScaleAttribute(descriptor, attr.Value);
                    continue;
                }

                if (attribute == ParameterUnitsAttribute)
                {
                    // Units text is stored exactly as given, with no parsing.
                    descriptor.Units = attr.Value;
                    continue;
                }
                // minValue
                if (attribute == "minValue")
                {
                    ParseMinValueDelegate minParseDelegate;
                    // try to parse the string to the expected numeric form
                    // minValue/maxValue
                    switch (descriptor.Size)
                    {
                        // Size 1 uses sbyte or byte, 2 uses short or ushort, 4 uses int or uint,
                        // and 8 uses long or ulong. For example, a signed size 1 parameter reads
                        // minValue="-128" as an sbyte.
                        case 1:
                            minParseDelegate = new ParseMinValueDelegate(descriptor.Signed ? (ParseMinValueDelegate)ParseMinValueSigned8 : ParseMinValueUnsigned8);
                            break;
                        case 2:
                            minParseDelegate = new ParseMinValueDelegate(descriptor.Signed ? (ParseMinValueDelegate)ParseMinValueSigned16 : ParseMinValueUnsigned16);
                            break;
                        case 4:
                            minParseDelegate = new ParseMinValueDelegate(descriptor.Signed ? (ParseMinValueDelegate)ParseMinValueSigned32 : ParseMinValueUnsigned32);
                            break;
                        case 8:
                            minParseDelegate = new ParseMinValueDelegate(descriptor.Signed ? (ParseMinValueDelegate)ParseMinValueSigned64 : ParseMinValueUnsigned64);
                            break;
                        // Sizes other than 1, 2, 4 and 8 skip the attribute. Here continue moves
                        // on to the next attribute rather than just leaving the switch.
                        default:
                            // unsupported size, the min value is not parsed
                            continue;
                    }
                    // A value outside the chosen type's range, such as 300 for an unsigned size 1
                    // parameter, fails TryParse and leaves the minimum unset without any error.
                    minParseDelegate(descriptor, attr.Value);
                    continue;
                }

                // maxValue
                if (attribute == "maxValue")
                {
                    ParseMaxValueDelegate maxParseDelegate;
                    // try to parse the string to the expected numeric form
                    // minValue/maxValue
                    switch (descriptor.Size)
                    {
                        case 1:
                            maxParseDelegate = new ParseMaxValueDelegate(descriptor.Signed ? (ParseMaxValueDelegate)ParseMaxValueSigned8 : ParseMaxValueUnsigned8);
                            break;
                        case 2:
                            maxParseDelegate = new ParseMaxValueDelegate(descriptor.Signed ? (ParseMaxValueDelegate)ParseMaxValueSigned16 : ParseMaxValueUnsigned16);
                            break;
                        case 4:
                            maxParseDelegate = new ParseMaxValueDelegate(descriptor.Signed ? (ParseMaxValueDelegate)ParseMaxValueSigned32 : ParseMaxValueUnsigned32);
                            break;
                        case 8:
                            maxParseDelegate = new ParseMaxValueDelegate(descriptor.Signed ? (ParseMaxValueDelegate)ParseMaxValueSigned64 : ParseMaxValueUnsigned64);
                            break;
                        default:
                            // unsupported size, the max value is not parsed
                            continue;
                    }
                    // Uses the same width selection as minValue. This is the last check in the
                    // loop body, so no continue is needed.
                    maxParseDelegate(descriptor, attr.Value);
                }
            }
        }

        /// <summary>
        /// Both delegate types share one signature, so each width gets a min helper and a max
        /// helper that differ only in the setter they call.
        /// </summary>
        private delegate void ParseMinValueDelegate(NumericParameterDescriptor descriptor, string value);
        private delegate void ParseMaxValueDelegate(NumericParameterDescriptor descriptor, string value);
        /// <summary>
        /// Each helper below tries one integer type and calls the setter only when parsing
        /// succeeds. Unparsable or out-of-range text is ignored without error.
        /// </summary>
        private void ParseMinValueSigned8(NumericParameterDescriptor descriptor, string value)
        {
            sbyte tmp;
            if (sbyte.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(tmp);
            }
        }
        private void ParseMaxValueSigned8(NumericParameterDescriptor descriptor, string value)
        {
            sbyte tmp;
            if (sbyte.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(tmp);
            }
        }
        private void ParseMinValueSigned16(NumericParameterDescriptor descriptor, string value)
        {
            short tmp;
            if (short.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(tmp);
            }
        }
        private void ParseMaxValueSigned16(NumericParameterDescriptor descriptor, string value)
        {
            short tmp;
            if (short.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(tmp);
            }
        }
        private void ParseMinValueSigned32(NumericParameterDescriptor descriptor, string value)
        {
            int tmp;
            if (int.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(tmp);
            }
        }
        private void ParseMaxValueSigned32(NumericParameterDescriptor descriptor, string value)
        {
            int tmp;
            if (int.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(tmp);
            }
        }
        private void ParseMinValueSigned64(NumericParameterDescriptor descriptor, string value)
        {
            long tmp;
            if (long.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(tmp);
            }
        }
        private void ParseMaxValueSigned64(NumericParameterDescriptor descriptor, string value)
        {
            long tmp;
            if (long.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(tmp);
            }
        }
        private void ParseMinValueUnsigned8(NumericParameterDescriptor descriptor, string value)
        {
            byte tmp;
            if (byte.TryParse(value, out tmp))
            {
                // Unsigned values are widened to ulong before being set, while the signed helpers
                // pass their own type to the setter.
                descriptor.SetMinValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMaxValueUnsigned8(NumericParameterDescriptor descriptor, string value)
        {
            byte tmp;
            if (byte.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMinValueUnsigned16(NumericParameterDescriptor descriptor, string value)
        {
            ushort tmp;
            if (ushort.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMaxValueUnsigned16(NumericParameterDescriptor descriptor, string value)
        {
            ushort tmp;
            if (ushort.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMinValueUnsigned32(NumericParameterDescriptor descriptor, string value)
        {
            uint tmp;
            if (uint.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMaxValueUnsigned32(NumericParameterDescriptor descriptor, string value)
        {
            uint tmp;
            if (uint.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(Convert.ToUInt64(tmp));
            }
        }
        private void ParseMinValueUnsigned64(NumericParameterDescriptor descriptor, string value)
        {
            ulong tmp;
            if (ulong.TryParse(value, out tmp))
            {
                descriptor.SetMinValue(tmp);
            }
        }
        private void ParseMaxValueUnsigned64(NumericParameterDescriptor descriptor, string value)
        {
            ulong tmp;
            if (ulong.TryParse(value, out tmp))
            {
                descriptor.SetMaxValue(tmp);
            }
        }

        private void ParseScaleAttribute(NumericParameterDescriptor descriptor, string value)
        {
            int scale;
            // scale must be an integer; any other text aborts the parse.
            if (int.TryParse(value, out scale))
            {
                descriptor.Scale = scale;
            }
            else
            {
                throw new InvalidConfigurationException(string.Format("Could not parse {0}, expected int", ParameterScaleAttribute), GetType().FullName);
            }
        }

        /// <summary>
        /// Returns the parsed flag or throws; there is no default value.
        /// </summary>
        private bool ParseUpDownAttribute(string value)
        {
            bool tmp;
            if (bool.TryParse(value, out tmp))
            {
                return tmp;
            }
            else
            {
                throw new InvalidConfigurationException(string.Format("Could not parse {0}, expected bool", ParamAttrUseUpDown), GetType().FullName);
            }
        }

        private void ParseUpDownAttribute(NumericParameterDescriptor descriptor, string value)
        {
            descriptor.UseUpDownControl = ParseUpDownAttribute(value);
        }

        /// <summary>
        /// Only minLength and maxLength are allowed as extra attributes on a string parameter. Any
        /// other, for example units, throws.
        /// </summary>
        private void ParseParameterSpecifics(StringParameterDescriptor descriptor, Dictionary<string, string> attributes)
        {
            // minLength, maxLength (optional)
            foreach (KeyValuePair<string, string> attr in attributes)
            {
                switch (attr.Key)
                {
                    case "minLength":
                        int min;
                        if (int.TryParse(attr.Value, out min))
                        {
                            descriptor.MinimumLength = min;
                        }
                        else
                        {
                            throw new InvalidConfigurationException("Could not parse minLength, expected integer", GetType().FullName);
                        }
                        break;
                    case "maxLength":
                        int max;
                        if (int.TryParse(attr.Value, out max))
                        {
                            descriptor.MaximumLength = max;
                        }
                        else
                        {
                            throw new InvalidConfigurationException("Could not parse maxLength, expected integer", GetType().FullName);
                        }
                        break;
                    default:
                        throw new InvalidConfigurationException(string.Format("string parameter unexpected attribute {0}", attr.Key), GetType().FullName);
                }
            }
        }

        /// <summary>
        /// Boolean parameters take only onLabel and offLabel, stored as given; any other extra
        /// attribute throws.
        /// </summary>
        private void ParseParameterSpecifics(BooleanParameterDescriptor descriptor, Dictionary<string, string> attributes)
        {
            // onLabel
            // offLabel

            foreach (KeyValuePair<string, string> attr in attributes)
            {
                switch (attr.Key)
                {
                    case "onLabel":
                        descriptor.OnLabel = attr.Value;
                        break;
                    case "offLabel":
                        descriptor.OffLabel = attr.Value;
                        break;
                    default:
                        throw new InvalidConfigurationException(string.Format("boolean parameter unexpected attribute {0}", attr.Key), GetType().FullName);
                }
            }
        }

        #endregion Parameters
        #endregion ParseParametersSection

        #region ParseApplicationSection
        /// <summary>
        /// Parses the application section.
        /// </summary>
        /// <param name="child">The child.</param>
        private void ParseApplicationSection(XmlNode child)
        {
            // The title is applied only after the children, and only if the attribute was present,
            // so a section without windowTitle keeps the existing title.
            string windowTitle = null;
            foreach (XmlAttribute attr in child.Attributes)
            {
                // Attributes other than windowTitle are ignored here.
                switch (attr.LocalName)
                {
                    case "windowTitle":
                        windowTitle = attr.Value;
                        break;
                }
            }
            if (child.HasChildNodes)
            {
                foreach (XmlNode node in child.ChildNodes)
                {
                    // Unrecognised children are ignored. For companyLogo, both the image content
                    // and its optional backColor attribute are read from the same element.
                    switch (node.LocalName)
                    {
                        case "features":
                            ParseApplicationFeaturesSection(node);
                            break;
                        case "connections":
                            ParseConnectionsSection(node);
                            break;
                        case "commDevice":
                            ParseCommDeviceSection(node);
                            break;
                        case "companyLogo":
                            _configuration.Logo = ParseLogoNode(node);
                            ParseLogoColorAttribute(node);
                            break;
                        case "taskbarIconFile":
                            // Only the icon's name text is stored here. taskbarIcon, handled next,
                            // carries the icon data itself, and the two are independent settings.
                            _configuration.TaskbarIconName = ParseTaskbarIconNameNode(node);
                            break;
                        case "taskbarIcon":
                            _configuration.TaskbarIcon = ParseTaskbarIconNode(node);
                            break;
                    }
                }
            }
            if (windowTitle != null)
            {
                _configuration.WindowTitle = windowTitle;
            }
        }

        private void ParseCommDeviceSection(XmlNode commDeviceNode)
        {
            // commId stays 0 when the element has no id attribute.
            int commId = 0;
            bool parsedValue = false;
            foreach (XmlAttribute attr in commDeviceNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    case PARAM_ATTRIBUTE_ID:
                        // A value that does not parse is a configuration error, not device id 0.
                        parsedValue = int.TryParse(attr.Value, out commId);
                        if (!parsedValue)
                        {
                            throw new InvalidConfigurationException("Invalid commDevice id attribute", GetType().FullName);
                        }
                        break;
                    default:
                        // Any attribute other than id aborts the parse.
                        throw new UnknownAttributeException(commDeviceNode.LocalName, attr.LocalName, GetType().FullName);
                }
            }
            // Written even when no id attribute was given, so an empty commDevice element sets the
            // id to 0.
            _configuration.CommDeviceID = commId;
        }

        private string ParseTaskbarIconNameNode(XmlNode iconNode)
        {
            // Only surrounding whitespace is removed; the text is kept as a name and not loaded.
            return iconNode.InnerText.Trim();
        }

        /// <summary>
        /// Converts the encoded icon into a icon file.
        /// </summary>
        /// <param name="iconNode"></param>
        /// <returns></returns>
        private Icon ParseTaskbarIconNode(XmlNode iconNode)
        {
            // Invalid base64 makes FromBase64String throw FormatException, which is not converted
            // into a configuration error.
            byte[] decodedBytes = Convert.FromBase64String(iconNode.InnerText.Trim());

            var memoryStream = new MemoryStream(decodedBytes);

            var newIcon = new Icon(memoryStream);
            return newIcon;
        }

        /// <summary>
        /// Converts the encoded image into a bitmap.
        /// </summary>
        /// <param name="logoNode"></param>
        /// <returns></returns>
        private Image ParseLogoNode(XmlNode logoNode)
        {
            byte[] decodedBytes = Convert.FromBase64String(logoNode.InnerText);

            var memoryStream = new MemoryStream(decodedBytes);

            // Image.FromStream needs its stream to stay open for the image's lifetime, so the
            // MemoryStream is left undisposed.
            var newImage = Image.FromStream(memoryStream);

            //this takes the bitmap and writes it to a memory stream
            var stream = new MemoryStream();
            newImage.Save(stream, ImageFormat.Bmp);

            // The image decoded from the XML text is what is returned.
            return newImage;
        }

        private void ParseLogoColorAttribute(XmlNode logoNode)
        {
            // nothing to do if there are no attributes
            if (logoNode.Attributes != null && logoNode.Attributes.Count == 0)
            {
                // An element without attributes keeps the existing LogoBackColor.
                return;
            }

            Log.Debug("Parsing the backColor attribute");
            // The attribute indexer returns null when backColor is absent.
            XmlAttribute backColorAttribute = logoNode.Attributes["backColor"];
            // nothing to do either if backColor is not among the attributes
            if (backColorAttribute == null)
            {
                return;
            }
            string backColor = backColorAttribute.Value;

            // The pattern is not anchored and allows no spaces. "rgb(10,20,30)" yields 10, 20 and
            // 30, while "10, 20, 30" does not match and throws below.
            var colorRegEx = new Regex(@"(\d+),(\d+),(\d+)");

            if (colorRegEx.IsMatch(backColor))
            {
                Match match = colorRegEx.Match(backColor);

                string red = match.Groups[1].Value;
                string green = match.Groups[2].Value;
                string blue = match.Groups[3].Value;

                // Components above 255 make Color.FromArgb throw ArgumentException, and digit runs
                // too long for an int make int.Parse throw OverflowException; neither is wrapped
                // as a configuration error.
                _configuration.LogoBackColor = Color.FromArgb(1, int.Parse(red), int.Parse(green), int.Parse(blue));
            }
            else
            {
                Log.Fatal("Invalid Input for the backColor attribute:  " + backColor);
                throw new InvalidConfigurationException("Invalid backColor attribute", typeof(XmlConfigurationParser).FullName);
            }



        }

        /// <summary>
        /// Parses the application features section.
        /// </summary>
        /// <param name="applicationNode"></param>
        private void ParseApplicationFeaturesSection(XmlNode applicationNode)
        {
            bool featureState;

            // one of more features can be defined, so loop through each feature node found
            foreach (XmlNode featureNode in applicationNode.ChildNodes)
            {
                // Each known feature name maps to one configuration flag. Unknown names, comments
                // among them, are passed over.
                switch (featureNode.LocalName)
                {
                    case "reprogramming":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        // The flag changes only when an enabled attribute parsed. Otherwise the
                        // value already in the configuration stays.
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableReprogramming = featureState;
                        }
                        break;
                    // Matched through the shared parameters constant, so renaming
                    // ParameterRootNode also renames this feature element.
                    case ParameterRootNode:
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableParameters = featureState;
                        }
                        break;
                    case "dateTime":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableDateTime = featureState;
                        }
                        break;
                    case "liveData":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableLiveData = featureState;
                        }
                        break;
                    case "messages":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableMessagesWindow = featureState;
                        }
                        break;
                    case "files":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableFiles = featureState;
                        }
                        break;
                    // Also shares its constant with the top-level dataLogging section name.
                    case DataLoggingNode:
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableDataLogging = featureState;
                        }
                        break;
                    case "diagnostics":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableControllerDiagnostics = featureState;
                        }
                        break;
                    case "multiConfig":
                        Log.Debug("Parsing features/{0}", featureNode.LocalName);
                        if (ParseApplicationFeatureNode(featureNode, out featureState))
                        {
                            _configuration.EnableMultipleConfigurations = featureState;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns whether an enabled attribute was found and parsed, with its value placed in
        /// enabled. For example, enabled="yes" returns false, and the caller leaves its flag as it
        /// was.
        /// </summary>
        private bool ParseApplicationFeatureNode(XmlNode featureNode, out bool enabled)
        {
            enabled = false;
            bool retVal = false;
            foreach (XmlAttribute attr in featureNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    case "enabled":
                        retVal = bool.TryParse(attr.Value, out enabled);
                        break;
                    default:
                        // Any attribute other than enabled aborts the parse.
                        throw new UnknownAttributeException(featureNode.LocalName, attr.LocalName, GetType().FullName);
                }

            }
            return retVal;
        }

        private void ParseConnectionsSection(XmlNode connectionsRoot)
        {
            if (connectionsRoot.HasChildNodes)
            {
                foreach (XmlNode node in connectionsRoot.ChildNodes)
                {
                    // wifi and usb are accepted and ignored. Every other child, an XML comment
                    // among them, throws with its name.
                    switch (node.LocalName)
                    {
                        case "wifi":
                            // not yet implemented
                            break;
                        case "j1939":
                            ParseJ1939ConnectionSettings(node);
                            break;
                        case "usb":
                            // not yet implemented
                            break;
                        default:
                            {
                                string message = string.Format("Unrecognized connection type: {0}", node.Name);
                                throw new InvalidConfigurationException(message, GetType().Name);
                            }
                    }
                }
            }

        }

        /// <summary>
        /// Writes through ParsedConfiguration, which is the same object as _configuration. A
        /// missing or unparsable enabled attribute leaves the J1939 setting unchanged, and other
        /// attributes are ignored.
        /// </summary>
        private void ParseJ1939ConnectionSettings(XmlNode node)
        {
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    if (attribute.LocalName == "enabled")
                    {
                        bool enabled;
                        if (bool.TryParse(attribute.Value, out enabled))
                        {
                            ParsedConfiguration.ConnectionSettings.EnableJ1939 = enabled;
                        }
                    }
                }
            }
        }

        #endregion ParseApplicationSection

        #region Parse Device Data Definitions

        private void ParseDataPagesSection(XmlNode child)
        {
            DataPage page = null;

            Log.Debug("ParseDataPagesSection");
            // Each page element becomes one DataPage appended to the configuration in document
            // order. Comments are skipped and anything else throws.
            foreach (XmlNode node in child.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case DataPageNode:
                        page = ParseDataPage(node);
                        if (page != null)
                        {
                            Log.Debug("Successfully parsed live data page definition {0}", page.Title);
                            _configuration.DataPages.Add(page);
                        }
                        break;
                    case CommentNode:
                        break;
                    default:
                        throw new InvalidConfigurationException(
                            string.Format("Unexpected node of type {0} in data pages section", node.LocalName),
                            GetType().FullName);
                }
            }
        }

        private DataPage ParseDataPage(XmlNode pageNode)
        {
            DataPage page = null;
            // Only title is allowed as an attribute on a page.
            foreach (XmlAttribute attr in pageNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    case DataPageTitleAttribute:
                        page = new DataPage { Title = attr.Value };
                        Log.Debug("ParseDataPage - title {0}", attr.Value);
                        break;
                    default:
                        throw new UnknownAttributeException(DataPageNode, attr.LocalName, GetType().FullName);
                } // end switch
            } // end foreach

            // An untitled page is numbered from the count of pages already stored: with two pages
            // added before it, this one becomes Data Page 3. Pages from an earlier Parse on the
            // same parser count too.
            if (page == null)
            {
                page = new DataPage { Title = String.Format("Data Page {0}", _configuration.DataPages.Count + 1) };
            }

            if (pageNode.HasChildNodes)
            {
                foreach (XmlNode childNode in pageNode.ChildNodes)
                {
                    switch (childNode.LocalName)
                    {
                        case DataPointNode:
                            DataPoint dataPoint = ParseDataPointNode(childNode);
                            if (dataPoint != null)
                            {
                                page.Parameters.Add(dataPoint);
                            }
                            break;
                        case CommentNode:
                            break;
                        default:
                            // A child other than dataPoint or a comment aborts the parse.
                            throw new UnknownAttributeException(DataPageNode, childNode.LocalName, GetType().FullName);
                    } // end switch
                } // end foreach
            } // end if

            return page;
        }

        private DataPoint ParseDataPointNode(XmlNode dataPointNode)
        {
            DataPoint dataPoint = null;

            uint? id = null;
            string description = null;
            foreach (XmlAttribute attr in dataPointNode.Attributes)
            {
                switch (attr.LocalName)
                {
                    // The id is read from an attribute named parameter, which is the same text as
                    // the parameter element constant.
                    case ParameterNode:
                        // A value that uint.Parse rejects, such as abc or -1, is treated as absent
                        // and is then reported below as a missing identifier.
                        try
                        {
                            id = uint.Parse(attr.Value);
                        }
                        catch (Exception)
                        {
                            id = null;
                        }
                        break;
                    case "label":
                        // label becomes the data point's Name and stays null when omitted.
                        description = attr.Value;
                        break;
                    default:
                        throw new InvalidConfigurationException(
                            string.Format("Unexpected attribute of type {0} in dataPoint definition", attr.LocalName),
                            GetType().FullName);
                }
            }

            if (!id.HasValue)
            {
                throw new InvalidConfigurationException(
                    "Missing parameter identifier in dataPoint definition",
                    typeof(XmlConfigurationParser).FullName);
            }
            else
            {
                dataPoint = new DataPoint { Name = description, Id = id.Value } ;
            }
            return dataPoint;
        }
        #region Data Logging Section
        private void ParseDataLoggingSection(XmlNode child)
        {
            Log.Debug("ParseDataLoggingSection");
            // The section is rebuilt as a new list that replaces any previous one, unlike the
            // parameter and page lists, which are appended to.
            List<DataLoggingId> dataLoggingList = new List<DataLoggingId>();
            // Every child but a comment becomes an entry.
            foreach (XmlNode node in child.ChildNodes)
            {
                if (node.LocalName == CommentNode)
                {
                    continue;
                }
                // Each attribute is read by its exact name, and a missing one leaves that property
                // null. The child element's own name is not checked, so any non-comment element
                // produces an entry.
                DataLoggingId entry = new DataLoggingId
                {
                    Option = node.Attributes["option"]?.InnerText,
                    latitudeId = node.Attributes["latitude"]?.InnerText,
                    longitudeId = node.Attributes["longitude"]?.InnerText,
                    speedOverGroundId = node.Attributes["SOG"]?.InnerText
                };
                dataLoggingList.Add(entry);
            }
            _configuration.DataLogging = dataLoggingList;
        }
        #endregion Data Logging Section
        #endregion Parse Device Data Definitions
        #endregion IConfigurationParser Methods

        #region Class Properties

        /// <summary>
        /// Gets the configuration that was successfully parsed by the parser.
        /// </summary>
        public ApplicationConfiguration ParsedConfiguration => _configuration;

        #endregion Class Properties
        #endregion Methods
    }
}

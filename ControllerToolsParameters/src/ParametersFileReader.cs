/*
 * Loads a parameters XML file and turns it into a header and a list of id and value units. Open
 * loads the document; GetHeader locates the root element and reads its name, generation time and
 * signature once, caching the result; Read uses that root to collect each child element that has a
 * numeric id, keeping a text message for each child it skips. Header, items and messages are
 * returned together in one ParameterFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ControllerTools.Common;
using NLog;

namespace ControllerTools.Parameters
{
    public class ParametersFileReader : IDisposable
    {
        private static readonly Logger Log = LogManager.GetLogger("ParametersFileReader");
        private XmlDocument _document;
        private ParameterFileHeaderData _header;
        private List<ParameterFileUnit> _parameters;
        private List<string> _messages;
        private XmlNode _rootNode;
        
        
        public bool Open(string filename)
        {
            _document = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while loading.
            _document.XmlResolver = null;
            try
            {
                _document.Load(filename);
            }
            catch (System.IO.FileNotFoundException e)
            {
                Log.Debug(e, "File not found");
                return false;
            }
            catch (XmlException e)
            {
                Log.Debug(e, "XML problem");
                return false;
            }

            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor style interface to close input stream
        /// </summary>
        public void Close()
        {
            _document = null;
        }
        
        
        public ParameterFileHeaderData GetHeader()
        {
            // The header is built once; if no root is found it stays null, so the caller gets null
            // and a later call searches again.
            if (_header == null)
            {
                if (GetRootNode())
                {
                    _header = new ParameterFileHeaderData();
                    ExtractHeader();
                }
            }

            return _header;
        }

        public ParameterFile Read()
        {
            if (_header == null)
            {
                GetHeader();
            }
            
            // Runs even when the root search found no element, which gives an empty item list and
            // a null Header in the result.
            ExtractParameters();

            var parameterFile = new ParameterFile
                {
                    Header = _header,
                    Items = _parameters,
                    Messages = _messages
                };
            
            return parameterFile;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _document = null;
            }
        }

        /// <summary>
        /// Locate the root node of the document, `parameters'
        /// Verifies that the file is a valid file of this type
        /// </summary>
        /// <returns></returns>
        private bool GetRootNode()
        {
            if (!_document.HasChildNodes)
            {
                return false;
            }
            
            // Matches the element name anywhere in the document; the first match in document order
            // is taken as the root.
            var list = _document.GetElementsByTagName(ParameterRootAttributes.NodeName);
            
            if (list.Count == 0)
            {
                return false;
            }
            
            _rootNode = list[0];
            // The match is kept only when its local name also equals the node name, so an element
            // whose qualified name carries a prefix is refused.
            if (_rootNode.LocalName != ParameterRootAttributes.NodeName)
            {
                return false;
            }
            
            return true;
        }

        private void ExtractHeader()
        {
            foreach (XmlAttribute attribute in _rootNode.Attributes)
            {
                switch (attribute.LocalName)
                {
                    case ParameterRootAttributes.Name:
                         _header.Name = attribute.Value;
                        break;

                    case ParameterRootAttributes.Generated:
                        DateTime dt;
                        // DateTime.TryParse uses the current culture; the writer's round-trip UTC
                        // text with a Z suffix comes back converted to local time.
                        if (!DateTime.TryParse(attribute.Value, out dt))
                        {
                            throw new ControllerToolsException("Attempt to parse the generated attribute failed (not a valid DateTime)");
                        }
                        _header.Created = dt;
                        break;

                    case ParameterRootAttributes.Signature:
                        Guid guid;
                        if (!Guid.TryParse(attribute.Value, out guid))
                        {
                            throw new ControllerToolsException("Attempt to parse the signature attribute failed (not a valid Guid)");
                        }
                        _header.Signature = guid;
                        break;

                    // Attributes other than the three known ones are ignored.
                    default:
                        break;
                }
            }
        }
        
        private void ExtractParameters()
        {
            // Each read starts a new list, so reading again does not repeat the entries.
            _parameters = new List<ParameterFileUnit>();
            
            _messages = new List<string>();
            
            // A file without a parameters root gives no items, and comments are skipped.
            if (_rootNode != null && _rootNode.HasChildNodes)
            {
                foreach (XmlElement node in _rootNode.ChildNodes.OfType<XmlElement>())
                {
                    if (!node.HasAttribute(ParameterAttributes.Id))
                    {
                        var nodeText = string.Empty;
                        // The element's whole markup goes into the message so the skipped node can
                        // be found in the file.
                        var textResult = node.OuterXml;
                        if (textResult != null)
                        {
                            nodeText = textResult;
                        }
                        _messages.Add(string.Format("Could not process node due to missing id attribute: {0}", nodeText));
                        continue;
                    }
                    
                    // InnerText joins all text inside the element, including the text of any
                    // nested elements.
                    var txt = node.InnerText;
                    ushort id;
                    // Ids must fit a ushort, 0 to 65535: "70000" or "-1" fails, and the node is
                    // skipped with a message.
                    if (!ushort.TryParse(node.Attributes[ParameterAttributes.Id].Value, out id))
                    {
                        _messages.Add(string.Format("Failed to parse parameter id value: {0}", node.Attributes[ParameterAttributes.Id].Value));
                        continue;
                    }

                    var unit = new ParameterFileUnit
                    {
                        Parameter = id, 
                        Value = txt
                    };

                    _parameters.Add(unit);
                } // foreach
            }
        }
    }
}

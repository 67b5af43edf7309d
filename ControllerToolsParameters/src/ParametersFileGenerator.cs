/*
 * Writes controller parameters to an XML file in three steps: Initialize creates the writer and
 * opens the root element with its name, signature and generation time, Add then writes one element
 * per parameter, and GenerateFile closes the root and the file. All three share the one XmlWriter
 * field, so Add and GenerateFile need Initialize to have run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using ControllerTools.Common.Parameters;

namespace ControllerTools.Parameters
{
    public class ParametersFileGenerator
    {
        private XmlWriter _writer;
        
        public List<ParameterFileWarning> Add(ControllerParameter parameter)
        {
            List<ParameterFileWarning> warnings = null;
            
            /*
             * incoming parameter can't be null
             * */
            if (parameter == null)
            {
                throw new ArgumentNullException("parameter", "Null invalid value, expecting instance of the ControllerParameter");
            }

            _writer.WriteStartElement(ParameterAttributes.NodeName);
            var value = parameter.ExportValue();
            // The id is formatted with the invariant culture so the text stays plain digits for
            // the reader's ushort parse, e.g. 42 becomes "42".
            _writer.WriteAttributeString(ParameterAttributes.Id, parameter.Descriptor.Id.ToString(CultureInfo.InvariantCulture));
            _writer.WriteValue(value);            
            _writer.WriteEndElement();
            
            return warnings;
        }
        
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool GenerateFile()
        {
            // Ends the root element opened in Initialize; each parameter element was already
            // closed in Add.
            _writer.WriteEndElement();
            _writer.Flush();
            _writer.Close();
            return true;
        }

        public void Initialize(Guid configurationId, string name, string outputFileName)
        {
            var xmlWriterSettings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineOnAttributes = true
                };

            _writer = XmlWriter.Create(outputFileName, xmlWriterSettings);
            _writer.WriteStartElement(ParameterRootAttributes.NodeName);
            if (!string.IsNullOrEmpty(name))
            {
                _writer.WriteAttributeString(ParameterRootAttributes.Name, name);
            }
            // The B format wraps the Guid in braces, which Guid.TryParse in the reader accepts.
            _writer.WriteAttributeString(ParameterRootAttributes.Signature, configurationId.ToString("B"));
            // Current time converted to UTC, written in the round-trip O format.
            _writer.WriteAttributeString(ParameterRootAttributes.Generated, DateTime.Now.ToUniversalTime().ToString("O"));
        }
        
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _writer.Dispose();
                _writer = null;
            }
        }
    }
}

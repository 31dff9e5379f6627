/*
 * Loads a 3DMark 11 XML result export. Each benchmark/results/result element becomes a dictionary
 * from child element name to that child's text, and these dictionaries are collected in Content in
 * document order.
 */
using System.Collections.Generic;

using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Intel.Cysafen.Dppa.Service.Support
{
    class Log3DMark11Parser
    {
        internal List<Dictionary<string, string>> Content { get; private set; } = new List<Dictionary<string, string>>();

        internal Log3DMark11Parser(byte[] data)
        {
            XDocument xDoc;
            using (MemoryStream stream = new MemoryStream(data))
            {
                try
                {
                    // DTDs are refused and no resolver is set, so external entities are not
                    // loaded. Malformed XML is rethrown as InvalidDataException.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader xmlReader = XmlReader.Create(stream, settings))
                    {
                        xDoc = XDocument.Load(xmlReader);
                    }
                }
                catch (XmlException)
                {
                    throw new InvalidDataException();
                }

                // The root name is compared as an XName, so a root in a namespace does not match.
                // At least one result element is required.
                if (xDoc.Root.Name != "benchmark" ||
                    xDoc.Root.Element("results") == null ||
                    xDoc.Root.Element("results").Element("result") == null)
                    throw new InvalidDataException();
            }

            foreach (XElement result in xDoc.Root.Element("results").Elements("result"))
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                foreach (XElement element in result.Elements())
                {
                    // LocalName drops any namespace. A result with two children of the same name
                    // makes Dictionary.Add throw ArgumentException.
                    dict.Add(element.Name.LocalName, element.Value);
                }
                Content.Add(dict);
            }
        }
    }
}

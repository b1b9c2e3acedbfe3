/*
 * Converts objects to and from XML strings with XmlSerializer, building a new serializer for the
 * requested type on each call. The generic Deserialize casts its result, while the Type-based
 * overload returns object for callers that only know the type at runtime.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    public class XMLHelper
    {
        public static string Serialize<T>(T value)
        {
            // A null value gives null rather than an XML document; for value types T this check
            // never fires.
            if (value == null)
            {
                return null;
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Encoding = new UnicodeEncoding(false, false), // no BOM in a .NET string
                Indent = false,
                OmitXmlDeclaration = false
            };

            using (StringWriter textWriter = new StringWriter())
            {
                // The writer is disposed before textWriter.ToString() is read, so its buffered
                // output is flushed into the StringWriter first.
                using (XmlWriter xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    xmlSerializer.Serialize(xmlWriter, value);
                }
                return textWriter.ToString();
            }
        }

        public static object Deserialize(Type T, string xml)
        {
            // Null or empty input returns null instead of letting the reader fail on an empty
            // document.
            if (String.IsNullOrEmpty(xml))
            {
                return null;
            }

            XmlSerializer xmlSerializer = new XmlSerializer(T);
            XmlReaderSettings settings = new XmlReaderSettings();

            using (StringReader textReader = new StringReader(xml))
            {
                using(XmlReader xmlReader = XmlReader.Create(textReader, settings))
                {
                    return xmlSerializer.Deserialize(xmlReader);
                }
            }
        }

        public static T Deserialize<T>(string xml)
        {
            // Same empty-input rule as the Type-based overload, except that default(T) is
            // returned.
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();

            using (StringReader textReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
                {
                    return (T)xmlSerializer.Deserialize(xmlReader);
                }
            }
        }
    }
}

/*
 * Gives data objects XML and JSON round-tripping. XML goes through one XmlSerializer per concrete
 * type, cached in a static dictionary shared by every instance and by the static generic reader,
 * while JSON goes through Newtonsoft.Json. Instance readers pick the type from the runtime type of
 * the object they are called on, and the static readers use T.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace Ralvira.Data
{
    [Serializable]
    public abstract class DataObject : IDataObject
    {
        /// <summary>
        /// Explicit implementation, so the key is reachable only through an IDataObject reference
        /// and, not being public on the class, is left out of XML and JSON output.
        /// </summary>
        object IDataObject.Key
        {
            get;
            set;
        }

        /// <summary>
        /// One serializer per type: a serializer built from a mapping generates code that is never
        /// unloaded, so it is made once and reused.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> XmlSerializers = new ConcurrentDictionary<Type, XmlSerializer>();

        protected DataObject() : base()
        {
        }

        public virtual void Normalize()
        {
        }

        public virtual string SerializeToXml(bool indentOutput)
        {
            var settings =  new XmlWriterSettings();

            // Output starts directly at the root element, with no XML declaration.
            settings.OmitXmlDeclaration = true;
            settings.Encoding = new UTF8Encoding();
            if (indentOutput)
            {
                settings.Indent = true;
            }
            else
            {
                settings.Indent = false;
            }

            var output = new StringBuilder();

           
            XmlReflectionImporter importer = new XmlReflectionImporter();
            using (XmlWriter writer = XmlWriter.Create(output, settings))
            {
                // Keyed by runtime type, so each derived class gets its own serializer; under
                // contention the factory may run more than once, but GetOrAdd keeps and returns a
                // single stored instance.
                var xmlSerializer = XmlSerializers.GetOrAdd(this.GetType(), type => new XmlSerializer(importer.ImportTypeMapping(type)));
                xmlSerializer.Serialize(writer, this);
            }

            return output.ToString();
        }

        public virtual IDataObject DeserializeFromXml(string rawData)
        {
            XmlReflectionImporter importer = new XmlReflectionImporter();
            var xmlSerializer = XmlSerializers.GetOrAdd(this.GetType(), type => new XmlSerializer(importer.ImportTypeMapping(type)));
            return (IDataObject)xmlSerializer.Deserialize(new StringReader(rawData))!;
        }

        public static T DeserializeFromXml<T>(string rawData) where T : DataObject
        {
            XmlReflectionImporter importer = new XmlReflectionImporter();
            // Keyed by typeof(T), so it shares the cache entry with instance calls whose runtime
            // type is exactly T.
            var xmlSerializer = XmlSerializers.GetOrAdd(typeof(T), type => new XmlSerializer(importer.ImportTypeMapping(type)));
            return (T)xmlSerializer.Deserialize(new StringReader(rawData))!;
        }

        public virtual string SerializeToJson()
        {
            var settings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.MicrosoftDateFormat
            };
            // Dates are written in the \/Date(milliseconds)\/ form rather than ISO 8601.
            return JsonConvert.SerializeObject(this, settings);
        }

        public virtual IDataObject DeserializeFromJson(string rawData)
        {
            // Read as the runtime type, as DeserializeFromXml does.
            return (IDataObject)JsonConvert.DeserializeObject(rawData, this.GetType())!;
        }

        public static T? DeserializeFromJson<T>(string rawData) where T : DataObject
        {
            // Reads exactly T, with no runtime-type lookup, and returns null when the JSON text is
            // the literal null.
            return JsonConvert.DeserializeObject<T>(rawData);
        }
    }
}

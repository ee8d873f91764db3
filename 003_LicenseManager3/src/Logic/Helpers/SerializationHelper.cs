/*
 * Converts objects to and from text: JSON through Newtonsoft.Json with default settings, and XML
 * through XmlSerializer without namespace declarations. The XML readers handle failure
 * differently. The generic Deserialize throws on empty input or invalid XML, while the Type-based
 * overload swallows parse errors and returns a new instance of the type instead.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace LicenseManager3.Logic.Helpers
{
    public static class SerializationHelper
    {
        public static string SerializeJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeJson<T>(string json) where T : class
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string Serialize(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            // Uses the runtime type, so a derived object is written with its own root element and
            // members.
            var serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType());
            using (var writer = new StringWriter())
            {
                var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace suppresses the default xsi and
                // xsd namespace attributes on the root.
                ns.Add(string.Empty, string.Empty);
                serializer.Serialize(writer, obj, ns);
                return writer.ToString();
            }
        }
        public static string Serialize(object obj, Type[] extraTypes)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            // extraTypes lets the serializer accept derived types that appear in members declared
            // as a base type.
            var serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType(), extraTypes);
            using (var writer = new StringWriter())
            {
                var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                ns.Add(string.Empty, string.Empty);
                serializer.Serialize(writer, obj, ns);
                return writer.ToString();
            }
        }
        public static T Deserialize<T>(string xml) where T : class
        {
            if (string.IsNullOrEmpty(xml))
                throw new ArgumentNullException("xml");
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
        public static object Deserialize(Type type, string xml)
        {
            object obj = null;
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    var serializer = new System.Xml.Serialization.XmlSerializer(type);
                    using (var reader = new StringReader(xml))
                    {
                        obj = serializer.Deserialize(reader);
                    }
                }
                catch { }
            }
            // Empty input or any deserialization error leaves obj null, so a fresh instance from
            // the parameterless constructor is returned. Callers therefore cannot tell bad XML
            // from defaults.
            if (obj == null)
                obj = Activator.CreateInstance(type);
            return obj;
        }
    }
}

/*
 * Writes an object to an XML file with XmlSerializer and reads it back. The serializer is built
 * from the object's runtime type when writing and from the given type when reading, so the two
 * must match for a round trip.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace BaseLib.Util
{
    /// <summary>
    /// Reads and writes objects as XML files with XmlSerializer.
    /// </summary>
    public static class XmlSerialization
    {
        public static void SerializeObject(object obj, string file)
        {
            using (var writer = new StreamWriter(file))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
        }

        public static object DeserializeObject(string file, Type type)
        {
            using (var reader = new StreamReader(file))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

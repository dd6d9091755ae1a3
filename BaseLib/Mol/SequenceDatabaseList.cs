/*
 * Deserialization root of databases.xml; Tables.ReadDatabaseList turns a null array into an empty
 * one.
 */
using System.Xml.Serialization;

namespace BaseLib.Mol
{
    /// <summary>
    /// Root of conf/databases.xml.
    /// </summary>
    public class SequenceDatabaseList
    {
        [XmlElement("SequenceDatabase")]
        public SequenceDatabase[] SequenceDatabases { get; set; }
    }
}

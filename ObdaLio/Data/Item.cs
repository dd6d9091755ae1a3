/*
 * A DictionaryElement key-value pair, serialized under an Item root element.
 */
using System;
using System.Xml.Serialization;

namespace ObdaLio.Data
{
    [Serializable()]
    [XmlRoot(ElementName = "Item", IsNullable
        = false)]
    public class Item : DictionaryElement
    {
    }
}

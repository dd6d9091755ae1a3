/*
 * A DictionaryElement key-value pair, serialized under a Fraction root element.
 */
using System;
using System.Xml.Serialization;

namespace ObdaLio.Data
{
    [Serializable()]
    [XmlRoot(ElementName = "Fraction", IsNullable
        = false)]
    public class Fraction : DictionaryElement
    {
    }
}

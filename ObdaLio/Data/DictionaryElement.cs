/*
 * Pairs an untyped key with an untyped value and serializes each as its own Key and Value element
 * under a DictionaryElement root.
 */
using System;
using System.Xml.Serialization;

namespace ObdaLio.Data
{
    [Serializable]
    [XmlRoot(ElementName = "DictionaryElement", IsNullable
        = false)]
    public class DictionaryElement
    {
        /// <summary>
        /// Both fields are typed as object, so the serializer records each value's runtime type in
        /// the XML.
        /// </summary>
        private object key;
        private object value;

        [XmlElement("Key")]
        public object Key
        {
            get
            {
                return this.key;
            }
            set
            {
                this.key = value;
            }
        }

        [XmlElement("Value")]
        public object Value
        {
            get
            {
                return this.value;
            }
            set
            {
                this.value = value;
            }
        }
    }
}

/*
 * Holds a named column for XML serialization: the name is written as the Name attribute and the
 * entries as a list of Item key-value elements.
 */
using System;
using System.Xml.Serialization;

namespace ObdaLio.Data
{
    [Serializable]
    [XmlRoot(ElementName = "Column", IsNullable
        = false)]
    public class Column
    {
        private string name;
        private Item[] items;

        [XmlAttribute("Name")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// XmlSerializer writes the array as an Items element with one Item child per entry.
        /// </summary>
        [XmlArrayItem("Item")]
        public Item[] Items
        {
            get
            {
                return this.items;
            }
            set
            {
                this.items = value;
            }
        }
    }
}

/*
 * Adds an N-terminus flag to a label modification. The base constructor reads the base fields
 * first, then this flag is read, and WriteImpl writes only the flag.
 */
using System.IO;
using BaseLib.Mol;

namespace MsLib.Search
{
    public class TerminalLabel : LabelModification
    {
        public bool IsNterm { get; set; }

        public TerminalLabel(Modification modification, bool isNterm):base(modification)
        {            
            this.IsNterm = isNterm;
        }


        internal TerminalLabel(BinaryReader reader)
            : base(reader)
        {
            this.IsNterm = reader.ReadBoolean();
        }


        public override void WriteImpl(BinaryWriter writer)
        {            
            writer.Write(this.IsNterm);
        }
    }
}

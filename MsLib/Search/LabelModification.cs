using System.IO;
using BaseLib.Mol;

namespace MsLib.Search
{
    /// <summary>
    /// A label modification (e.g. SILAC Arg10). Its binary form is the modification name followed by
    /// what WriteImpl of the subclass adds.
    /// </summary>
    public class LabelModification
    {
        public Modification Modification { get; private set; }

        public LabelModification(Modification modification)
        {
            Modification = modification;
        }

        internal LabelModification(BinaryReader reader)
        {
            Modification = Tables.Modifications[reader.ReadString()];
        }

        public string Name
        {
            get { return Modification.Name; }
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Name);
            WriteImpl(writer);
        }

        /// <summary>Hook for the fields of subclasses; a residue label has none.</summary>
        public virtual void WriteImpl(BinaryWriter writer)
        {
        }

        /// <summary>The labelled residue, or null for a terminal label or an unknown name.</summary>
        public static AminoAcid GetAminoAcidFromLabel(string labelName)
        {
            if (!Tables.Modifications.ContainsKey(labelName))
            {
                return null;
            }
            Modification mod = Tables.Modifications[labelName];
            return mod.IsInternal && mod.AaCount == 1 ? AminoAcids.FromLetter(mod.GetAaAt(0)) : null;
        }

        /// <summary>The label of that name, or null when no such modification exists.</summary>
        public static LabelModification GetLabelByName(string name)
        {
            if (!Tables.Modifications.ContainsKey(name))
            {
                return null;
            }
            Modification mod = Tables.Modifications[name];
            return mod.IsInternal ? new LabelModification(mod) : new TerminalLabel(mod, mod.IsNterminal);
        }
    }
}

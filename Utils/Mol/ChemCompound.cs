namespace Utils.Mol
{
    /// <summary>
    /// A known chemical compound.
    /// </summary>
    public class ChemCompound
    {
        public string name;
        public string cas;
    }
}

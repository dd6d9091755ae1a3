namespace BaseLib.Mol
{
    /// <summary>
    /// A cross-linker of conf/crosslinks.xml.
    /// </summary>
    public class CrossLinker : StorableItem
    {
    }
}

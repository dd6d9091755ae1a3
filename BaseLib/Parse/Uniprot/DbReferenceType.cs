namespace BaseLib.Parse.Uniprot
{
    /// <summary>
    /// Cross-reference databases of UniProt entries; the lower-case name equals the lower-case
    /// 'type' attribute of the dbReference element.
    /// </summary>
    public enum DbReferenceType
    {
        pdb
    }
}

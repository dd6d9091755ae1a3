/*
 * Holds one taxon's scientific name, set once in the constructor and read back through
 * GetScientificName; TaxonomyItems builds these from the lines of taxonomy.txt.
 */
namespace BaseLib.Mol
{
    /// <summary>
    /// A taxon of conf/taxonomy.txt.
    /// </summary>
    public class TaxonomyItem
    {
        private readonly string scientificName;

        public TaxonomyItem(string scientificName)
        {
            this.scientificName = scientificName;
        }

        public string GetScientificName()
        {
            return scientificName;
        }
    }
}

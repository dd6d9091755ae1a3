using System.Collections.Generic;

namespace MsLib.Sequence
{
    /// <summary>
    /// Summary description for ISequenceDisplayModel.
    /// </summary>
    public interface ISequenceDisplayModel
    {
        /// <summary>
        /// Annotation for one protein of a group, picked by protInd.
        /// </summary>
        ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd);

        /// <summary>
        /// The site ids for the given protein entry id.
        /// </summary>
        /// <param name="proteinGroupId">the protein entry id</param>
        /// <param name="i">the data set</param>
        /// <returns>the site ids</returns>
        int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i);

        /// <summary>
        /// Gets the names of the modifications of sites that are covered by peptides
        /// </summary>
        /// <returns>
        /// modifications 
        /// </returns>
        string[] GetInternalModifications();

        /// <summary>
        /// The peptide ids for the given site id.
        /// </summary>
        /// <param name="sid">the site id</param>
        /// <param name="i">the data set</param>
        /// <returns>the peptide ids</returns>
        List<int> GetPeptideIdsForSite(int sid, int i);

        /// <summary>
        /// The positions at which the site lies within the peptide, relative to N terminus
        /// </summary>
        /// <param name="sid">the site id</param>
        /// <param name="i">the data set</param>
        /// <returns>the relative position, 0 = N terminal</returns>
        List<int> GetPositionsWithinPepForSite(int sid, int i);

        /// <summary>
        /// The peptide sequence for the provided id.
        /// </summary>
        /// <param name="pepId">the peptide id</param>
        /// <returns>the peptide sequence</returns>
        string GetPeptideSequenceAt(int pepId);

        /// <summary>
        /// Indicates if the given peptide maps to a unique protein group.
        /// </summary>
        /// <param name="pepId">The peptide id.</param>
        /// <returns>true if it maps uniquely to a protein group</returns>
        bool PeptideIsUniqueGroup(int pepId);

        /// <summary>
        /// Indicates if the given peptide maps to a unique protein.
        /// </summary>
        /// <param name="pepId">The peptide id.</param>
        /// <returns>true if it maps uniquely to a protein</returns>
        bool PeptideIsUniqueProtein(int pepId);
    }
}

/*
 * Adapts a BasicCombinedData instance to ISequenceDisplayModel: each method looks up a protein
 * group, site or peptide by index in the stored data and returns one of its members, with no
 * caching or checks of its own.
 */
using MsLib.Data.Protein;
using MsLib.Search;
using MsLib.Sequence;
using System.Collections.Generic;

namespace ObdaLio.Viewer.Forms
{
    public class SequenceDisplayModel : ISequenceDisplayModel
    {
        private readonly BasicCombinedData cdata;

        public SequenceDisplayModel(BasicCombinedData cdata)
        {
            this.cdata = cdata;
        }

        public ProteinAnnotation GetProteinAnnotation(int proteinGroupId, int protInd)
        {
            var pg = cdata.GetProteinGroupAt(proteinGroupId);
            return pg.GetProteinAnnotation(protInd);
        }

        public int[] GetSiteIdsForProteinGroup(int proteinGroupId, int i)
        {
            return cdata.GetProteinGroupAt(proteinGroupId).GetSiteIds(i);
        }

        public string[] GetInternalModifications()
        {
            return cdata.GetInternalModifications();
        }

        /// <summary>
        /// A site is located by the pair (sid, i), and the same pair must be passed to
        /// GetPositionsWithinPepForSite so its list lines up with these peptide ids.
        /// </summary>
        public List<int> GetPeptideIdsForSite(int sid, int i)
        {
            return cdata.GetSiteAt(sid, i).PepIds;
        }

        public List<int> GetPositionsWithinPepForSite(int sid, int i)
        {
            return cdata.GetSiteAt(sid, i).PosWithinPep;
        }

        public string GetPeptideSequenceAt(int pepId)
        {
            return cdata.GetPeptideAt(pepId).Sequence;
        }

        public bool PeptideIsUniqueGroup(int pepId)
        {
            return cdata.GetPeptideAt(pepId).UniqueGroup;
        }

        public bool PeptideIsUniqueProtein(int pepId)
        {
            return cdata.GetPeptideAt(pepId).UniqueProtein;
        }
    }
}

/*
 * Builds dependent sites for each cluster and stores each cluster's array in the combined data.
 * Per cluster, the private overload walks every protein group and resolves its first protein's
 * sequence, throwing if that sequence or any group peptide's position in it cannot be found. It
 * then sorts the pass's grouped sites, merges those that match and collects the survivors over a
 * fixed number of passes. With no clusters, the combined data is initialised instead.
 */
using System.Collections.Generic;
using ObdaLio.Basic;
using MsLib.Data.Protein;
using ObdaLio.Data;
using MsLib.Data.Peptide;
using BaseLib.Num;
using System;
using BaseLib.Util;
using MsLib.Data.ModPep;
using MsLib.Data.Sites;
using MsLib.Data.Evidence;

namespace ObdaLio.ProteinTasks
{
    public static class DependentSiteDetection
    {
        /// <summary>
        /// Runs the per-cluster overload for cluster indices 0 to nclusters-1, handing each result
        /// to cdata together with the total cluster count.
        /// </summary>
        public static void DetermineSites(CombinedData cdata, DorleRaParams mqpar, ProteinSet proteinSet,
            int nclusters)
        {
            for (int j = 0; j < nclusters; j++)
            {
                DependentSite[] dependentSites = DetermineSites(cdata, j, proteinSet, mqpar);
                cdata.SetDependentSites(dependentSites, j, nclusters);
            }
            // With nclusters of 0 the loop above never runs, so InitDependentSites is the only
            // setup cdata gets.
            if (nclusters == 0)
                cdata.InitDependentSites();
        }

        private static DependentSite[] DetermineSites(CombinedData cdata, int icluster,
            ProteinSet proteinSet, DorleRaParams mqpar)
        {
            int count = cdata.ProteinGroupCount;
            var dependentSiteList = new List<DependentSite>();
            var peptideList = cdata.GetPeptides();
            // Runs exactly 20 passes; each pass appends its surviving sites to dependentSiteList,
            // so the returned array gathers the results of all passes in pass order.
            for (int it = 0; it < 20; it++)
            {
                List<DependentSite> groupedDependentSites =
                    new List<DependentSite>();
                for (int i = 0; i < count; i++)
                {
                    ProteinGroup proteinGroup = cdata.GetProteinGroupAt(i);
                    IDictionary<int, IdentifiedPeptide> peptideMap = proteinGroup.GetPeptideMap(peptideList);
                    // Only the group's first protein id (index 0) is looked up; a sequence missing
                    // from proteinSet stops the whole run with an exception naming that id.
                    string proteinId = proteinGroup.GetProteinId(0);
                    Protein protein = proteinSet.Get(proteinId);

                    if (protein == null)
                    {
                        throw new Exception("The fasta file does not contain a sequence for " + proteinId + ".");
                    }
                    var sequenceToIndex = SiteDetection.GetPeptideToIndex(protein, mqpar);
                    var proteinPosToDependentSite = new Dictionary<int, DependentSite>();
                    HashSet<int> mtaSet = new HashSet<int>();
                    foreach (var modPepId in proteinGroup.GetModifiedPeptideIds(peptideMap))
                    {
                        ModificationSpecificPeptide modPep = cdata.GetModifiedPeptideAt(modPepId, peptideMap);

                        foreach (MultipletDependentEvidence mde in modPep.MultipletDependentEvidence)
                        {
                        }

                        IdentifiedPeptide peptide = peptideMap[modPep.PeptideId];
                        string sequence = peptide.Sequence;
                        // Every modified peptide's base sequence must be found in the protein's
                        // position map, or an exception naming the accession and sequence is
                        // thrown.
                        if (!sequenceToIndex.ContainsKey(sequence))
                            throw new Exception(protein.Accession + " does not contain " + sequence);
                        int start = sequenceToIndex[sequence];
                    }
                    DependentSite[] mtaArray = proteinPosToDependentSite.GetValues();
                    foreach (DependentSite d in mtaArray)
                    {
                        var peptideMapSmall = d.GetPeptideMapSmall(peptideList);
                    }
                }
                foreach (DependentSite s in groupedDependentSites)
                {
                    DependentSite s1 = s;
                    s1.Sort2();
                }

                // The earlier entry absorbs each later one that SameAs reports equal, and the
                // absorbed slot becomes null so it is skipped afterwards; with sites 0, 1 and 2
                // where 0 matches 2, site 2 folds into 0 and only 0 and 1 remain.
                for (int i = 0; i < groupedDependentSites.Count; i++)
                {
                    if (groupedDependentSites[i] == null)
                        continue;
                    for (int j = i+1; j < groupedDependentSites.Count; j++)
                    {
                        if (groupedDependentSites[j] == null)
                            continue;
                        if (groupedDependentSites[i].SameAs(groupedDependentSites[j]))
                        {
                            groupedDependentSites[i].Incorporate(groupedDependentSites[j]);
                            groupedDependentSites[j] = null;
                        }
                    }
                }
                // Slots nulled by merging are dropped, so only merged representatives reach the
                // result.
                foreach (DependentSite ds in groupedDependentSites)
                {
                    var ds1 = ds;
                    if (ds1 != null)
                        dependentSiteList.Add(ds1);
                }
            }
            return dependentSiteList.ToArray();
        }
    }
}

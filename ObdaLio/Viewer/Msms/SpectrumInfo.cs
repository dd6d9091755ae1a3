using System;
using System.Collections.Generic;
using System.Linq;
using MsLib.Analyzer;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;

namespace ObdaLio.Viewer.Msms
{
    /// <summary>
    /// One MS/MS spectrum in the viewer: where it comes from, how it was recorded, its peptide
    /// hits and the annotations drawn on it.
    /// </summary>
    public class SpectrumInfo : IDisposable
    {
        public int ScanNumber { get; set; }
        public string RawFileName { get; set; }
        public string RawFilePath { get; set; }
        public string CombinedPath { get; set; }
        public MsmsMassAnalyzer MassAnalyzer { get; set; }
        public FragmentationType FragmentationType { get; set; }
        public FragmentSpectrumSettings FragmentSpectrumSettings { get; set; }
        public MsmsSpectrum spectrum;
        public string[] FixedModifications { get; set; }
        public PeptideHit MainHit { get; set; }
        public PeptideHit SecondPeptideHit { get; set; }
        public List<Annotation> AllAnnotations { get; } = new List<Annotation>();

        /// <summary>The higher-scoring of the main and the second-peptide hit.</summary>
        public PeptideHit BestHit
        {
            get { return MainHit == null || SecondPeptideHit != null && SecondPeptideHit.Score > MainHit.Score ? SecondPeptideHit : MainHit; }
        }

        /// <summary>Smallest m/z of the spectrum; NaN without peaks.</summary>
        public double MinMass()
        {
            return spectrum == null || spectrum.Count == 0 ? double.NaN : spectrum.masses.Min();
        }

        public double MaxMass()
        {
            return spectrum == null || spectrum.Count == 0 ? double.NaN : spectrum.masses.Max();
        }

        /// <summary>Frees the spectrum; the annotations are dropped with it.</summary>
        public void Dispose()
        {
            spectrum?.Dispose();
            spectrum = null;
            AllAnnotations.Clear();
        }
    }
}

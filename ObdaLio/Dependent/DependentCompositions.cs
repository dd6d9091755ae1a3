/*
 * Builds a fixed table of named mass-shift compositions, each given as a molecule added, a
 * molecule removed and a DepModType, and derives parallel lookup arrays from it. The static
 * initializer of compositions calls InitCompositions. That method fills the public static arrays
 * as a side effect and returns the compositions reordered to match masses, so compositions[i] and
 * masses[i] describe the same entry. Two subsets are also extracted: entries with a nonzero
 * SpecialTolerance go into specialMasses and specialTols, and entries with both window bounds go
 * into minMasses and maxMasses. Within each subset the paired arrays share one reordering, so
 * their indices stay aligned.
 */
using System.Collections.Generic;
using System.Linq;
using BaseLib.Mol;
using BaseLib.Util;

namespace ObdaLio.Dependent {
    /// <summary>
    /// Holds no instance state and every member is static. The five arrays are public and mutable,
    /// so replacing one array of a pair without its partner breaks the index alignment that
    /// InitCompositions sets up.
    /// </summary>
    public class DependentCompositions {
        /// <summary>
        /// Mass of every composition, reordered so that masses[i] equals compositions[i].Mass. Two
        /// entries can share a value: Disulfide bond and Comp.:-H8C4N2O2 pass the same type and the
        /// same single removed molecule, H8C4N2O2.
        /// </summary>
        public static double[] masses;
        /// <summary>
        /// Masses of the entries that carry their own nonzero SpecialTolerance, with specialTols[i]
        /// holding the tolerance for specialMasses[i]. Five entries set it explicitly: di-, tri-
        /// and tetra-Oxidation and Carboxylation at 0.01, and Comp.:O-H2 at 0.011.
        /// </summary>
        public static double[] specialMasses;
        /// <summary>
        /// Parallel to specialMasses and reordered with the same index array, so a tolerance is
        /// found by using the index of its mass.
        /// </summary>
        public static double[] specialTols;
        /// <summary>
        /// Lower bounds of the explicit mass windows, with maxMasses[i] holding the upper bound of
        /// the same entry. Many neighbouring windows share an edge; for example, Cation:Mg ends at
        /// 21.9725, where Cation:Na begins.
        /// </summary>
        public static double[] minMasses;
        /// <summary>
        /// Upper window bounds, parallel to minMasses, so (minMasses[i], maxMasses[i]) spans one
        /// entry, such as -0.3 to 0.3 for Unmodified.
        /// </summary>
        public static double[] maxMasses;

        /// <summary>
        /// Returns the composition table aligned with masses and assigns all five static arrays on
        /// the way. The shown class calls it only from the initializer of compositions, so each
        /// array is built once when the class is initialized.
        /// </summary>
        private static DependentComposition[] InitCompositions() {
            // The listing order below does not reach callers, because the return applies the mass
            // permutation. New entries can therefore be added anywhere in the list without
            // shifting the alignment of the arrays.
            List<DependentComposition> comps = new List<DependentComposition>();
            // Each entry gives a name, the molecule added, the molecule removed (null for none)
            // and a DepModType. In composite names the part before the minus sign is the first
            // molecule and the part after it the second; for example, Comp.:O-H2 passes O and then
            // H2. Entries with only a removed molecule carry negative windows, such as Reduction
            // at -16.016 to -15.955. Labeling entries such as Lys8 add Cx6Nx2 and remove C6N2,
            // with equal element counts on both sides. Optional initializers set a window or a
            // SpecialTolerance, and these decide membership in the subsets built below.
            comps.AddRange(new DependentComposition[] {
			new DependentComposition("Unmodified", null, null, DepModType.Unmodified) {WindowMin = -0.3, WindowMax = 0.3},
			new DependentComposition("Deamidation", new Molecule ("O"),  new Molecule ("HN"),  DepModType.Unknown) {WindowMin = 0.950, WindowMax = 0.9935},
			new DependentComposition("Oxidation", new Molecule ("O"),  null,  DepModType.Unknown) {WindowMin = 15.965, WindowMax = 16.0220},
			new DependentComposition("di-Oxidation", new Molecule ("O2"),  null,  DepModType.Unknown) { SpecialTolerance=0.01},
			new DependentComposition("tri-Oxidation", new Molecule ("O3"),  null,  DepModType.Unknown) { SpecialTolerance=0.01},
			new DependentComposition("tetra-Oxidation", new Molecule ("O4"),  null,  DepModType.Unknown) { SpecialTolerance=0.01},
			new DependentComposition("Carboxylation", new Molecule ("CO2"),  null,  DepModType.Unknown) { SpecialTolerance=0.01},
			new DependentComposition("Reduction", null ,  new Molecule ("O"),  DepModType.Unknown) {WindowMin = -16.016, WindowMax = -15.955},
			new DependentComposition("Comp.:C4-S", new Molecule ("C4"),  new Molecule ("S"),  DepModType.Unknown) {WindowMin = -16.047, WindowMax = -16.016},
			new DependentComposition("Comp.:O-H2", new Molecule ("O"),  new Molecule ("H2"),  DepModType.Unknown) { SpecialTolerance=0.011},
			new DependentComposition("Comp.:O2-H", new Molecule ("O2"),  new Molecule ("H"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:O2-H2", new Molecule ("O2"),  new Molecule ("H2"),  DepModType.Unknown) { },	
			new DependentComposition("Acetaldehyde", new Molecule ("C2H2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Acetylation", new Molecule ("C2H2O"),  null,  DepModType.Unknown) { },
			new DependentComposition("tri-Methylation", new Molecule ("C3H6"),  null,  DepModType.Unknown) { },
			new DependentComposition("Loss of ammonia", null ,  new Molecule ("NH3"),  DepModType.Unknown) {WindowMin = -17.0500, WindowMax = -16.9850},
			new DependentComposition("Loss of water", null,  new Molecule ("H2O"),  DepModType.Unknown) {WindowMin = -18.036, WindowMax = -17.9850},
			new DependentComposition("Trp->Kynurenin", new Molecule ("O"),  new Molecule ("C"),  DepModType.Unknown) { },
			new DependentComposition("Methylation", new Molecule ("CH2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Sulfide", new Molecule ("S"),  null,  DepModType.Unknown) { },
			new DependentComposition("Phosphorylation", new Molecule ("HPO3"),  null,  DepModType.Unknown) {WindowMin = 79.95, WindowMax = 79.985},
			new DependentComposition("Carbamidomethyl", new Molecule ("H3C2NO"),  null,  DepModType.Unknown) { },
			new DependentComposition("Carbamyl", new Molecule ("HCNO"),  null,  DepModType.Unknown) { },
			new DependentComposition("Carboxymethyl", new Molecule ("H2C2O2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:H5C2NOS", new Molecule ("H5C2NOS"),  null,  DepModType.Unknown) { },
			new DependentComposition("Trisulfide bond", new Molecule ("S"),  new Molecule ("H8C4N2O2"),  DepModType.Unknown) { },
			new DependentComposition("Tetrasulfide bond", new Molecule ("S2"),  new Molecule ("H8C4N2O2"),  DepModType.Unknown) { },
                  new DependentComposition("Lys8", new Molecule("Cx6Nx2"), new Molecule("C6N2"), DepModType.LabelingReagent),
				new DependentComposition("Lys4", new Molecule ("Hx4"),  new Molecule ("H4"),  DepModType.LabelingReagent) { },
                  new DependentComposition("Arg10", new Molecule("Cx6Nx4"), new Molecule("C6N4"), DepModType.LabelingReagent),
                  new DependentComposition("Arg6", new Molecule("Cx6"), new Molecule("C6"), DepModType.LabelingReagent),
                  new DependentComposition("Comp.:Na-HN3O", new Molecule ("Na"),  new Molecule ("HN3O"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:CN-H", new Molecule ("CN"),  new Molecule ("H"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:O-CH2", new Molecule ("O"),  new Molecule ("CH2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:O2-C2H3N", new Molecule ("O2"),  new Molecule ("C2H3N"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:O-C4", new Molecule ("O"),  new Molecule ("C4"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:C-O", new Molecule ("C"),  new Molecule ("O"),  DepModType.Unknown) { },
			new DependentComposition("Formylation", new Molecule ("CO"),  null,  DepModType.Unknown) {WindowMin = 27.98, WindowMax = 28.0030},
			new DependentComposition("Comp.:N2", new Molecule ("N2"),  null,  DepModType.Unknown) {WindowMin = 28.003, WindowMax = 28.0100},
			new DependentComposition("di-Methylation", new Molecule ("C2H4"),  null,  DepModType.Unknown) {WindowMin = 28.022, WindowMax = 28.0410},
			new DependentComposition("Comp.:S-NH3O", new Molecule ("S"),  new Molecule ("NH3O"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:C2H4-O", new Molecule ("C2H4"),  new Molecule ("O"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:13C-12C", new Molecule ("Cx"),  new Molecule ("C"),  DepModType.Unknown) {WindowMin = 0.9935, WindowMax = 1.0350},
			new DependentComposition("Comp.:12C-13C", new Molecule ("C"),  new Molecule ("Cx"),  DepModType.Unknown) {WindowMin = -1.0200, WindowMax = -0.9800},
			new DependentComposition("Comp.:O-NH3", new Molecule ("O"),  new Molecule ("NH3"),  DepModType.Unknown) {WindowMin = -1.045, WindowMax = -1.0200},
			new DependentComposition("Comp.:S-C4O", new Molecule ("S"),  new Molecule ("C4O"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:S-C4", new Molecule ("S"),  new Molecule ("C4"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:C-NH3", new Molecule ("C"),  new Molecule ("NH3"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-H5ON", null,  new Molecule ("H5ON"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-H3ON", null,  new Molecule ("H3NO"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:C-N3", new Molecule ("C"),  new Molecule ("N3"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:O-C2H4", new Molecule ("O"),  new Molecule ("C2H4"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:CHO-N", new Molecule ("CHO"),  new Molecule ("N"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:CO-HN3", new Molecule ("CO"),  new Molecule ("HN3"),  DepModType.Unknown) {WindowMin = -15.035, WindowMax = -15.0170},
			new DependentComposition("Comp.:-HN", null,  new Molecule ("HN"),  DepModType.Unknown) {WindowMin = -15.017, WindowMax = -15.0040},
			new DependentComposition("Comp.:ON2-C2H3S", new Molecule ("ON2"),  new Molecule ("C2H3S"),  DepModType.Unknown) {WindowMin = -15.004, WindowMax = -14.9800},
			new DependentComposition("Comp.:CH3-NO", new Molecule ("CH3"),  new Molecule ("NO"),  DepModType.Unknown) {WindowMin = -14.98, WindowMax = -14.9700},
			new DependentComposition("Comp.:O2S-HC2", new Molecule ("O2S"),  new Molecule ("HC2"),  DepModType.Unknown) { },
			new DependentComposition("Cation:Na", new Molecule ("Na"),  new Molecule ("H"),  DepModType.MetalIonAdduct) {WindowMin = 21.9725, WindowMax = 21.9850},
			new DependentComposition("Cation:Mg", new Molecule ("Mg"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) {WindowMin = 21.9615, WindowMax = 21.9725},
			new DependentComposition("Cation:K", new Molecule ("K"),  new Molecule ("H"),  DepModType.MetalIonAdduct) {WindowMin = 37.9510, WindowMax = 37.9610},
			new DependentComposition("Cation:Ca", new Molecule ("Ca"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) {WindowMin = 37.9390, WindowMax = 37.9510},
			new DependentComposition("Cation:Mn", new Molecule ("Mn"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) { },
			new DependentComposition("Cation:Cu[II]", new Molecule ("Cu"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) { },
			new DependentComposition("Cation:Fe[II]", new Molecule ("Fe"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) { },
			new DependentComposition("Cation:Fe[III]", new Molecule ("Fe"),  new Molecule ("H3"),  DepModType.MetalIonAdduct) {WindowMin = 52.9, WindowMax = 52.9300},
			new DependentComposition("Cation:Zn", new Molecule ("Zn"),  new Molecule ("H2"),  DepModType.MetalIonAdduct) {WindowMin = 61.902, WindowMax = 61.9220},
			new DependentComposition("Dephosphorylation", null ,  new Molecule ("HPO3"),  DepModType.Unknown) { },
			new DependentComposition("Disulfide bond", null ,  new Molecule ("H8C4N2O2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-H8C4N2O2", null ,  new Molecule ("H8C4N2O2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-CH2", null ,  new Molecule ("CH2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-H4O2", null ,  new Molecule ("H4O2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-CH4", null ,  new Molecule ("CH4"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-C5H9O4N", null ,  new Molecule ("C5H9O4N"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:H2O4S", new Molecule ("H2O4S"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C10H11O2NS", new Molecule ("C10H11O2NS"),  null,  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:C4HO-N", new Molecule ("C4HO"),  new Molecule ("N"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:HO3", new Molecule ("HO3"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C2HO2N", new Molecule ("C2HO2N"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C5H5O2N", new Molecule ("C5H5O2N"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:-C2H2O2", null ,  new Molecule ("C2H2O2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-C2H4O", null ,  new Molecule ("C2H4O"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:-H5C2NOS", null ,  new Molecule ("C2H5ONS"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:-H5C2NO", null ,  new Molecule ("C2H5ON"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:-CH3ON", null ,  new Molecule ("CH3ON"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:C4O-HN", new Molecule ("C4O"),  new Molecule ("HN"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:O-H3C2N", new Molecule ("O"),  new Molecule ("H3C2N"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:C5H7O2-N", new Molecule ("C5H7O2"),  new Molecule ("N"),  DepModType.CysteineMod) { },
			new DependentComposition("Comp.:-H2O2", null ,  new Molecule ("H2O2"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-CH4OS", null ,  new Molecule ("CH4OS"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:-CH4O", null ,  new Molecule ("CH4O"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:C13H28O4", new Molecule ("C13H28O4"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:O2-C", new Molecule ("O2"),  new Molecule ("C"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:H3N-O2", new Molecule ("H3N"),  new Molecule ("O2"),  DepModType.Unknown) {WindowMin = 14.954, WindowMax = 14.9690},
			new DependentComposition("Comp.:NO-CH3", new Molecule ("NO"),  new Molecule ("CH3"),  DepModType.Unknown) {WindowMin = 14.969, WindowMax = 14.9780},
			new DependentComposition("Comp.:O-H", new Molecule ("O"),  new Molecule ("H"),  DepModType.Unknown) {WindowMin = 14.978, WindowMax = 15.0030},
			new DependentComposition("Comp.:HN", new Molecule ("HN"),  null,  DepModType.CysteineMod) {WindowMin = 15.003, WindowMax = 15.0220},
			new DependentComposition("Comp.:O2-HN", new Molecule ("O2"),  new Molecule ("HN"),  DepModType.Unknown) {WindowMin = 16.97, WindowMax = 16.9860},
			new DependentComposition("Comp.:SH3C-NO", new Molecule ("SH3C"),  new Molecule ("NO"),  DepModType.Unknown) {WindowMin = 16.986, WindowMax = 17.0115},
			new DependentComposition("Comp.:HN4-C2O", new Molecule ("HN4"),  new Molecule ("C2O"),  DepModType.Unknown) { },
			new DependentComposition("Didehydro", null ,  new Molecule ("H2"),  DepModType.Unknown) {WindowMin = -2.029, WindowMax = -2.0085},
			new DependentComposition("Comp.:O2-H2S", new Molecule ("O2"),  new Molecule ("H2S"),  DepModType.Unknown) {WindowMin = -2.0085, WindowMax = -1.9880},
			new DependentComposition("Comp.:CH2-O", new Molecule ("CH2"),  new Molecule ("O"),  DepModType.Unknown) {WindowMin = -1.988, WindowMax = -1.9720},
			new DependentComposition("Comp.:C2H6-O2", new Molecule ("C2H6"),  new Molecule ("O2"),  DepModType.Unknown) { },
			new DependentComposition("Dethiomethyl", null,  new Molecule ("H4CS"),  DepModType.Unknown) { },
			new DependentComposition("Comp.:H2O3", new Molecule ("H2O3"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:O3N3", new Molecule ("O3N3"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:H5NPS", new Molecule ("H5NPS"),  null,  DepModType.Unknown) { },
			new DependentComposition("GlyGly", new Molecule ("H6C4N2O2"),  null,  DepModType.Ptm),
			new DependentComposition("Comp.:H2O4", new Molecule ("H2O4"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C4H8O3", new Molecule ("C4H8O3"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C5H4", new Molecule ("C5H4"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C6H10", new Molecule ("C6H10"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C6H2O2", new Molecule ("C6H2O2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C3H6O2", new Molecule ("C3H6O2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C2O", new Molecule ("C2O"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C9H12", new Molecule ("C9H12"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C3H4O2", new Molecule ("C3H4O2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C2H4ON2", new Molecule ("C2H4ON2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C5H9O4N", new Molecule ("C5H9O4N"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C", new Molecule ("C"),  null,  DepModType.Unknown) {WindowMin = 11.985, WindowMax = 12.015},
			new DependentComposition("Comp.:H3C2N", new Molecule ("H3C2N"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:H3CON", new Molecule ("H3CON"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:HCN", new Molecule ("HCN"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:C4H2", new Molecule ("C4H2"),  null,  DepModType.Unknown) { },
			new DependentComposition("CarbamidomethylDTT", new Molecule ("H8C4O2S2"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:H2CO", new Molecule ("H2CO"),  null,  DepModType.Unknown) { },
			new DependentComposition("Comp.:H4C3", new Molecule ("H4C3"),  null,  DepModType.Unknown) { },
            //Amino-acid substitutions
            new DependentComposition("-G", null ,  new Molecule ("C2H3NO"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-I", null ,  new Molecule ("C6H11NO"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-E", null ,  new Molecule ("C5H7NO3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-D", null ,  new Molecule ("C4H5NO3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-A", null ,  new Molecule ("C3H5NO"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-V", null ,  new Molecule ("C5H9NO"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-S", null ,  new Molecule ("C3H5NO2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-K", null ,  new Molecule ("C6H12N2O"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-Y", null ,  new Molecule ("C9H9NO2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-N", null ,  new Molecule ("C4H6N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-F", null ,  new Molecule ("C9H9NO"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-Q", null ,  new Molecule ("C5H8N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-T", null ,  new Molecule ("C4H7NO2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-M", null ,  new Molecule ("H9C5NOS"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-II", null ,  new Molecule ("C12H22N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IA", null ,  new Molecule ("C9H16N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IG", null ,  new Molecule ("C8H14N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-ID", null ,  new Molecule ("C10H16N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IK", null ,  new Molecule ("C12H23N3O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IV", null ,  new Molecule ("C11H20N2O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IE", null ,  new Molecule ("C11H18N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IS", null ,  new Molecule ("C9H16N2O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IQ", null ,  new Molecule ("C11H19N3O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IT", null ,  new Molecule ("C10H18N2O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-IN", null ,  new Molecule ("C10H17N3O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-DV", null ,  new Molecule ("C9H14N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-DG", null ,  new Molecule ("C6H8N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-DT", null ,  new Molecule ("C8H12N2O5"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-DE", null ,  new Molecule ("C9H12N2O6"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-EA", null ,  new Molecule ("C8H12N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-EG", null ,  new Molecule ("C7H10N2O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-AK", null ,  new Molecule ("C9H17N3O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-SK", null ,  new Molecule ("C9H17N3O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-TK", null ,  new Molecule ("C10H19N3O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-PK", null ,  new Molecule ("H19C11N3O2"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-SA", null ,  new Molecule ("C6H10N2O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-SF", null ,  new Molecule ("C12H14N2O3"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-EK", null ,  new Molecule ("C11H19N3O4"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("-EN", null ,  new Molecule ("C9H13N3O5"),  DepModType.AminoAcidLoss) { },
            new DependentComposition("K", new Molecule ("C6H12N2O"),  null,  DepModType.AminoAcidGain) { },
            new DependentComposition("R", new Molecule ("C6H12N4O"),  null,  DepModType.AminoAcidGain) { },
            new DependentComposition("E", new Molecule ("C5H7NO3"),  null,  DepModType.AminoAcidGain) { },
            new DependentComposition("D", new Molecule ("C4H5NO3"),  null,  DepModType.AminoAcidGain) { },
            new DependentComposition("EV", new Molecule ("C10H16N2O4"),  null,  DepModType.AminoAcidGain) { },
            new DependentComposition("EI", new Molecule ("C11H18N2O4"),  null,  DepModType.AminoAcidLoss) { },
            new DependentComposition("EA", new Molecule ("C8H12N2O4"),  null,  DepModType.AminoAcidLoss) { }
});

            // Filled in list order before any reordering, so masses and comps still share
            // positions when ind is computed from them.
            masses = new double[comps.Count];
            for (int i = 0; i < masses.Length; i++) {
                masses[i] = comps[i].Mass;
            }
            // ind is the permutation that Order derives from the mass values. It is applied to
            // masses here and to comps at the return, which keeps masses[i] and compositions[i] on
            // the same entry; using different indices for the two would pair names with the wrong
            // masses.
            int[] ind = masses.Order();
            masses = masses.SubArray(ind); 
            
            // Collected in list order; its positions match neither masses nor comps, which is why
            // it gets its own reordering below.
            List<DependentComposition> specialCompositions = new List<DependentComposition>();
            foreach (var comp in comps)
            {
                // NaN compares unequal to 0, so without the IsNaN test an unset NaN tolerance
                // would pass the nonzero check. The != 0 test separately drops a tolerance that is
                // zero.
                if (!double.IsNaN(comp.SpecialTolerance) && comp.SpecialTolerance != 0) {
                    specialCompositions.Add(comp); 
                }
            }

            // Two parallel arrays are kept instead of a composition array, so the tolerance for a
            // mass is read at the same index.
            specialMasses = new double[specialCompositions.Count];
            specialTols = new double[specialCompositions.Count];
            for (int i = 0; i < specialCompositions.Count; i++) {
                specialMasses[i] = specialCompositions[i].Mass;
                specialTols[i] = specialCompositions[i].SpecialTolerance;
            }
            // ind2 is derived from the masses alone but applied to both arrays, so each tolerance
            // stays beside its mass; Comp.:O-H2 keeps 0.011 wherever its mass lands.
            int[] ind2 = specialMasses.Order();
            specialMasses = specialMasses.SubArray(ind2);
            specialTols = specialTols.SubArray(ind2);
            
            //Masses for Uncalibration
            List<DependentComposition> minMaxHelpComps = new List<DependentComposition>();
            // An entry counts only when both bounds are numbers; an entry with just one bound set
            // gets no window at all.
            foreach (var comp in comps) {
                if (!double.IsNaN(comp.WindowMin) && !double.IsNaN(comp.WindowMax)) {
                    minMaxHelpComps.Add(comp);
                }
            }
            // Paired arrays: minMasses[i] and maxMasses[i] come from the same entry both before
            // and after the reordering.
            minMasses = new double[minMaxHelpComps.Count];
            maxMasses = new double[minMaxHelpComps.Count];
            for (int i = 0; i < minMaxHelpComps.Count; i++) {
                minMasses[i] = minMaxHelpComps[i].WindowMin;
                maxMasses[i] = minMaxHelpComps[i].WindowMax;
            }
            // The permutation comes from the lower bounds only and is applied to both arrays, so
            // windows are ordered by where they start. For windows that meet, such as Comp.:-HN
            // (-15.017 to -15.0040) and Comp.:ON2-C2H3S (-15.004 to -14.9800), the order of starts
            // matches the order of ends.
            int[] ind3 = minMasses.Order();
            minMasses = minMasses.SubArray(ind3);
            maxMasses = maxMasses.SubArray(ind3);
            // Reuses ind from the masses step, not ind2 or ind3, so the returned table lines up
            // with masses. The special and window arrays have their own positions and cannot be
            // indexed with a composition index.
            return comps.SubArray(ind);
        }

        /// <summary>
        /// Placed after the five array fields, which have no initializers of their own. Static
        /// initializers run in textual order, so an initializer added to one of those fields would
        /// run first and be overwritten here. A field with an initializer declared after this line
        /// would instead overwrite what InitCompositions built.
        /// </summary>
        public static DependentComposition[] compositions = InitCompositions();
    }
}

namespace ObdaLio.Dependent {
	internal partial class DependentIdentifications {
		/// <summary>
		/// Adds the hit to the dependent evidence of its multiplet or isotope cluster in this raw
		/// file, created at the first hit. The reporter intensities of the scan with the highest
		/// precursor intensity fraction are kept.
		/// </summary>
		private static void AddDependentHit(MsLib.Data.ModPep.ModificationSpecificPeptide msp, MsLib.Data.Psm.MsmsHitDependent msmsHit,
			ObdaLio.Basic.DorleRaParams mqpar, ObdaLio.Basic.GroupParams param, int fileIndex, MsLib.Util.QueryType type, int multipletId,
			int isotopeId, ObdaLio.Features.Multiplet multiplet, ObdaLio.Features.IsotopeCluster isotopeCluster,
			ObdaLio.Data.IPeakListLayer peakList, double mz, ObdaLio.Features.ReQuantResult reQuantificationResult,
			float[] repQuant, float[] repQuantNc, float repPif, float repFrac) {
			MsLib.Data.Evidence.IMsmsEvidence ev = null;
			if (type == MsLib.Util.QueryType.Multiplet) {
				MsLib.Data.Evidence.MultipletDependentEvidence mev = null;
				foreach (MsLib.Data.Evidence.MultipletDependentEvidence e in msp.MultipletDependentEvidence) {
					if (e.RawFileIndex == fileIndex && e.MultipletId == multipletId) mev = e;
				}
				if (mev == null) {
					mev = new MsLib.Data.Evidence.MultipletDependentEvidence(multipletId, fileIndex, peakList.GetMultipletCharge(multipletId),
						peakList.GetCalibratedRtFromRt(multiplet.RetentionTime), multiplet.RetentionTime, multiplet.RetentionTimeMin,
						multiplet.RetentionTimeMax, multiplet.Ratios, multiplet.Shifts, multiplet.NormalizedRatios, multiplet.Intensities,
						multiplet.IntensityCorrection, multiplet.Mass, multiplet.UncalibratedMass, multiplet.Resolution, multiplet.HighestPeakMzs,
						multiplet.Npoints, multiplet.Niso, multiplet.Nscans);
					msp.Evidence.Add(mev);
				}
				mev.DependentMsmsHits.Add(msmsHit);
				ev = mev;
			} else if (type == MsLib.Util.QueryType.Isotope) {
				MsLib.Data.Evidence.IsotopeDependentEvidence iev = null;
				foreach (MsLib.Data.Evidence.IsotopeDependentEvidence e in msp.IsotopeDependentEvidence) {
					if (e.RawFileIndex == fileIndex && e.IsotopeId == isotopeId) iev = e;
				}
				if (iev == null) {
					int pairs = param.multiplicity * (param.multiplicity - 1) / 2;
					bool requant = reQuantificationResult != null && reQuantificationResult.ContainsIsotopeIndex(isotopeId);
					iev = new MsLib.Data.Evidence.IsotopeDependentEvidence(isotopeId, fileIndex, isotopeCluster.Intensity, 1,
						peakList.GetCalibratedRtFromRt(isotopeCluster.RetentionTime), isotopeCluster.RetentionTime,
						isotopeCluster.RetentionTimeMin, isotopeCluster.RetentionTimeMax, isotopeCluster.Charge,
						requant ? reQuantificationResult.GetRatios(isotopeId) : BaseLib.Util.ArrayUtils.FillArray(i => float.NaN, pairs),
						requant ? reQuantificationResult.GetShifts(isotopeId) : new int[pairs],
						requant ? reQuantificationResult.GetNormalizedRatios(isotopeId) : BaseLib.Util.ArrayUtils.FillArray(i => float.NaN, pairs),
						requant ? reQuantificationResult.GetIntensities(isotopeId)
							: param.multiplicity == 1 ? new[] {isotopeCluster.Intensity} : new float[param.multiplicity]);
					msp.Evidence.Add(iev);
				}
				iev.DependentMsmsHits.Add(msmsHit);
				ev = iev;
			}
			if (ev != null && repQuant != null && repFrac >= mqpar.reporterFraction && (ev.ReporterIntensities == null || repPif > ev.ReporterPif)) {
				ev.ReporterIntensities = repQuant;
				ev.ReporterIntensitiesNoCorrection = repQuantNc;
				ev.ReporterPif = repPif;
				ev.ReporterFraction = repFrac;
			}
		}
	}
}

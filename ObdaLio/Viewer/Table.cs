/*
 * Fifteen table kinds, spanning scan lists, peptide and protein results, features, summary,
 * parameters and m/z range.
 */
using System.Windows.Forms;
using ObdaLio.Masses;
using ObdaLio.Features;
using ObdaLio.Forms;
using ObdaLio.Viewer.Msms;
using System.Drawing.Drawing2D;

namespace ObdaLio.Viewer
{
	public enum Table { MsScans, MsmsScans, Ms3Scans, ProteinGroups, Peptides, ModSpecPeptides, Evidence, Msms, AifMsms, Site, AllFeatures, MatchedFeatures, Summary, Parameters, MzRange };
}

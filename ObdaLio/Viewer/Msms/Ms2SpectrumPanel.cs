/*
 * Shows one MS2 spectrum as a peak graph with fragment-ion annotations and draws grid and zero
 * lines behind it. When no spectrum is held, painting asks the owning Ms2SpectrumPlot for one,
 * builds a sorted Graph from it, and, while the RunAnnotationFactory flag is set, rebuilds the
 * annotations from the best peptide hit and matches them to peaks within the fragment tolerance.
 * Paint order is DoPaint, then RunGraphFactory, then layout.DrawLayout, while OnPaintBackground
 * draws the grid using the same model-to-view mapping. SpectrumInfo, graph and the flag are the
 * shared state, and InvalidateData clears the first two so the next paint starts over.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;
using BaseLib.Mol;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Annot;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Util;

namespace ObdaLio.Viewer.Msms
{
    public class Ms2SpectrumPanel : Utils.Util.BaseDrawControl
    {
        /// <summary>
        /// Created once in the constructor; InvalidateData on it makes the layout rebuild its data
        /// on the next draw.
        /// </summary>
        private readonly LayoutEngine layout;

        /// <summary>
        /// Set when the spectrum, graph or annotation style changes, and cleared once
        /// RunGraphFactory has re-annotated the graph.
        /// </summary>
        private bool runAnnotationFactory;

        private AnnotationStyle annotationStyle;

        /// <summary>
        /// Cached peak graph built from SpectrumInfo. RunGraphFactory and InvalidateData set the
        /// field directly so the Graph getter's lazy rebuild runs on the next access.
        /// </summary>
        internal Graph graph;

        private SpectrumInfo spectrumInfo;
        internal SpectrumInfo SpectrumInfo { get => spectrumInfo; private set => spectrumInfo = value; }
        /// <summary>
        /// Both X bounds come from the graph's m/z range and are NaN while no graph can be built,
        /// which makes RunGraphFactory call SetFullMassRange.
        /// </summary>
        public double XMin { get { return this.Graph==null ? double.NaN : this.Graph.MinMz; } }

        public double XMax { get { return this.Graph==null ? double.NaN : this.Graph.MaxMz; } }

        private double yMin;
        /// <summary>
        /// The Y and left-axis bounds below have public setters but private getters; ModelToViewY
        /// reads them to map intensities to pixel rows.
        /// </summary>
        public double YMin { private get => yMin; set => yMin = value; }

        private double yMax;
        public double YMax { private get => yMax; set => yMax = value; }

        private double leftMin;
        public double LeftMin { private get => leftMin; set => leftMin = value; }

        private double leftMax;
        public double LeftMax { private get => leftMax; set => leftMax = value; }

        private int oldWidth;
        /// <summary>
        /// Width seen at the last paint or resize; DoPaint compares it with Width to detect a
        /// change in width.
        /// </summary>
        public int OldWidth { private get => oldWidth; set => oldWidth = value; }

        private bool showSecondPeptide;
        public bool ShowSecondPeptide { get => showSecondPeptide; set => showSecondPeptide = value; }

        private Color horizontalGridColor;
        public Color HorizontalGridColor { get => horizontalGridColor; set => horizontalGridColor = value; }

        private Color verticalGridColor;
        public Color VerticalGridColor { get => verticalGridColor; set => verticalGridColor = value; }

        private int horizontalGridWidth;
        public int HorizontalGridWidth { get => horizontalGridWidth; set => horizontalGridWidth = value; }

        private int verticalGridWidth;
        public int VerticalGridWidth { get => verticalGridWidth; set => verticalGridWidth = value; }

        private Color horizontalZeroColor;
        public Color HorizontalZeroColor { get => horizontalZeroColor; set => horizontalZeroColor = value; }

        private Color verticalZeroColor;
        public Color VerticalZeroColor { get => verticalZeroColor; set => verticalZeroColor = value; }

        private int horizontalZeroWidth;
        public int HorizontalZeroWidth { get => horizontalZeroWidth; set => horizontalZeroWidth = value; }

        private int verticalZeroWidth;
        public int VerticalZeroWidth { get => verticalZeroWidth; set => verticalZeroWidth = value; }

        private bool horizontalZeroVisible;
        public bool HorizontalZeroVisible { get => horizontalZeroVisible; set => horizontalZeroVisible = value; }

        private bool verticalZeroVisible;
        public bool VerticalZeroVisible { get => verticalZeroVisible; set => verticalZeroVisible = value; }

        private BaseLib.Forms.Scatter.GridType horizontalGrid;
        public BaseLib.Forms.Scatter.GridType HorizontalGrid { get => horizontalGrid; set => horizontalGrid = value; }


        private BaseLib.Forms.Scatter.GridType verticalGrid;
        public BaseLib.Forms.Scatter.GridType VerticalGrid { get => verticalGrid; set => verticalGrid = value; }
        
        private Ms2SpectrumPlot spectrumPlot;
        public Ms2SpectrumPlot SpectrumPlot { private get => spectrumPlot; set => spectrumPlot = value; }

        /// <summary>
        /// AnnotationStyle is assigned before layout exists, so the RunAnnotationFactory setter
        /// skips layout invalidation but still leaves the flag set for the first paint. OldWidth of
        /// -1 makes the first DoPaint only invalidate the layout.
        /// </summary>
        public Ms2SpectrumPanel()
        {
            AnnotationStyle = AnnotationStyle.Regular;
            OldWidth = -1;
            layout = new LayoutEngine(this);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
        }

        /// <summary>
        /// Setting true also invalidates the layout data so annotations are redrawn; setting false
        /// leaves the layout untouched.
        /// </summary>
        bool RunAnnotationFactory
        {
            get { return runAnnotationFactory; }
            set
            {
                runAnnotationFactory = value;
                if (runAnnotationFactory && layout != null)
                {
                    layout.InvalidateData();
                }
            }
        }

        /// <summary>
        /// Also writes the static Ms2Peak.annotationStyle, so the style is shared by every Ms2Peak,
        /// and requests re-annotation with the new style.
        /// </summary>
        public AnnotationStyle AnnotationStyle
        {
            get { return annotationStyle; }
            set
            {
                annotationStyle = value;
                Ms2Peak.annotationStyle = value;
                RunAnnotationFactory = true;
            }
        }

        internal Graph Graph
        {
            // Builds the graph lazily from SpectrumInfo on first access after the field is
            // cleared; it stays null while SpectrumInfo is null.
            get
            {
                if (graph == null && SpectrumInfo != null)
                {
                    graph = SetupGraph(SpectrumInfo);
                }
                return graph;
            }
            set
            {
                graph = value;
                if (graph != null)
                {
                    RunAnnotationFactory = true;
                }
            }
        }

        /// <summary>
        /// Copies every spectrum point into a new Graph and sorts it. The first argument is the
        /// mass rounded to four decimals (523.284917 becomes 523.2849) and the second is the
        /// unrounded mass; each peak is tagged with the scan number as text. Returns null for a
        /// null spectrum.
        /// </summary>
        internal static Graph SetupGraph(SpectrumInfo spectrumInfo)
        {
            if (spectrumInfo == null)
            {
                return null;
            }
            var graph = new Graph();
            var spectrumInfo1 = spectrumInfo;
            var text = spectrumInfo1.ScanNumber.ToString();
            var spectrum = spectrumInfo1.spectrum;
            for (var i = 0; i < spectrum.Count; i++)
            {
                var mz = Math.Round(spectrum.GetMass(i), 4);
                graph.AddPeak(mz, spectrum.GetMass(i), spectrum.GetIntensity(i), text);
            }
            graph.Sort();
            return graph;
        }
        /// <summary>
        /// True only when both LeftMin and LeftMax differ from the current X range; the grid
        /// drawing then maps Y ticks through the left-axis bounds instead of YMin and YMax.
        /// </summary>
        bool LeftInPercent { get { return !XMin.Equals(LeftMin) && !XMax.Equals(LeftMax); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Any exception thrown while painting is caught here and the frame is left as is.
            try
            {
                DoPaint(new CGraphics(e.Graphics));
            }
            catch (Exception)
            {
            }
        }

        public override void DoPaint(IGraphics graphics)
        {
            if (!Visible)
            {
                return;
            }
            // On a width change this paint only invalidates the layout and records the width.
            // Graph building and layout drawing happen on a later paint with an unchanged width.
            if (Width != OldWidth)
            {
                InvalidateLayout();
                OldWidth = Width;
            }
            else
            {
                RunGraphFactory();
                layout.DrawLayout(graphics);
            }
        }

        /// <summary>
        /// Pads the spectrum's mass range by 50 on each side and clamps the lower end at zero.
        /// Example: masses 120 to 1500 give 70 to 1550, and a minimum of 30 gives 0 to 1550. The
        /// plot's range is updated only when the result differs from XMin or XMax.
        /// </summary>
        private void SetFullMassRange()
        {
            if (SpectrumInfo == null)
            {
                return;
            }
            double num;
            double num2;
            num = SpectrumInfo.MinMass();
            num2 = SpectrumInfo.MaxMass();
            // A NaN minimum fails this test, so the else branch keeps it NaN, and the check below
            // then leaves the maximum unpadded.
            if (!double.IsNaN(num) && (num - 50.0 < 0.0))
            {
                num = 0.0;
            }
            else
            {
                num = num - 50.0;
            }
            if (!double.IsNaN(num))
            {
                num2 += 50.0;
            }
            if (!XMin.Equals(num) || !XMax.Equals(num2))
            {
                SpectrumPlot.UpdateRange(num, num2);
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            DoPaintBackground(new CGraphics(e.Graphics));
        }

        /// <summary>
        /// The background is filled with BackColor first, so the grid and zero lines drawn after it
        /// stay visible under the layout.
        /// </summary>
        public override void DoPaintBackground(IGraphics g)
        {
            g.FillRectangle(new SolidBrush(BackColor), Location.X, Location.Y, Width, Height);
            if (SpectrumPlot != null && VerticalGrid != BaseLib.Forms.Scatter.GridType.None)
            {
                var pen = new Pen(VerticalGridColor, VerticalGridWidth);
                // The first tick array is drawn for any grid type except None; the second is added
                // only when the grid type is All.
                var array = SpectrumPlot.GetXTic();
                using (var enumerator = array[0].Select(ModelToViewX).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var num = enumerator.Current;
                        g.DrawLine(pen, num, 0f, num, Height - 1);
                    }
                }
                if (VerticalGrid == BaseLib.Forms.Scatter.GridType.All)
                {
                    using (var enumerator = array[1].Select(ModelToViewX).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var num2 = enumerator.Current;
                            g.DrawLine(pen, num2, 0f, num2, Height - 1);
                        }
                    }
                }
            }
            if (SpectrumPlot != null && HorizontalGrid != BaseLib.Forms.Scatter.GridType.None)
            {
                var pen2 = new Pen(HorizontalGridColor, HorizontalGridWidth);
                var array = SpectrumPlot.GetYTic();
                // Y ticks go through the relative mapping when LeftInPercent holds, so the grid
                // lines up with the left axis.
                using (var enumerator = array[0].Select(tic => ModelToViewY(tic, LeftInPercent)).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var num2 = enumerator.Current;
                        g.DrawLine(pen2, 0f, num2, Width - 1, num2);
                    }
                }
                if (HorizontalGrid == BaseLib.Forms.Scatter.GridType.All)
                {
                    using (var enumerator = array[1].Select(tic => ModelToViewY(tic, LeftInPercent)).GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            var num3 = enumerator.Current;
                            g.DrawLine(pen2, 0f, num3, Width - 1, num3);
                        }
                    }
                }
            }
            // The zero lines mark intensity 0 and m/z 0 mapped into view space; either one can
            // fall outside the control when that value is outside the visible range.
            if (HorizontalZeroVisible)
            {
                var num4 = ModelToViewY(0.0, LeftInPercent);
                g.DrawLine(new Pen(HorizontalZeroColor, HorizontalZeroWidth), 0f, num4, Width - 1, num4);
            }
            if (VerticalZeroVisible)
            {
                var num5 = ModelToViewX(0.0);
                g.DrawLine(new Pen(VerticalZeroColor, VerticalZeroWidth), num5, 0f, num5, Height - 1);
            }
        }

        /// <summary>
        /// Records the new width so the next DoPaint draws instead of only invalidating the layout,
        /// then requests a repaint.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            InvalidateLayout();
            OldWidth = Width;
            Invalidate();
        }

        /// <summary>
        /// Steps run in a fixed order: fetch a spectrum if none is held, re-annotate if flagged,
        /// fix a missing X range, then adjust the plot's axes and header. When SpectrumInfo is
        /// null, SpectrumPlot is used without a null check, so it has to be assigned before the
        /// first paint.
        /// </summary>
        public void RunGraphFactory()
        {
            var dataObjectChanged = false;
            if (SpectrumInfo == null)
            {
                // Marks a newly fetched spectrum; only then does the peptide panel get refreshed
                // below.
                dataObjectChanged = true;
                SpectrumInfo = SpectrumPlot.ProvideMs2Spectrum();
                if (SpectrumInfo != null)
                {
                    RunAnnotationFactory = true;
                    // Dropping the cached graph makes the Graph getter rebuild it from the new
                    // spectrum.
                    graph = null;
                }
            }
            if (RunAnnotationFactory && Graph != null && Graph.Count > 0)
            {
                // UpdateAnnotations refills SpectrumInfo.AllAnnotations before Run matches them to
                // peaks. Expert mode also needs the graph's masses, which is why the graph must
                // exist first.
                UpdateAnnotations(SpectrumInfo, Graph, annotationStyle == AnnotationStyle.Expert);
                Run(SpectrumInfo, Graph);
                RunAnnotationFactory = false;
            }
            if (double.IsNaN(XMin) || double.IsNaN(XMax))
            {
                SetFullMassRange();
            }
            if (SpectrumPlot != null)
            {
                SpectrumPlot.AdjustXAxis();
                if (Graph != null)
                {
                    // The intensity axis always starts at zero and ends at the graph's highest
                    // intensity.
                    SpectrumPlot.AdjustIntensityAxis(0.0, Graph.MaxIntensity);
                }
                if (dataObjectChanged)
                {
                    SpectrumPlot.UpdatePeptidePanel(SpectrumInfo);
                }
                SpectrumPlot.SpectrumHeader.OnChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Matches the spectrum's stored annotations using a tolerance built from its fragment
        /// settings, in ppm or Dalton. With a null spectrum, the annotation list is empty and the
        /// tolerance stays null.
        /// </summary>
        internal static IEnumerable<Annotation> Run(SpectrumInfo spectrumInfo, Graph graph)
        {
            var annotations = new List<Annotation>();
            Tolerance tolerance = null;
            var spectrumInfo1 = spectrumInfo;
            if (spectrumInfo1 != null)
            {
                annotations.AddRange(spectrumInfo1.AllAnnotations);
                tolerance = new Tolerance(spectrumInfo1.FragmentSpectrumSettings.MatchTolerance, spectrumInfo1.FragmentSpectrumSettings.MatchToleranceInPpm ? Unit.Ppm : Unit.Dalton);
            }
            return Run(annotations, graph, tolerance);
        }

        /// <summary>
        /// Resets every peak to no annotations and a black pen, then attaches each annotation that
        /// has a matching peak. Each match also records the peak index and the signed deviation in
        /// the tolerance unit. Returns only the matched annotations, or null when the graph has no
        /// peak list. Callers in this class use the side effects on the peaks and annotations
        /// rather than the returned list.
        /// </summary>
        static IEnumerable<Annotation> Run(IEnumerable<Annotation> annotations, Graph graph, Tolerance tolerance)
        {
            if (graph.Peaks == null) { return null; }
            foreach (var peak in graph.Peaks)
            {
                peak.Annotations.Clear();
                peak.Pen.Color = Color.Black;
            }
            var matches = new List<Annotation>();
            if (annotations != null)
            {
                var annotationsList = new List<Annotation>(annotations);

                foreach (var annotation in annotationsList)
                {
                    var minIndex = FindBestMatch(annotation, graph, tolerance);
                    if (minIndex != null)
                    {
                        annotation.PeakId = minIndex.Index;
                        annotation.Deviation = FragmentSpectrumSettings.CalcDeviation(tolerance.Unit, annotation.Mz, minIndex.Mz);
                        annotation.DeviationUnit = tolerance.Unit;
                        minIndex.AddPeakAnnotation(annotation);
                        matches.Add(annotation);
                    }
                }
            }
            return matches;
        }

        /// <summary>
        /// Only one candidate is ever tested: the peak at the index ArrayUtils.ClosestIndex returns
        /// for the annotation's m/z. That peak counts as a match only if its deviation from CalcAbs
        /// is strictly below the tolerance value. Example: with 20 ppm, a peak 25 ppm away yields
        /// null even if it is the closest peak.
        /// </summary>
        private static Ms2Peak FindBestMatch(Annotation annotation, Graph graph, Tolerance tolerance)
        {
            var peakList = new List<Ms2Peak>();
            if (graph.Peaks.Select(a => a.Mz).Any())
            {
                var minIndex = BaseLib.Util.ArrayUtils.ClosestIndex(graph.Peaks.Select(a => a.Mz).ToArray(), annotation.Mz);
                if (minIndex != -1)
                {
                    var minPeak = graph.Peaks[minIndex];
                    if (minPeak != null) peakList.Add(minPeak);
                }
            }

            Ms2Peak peakMin = null;
            // Starting from the tolerance value, a deviation exactly equal to the tolerance is
            // rejected.
            var min = tolerance.Value;
            foreach (var peak in peakList)
            {
                var minPeak = peak;
                var abs = FragmentSpectrumSettings.CalcAbs(tolerance.Unit, annotation.Mz, minPeak.Mz);
                if (abs < min)
                {
                    peakMin = minPeak;
                    min = abs;
                }
            }
            return peakMin;
        }

        /// <summary>
        /// Replaces the spectrum's annotation list in place, so the same list object that Run later
        /// reads holds only annotations built for the current style.
        /// </summary>
        internal static void UpdateAnnotations(SpectrumInfo spectrumInfo, Graph graph, bool expertAnnotation)
        {
            if (spectrumInfo != null)
            {
                spectrumInfo.AllAnnotations.Clear();
                spectrumInfo.AllAnnotations.AddRange(GetAnnotations(spectrumInfo, graph, expertAnnotation));
            }
        }

        /// <summary>
        /// Returns an empty list when there is no best peptide hit. Otherwise each theoretical
        /// PeakAnnotation is wrapped in an Annotation that is flagged as expert or regular.
        /// </summary>
        static IEnumerable<Annotation> GetAnnotations(SpectrumInfo spectrumInfo, Graph graph, bool expertAnnotation)
        {
            var list = new List<Annotation>();
            var bestHit = spectrumInfo.BestHit;
            if (bestHit == null)
            {
                return list;
            }
            PeakAnnotation[] peakAnnotations;
            if (expertAnnotation)
            {
                peakAnnotations = ProvideExpertAnnotation(
                        bestHit,
                        graph.Masses,
                        MsmsMassAnalyzer.ToEnum(spectrumInfo.MassAnalyzer),
                        FragmentationType.ToEnum(spectrumInfo.FragmentationType),
                        spectrumInfo.FragmentSpectrumSettings
                        );
            }
            else
            {
                peakAnnotations = ProvideRegularAnnotation(
                        bestHit,
                        spectrumInfo.FragmentationType,
                        spectrumInfo.FragmentSpectrumSettings
                        );
            }
            foreach (var annotation in peakAnnotations)
            {
                list.Add(new Annotation(annotation)
                {
                    Expert = expertAnnotation
                });
            }
            return list;
        }

        /// <summary>
        /// Computes theoretical fragment m/z values for the peptide and writes them into the
        /// annotations that GetQueryMasses returns. The place array and pa are read in parallel,
        /// index by index.
        /// </summary>
        private static PeakAnnotation[] ProvideRegularAnnotation(PeptideHit peptide, FragmentationType fragmentation, FragmentSpectrumSettings settings)
        {
            PeakAnnotation[] pa;
            int[] indices;
            // Without variable modifications, an empty state sized to the sequence length plus one
            // is passed.
            var varMods = peptide.VarMods ?? new MsLib.Data.Peptide.PeptideModificationState(peptide.Sequence.Length + 1);
            var conflictingModMasses = MolUtil.GetConflictingModMasses(Tables.FromIndices(peptide.FixMods.GetAllInternalModifications()));
            // Amino acids with conflicting modification masses are sorted, and conflictingMasses
            // is filled in the same order, so conflictingAas[i] and conflictingMasses[i] describe
            // the same residue.
            var conflictingAas = BaseLib.Util.ArrayUtils.GetKeys(conflictingModMasses);
            Array.Sort(conflictingAas);
            var conflictingMasses = new double[conflictingAas.Length];
            for (var i = 0; i < conflictingMasses.Length; i++)
            {
                conflictingMasses[i] = conflictingModMasses[conflictingAas[i]];
            }
            Modification nTermModification;
            Modification cTermModification;
            MolUtil.GetTerminalModifications(Tables.FromIndices(peptide.FixMods.GetAllModifications()), out nTermModification, out cTermModification);
            var place = fragmentation.GetQueryMasses(
                        peptide.Sequence,
                        peptide.FixMods,
                        varMods,
                        peptide.Charge,
                        out pa,
                        out indices,
                        true,
                        true,
                        settings.HigherCharges,
                        settings.IncludeWater,
                        settings.IncludeAmmonia,
                        settings.DependentLosses,
                        conflictingMasses,
                        conflictingAas,
                        nTermModification,
                        cTermModification
                        );

            for (var i = 0; i < place.Length; i++)
            {
                pa[i].Mz = place[i];
                var lossAnnotation = pa[i] as LossPeakAnnotation;
                if (lossAnnotation != null)
                {
                    // The parent is located by comparing string forms, and the first annotation
                    // that matches supplies the parent's m/z.
                    var parentMasses = pa.Where(a => a.ToString() == lossAnnotation.Parent.ToString()).Select(a => a.Mz);
                    if (parentMasses.Any())
                    {
                        lossAnnotation.Parent.Mz = parentMasses.First();
                    }
                }
            }
            return pa;
        }

        /// <summary>
        /// Runs the WorkingMemory matcher against the observed peak masses with the settings'
        /// tolerance. Returns null when the sequence is empty or there are no observed masses.
        /// </summary>
        private static PeakAnnotation[] ProvideExpertAnnotation(PeptideHit peptide, IList<double> observedMasses, MsmsMassAnalyzerEnum massanalyzer, FragmentationTypeEnum fragmentation, FragmentSpectrumSettings settings)
        {
            if (!string.IsNullOrEmpty(peptide.Sequence) && observedMasses != null && observedMasses.Count > 0)
            {
                var ms2Runner = new WorkingMemory(
                    peptide,
                    observedMasses,
                    massanalyzer,
                    fragmentation,
                    peptide.Sequence,
                    new Tolerance(settings.MatchTolerance, settings.MatchToleranceInPpm ? Unit.Ppm : Unit.Dalton)
                    );
                ms2Runner.Clear();
                ms2Runner.Run();
                return ms2Runner.Results.ToArray();
            }
            return null;
        }

        public float ModelToViewY(double t)
        {
            return ModelToViewY(t, false);
        }

        /// <summary>
        /// Maps an intensity to a pixel row with zero at the bottom. Example: range 0 to 1000,
        /// Height 200, t = 500 gives 200 - 100 - 1 = 99, and t = 0 gives 199. Returns 0 when the
        /// range is empty.
        /// </summary>
        private float ModelToViewY(double t, bool relative)
        {
            if (relative)
            {
                return LeftMin == LeftMax ? 0 : (Height - (float)Math.Round((t - LeftMin) / (LeftMax - (LeftMin)) * Height) - 1);
            }
            return YMin == YMax ? 0 : (Height - (float)Math.Round((t - YMin) / (YMax - (YMin)) * Height) - 1);
        }

        /// <summary>
        /// Maps an m/z value linearly onto 0 to Width - 1. Example: XMin 100, XMax 1100, Width 501,
        /// value 600 gives 250. Returns 0 only when both bounds are zero.
        /// </summary>
        public float ModelToViewX(double val)
        {
            return (XMin == 0 && XMax == 0) ? 0 : (float)Math.Round((val - XMin) / (XMax - (XMin)) * (Width - 1));
        }

        public void InvalidateLayout()
        {
            if (layout != null)
            {
                layout.InvalidateData();
            }
        }

        /// <summary>
        /// Disposes and drops the spectrum so the next paint fetches a new one from the plot. The
        /// graph is disposed and the field is cleared.
        /// </summary>
        public void InvalidateData()
        {
            // Because SpectrumInfo ends up null, the next RunGraphFactory fetches a new spectrum,
            // sets the annotation flag and refreshes the peptide panel.
            InvalidateLayout();
            if (SpectrumInfo != null)
            {
                SpectrumInfo?.Dispose();
                SpectrumInfo = null;
            }
            graph?.Dispose();
            graph = null;
        }
    }
}

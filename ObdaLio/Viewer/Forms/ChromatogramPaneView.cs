/*
 * Draws a chromatogram from data supplied by the attached ChromatogramViewer, or nothing when no
 * viewer is set. The background pass fills the pane and then draws tic grid lines and zero lines.
 * The foreground pass draws either one profile or one line per mass trace. Per-column arrays are
 * indexed by pixel column, so each index returned by NumUtil.ValidEntries doubles as an x
 * coordinate. Data values pass through ModelToViewY, which maps them into the XMin..XMax and
 * YMin..YMax window and flips y so larger values sit higher.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;
using Utils.Num;

namespace ObdaLio.Viewer.Forms{
	public class ChromatogramPaneView : BasicView{
		public Color HorizontalGridColor{ get; set; }
		public Color VerticalGridColor{ get; set; }
		public int HorizontalGridWidth{ get; set; }
		public int VerticalGridWidth{ get; set; }
		public Color HorizontalZeroColor{ get; set; }
		public Color VerticalZeroColor{ get; set; }
		public int HorizontalZeroWidth{ get; set; }
		public int VerticalZeroWidth{ get; set; }
		public bool HorizontalZeroVisible{ get; set; }
		public bool VerticalZeroVisible{ get; set; }
		public GridType HorizontalGrid{ get; set; }
		public GridType VerticalGrid{ get; set; }
		/// <summary>
		/// Model-space window; with a logarithmic viewer, YMin and YMax are compared against
		/// natural logs of the data.
		/// </summary>
		public double XMin{ get; set; }
		public double XMax{ get; set; }
		public double YMin{ get; set; }
		public double YMax{ get; set; }
		/// <summary>
		/// Width seen at the last paint; starting at -1 means the first paint always calls
		/// InvalidateData.
		/// </summary>
		public int OldWidth{ private get; set; }
		/// <summary>
		/// Source of the tics, data, log flag and trace mode; while null, only the background fill
		/// is painted.
		/// </summary>
		public ChromatogramViewer MsSpectrumPlot{ private get; set; }

		private SpectrumPlotStyle style = SpectrumPlotStyle.Line;
		public ChromatogramPaneView(){
			OldWidth = -1;
		}

		public SpectrumPlotStyle Style
		{
			get{
				return style;
			}
			// Repaints at once, since the style decides which of the line, point and stick passes
			// run.
			set{
				style = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Grid lines are painted before zero lines, so the zero lines end up on top. vals[1] holds
		/// the minor tics and is drawn only for GridType.All.
		/// </summary>
		protected override void OnPaintBackground(IGraphics g, int width, int height){
			var brush = new SolidBrush(BackColor);
			g.FillRectangle(brush, 0, 0, width, height);
			brush.Dispose();
			if (MsSpectrumPlot != null){
				if (MsSpectrumPlot.GetXTics() != null && VerticalGrid != GridType.None){
					var pen = new Pen(VerticalGridColor, VerticalGridWidth);
					var vals = MsSpectrumPlot.GetXTics();
					double tic;
					int ind;
					foreach (var t in vals[0]){
						tic = t;
						ind = ModelToViewX(tic, width);
						g.DrawLine(pen, ind, 0, ind, height - 1);
					}
					if (VerticalGrid == GridType.All){
						foreach (var t in vals[1]){
							tic = t;
							ind = ModelToViewX(tic, width);
							g.DrawLine(pen, ind, 0, ind, height - 1);
						}
					}
					pen.Dispose();
				}
				if (MsSpectrumPlot.GetYTics() != null && HorizontalGrid != GridType.None){
					var pen = new Pen(HorizontalGridColor, HorizontalGridWidth);
					var vals = MsSpectrumPlot.GetYTics();
					double tic;
					int ind;
					foreach (var t in vals[0]){
						tic = t;
						ind = ModelToViewY(tic, MsSpectrumPlot.Logarithmic, height);
						g.DrawLine(pen, 0, ind, width - 1, ind);
					}
					if (HorizontalGrid == GridType.All){
						foreach (var t in vals[1]){
							tic = t;
							ind = ModelToViewY(tic, MsSpectrumPlot.Logarithmic, height);
							g.DrawLine(pen, 0, ind, width - 1, ind);
						}
					}
					pen.Dispose();
				}
				if (HorizontalZeroVisible){
					var ind = ModelToViewY(0, MsSpectrumPlot.Logarithmic, height);
					g.DrawLine(new Pen(HorizontalZeroColor, HorizontalZeroWidth), 0, ind, width - 1, ind);
				}
				if (VerticalZeroVisible){
					var ind = ModelToViewX(0, width);
					g.DrawLine(new Pen(VerticalZeroColor, VerticalZeroWidth), ind, 0, ind, height - 1);
				}
			}
		}

		protected override void OnPaint(IGraphics g, int width, int height){
			if (!Visible){
				return;
			}
			if (MsSpectrumPlot == null){
				return;
			}
			// A resize invalidates the viewer's data because the per-column arrays hold one entry
			// per pixel column.
			if (width != OldWidth){
				MsSpectrumPlot.InvalidateData();
				OldWidth = width;
			}
			if (MsSpectrumPlot.ShowMassTraces){
				// With no data yet, this pass only requests it and draws nothing.
				if (MsSpectrumPlot.Values == null){
					MsSpectrumPlot.FireDataNeeded();
				} else{
					var vals = MsSpectrumPlot.Values;
					PaintTraces(g, vals, width, height);
				}
			} else{
				if (MsSpectrumPlot.Data == null){
					MsSpectrumPlot.FireDataNeeded();
				} else{
					var pen = new Pen(Color.Black);
					var data = MsSpectrumPlot.Data;
					// data[0] holds per-column minima and data[1] per-column maxima.
					PaintProfile(g, pen, data[0], data[1], width, height);
				}
			}
		}

		/// <summary>
		/// traces is indexed [column, trace], and trace j takes color j from MassTraceColors.
		/// </summary>
		private void PaintTraces(IGraphics g, float[,] traces, int width, int height){
			for (var j = 0; j < traces.GetLength(1); j++){
				var traceY = new double[traces.GetLength(0)];
				for (var i = 0; i < traceY.Length; i++){
					traceY[i] = traces[i, j];
				}
				var pen = new Pen(MsSpectrumPlot.ViewerMainPanel.HeatMapData.MassTraceColors[j]);
				// Passing the same array as minima and maxima makes every vertical min-max bar
				// zero length, so PaintLine skips them and each trace is a plain polyline.
				PaintProfile(g, pen, traceY, traceY, width, height);
			}
		}

		/// <summary>
		/// Joins the minima of consecutive valid columns, then draws a vertical bar from maximum to
		/// minimum in each valid column.
		/// </summary>
		private void PaintLine(IGraphics g, Pen pen, IList<double> minVals, IList<double> maxVals, IList<int> valids,
			int width, int height){
			for (var i = 0; i < valids.Count - 1; i++){
				var xp = minVals[valids[i]];
				var xp1 = minVals[valids[i + 1]];
				// With a zero-height y window the joining segments are not drawn.
				if (YMin != YMax){
					var y = ModelToViewY(xp, MsSpectrumPlot.Logarithmic, height);
					var y1 = ModelToViewY(xp1, MsSpectrumPlot.Logarithmic, height);
					g.DrawLine(pen, valids[i], y, valids[i + 1], y1);
				}
			}
			foreach (var i in valids){
				var xp1 = maxVals[i];
				var xp = minVals[i];
				var y = ModelToViewY(xp1, MsSpectrumPlot.Logarithmic, height);
				var y1 = ModelToViewY(xp, MsSpectrumPlot.Logarithmic, height);
				if (y != y1){
					g.DrawLine(pen, i, y, i, y1);
				}
			}
			if (valids.Count < 1){
				return;
			}
			// When the first valid column sits at zero, the bottom row is drawn from the left edge
			// up to it; the right edge gets the same treatment below.
			if (valids[0] > 0 && minVals[valids[0]] == 0){
				g.DrawLine(pen, 0, height - 1, valids[0], height - 1);
			}
			if (valids[valids.Count - 1] < width - 1 && minVals[valids[valids.Count - 1]] == 0){
				g.DrawLine(pen, valids[valids.Count - 1], height - 1, width, height - 1);
			}
		}

		private void PaintPoints(IGraphics g, Pen pen, IList<double> maxVals, IEnumerable<int> valids, int height){
			foreach (var i in valids){
				var xp = maxVals[i];
				var y = ModelToViewY(xp, MsSpectrumPlot.Logarithmic, height);
				// Two diagonals through the maximum form a 5-by-5 pixel cross.
				g.DrawLine(pen, i + 2, y + 2, i - 2, y - 2);
				g.DrawLine(pen, i + 2, y - 2, i - 2, y + 2);
			}
		}

		private void PaintSticks(IGraphics g, Pen pen, IList<double> maxVals, IEnumerable<int> valids, int height){
			foreach (var i in valids){
				var xp = maxVals[i];
				var y = ModelToViewY(xp, MsSpectrumPlot.Logarithmic, height);
				// Each stick runs from the maximum down to the bottom row.
				g.DrawLine(pen, i, y, i, height - 1);
			}
		}

		private void PaintProfile(IGraphics g, Pen pen, double[] minVals, IList<double> maxVals, int width, int height){
			// Only columns returned by ValidEntries are drawn; LinesPoints runs both the line and
			// point passes.
			var valids = NumUtil.ValidEntries(minVals);
			if (style == SpectrumPlotStyle.Line || style == SpectrumPlotStyle.LinesPoints){
				PaintLine(g, pen, minVals, maxVals, valids, width, height);
			}
			if (style == SpectrumPlotStyle.LinesPoints){
				PaintPoints(g, pen, maxVals, valids, height);
			}
			if (style == SpectrumPlotStyle.Sticks){
				PaintSticks(g, pen, maxVals, valids, height);
			}
		}

		public int ModelToViewX(double val, int width){
			// Linear map onto 0..width-1; for example, XMin=0, XMax=10, width=101 sends 5 to 50.
			return (int) Math.Round((val - XMin)/(XMax - XMin)*(width - 1));
		}

		public int ModelToViewY(double t, bool logarithmic, int height){
			var d = t;
			// A NaN bound sends every value to the top row.
			if (double.IsNaN(YMin) || double.IsNaN(YMax)){
				return 0;
			}
			if (logarithmic){
				// Values below 1 are clamped to 1, so they land at ln 1 = 0.
				d = Math.Log(Math.Max(1, t));
			}
			var u = (int) Math.Round((d - YMin)/(YMax - YMin)*height);
			// Flips so larger values appear higher: with YMin=0, YMax=100 and height=200, 0 gives
			// 199 and 50 gives 99.
			return height - u - 1;
		}
	}
}

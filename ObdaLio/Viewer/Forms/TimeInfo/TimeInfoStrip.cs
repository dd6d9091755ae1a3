/*
 * Draws a thin strip beside the heat map along its retention-time axis, marks the selected MS1
 * scans in red and the heat map's RealTime in green, and lets a click or drag select an MS1 scan.
 * Each BasicControl wrapper creates its view and activates it on itself. The owner must then set
 * HeatMap and ViewerMainPanel on the view, because painting and mouse handling read the zoomed Y
 * range from the heat map and the scan data of the selected raw file from the panel. ViewToModel
 * maps a pixel to a retention time, and GetScanIndices turns every pixel into an MS1 index for the
 * light background bands.
 */
using System;
using System.Windows.Forms;
using BaseLib.Forms.Base;
using BaseLib.Graphic;

namespace ObdaLio.Viewer.Forms.TimeInfo
{

    /// <summary>
    /// Host control for a TimeInfoStripView; GetView is how the owner reaches the view to set
    /// HeatMap, ViewerMainPanel and Horizontal.
    /// </summary>
    public sealed class TimeInfoStrip : BasicControl
    {

        public TimeInfoStrip()
        {
            // The view is created and bound to this control in the constructor, but its HeatMap
            // and ViewerMainPanel start null, so it paints nothing until the owner sets them.
            this.view = new TimeInfoStripView();
            this.view.Activate(this);
        }

        public TimeInfoStripView GetView()
        {
            // The cast relies on view still holding the TimeInfoStripView assigned in the
            // constructor.
            return (TimeInfoStripView)view;
        }

    }

    /// <summary>
    /// Same wrapper for the chromatogram variant, with no accessor for its view.
    /// </summary>
    public sealed class TimeInfoStripChromatogram : BasicControl
    {
      
       public TimeInfoStripChromatogram()
       {
          this.view = new TimeInfoStripChromatogramView();
          this.view.Activate(this);
       }
    
    }




    /// <summary>
    /// Paints exactly like TimeInfoStripView, but it stops early only on a null HeatMap or
    /// uninitialized data, so ViewerMainPanel and its HeatMapData must be set before the first
    /// paint or click.
    /// </summary>
    public sealed class TimeInfoStripChromatogramView : BasicView
    {
      /// <summary>
      /// False runs the time axis along the height with ZoomYMin at the bottom; true runs it along
      /// the width with ZoomYMin at the left.
      /// </summary>
      private bool horizontal = false;
      public bool  Horizontal { get { return horizontal; } set { horizontal = value; } }

      private HeatMapView heatMap;
      /// <summary>
      /// Supplies ZoomYMin, ZoomYMax and RealTime. While it is null, painting and clicks do
      /// nothing. Only the setter is public.
      /// </summary>
      public HeatMapView HeatMap
      {
         internal get { return heatMap; }
         set { heatMap = value; }
      }

      private ViewerControl viewerMainPanel = null;
      /// <summary>
      /// Supplies HeatMapData with the selected file and MS1 index, and receives SelectMs1 when the
      /// user clicks.
      /// </summary>
      public ViewerControl ViewerMainPanel
      {
         internal get { return viewerMainPanel; }
         set { viewerMainPanel = value; }
      }
      

      protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (this.HeatMap == null)
                return;
            if (!ViewerMainPanel.HeatMapData.IsInitialized())
                return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // paint over actually selected ms1 scans
            System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Red);
            // Asks for one flag per pixel on a grid that starts at ZoomYMin and steps by (ZoomYMax
            // − ZoomYMin) / length; a 200-pixel strip over 10–20 steps by 0.05. Flag i counts from
            // the start of the axis, so a vertical strip draws it at height − i − 1.
            bool[] selected = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex)
               .GetMs1SelectionOnGrid(this.HeatMap.ZoomYMin, (this.HeatMap.ZoomYMax-this.HeatMap.ZoomYMin)/
                (GetLength(width, height)), GetLength(width, height), ViewerMainPanel.HeatMapData.selectedMs1Index);
            for (int i= 0;i<selected.Length;i++)
                if (selected[i])
                {
                    if (this.Horizontal)
                        g.DrawLine(pen, i, 0, i, height);
                    else
                        g.DrawLine(pen, 0, height - i - 1, width, height - i - 1);
                }
            // The green marker appears only while RealTime lies in the zoomed range; i0 is its
            // pixel offset from ZoomYMin. With length 200, range 10–20 and RealTime 15, i0 = 100.
            if ((this.HeatMap.RealTime >= this.HeatMap.ZoomYMin) && (this.HeatMap.RealTime <= this.HeatMap.ZoomYMax))
            {
                pen = new System.Drawing.Pen(System.Drawing.Color.Green);
                System.Drawing.Brush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Green);
                int i0 = (int)Math.Round(GetLength(width, height) * (this.HeatMap.RealTime - this.HeatMap.ZoomYMin) / (this.HeatMap.ZoomYMax - this.HeatMap.ZoomYMin));
                if (this.Horizontal)
                    g.DrawLine(pen, i0, 0, i0, height);
                else
                {
                    // A vertical strip gets a triangle instead of a line, with its tip on the
                    // right edge at y0 and its base on the left edge spanning ±tmp; width 30 gives
                    // tmp = round(19.98) = 20.
                    int y0 = height - i0 - 1; int tmp = (int)Math.Round(width * 0.666);
                    g.FillPolygon(brush, new System.Drawing.Point[] { new System.Drawing.Point(width, y0), new System.Drawing.Point(0, y0-tmp), new System.Drawing.Point(0, y0+tmp) });
                }
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
        }

        /// <summary>
        /// Number of pixels along the time axis.
        /// </summary>
        private int GetLength(int width, int height)
        {
            return this.Horizontal ? width : height;
        }

      /// <summary>
      /// Gray lines mark pixels whose scan index is even, but only when more than 90% of pixels
      /// share their scan with a neighbour, that is, when scans are wide enough to form bands; a
      /// 200-pixel strip needs N &gt; 180. Row i is drawn at y = i without flipping, because
      /// GetScanIndices already flips through ViewToModel.
      /// </summary>
      protected override void OnPaintBackground(IGraphics g, int width, int height)
      {
         //if bin >1, then mark every second one
         int[] indices = GetScanIndices(width, height);
         if (indices == null)
            return;
         System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.LightGray);
         int N = 0;
         for (int i = 0; i < indices.Length; i++)
            if (EqualNeighbor(i, indices))
               N++;
         if (N > indices.Length * .9)
         {
            for (int i = 0; i < indices.Length; i++)
               if (indices[i] % 2 == 0)
               {
                  if (this.Horizontal)
                     g.DrawLine(pen, i, 0, i, height);
                  else
                     g.DrawLine(pen, 0, i, width, i);
               }
         }
      }

      /// <summary>
      /// Flips a vertical position first so that the bottom row maps to ZoomYMin. With height 200
      /// and range 10–20, y = 199 gives 10 and y = 0 gives 10 + 199 × 10 / 200 = 19.95, so ZoomYMax
      /// itself is never returned.
      /// </summary>
      public double ViewToModel(int m, int width, int height)
      {
         if (!this.Horizontal)
            m = GetLength(width, height) - 1 - m;
         return this.HeatMap.ZoomYMin + m * (this.HeatMap.ZoomYMax - this.HeatMap.ZoomYMin) / GetLength(width, height);
      }

      /// <summary>
      /// Ends compare only with their single neighbour, and a list of fewer than two entries never
      /// matches.
      /// </summary>
      private static bool EqualNeighbor(int i, System.Collections.Generic.IList<int> indices)
      {
         if (indices.Count < 2)
            return false;
         if (i == 0)
            return indices[0] == indices[1];
         if (i == indices.Count - 1)
            return indices[indices.Count - 1] == indices[indices.Count - 2];
         return indices[i] == indices[i + 1] || indices[i] == indices[i - 1];
      }

      /// <summary>
      /// Returns one MS1 index per pixel in screen order for the selected raw file, or null while
      /// the heat map or its data is not ready.
      /// </summary>
      private int[] GetScanIndices(int width, int height)
      {
         if (this.HeatMap == null)
            return null;
         if (!ViewerMainPanel.HeatMapData.IsInitialized())
            return null;
         int[] indices = new int[GetLength(width, height)];
         for (int i = 0; i < indices.Length; i++)
         {
                 float m = (float)ViewToModel(i, width, height);
                indices[i] = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex).GetMs1IndexFromRt(m);
            }
         return indices;
      }

      /// <summary>
      /// Each drag event selects again, so the selection follows the pointer.
      /// </summary>
      protected override void OnMouseDragged(BasicMouseEventArgs e)
      {
         OnMouseIsDown(e);
      }

      protected override void OnMouseIsDown(BasicMouseEventArgs e)
      {
         if (this.HeatMap == null)
            return;
         if (!ViewerMainPanel.HeatMapData.IsInitialized())
            return;
            // Takes e.X or e.Y to match the orientation, and uses the event's own size so the
            // mapping agrees with what was painted.
            float m = (float)ViewToModel(this.Horizontal ? e.X : e.Y, e.Width, e.Height);
            int scanIndex = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex).GetMs1IndexFromRt(m);
            // A negative index is ignored and the current selection stays as it is.
            if (scanIndex < 0)
                return;
            ViewerMainPanel.SelectMs1(scanIndex);
      }
      
    }

    
    /// <summary>
    /// Same painting, pixel mapping and clicking as the chromatogram view, plus null checks on
    /// ViewerMainPanel and HeatMapData before painting and before GetScanIndices.
    /// </summary>
    public sealed class TimeInfoStripView : BasicView
    {
        private bool horizontal = false;
        public bool Horizontal { get { return horizontal; } set { horizontal = value; } }

        private HeatMapView heatMap;
        public HeatMapView HeatMap
        {
            internal get { return heatMap; }
            set { heatMap = value; }
        }

        private ViewerControl viewerMainPanel = null;
        public ViewerControl ViewerMainPanel
        {
            internal get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }


        protected override void OnPaint(IGraphics g, int width, int height)
        {
            if (this.HeatMap == null)
                return;
            if (ViewerMainPanel==null)
                return;
            if (ViewerMainPanel.HeatMapData == null)
                return;
            if (!ViewerMainPanel.HeatMapData.IsInitialized())
                return;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // paint over actually selected ms1 scans
            System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Red);
            // Flag i counts from ZoomYMin, so vertical strips draw it flipped at height − i − 1.
            bool[] selected = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex)
               .GetMs1SelectionOnGrid(this.HeatMap.ZoomYMin, (this.HeatMap.ZoomYMax - this.HeatMap.ZoomYMin) /
               (GetLength(width, height)), GetLength(width, height), ViewerMainPanel.HeatMapData.selectedMs1Index);
            for (int i = 0; i < selected.Length; i++)
                if (selected[i])
                {
                    if (this.Horizontal)
                        g.DrawLine(pen, i, 0, i, height);
                    else
                        g.DrawLine(pen, 0, height - i - 1, width, height - i - 1);
                }
            if ((this.HeatMap.RealTime >= this.HeatMap.ZoomYMin) && (this.HeatMap.RealTime <= this.HeatMap.ZoomYMax))
            {
                pen = new System.Drawing.Pen(System.Drawing.Color.Green);
                System.Drawing.Brush brush = new System.Drawing.SolidBrush(System.Drawing.Color.Green);
                // With length 200, range 10–20 and RealTime 15, the marker sits 100 pixels from
                // ZoomYMin.
                int i0 = (int)Math.Round(GetLength(width, height) * (this.HeatMap.RealTime - this.HeatMap.ZoomYMin) / (this.HeatMap.ZoomYMax - this.HeatMap.ZoomYMin));
                if (this.Horizontal)
                    g.DrawLine(pen, i0, 0, i0, height);
                else
                {
                    int y0 = height - i0 - 1; int tmp = (int)Math.Round(width * 0.666);
                    g.FillPolygon(brush, new System.Drawing.Point[] { new System.Drawing.Point(width, y0), new System.Drawing.Point(0, y0 - tmp), new System.Drawing.Point(0, y0 + tmp) });
                }
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
        }

        private int GetLength(int width, int height)
        {
            return this.Horizontal ? width : height;
        }

        protected override void OnPaintBackground(IGraphics g, int width, int height)
        {
            //if bin >1, then mark every second one
            int[] indices = GetScanIndices(width, height);
            if (indices == null)
                return;
            System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.LightGray);
            int N = 0;
            for (int i = 0; i < indices.Length; i++)
                if (EqualNeighbor(i, indices))
                    N++;
            // Bands are drawn only when more than 90% of pixels share a scan with a neighbour.
            if (N > indices.Length * .9)
            {
                for (int i = 0; i < indices.Length; i++)
                    if (indices[i] % 2 == 0)
                    {
                        if (this.Horizontal)
                            g.DrawLine(pen, i, 0, i, height);
                        else
                            g.DrawLine(pen, 0, i, width, i);
                    }
            }
        }

        /// <summary>
        /// Vertical positions are flipped so the bottom row maps to ZoomYMin.
        /// </summary>
        public double ViewToModel(int m, int width, int height)
        {
            if (!this.Horizontal)
                m = GetLength(width, height) - 1 - m;
            return this.HeatMap.ZoomYMin + m * (this.HeatMap.ZoomYMax - this.HeatMap.ZoomYMin) / GetLength(width, height);
        }

        private static bool EqualNeighbor(int i, System.Collections.Generic.IList<int> indices)
        {
            if (indices.Count < 2)
                return false;
            if (i == 0)
                return indices[0] == indices[1];
            if (i == indices.Count - 1)
                return indices[indices.Count - 1] == indices[indices.Count - 2];
            return indices[i] == indices[i + 1] || indices[i] == indices[i - 1];
        }

        /// <summary>
        /// Returns null until the heat map, the panel and initialized data are all present.
        /// </summary>
        private int[] GetScanIndices(int width, int height)
        {
            if (this.HeatMap == null)
                return null;
            if (ViewerMainPanel == null)
                return null;
            if (ViewerMainPanel.HeatMapData == null)
                return null;
            if (!ViewerMainPanel.HeatMapData.IsInitialized())
                return null;
            int[] indices = new int[GetLength(width, height)];
            for (int i = 0; i < indices.Length; i++)
            {
                float m = (float)ViewToModel(i, width, height);
                indices[i] = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex).GetMs1IndexFromRt(m);
            }
            return indices;
        }

        protected override void OnMouseDragged(BasicMouseEventArgs e)
        {
            OnMouseIsDown(e);
        }

        protected override void OnMouseIsDown(BasicMouseEventArgs e)
        {
            if (this.HeatMap == null)
                return;
            if (!ViewerMainPanel.HeatMapData.IsInitialized())
                return;
            float m = (float)ViewToModel(this.Horizontal ? e.X : e.Y, e.Width, e.Height);
            int scanIndex = ViewerMainPanel.HeatMapData.GetRawFileLayer(ViewerMainPanel.HeatMapData.selectedFileIndex).GetMs1IndexFromRt(m);
            if (scanIndex < 0)
                return;
            // The mass range is transferred before the scan is selected; the chromatogram view
            // only selects.
            ViewerMainPanel.TransferMassRange();
            ViewerMainPanel.SelectMs1(scanIndex);
         }

    }

}

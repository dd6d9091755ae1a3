/*
 * Shows the heat map as a textured 3D surface in WPF. Refresh samples a 300 × 300 grid of
 * intensities over the heat map's window, and CreateContent turns it into lights plus a terrain
 * mesh. The mesh is textured with a bitmap painted from the panel's colour scale, the heat map's
 * grid settings and the data's overlays. All inputs come through ViewerMainPanel, which must be
 * set before Refresh. values stays null until a Refresh runs with initialized data, so the
 * geometry code depends on Refresh running first. Init builds the camera and viewport once; each
 * refresh only replaces the content of the shared ModelVisual3D.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BaseLib.Forms.Base;
using BaseLib.Forms.Colors;
using BaseLib.Graphic;


namespace ObdaLio.Viewer
{

    public partial class ThreeDControl : UserControl
    {

        /// <summary>
        /// Samples per side, shared by values, the texture bitmap and the mesh.
        /// </summary>
        private const int   totalLen = 300;
        /// <summary>
        /// Side length of the mesh in 3D units; each cell is 800 / 300 ≈ 2.67 wide.
        /// </summary>
        private const double scale = 800.0;
        /// <summary>
        /// Height span of the surface: values from zero to their maximum are scaled to run from
        /// −350 to +350.
        /// </summary>
        private const double maximalH = 700.0;

        private ViewerControl viewerMainPanel = null;
        public ViewerControl ViewerMainPanel
        {
            get { return viewerMainPanel; }
            set { viewerMainPanel = value; }
        }

        /// <summary>
        /// The heat map's window bounds, used both to sample values and to place overlays on the
        /// texture.
        /// </summary>
        private double ZoomXMin
        {
            get { return ViewerMainPanel.HeatMap.WindowXMin; }
        }

        private double ZoomXMax
        {
            get { return ViewerMainPanel.HeatMap.WindowXMax; }
        }

        private double ZoomYMin
        {
            get { return ViewerMainPanel.HeatMap.WindowYMin; }
        }

        private double ZoomYMax
        {
            get { return ViewerMainPanel.HeatMap.WindowYMax; }
        }

        private ColorScale ColorScale
        {
            get { return ViewerMainPanel.ColorScale; }
        }

        private int Blur
        {
            get { return ViewerMainPanel.HeatMap.blur; }
        }

        private ModelVisual3D modelVisual3D;
        /// <summary>
        /// Sampled intensities indexed [y, x], filled by Refresh.
        /// </summary>
        private float[,] values;

        public ThreeDControl()
        {
            Init();
        }

        internal void RefreshMe()
        {
            Refresh();
        }

        /// <summary>
        /// Prints the control's visual through the print dialog. ShowDialog returns a nullable
        /// bool, so == true also rules out null.
        /// </summary>
        internal void SaveImage()
        {
            PrintDialog dlg = new PrintDialog();
            if (dlg.ShowDialog() == true)
            {
                dlg.PrintVisual(this, "3D peaks");
            }
        }

        /// <summary>
        /// Swaps the arguments so that i is the x (column) index and j the y (row) index.
        /// </summary>
        protected double GetValueAt(int i, int j)
        {
            return values[j, i];
        }

        private GeometryModel3D CreateGeometryModel()
        {
            List<Point3D> allPositions = new List<Point3D>();
            List<int> allTriangleIndices = new List<int>();
            List<System.Windows.Point> allTextureCoordinates = new List<System.Windows.Point>();
            // A first pass over all samples finds the maximum that sets the height scale.
            double maximal = double.MinValue;
            for (int i = 0; i < totalLen; i++)
                for (int j = 0; j < totalLen; j++)
                {
                    double v = GetValueAt(i, j);
                    if (v > maximal)
                        maximal = v;
                }
            // A value at the maximum ends at +350 and zero at −350. With maximum 40, scaleH =
            // 17.5, so a value of 10 lands at (10 − 20) × 17.5 = −175.
            double minusOffset = maximal / 2;
            double scaleH = maximalH / (float)maximal;
            // Each of the 299 × 299 cells becomes a quad built from its four corner samples. ai
            // and aj centre the grid on the origin, so x and y run from −150 × 2.67 = −400 to
            // about +400.
            for (int i = 0; i < totalLen - 1; i++)
            {
                for (int j = 0; j < totalLen - 1; j++)
                {
                    double z1 = GetValueAt(i, j) - minusOffset;
                    double z2 = GetValueAt(i + 1, j + 1) - minusOffset;
                    double z3 = GetValueAt(i, j + 1) - minusOffset;
                    double z4 = GetValueAt(i + 1, j) - minusOffset;
                    int ai = i - totalLen / 2;
                    int aj = j - totalLen / 2;
                    // Corners go round the cell in the order (x, y), (x+1, y), (x+1, y+1), (x,
                    // y+1), matching the texture points. AddRectangle's winding depends on this
                    // order.
                    AddRectangle(allPositions, allTriangleIndices, allTextureCoordinates,
                        new Point3D(ai * (scale / totalLen), aj * (scale / totalLen), z1 * scaleH),
                        new Point3D((ai + 1) * (scale / totalLen), aj * (scale / totalLen), z4 * scaleH),
                        new Point3D((ai + 1) * (scale / totalLen), (aj + 1) * (scale / totalLen), z2 * scaleH),
                        new Point3D(ai * (scale / totalLen), (aj + 1) * (scale / totalLen), z3 * scaleH),
                        new System.Windows.Point(ai, aj),
                        new System.Windows.Point(ai + 1, aj),
                        new System.Windows.Point(ai + 1, aj + 1),
                        new System.Windows.Point(ai, aj + 1));
                }
            }
            // PaintOnBackBuffer returns the bitmap still locked, so it is unlocked here before its
            // Bitmap is converted into the texture.
            UnsafeBitmap buffer = PaintOnBackBuffer(totalLen);
            buffer.UnlockBitmap();
            System.Drawing.Bitmap bm = buffer.Bitmap;
            GeometryModel3D terrain = CreateGeometry(allPositions, allTriangleIndices, allTextureCoordinates, bm);
            return terrain;
        }

        /// <summary>
        /// Hands all values to the colour scale before reading any colour, then sets each pixel
        /// from values[y, x]. Grid lines, the data's own overlays and marked points are drawn in
        /// that order, so later layers cover earlier ones. The bitmap is returned locked.
        /// </summary>
        protected UnsafeBitmap PaintOnBackBuffer(int len)
        {
            ColorScale.Adjust(values);
            UnsafeBitmap bitmap = new UnsafeBitmap(len, len);
            bitmap.LockBitmap();
            for (int x = 0; x < len; x++)
                for (int y = 0; y < len; y++)
                {
                    System.Drawing.Color c = ColorScale.GetColor(values[y, x]);
                    bitmap.SetPixel(x, y, c);
                }
            ObdaLio.Viewer.Forms.ViewerFormUtils.PaintGrid(bitmap, len, len,
                ViewerMainPanel.HeatMap.XTics, ViewerMainPanel.HeatMap.YTics,
                ViewerMainPanel.HeatMap.HorizontalGrid, ViewerMainPanel.HeatMap.VerticalGrid,
                ViewerMainPanel.HeatMap.HorizontalGridColor, ViewerMainPanel.HeatMap.VerticalGridColor,
                ViewerMainPanel.HeatMap.HorizontalGridWidth, ViewerMainPanel.HeatMap.VerticalGridWidth,
                ViewerMainPanel.HeatMap.HorizontalZeroVisible,
                ViewerMainPanel.HeatMap.VerticalZeroVisible,
                ViewerMainPanel.HeatMap.HorizontalZeroColor, ViewerMainPanel.HeatMap.VerticalZeroColor,
                ViewerMainPanel.HeatMap.HorizontalZeroWidth, ViewerMainPanel.HeatMap.VerticalZeroWidth,
                ModelToViewX, ModelToViewY);
            ViewerMainPanel.HeatMapData.PaintSpecifics(bitmap, len, len, ZoomXMin, ZoomXMax,
               ZoomYMin, ZoomYMax, ViewerMainPanel.RecalTimes, ViewerMainPanel.RecalMasses,
               ModelToViewX, ModelToViewY, ViewerMainPanel.HeatMapData.selectedFileIndex, ViewerMainPanel.HeatMapData.PeakLineWidth);
            if (ViewerMainPanel.HeatMap.Masses.Count > 0)
                ObdaLio.Viewer.Forms.ViewerFormUtils.PaintPoints(bitmap, Forms.HeatMapView.pointColor, Forms.HeatMapView.pointSymbol, len, len,
                   ViewerMainPanel.HeatMap.Masses, ViewerMainPanel.HeatMap.Times, ModelToViewX, ModelToViewY);
            return bitmap;
        }

        /// <summary>
        /// Maps a window value to a pixel, 0 at the minimum and len at the maximum, with no flip.
        /// Mass 700 in a 400–1000 window over 300 pixels gives round(0.5 × 300) = 150.
        /// </summary>
        private int ModelToViewX(double m, int len)
        {
            return (int)System.Math.Round((m - ZoomXMin) / (ZoomXMax - ZoomXMin) * len);
        }

        private int ModelToViewY(double t1, int len)
        {
            return (int)System.Math.Round((t1 - ZoomYMin) / (ZoomYMax - ZoomYMin) * len);
        }

        /// <summary>
        /// Builds the viewport once, with a perspective camera looking down toward the origin and Z
        /// up to match the height axis. The single ModelVisual3D it creates is the one whose
        /// content each refresh replaces.
        /// </summary>
        public void Init()
        {
            Viewport3D viewport3d = new Viewport3D
            {
                Camera = new PerspectiveCamera
                {
                    Position = new Point3D(-1000, 1000, 900),
                    LookDirection = new Vector3D(40, -40, -40),
                    UpDirection = new Vector3D(0, 0, 1)
                }, 
                ClipToBounds = false
            };
            modelVisual3D = new ModelVisual3D();
            viewport3d.Children.Add(modelVisual3D);
            this.AddChild(new UtilsC.ThreeD.TrackballDecorator { Content = viewport3d });
        }

        /// <summary>
        /// Builds a new group with white directional light, grey ambient light and the terrain,
        /// then swaps it in and drops the previous model.
        /// </summary>
        private void CreateContent()
        {
            Model3DGroup modelGroup = new Model3DGroup();
            modelGroup.Children.Add(new DirectionalLight
            {
                Color = Colors.White,
                Direction = new Vector3D(-1, -1, -3)
            });
            modelGroup.Children.Add(new AmbientLight
            {
                Color = System.Windows.Media.Color.FromArgb(255, 200, 200, 200)
            });
            GeometryModel3D terrain = CreateGeometryModel();
            modelGroup.Children.Add(terrain);
            modelVisual3D.Content = modelGroup;
        }

        /// <summary>
        /// The painted bitmap becomes the diffuse texture of the mesh.
        /// </summary>
        private static GeometryModel3D CreateGeometry(IEnumerable<Point3D> allPositions, IEnumerable<int> allTriangleIndices, IEnumerable<System.Windows.Point> allTextureCoordinates, System.Drawing.Bitmap bm)
        {
            return new GeometryModel3D(
                new MeshGeometry3D
                {
                    Positions = new Point3DCollection(allPositions),
                    TriangleIndices = new Int32Collection(allTriangleIndices),
                    TextureCoordinates = new PointCollection(allTextureCoordinates)
                },
                new DiffuseMaterial
                {
                    Brush = new ImageBrush(ToBitmapSource(bm))
                }
            );
        }

        /// <summary>
        /// Converts a GDI+ bitmap into a WPF BitmapSource through an HBITMAP handle. A
        /// Win32Exception during the conversion yields null instead of propagating.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(System.Drawing.Bitmap source)
        {
            System.Windows.Media.Imaging.BitmapSource bitSrc;
            // GetHbitmap creates a GDI bitmap handle, deleted once the conversion has copied it.
            var hBitmap = source.GetHbitmap();
            try
            {
                bitSrc = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                  System.IntPtr.Zero,
                  System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch (System.ComponentModel.Win32Exception)
            {
                bitSrc = null;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
            return bitSrc;
        }

        /// <summary>
        /// GDI call that frees the HBITMAP made by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(System.IntPtr hObject);

        /// <summary>
        /// Adds a quad as two triangles, then adds the same corners again with reversed winding.
        /// WPF draws a GeometryModel3D's Material only on front faces and no BackMaterial is set,
        /// so the copy makes the surface visible from above and below. Each call adds 8 positions,
        /// 8 texture points and 12 indices, offset by k.
        /// </summary>
        private static void AddRectangle(ICollection<Point3D> allPositions, ICollection<int> allTriangleIndices,
            ICollection<System.Windows.Point> allTextureCoordinates,
            Point3D p1, Point3D p2, Point3D p3, Point3D p4, System.Windows.Point q1, System.Windows.Point q2, System.Windows.Point q3, System.Windows.Point q4)
        {
            int k = allPositions.Count;

            allPositions.Add(p1);
            allPositions.Add(p2);
            allPositions.Add(p3);
            allPositions.Add(p4);

            allTextureCoordinates.Add(q1);
            allTextureCoordinates.Add(q2);
            allTextureCoordinates.Add(q3);
            allTextureCoordinates.Add(q4);

            allTriangleIndices.Add(k);
            allTriangleIndices.Add(k + 1);
            allTriangleIndices.Add(k + 3);
            allTriangleIndices.Add(k + 1);
            allTriangleIndices.Add(k + 2);
            allTriangleIndices.Add(k + 3);


            // The reversed copy gets its own four vertices, starting at the new position count.
            k = allPositions.Count;

            allPositions.Add(p1);
            allPositions.Add(p2);
            allPositions.Add(p3);
            allPositions.Add(p4);

            allTextureCoordinates.Add(q1);
            allTextureCoordinates.Add(q2);
            allTextureCoordinates.Add(q3);
            allTextureCoordinates.Add(q4);

            allTriangleIndices.Add(k);
            allTriangleIndices.Add(k + 3);
            allTriangleIndices.Add(k + 1);
            allTriangleIndices.Add(k + 1);
            allTriangleIndices.Add(k + 3);
            allTriangleIndices.Add(k + 2);
        }

        protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
        {
        }

        /// <summary>
        /// The window must be set before the window properties are read below. Uninitialized data
        /// leaves the previous content as it was.
        /// </summary>
        public void Refresh()
        {
            if (!ViewerMainPanel.HeatMap.HasWindow)
                ViewerMainPanel.SetWindowFromView();
            if (!ViewerMainPanel.HeatMapData.IsInitialized())
                return;
            // Samples a 300 × 300 grid over the window, using the heat map's blur and the panel's
            // recalibration and centroid settings.
            values = ViewerMainPanel.HeatMapData.GetValues(totalLen, totalLen, ZoomXMin, ZoomXMax, ZoomYMin,
                   ZoomYMax, Blur, ViewerMainPanel.RecalMasses, ViewerMainPanel.RecalTimes, ViewerMainPanel.ReadCentroids, 1);
            CreateContent();
            InvalidateVisual();
        }
    }
}

/*
 * Lays out and draws the text labels of a spectrum panel's peaks so that labels avoid each other
 * and the dashed lines that join them to their peaks. DrawLayout first builds the layout lazily.
 * InitLocations measures each peak's chosen annotation, places it above the peak and has
 * Positioning move it off earlier labels. InitObjects then builds each peak's vertical stick and
 * fills GraphicObjects. The two reset flags keep this work cached until InvalidateData clears it,
 * while Draw runs on every call and colours each peak before drawing it with its label and
 * connector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using BaseLib.Graphic;
using BaseLib.Util;

namespace ObdaLio.Viewer.Msms {
    public class LayoutEngine {
        private readonly Ms2SpectrumPanel spectrumPanel;

        public List<GraphicObject> GraphicObjects { get; private set; }
        private readonly List<Annotation> annotationList = new List<Annotation>();
        private readonly Pen connectPen = new Pen(connectedLineColor, 0.5f) { DashStyle = DashStyle.Dash, DashPattern = new float[] { 3, 3 } };
        private readonly List<RectangleF> reservedAreas = new List<RectangleF>();
        /// <summary>
        /// Holds the rectangles already taken by placed labels and by the pieces of their
        /// connectors; Positioning grows it one label at a time, so each label avoids only the
        /// labels placed before it.
        /// </summary>
        private readonly List<RectangleF> silhouette = new List<RectangleF>();
        /// <summary>
        /// Both flags start true, so the first DrawLayout builds everything; InvalidateData sets
        /// them again.
        /// </summary>
        private bool resetLocations = true;
        private bool resetObjects = true;

        public LayoutEngine(Ms2SpectrumPanel spectrumPanel) {
            GraphicObjects = new List<GraphicObject>();
            this.spectrumPanel = spectrumPanel;
        }

        internal void DrawLayout(IGraphics graphics) {
            if (spectrumPanel == null || spectrumPanel.SpectrumInfo == null)
                return;
            // Init must run before Draw, because Draw connects only annotations that InitLocations
            // put into annotationList.
            Init();
            Draw(graphics);
        }

        private void Init() {
            if (resetLocations) {
                InitLocations();
            }
            if (resetObjects) {
                InitObjects();
            }
        }

        private Graph Graph {
            get { return spectrumPanel.Graph; }
        }

        private IEnumerable<Ms2Peak> PeakList {
            get { return Graph != null ? Graph.Peaks : null; }
        }


        private static readonly Color connectedLineColor = Color.Gray;

        private void InitLocations() {
            if (PeakList == null)
                return;
            foreach (Ms2Peak peak in PeakList) {
                Annotation thisPeakAnnotation = peak.AnnotationWithHighestPriority();
                if (thisPeakAnnotation != null) {
                    annotationList.Add(thisPeakAnnotation);
                    string name;
                    string description;
                    Font nameFont;
                    Font descFont;
                    thisPeakAnnotation.GetText(out name, out description, out nameFont, out descFont);
                    // A missing name or description measures as zero size, so the box size comes
                    // from the other text alone.
                    SizeF nameSize = name == null ? Size.Empty : TextRenderer.MeasureText(name, nameFont);
                    SizeF descSize = description == null ? Size.Empty : TextRenderer.MeasureText(description, descFont);
                    float width = nameSize.Width;
                    // The box is as wide as the name alone and 90% as tall as both lines together;
                    // a 40×14 name over a 60×12 description gives width 40 and height 23.4.
                    float height = (nameSize.Height + descSize.Height) * 0.9f;
                    // The box is centred on the peak's x and sits above it, so its bottom edge
                    // meets the intensity point.
                    float x = spectrumPanel.ModelToViewX(peak.Mz) - width / 2;
                    float y = spectrumPanel.ModelToViewY(peak.Intensity) - height;
                    // A box running off the left edge is pulled back inside unless its m/z is at
                    // or below XMin; the right edge mirrors this with XMax.
                    if (x <= 0 && thisPeakAnnotation.Mz > spectrumPanel.XMin)
                        x = 1;
                    if (x + width >= spectrumPanel.Width && thisPeakAnnotation.Mz < spectrumPanel.XMax)
                        x = spectrumPanel.Width - width;
                    thisPeakAnnotation.Location = new RectangleF(x, y, width, height);
                }
            }
            // Overlap removal starts only once every box has its first location, and it works
            // through annotationList in peak order.
            Positioning();
            resetLocations = false;
        }


        private void InitObjects() {
            if (PeakList == null)
                return;
            Graph.Sort();
            foreach (Ms2Peak thisPeak in PeakList) {
                Annotation annotation = thisPeak.AnnotationWithHighestPriority();
                if (annotation != null) {
                    // Only annotations that InitLocations laid out are added, so this step depends
                    // on InitLocations having run first.
                    if (annotationList.Contains(annotation)) {
                        GraphicObjects.Add(annotation);
                    }
                }
                InitPath(spectrumPanel, thisPeak);
                GraphicObjects.Add(thisPeak);
            }
            resetObjects = false;
        }

        /// <summary>
        /// Stores the colour for the best annotation on that annotation and returns it, so stick
        /// and label share one colour; a peak without an annotation keeps its current pen colour.
        /// </summary>
        private static Color GetPeakColor(Ms2Peak peak) {
            Annotation annotation = peak.AnnotationWithHighestPriority();
            if (annotation == null)
                return peak.Pen.Color;
            Color potentialColor = Annotation.GetColor(annotation);
            annotation.Color = potentialColor;
            return potentialColor;
        }

        private void Draw(IGraphics g) {
            if (PeakList == null)
                return;
            foreach (Ms2Peak thisPeak in PeakList) {
                Annotation annotation = thisPeak.AnnotationWithHighestPriority();
                Connector line = null;

                if (annotation != null && annotationList.Contains(annotation)) {
                    // The connector starts at the annotation's own m/z at the peak's height and
                    // ends at the label box.
                    PointF intensityPoint = new PointF(spectrumPanel.ModelToViewX(annotation.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                    { line = new Connector(intensityPoint, annotation.Location, connectPen); }
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                }
                else
                    thisPeak.Pen.Color = GetPeakColor(thisPeak);
                // An annotation missing from annotationList is still passed on, but it is drawn
                // without a connector.
                thisPeak.Draw(g, annotation, line);
            }
        }

        private void Positioning() {
            // A label that overlaps nothing placed before it keeps its measured location.
            foreach (Annotation thisRectangle in annotationList) {
                RectangleF initialLocation = thisRectangle.Location;
                PointF initialLocationPoint = thisRectangle.Location.Location;
                // Candidates are keyed by Distance from the start, so iteration yields the nearest
                // first; a candidate whose distance equals one already stored is dropped.
                var dict = new SortedDictionary<double, RectangleF>();
                if (Intersect(thisRectangle.Location)) {
                    // The first strategy steps upward up to 1000 times until the box is clear or
                    // reaches the top; the result is kept only if tries remain and the box is
                    // still below the top edge.
                    int trycount = 1000;
                    RectangleF track = initialLocation;
                    while (trycount != 0 && track.Y > 0 && Intersect(track)) {
                        track = MoveTop(track);
                        trycount--;
                    }
                    double dist = Distance(initialLocationPoint, track.Location);
                    if (!dict.ContainsKey(dist) && trycount > 0 && track.Y > 0) {
                        dict.Add(dist, track);
                    }
                    RectangleF track2;
                    trycount = 1000;
                    track = initialLocation;
                    // The second strategy pushes the box sideways, away from the first overlapping
                    // rectangle, while it stays strictly inside the panel width.
                    while (trycount != 0 && track.X > 0 && (track.X + track.Width) < spectrumPanel.Width && Intersect(track, out track2)) {
                        track = MoveSide(track, track2, spectrumPanel.Width);
                        trycount--;
                    }
                    double dist2 = Distance(initialLocationPoint, track.Location);
                    if (!dict.ContainsKey(dist2) && trycount > 0 && track.X > 0 && (track.X + track.Width) < spectrumPanel.Width) {
                        dict.Add(dist2, track);
                    }
                    // combo     
                    track = initialLocation;
                    trycount = 1000;
                    // The third strategy moves the box up and then sideways in each step, with a
                    // left bound that needs X to exceed the box's own width.
                    while (trycount != 0 && track.Y > 0 && (track.X - track.Width) > 0 && (track.X + track.Width) < spectrumPanel.Width && (Intersect(track, out track2))) {
                        track = MoveTop(track);
                        track = MoveSide(track, track2, spectrumPanel.Width);
                        trycount--;
                    }
                    double dist3 = Distance(initialLocationPoint, track.Location);
                    if (!dict.ContainsKey(dist3) && trycount > 0 && track.Y > 0 && (track.X - track.Width) > 0 && (track.X + track.Width) < spectrumPanel.Width) {
                        dict.Add(dist3, track);
                    }
                    // If no candidate is clear, the label stays at its measured location even
                    // though it overlaps.
                    thisRectangle.Location = GetBestLocation(dict, thisRectangle.Location);
                }

                // The label and its connector's rectangles join the silhouette only when a peak
                // whose Index matches the label's PeakId is found; later labels then avoid them.
                IEnumerable<Ms2Peak> enumerable = PeakList.Where(x => x.Index == thisRectangle.PeakId);
                if (enumerable.Any()) {
                    Ms2Peak peak = enumerable.First();
                    PointF intensityPoint = new PointF(spectrumPanel.ModelToViewX(thisRectangle.Mz), spectrumPanel.ModelToViewY(peak.Intensity));
                    var line = new Connector(intensityPoint, thisRectangle.Location, connectPen);
                    List<RectangleF> list = line.List;
                    silhouette.AddRange(list);
                    silhouette.Add(thisRectangle.Location);
                }
            }
        }

        /// <summary>
        /// Returns the nearest stored candidate that overlaps nothing in the silhouette, or the
        /// given default.
        /// </summary>
        private RectangleF GetBestLocation(SortedDictionary<double, RectangleF> dict, RectangleF defaultRectangle) {
            foreach (var pair in dict) {
                if (!Intersect(pair.Value)) {
                    return pair.Value;
                }
            }
            return defaultRectangle;
        }
        /// <summary>
        /// A Manhattan distance that counts horizontal moves twice, so vertical shifts win: 10 px
        /// up scores 10, and 10 px sideways scores 20.
        /// </summary>
        private static double Distance(PointF p1, PointF p2) {
            double distx = p1.X - p2.X;
            double disty = p1.Y - p2.Y;
            double distance = 2 * Math.Abs(distx) + Math.Abs(disty);
            return distance;
        }

        /// <summary>
        /// Returns the first overlapping silhouette rectangle in insertion order, or Empty and
        /// false.
        /// </summary>
        private bool Intersect(RectangleF a, out RectangleF b) {
            foreach (RectangleF c in silhouette) {
                var result = RectangleF.Intersect(a, c);
                if (!result.Equals(RectangleF.Empty)) {
                    b = c;
                    return true;
                }
            }
            b = RectangleF.Empty;
            return false;
        }

        private bool Intersect(RectangleF a) {
            foreach (RectangleF c in silhouette) {
                var result = RectangleF.Intersect(a, c);
                if (!result.Equals(RectangleF.Empty)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a away from b by their overlap width plus 2 px, then clamps it into 0 to width
        /// minus a.Width. For example, a.X 100, b.X 110 and an overlap of 30 give a.X 68. When both
        /// X values are equal, a is only clamped.
        /// </summary>
        private static RectangleF MoveSide(RectangleF a, RectangleF b, int width) {
            RectangleF r = RectangleF.Intersect(a, b);
            if (b.X > a.X) {
                a.X = a.X - r.Width - 2;
            }
            else if (b.X < a.X) {
                a.X = a.X + r.Width + 2;
            }
            if (a.X < 0) {
                a.X = 0;
            }
            else if (a.X + a.Width > width) {
                a.X = width - a.Width;
            }
            return a;
        }

        /// <summary>
        /// When Y exceeds the height, raises the box by half its height; otherwise snaps it to 0.
        /// With height 20, Y 50 becomes 40 and Y 15 becomes 0, which ends the upward loops.
        /// </summary>
        private static RectangleF MoveTop(RectangleF a) {
            if (a.Y - a.Height > 0) {
                a.Y = a.Y - a.Height/2;
            }
            else {
                a.Y = 0;
            }
            return a;
        }


        /// <summary>
        /// Cached locations depend on the panel's size and scaling and on the annotations chosen,
        /// so they stay unchanged until this clears them and resets both flags.
        /// </summary>
        internal void InvalidateData() {
            annotationList.Clear();
            reservedAreas.Clear();
            silhouette.Clear();
            resetLocations = true;
            resetObjects = true;
            GraphicObjects.Clear();
        }
        /// <summary>
        /// Builds a stick from the intensity point down to the panel's bottom row. Reset removes
        /// any earlier segment, and a peak with intensity of 0 or less gets an empty path, which
        /// Ms2Peak.Draw skips.
        /// </summary>
        static void InitPath(Ms2SpectrumPanel spectrumPanel, Ms2Peak thisPeak) {
            PointF intensityPoint, zeroPoint;
            if (thisPeak.Intensity > 0) {
                intensityPoint = new PointF(spectrumPanel.ModelToViewX(thisPeak.Mz), spectrumPanel.ModelToViewY(thisPeak.Intensity));
                zeroPoint = new PointF(spectrumPanel.ModelToViewX(thisPeak.Mz), (float)spectrumPanel.Height - 1);
            }
            else {
                intensityPoint = Point.Empty;
                zeroPoint = Point.Empty;
            }
            thisPeak.Path.Reset();
            if (intensityPoint != Point.Empty && zeroPoint != Point.Empty) {
                thisPeak.Path.AddLine(intensityPoint, zeroPoint);
            }
        }
    }
}

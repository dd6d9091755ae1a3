/*
 * Holds one spectrum peak, with its m/z, intensity, scan numbers and candidate annotations, and
 * draws it as a stick with an optional label and connector. AnnotationWithHighestPriority picks
 * the label to show, filtered by the static annotationStyle shared by every peak. LayoutEngine
 * calls it separately for measuring, ordering and drawing, so the choice must stay the same
 * between those calls. CompareTo orders peaks by m/z, then by intensity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using BaseLib.Graphic;

namespace ObdaLio.Viewer.Msms {
    internal sealed class Ms2Peak : GraphicObject, IComparable {
        private List<Annotation> annotations;
        public int Index { get; set; }
        public double Mz { get; set; }
        public float Intensity { get; set; }
        public List<string> ScanNumbers { get; private set; }

        public Ms2Peak(double mz, float intensity, string scannumber)
            : base(new Pen(Color.Black)) {
            Mz = mz;
            Intensity = intensity;
            // The scan list starts with the single scan number given.
            ScanNumbers = new List<string>() { scannumber };
        }

        internal List<Annotation> Annotations {
            // Created on first access, so this never returns null.
            get { return annotations ?? (annotations = new List<Annotation>()); }
        }

        internal void AddPeakAnnotation(Annotation annotation) {
            // An annotation already present, judged by Contains, is not added a second time.
            if (!Annotations.Contains(annotation)) {
                Annotations.Add(annotation);
            }
        }

        internal Annotation AnnotationWithHighestPriority() {
            Annotation best = null;
            if (Annotations != null) {
                List<Annotation> filteredList = new List<Annotation>();
                foreach (var myannotation in Annotations) {
                    Annotation annot = myannotation;
                    // Non-expert annotations show under Regular or Expert style and expert ones
                    // only under Expert; any other style leaves the list empty, and null is
                    // returned.
                    if (!annot.Expert && (annotationStyle == AnnotationStyle.Expert || annotationStyle == AnnotationStyle.Regular)) {
                        filteredList.Add(annot);
                    }
                    if (annot.Expert && annotationStyle == AnnotationStyle.Expert) {
                        filteredList.Add(annot);
                    }
                }
                double bestScore = double.MinValue;
                foreach (var annot in filteredList) {
                    double score = annot.PeakAnnotation.Score;
                    // A non-expert annotation without a score counts as 100, while an expert one
                    // with a NaN score never wins, because every comparison with NaN is false.
                    if (!annot.Expert && double.IsNaN(score)) {
                        score = 100;
                    }
                    if (score > bestScore) {
                        best = annot;
                        bestScore = score;
                    }
                    else {
                        if (best != null) {
                            // Equal scores go to the smaller absolute deviation, rounded to 6
                            // decimals; deviations of -0.002 and 0.001 pick the second. If still
                            // tied, the earlier annotation stays.
                            if (score == bestScore) {
                                double bestDeviation = Math.Round(Math.Abs(best.Deviation), 6);
                                double checkDeviation = Math.Round(Math.Abs(annot.Deviation), 6);
                                if (bestDeviation > checkDeviation) {
                                    best = annot;
                                    bestScore = score;
                                }
                            }
                        }
                    }
                }
                return best;
            }
            return best;
        }


        internal void Draw(IGraphics g, Annotation annotation, Connector line) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Draws only the path's first segment, and nothing when InitPath left the path empty.
            if (Path.PointCount > 1) {
                PointF[] points = Path.PathPoints;
                g.DrawLine(Pen, points[0].X, points[0].Y, points[1].X, points[1].Y);
            }
            if (line != null) {
                line.Draw(g);
            }

            if (annotation != null) {
                // The label takes the peak's pen, so it is drawn in the colour LayoutEngine set on
                // the peak.
                annotation.Pen = Pen;
                annotation.Draw(g);
            }
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.Append("peak ");
            sb.Append("intensity: " + Intensity);
            sb.Append(", ");
            sb.Append("mass: " + BaseLib.Num.NumUtils.RoundSignificantDigits(Mz, 4));
            sb.Append(", ");
            sb.Append("spectrum:" + BaseLib.Util.StringUtils.Concat("&", ScanNumbers) + "\n");
            sb.Append(", ");
            if (Annotations.Count > 0)
                foreach (Annotation annot in Annotations) {
                    sb.Append(annot);
                }
            else
                sb.Append("No Annotation found");
            return sb.ToString();
        }


        /// <summary>
        /// Orders by ascending m/z and, for equal m/z, puts the higher intensity first. A null, a
        /// non-Ms2Peak, or a NaN m/z that matches no branch falls through to the ArgumentException.
        /// </summary>
        public int CompareTo(object obj) {
            if (obj is Ms2Peak) {
                var temp = obj as Ms2Peak;
                if (temp.Mz == Mz) {
                    if (temp.Intensity < Intensity) {
                        return -1;
                    }
                    if (temp.Intensity > Intensity) {
                        return 1;
                    }
                    return 0;

                }
                if (temp.Mz > Mz) {
                    return -1;
                }
                if (temp.Mz < Mz) {
                    return 1;
                }
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Public and static, so one setting governs the annotation chosen for every peak.
        /// </summary>
        public static AnnotationStyle annotationStyle = AnnotationStyle.Regular;
    }
}

using System;
using System.Collections.Generic;

namespace BaseLib.Symbol
{
    /// <summary>
    /// Plot symbols. <see cref="GetPath"/> gives the pixel offsets of a symbol's outline around its
    /// centre; <see cref="allSymbols"/> and <see cref="allNames"/> are in the same order, which is
    /// the order of <see cref="Index"/>.
    /// </summary>
    [Serializable]
    public class SymbolType
    {
        public static readonly SymbolType square = new SymbolType(0, "Square", new[] { -1, -1, 1, -1, 1, 1, -1, 1 }, true);
        public static readonly SymbolType circle = new SymbolType(1, "Circle", null, true);
        public static readonly SymbolType diamond = new SymbolType(2, "Diamond", new[] { 0, -1, 1, 0, 0, 1, -1, 0 }, true);
        public static readonly SymbolType triangle = new SymbolType(3, "Triangle", new[] { 0, -1, 1, 1, -1, 1 }, true);
        public static readonly SymbolType cross = new SymbolType(4, "Cross", new[] { -1, 0, 1, 0, 0, -1, 0, 1 }, false);
        public static readonly SymbolType x = new SymbolType(5, "X", new[] { -1, -1, 1, 1, -1, 1, 1, -1 }, false);
        public static readonly SymbolType[] allSymbols = { square, circle, diamond, triangle, cross, x };
        public static readonly string[] allNames = Array.ConvertAll(allSymbols, s => s.Name);

        /// <summary>
        /// Corner coordinates in units of the half size, as x,y pairs: a closed polygon, or
        /// separate line segments (two points each) if not closed; null for the circle.
        /// </summary>
        private readonly int[] corners;
        private readonly bool closed;

        private SymbolType(int index, string name, int[] corners, bool closed)
        {
            Index = index;
            Name = name;
            this.corners = corners;
            this.closed = closed;
        }

        public int Index { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The distinct pixels of the outline of a symbol <paramref name="size"/> pixels wide, as
        /// offsets from the centre.
        /// </summary>
        public void GetPath(int size, out int[] xs, out int[] ys)
        {
            int h = Math.Max(1, size / 2);
            var points = new List<Tuple<int, int>>();
            if (corners == null)
            {
                int n = Math.Max(8, (int) (8 * Math.PI * h));
                for (int i = 0; i < n; i++)
                {
                    double a = 2 * Math.PI * i / n;
                    AddPoint(points, (int) Math.Round(h * Math.Cos(a)), (int) Math.Round(h * Math.Sin(a)));
                }
            }
            else
            {
                int nc = corners.Length / 2;
                for (int i = 0; i < nc; i += closed ? 1 : 2)
                {
                    int j = (i + 1) % nc;
                    AddLine(points, h * corners[2 * i], h * corners[2 * i + 1], h * corners[2 * j], h * corners[2 * j + 1]);
                }
            }
            xs = new int[points.Count];
            ys = new int[points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                xs[i] = points[i].Item1;
                ys[i] = points[i].Item2;
            }
        }

        private static void AddLine(List<Tuple<int, int>> points, int x1, int y1, int x2, int y2)
        {
            int n = Math.Max(Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            for (int i = 0; i <= n; i++)
            {
                AddPoint(points, x1 + (int) Math.Round((x2 - x1) * (double) i / n), y1 + (int) Math.Round((y2 - y1) * (double) i / n));
            }
        }

        private static void AddPoint(List<Tuple<int, int>> points, int x, int y)
        {
            var p = new Tuple<int, int>(x, y);
            if (!points.Contains(p))
            {
                points.Add(p);
            }
        }
    }
}

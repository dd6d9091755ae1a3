/*
 * Drawing helpers shared by views that paint onto an UnsafeBitmap. Each view passes its own
 * functions that map model values to pixels, so one routine serves different axis mappings.
 * PaintPoints stamps a symbol at each mass/time pair. PaintGrid draws lines at tick positions and
 * at model zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using BaseLib.Forms.Base;
using BaseLib.Forms.Scatter;
using BaseLib.Graphic;

namespace ObdaLio.Viewer.Forms
{

    internal static class ViewerFormUtils
    {

        /// <summary>
        /// Stamps the symbol held in path[0] and path[1] at each point, with x from masses and y
        /// from times. times must have at least masses.Count entries, and an empty masses list
        /// draws nothing.
        /// </summary>
        internal static void PaintPoints(UnsafeBitmap bitmap, Color c, IList<int[]> path, int width, int height,
            List<double> masses, List<double> times, 
            Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY)
        {
         
         for (int index = 0; index < masses.Count; index++)
         {
          int x = modelToViewX(masses[index], width);
          int y = modelToViewY(times[index], height);
          bitmap.DrawPath(c, x, y, path[0], path[1]);
         }
        
        }

      /// <summary>
      /// Tick arrays hold major tics at [0] and minor tics at [1]; minor lines are drawn only for
      /// GridType.All.
      /// </summary>
      internal static void PaintGrid(UnsafeBitmap buffer, int width, int height,
         double[][] xTics, double[][] yTics,
         GridType horizontalGrid, GridType verticalGrid,
         Color horizontalGridColor, Color verticalGridColor,
         int horizontalGridWidth, int verticalGridWidth,
         bool horizontalZeroVisible, bool verticalZeroVisible,
         Color horizontalZeroColor, Color verticalZeroColor,
         int horizontalZeroWidth, int verticalZeroWidth,
         Func<double, int, int> modelToViewX, Func<double, int, int> modelToViewY)
        {
            Color c;
            // Lines at x ticks are vertical and follow verticalGrid. Major ticks are drawn
            // whenever the setting is not None. Minor ticks are drawn only for All, which then
            // needs xTics[1].
            if (xTics != null)
                if (verticalGrid != GridType.None)
                {
                    c = verticalGridColor;
                    for (int i = 0; i < xTics[0].Length; i++)
                    {
                        int vX = modelToViewX(xTics[0][i], width);
                        buffer.DrawLine(c, vX, 0, vX, height - 1, true, verticalGridWidth);
                    }
                    if (verticalGrid == GridType.All)
                        for (int i = 0; i < xTics[1].Length; i++)
                        {
                            int vX = modelToViewX(xTics[1][i], width);
                            buffer.DrawLine(c, vX, 0, vX, height - 1, true, verticalGridWidth);
                        }
                }
            // Horizontal lines mirror the vertical ones, using yTics and horizontalGrid.
            if (yTics != null)
                if (horizontalGrid != GridType.None)
                {
                    c = horizontalGridColor;
                    for (int i = 0; i < yTics[0].Length; i++)
                    {
                        int vY = modelToViewY(yTics[0][i], height);
                        buffer.DrawLine(c, 0, vY, width - 1, vY, true, horizontalGridWidth);
                    }
                    if (horizontalGrid == GridType.All)
                        for (int i = 0; i < yTics[1].Length; i++)
                        {
                            int vY = modelToViewY(yTics[1][i], height);
                            buffer.DrawLine(c, 0, vY, width - 1, vY, true, horizontalGridWidth);
                        }
                }
            // Zero lines are drawn after the grid so they lie on top of it, at the pixel where
            // model value 0 maps. Unlike grid lines, they pass false as DrawLine's flag.
            if (horizontalZeroVisible)
            {
                c = horizontalZeroColor;
                int y = modelToViewY(0.0, height);
                buffer.DrawLine(c, 0, y, width - 1, y, false, horizontalZeroWidth);
            }
            if (verticalZeroVisible)
            {
                c = verticalZeroColor;
                int x = modelToViewX(0.0, width);
                buffer.DrawLine(c, x, 0, x, height - 1, false, verticalZeroWidth);
            }
        }

    }
}

/*
 * Base for drawable shapes: holds the pen and a GraphicsPath that each subclass fills.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObdaLio.Viewer.Msms
{
    public abstract class GraphicObject    
    {
        private Pen pen;

        public Pen Pen
        {
            get { return pen; }
            set { pen = value; }
        }

        /// <summary>
        /// Created once and never replaced; subclasses reset it or add lines to it.
        /// </summary>
        private readonly GraphicsPath path = new GraphicsPath();

        protected GraphicObject(Pen pen)
        {
            Pen = pen;
        }

        public GraphicsPath Path
        {
            get { return path; }
        }
    }
}

/*
 * Event-handler delegate with the standard object source and EventArgs signature.
 */
using System;
using System.Windows.Forms;
using ObdaLio.Viewer.Forms;


namespace ObdaLio.Viewer.Msms
{
	public delegate void LegendDataNeedHandler2(object source, EventArgs e);
}

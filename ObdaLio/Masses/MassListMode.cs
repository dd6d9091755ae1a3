/*
 * Six mass list modes with explicit values zero through five.
 */
using System.Windows.Forms;
using ObdaLio.Features;
using ObdaLio.Forms;
using ObdaLio.Data;

namespace ObdaLio.Masses
{
	public enum MassListMode { SmallMolecules = 0, CustomLists = 1, AndromedaLists = 2, PeptdeMasses = 3, PeptideFragments = 4, None = 5 }
}

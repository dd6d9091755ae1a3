/*
 * Checks that GetModifiedSequence places modification abbreviations in the sequence: the
 * N-terminal acetyl goes after the leading underscore and the oxidation after residue index 3,
 * which is the M. An unmodified state gives only the sequence between underscores.
 */
using BaseLib.Mol;
using MsLib.Data.Peptide;
using ObdaLio.Data;
using Xunit;

namespace ObdaLio.Tests
{
    public class MsUtilTests
    {
        [Fact]
        public void ModifiedSequenceHasTerminalAndResidueAbbreviationsInPlace()
        {
            PeptideModificationState mods = new PeptideModificationState(8);
            mods.NTermModification = Tables.Modifications["Acetyl (Protein N-term)"].Index;
            mods.SetModificationAt(3, Tables.Modifications["Oxidation (M)"].Index);
            Assert.Equal("_(ac)PEPM(ox)TIDE_", MsUtil.GetModifiedSequence("PEPMTIDE", mods));
            Assert.Equal("_PEPMTIDE_", MsUtil.GetModifiedSequence("PEPMTIDE", new PeptideModificationState(8)));
        }
    }
}

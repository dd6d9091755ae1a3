/*
 * Eight dependent modification kinds, with explicit values zero through seven.
 */
namespace ObdaLio.Dependent
{
	public enum DepModType
	{
		Unmodified = 0x00,
		MetalIonAdduct = 0x1,
		LabelingReagent = 0x2,
		Ptm = 0x3,
		AminoAcidGain = 0x4,
		AminoAcidLoss = 0x5,
		CysteineMod = 0x6,
		Unknown = 0x7
	}
}

namespace BaseLib.Mol
{
    public static class MassUtil
    {
        /// <summary>
        /// The heavy isotopes (labels Hx, Cx, Nx, Ox) that the molecule contains.
        /// </summary>
        public static IsotopeCombination GetCombination(Molecule molecule)
        {
            return new IsotopeCombination(molecule.GetCount("Hx"), molecule.GetCount("Cx"), molecule.GetCount("Nx"),
                molecule.GetCount("Ox"));
        }
    }
}

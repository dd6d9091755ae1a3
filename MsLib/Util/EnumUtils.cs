/*
 * Converts EnzymeMode values to display strings and back; both switches must use identical strings
 * so that a round trip returns the same value, and an unmatched value, including a null or unknown
 * string, throws.
 */
using BaseLib.Mol;

namespace MsLib.Util
{
    public static class EnumUtils
    {

        public static string EnzymeModeToString(EnzymeMode enzymeMode)
        {
            switch (enzymeMode)
            {
                case EnzymeMode.Specific:
                    return "Specific";
                case EnzymeMode.SemiSpecificNterm:
                    return "Semispecific free N-terminus";
                case EnzymeMode.SemiSpecificCterm:
                    return "Semispecific free C-terminus";
                case EnzymeMode.Semispecific:
                    return "Semispecific";
                case EnzymeMode.Unspecific:
                    return "Unspecific";
            }
            throw new System.Exception("Never get here");
        }

        public static EnzymeMode StringToEnzymeMode(string em)
        {
            switch (em)
            {
                case ("Specific"):
                    return EnzymeMode.Specific;
                case ("Semispecific free N-terminus"):
                    return EnzymeMode.SemiSpecificNterm;
                case ("Semispecific free C-terminus"):
                    return EnzymeMode.SemiSpecificCterm;
                case ("Semispecific"):
                    return EnzymeMode.Semispecific;
                case ("Unspecific"):
                    return EnzymeMode.Unspecific;
            }
            throw new System.Exception("Never get here");
        }
    }
}

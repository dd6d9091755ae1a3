/*
 * Holds a protein's known modifications as parallel arrays. Count follows ModTypes, so ModPos
 * needs at least as many entries.
 */
namespace MsLib.Sequence
{
    public class KnownModsTrackInfo
    {
        public string[] ModTypes { get; set; }
        public int[] ModPos { get; set; }

        public int Count
        {
            get { return ModTypes.Length; }
        }

        public KnownModsTrackInfo(string[] modTypes, int[] modPos)
        {
            ModTypes = modTypes;
            ModPos = modPos;
        }
    }
}

/*
 * Holds measured modifications as parallel name and position arrays. Count comes from ModTypes,
 * and renderers read ModPos at the same index.
 */
namespace MsLib.Sequence
{
    public class MeasuredModsTrackInfo
    {
        public string[] ModTypes { get; set; }
        public int[] ModPos { get; set; }

        public int Count
        {
            get { return ModTypes.Length; }
        }

        public MeasuredModsTrackInfo(string[] modTypes, int[] modPos)
        {
            ModTypes = modTypes;
            ModPos = modPos;
        }
    }
}

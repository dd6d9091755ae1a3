/*
 * Produces bootstrap resamples as index arrays: each of the n slots gets its own draw from a
 * single Random2 instance that every call to this static class shares.
 */
namespace BaseLib.Num
{
    public static class Bootstrap
    {
        private static readonly Random2 random = new Random2();

        /// <summary>n indices of 0..n-1 drawn with replacement.</summary>
        public static int[] GetBootstrapIndices(int n)
        {
            int[] result = new int[n];
            for (int i = 0; i < n; i++)
            {
                result[i] = random.Next(n);
            }
            return result;
        }
    }
}

/*
 * Holds the query and template times of one match; TimeDiff is template minus query, so query 30.0
 * and template 31.5 give 1.5.
 */
namespace ObdaLio.Realtime
{
    public class RealTimePeakMatch
    {
        private readonly float queryTime;
        private readonly float templateTime;


        public RealTimePeakMatch(float queryTime, float templateTime)
        {
            this.queryTime = queryTime;
            this.templateTime = templateTime;
        }

        public float TemplateTime
        {
            get { return templateTime; }
        }

        public float QueryTime
        {
            get { return queryTime; }
        }

        public float TimeDiff
        {
            get { return templateTime - queryTime; }
        }
    }
}

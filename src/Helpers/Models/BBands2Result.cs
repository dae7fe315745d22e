/*
 * Holds the upper, middle and lower Bollinger band values read from an indicator reply.
 */
namespace MyFFJob.Helpers.Models
{
    public class BBands2Result
    {
        public float ValueUpperBand { get; set; }
        public float ValueMiddleBand { get; set; }
        public float ValueLowerBand { get; set; }
    }
}

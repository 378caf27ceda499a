/*
 * Holds the most recent upload and download rates from a bandwidth measurement callback.
 */
namespace ConsoleUtils
{
    public class BandwidthMeasurements {
        public float uploadBPS;
        public float downloadBPS;
    }
}

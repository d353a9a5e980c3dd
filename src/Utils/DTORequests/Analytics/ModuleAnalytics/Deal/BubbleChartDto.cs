/*
 * Holds one bubble chart entry: text x, integers y and z, and a color string.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Deal{
    public class BubbleChartDto{
        public string x { get; set; }
        public int y { get; set; }
        public int z { get; set; }
        public string color { get; set; }
    }
}

/*
 * Holds before and after values with their percentages, and formats the percentages as labels.
 */
namespace Intel.Cysafen.Dppa.Client {
    public class PerformanceResult {
        public double Before { get; set; }
        public double After { get; set; }
        public double BeforePercentage { get; set; }
        public double AfterPercentage { get; set; }
        /// <summary>
        /// The "0.##" format keeps at most two decimals, so 12.346 becomes "12.35%" and 50 becomes
        /// "50%". The labels come only from the percentages.
        /// </summary>
        public string BeforeLabel { get { return BeforePercentage.ToString("0.##") + "%"; } }
        public string AfterLabel { get { return AfterPercentage.ToString("0.##") + "%"; } }
    }
}

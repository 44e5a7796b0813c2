namespace PeakReconstruct
{
    /// <summary>
    /// Peak position
    /// </summary>
    public class PeakPosistion
    {
        /// <summary>
        /// The default and one-argument constructors leave Intensity and ScanNr at zero.
        /// </summary>
        public PeakPosistion() { }

        public PeakPosistion(double position) { this.Position = position; }

        public PeakPosistion(double position, double intensity, int scanNr)
        {
            this.Position = position;
            this.Intensity = intensity;
            this.ScanNr = scanNr;
        }

        /// <summary>
        /// Position of peak
        /// </summary>
        public double Position { get; set; }

        /// <summary>
        /// Intensity of peak
        /// </summary>
        public double Intensity { get; set; }

        public int ScanNr { get; set; }
    }
}

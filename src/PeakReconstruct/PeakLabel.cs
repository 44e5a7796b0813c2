using System;

namespace PeakReconstruct
{
    /// <summary>
    /// Contains data points for a single peak in a profile
    /// </summary>
    public class PeakLabel : IComparable<PeakLabel>
    {
        /// <summary>
        /// M/z value
        /// </summary>
        public double Position { get; set; }

        /// <summary>
        /// Intensity value
        /// </summary>
        public double Intensity { get; set; }

        /// <summary>
        /// Resolution of the peak
        /// </summary>
        public double Resolution { get; set; }

        /// <summary>
        /// Baseline of the peak
        /// </summary>
        public double Baseline { get; set; }

        /// <summary>
        /// Noice of the peak
        /// </summary>
        public double Noise { get; set; }

        /// <summary>
        /// Charge state of the peak
        /// </summary>
        public int Charge { get; set; }

        /// <summary>
        /// Argument order matches the six label rows read in Utils.SquareRootRegression: position,
        /// intensity, resolution, baseline, noise, charge.
        /// </summary>
        public PeakLabel(double position, double intensity, double resolution, double baseline, double noise, int charge)
        {
            this.Position = position;
            this.Intensity = intensity;
            this.Resolution = resolution;
            this.Baseline = baseline;
            this.Noise = noise;
            this.Charge = charge;
        }

        /// <summary>
        /// Field-by-field copy of all six values.
        /// </summary>
        public PeakLabel(PeakLabel cent)
        {
            this.Position = cent.Position;
            this.Intensity = cent.Intensity;
            this.Resolution = cent.Resolution;
            this.Baseline = cent.Baseline;
            this.Noise = cent.Noise;
            this.Charge = cent.Charge;
        }

        /// <summary>
        /// Orders by Position only, so labels at equal m/z compare as 0 whatever their other
        /// fields; a NaN position also compares as 0 with anything.
        /// </summary>
        public int CompareTo(PeakLabel that)
        {
            if (this.Position < that.Position)
                return -1;
            if (this.Position > that.Position)
                return 1;

            return 0;
        }
    }
}

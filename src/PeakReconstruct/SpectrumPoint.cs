/*
 * Holds one profile point, a position with its intensity, with a copy constructor and an ordering
 * by position, so lists of points sort ascending.
 */
using System;
using MathNet;

namespace PeakReconstruct
{
    public class SpectrumPoint : IComparable<SpectrumPoint>
    {
        public double Position { get; set;}
        public double Intensity { get; set;}

        public SpectrumPoint(double position, double intensity){
            this.Position = position;
            this.Intensity = intensity;
        }

        public SpectrumPoint(SpectrumPoint s)
        {
            this.Position = s.Position;
            this.Intensity = s.Intensity;
        }

        /// <summary>
        /// Equal positions compare as 0, and so do NaN positions against anything.
        /// </summary>
        public int CompareTo(SpectrumPoint that)
        {
            if (this.Position < that.Position)
                return -1;
            if (this.Position > that.Position)
                return 1;

            return 0;
        }
    }
}

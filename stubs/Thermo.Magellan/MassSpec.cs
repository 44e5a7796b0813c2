// Plain stand-in for the spectrum types of the Proteome Discoverer host (Thermo.Magellan): plain
// data with the members that the node uses.
using System;
using System.Collections.Generic;

namespace Thermo.Magellan.MassSpec
{
    public enum MSOrderType
    {
        Ms = 1,
        Ms2 = 2
    }

    public class MassValue
    {
        public MassValue(double massInU)
        {
            MassInU = massInU;
        }

        public double MassInU { get; private set; }
    }

    /// <summary>
    /// A centroid; centroids order by Position.
    /// </summary>
    public class MassCentroid : IComparable<MassCentroid>
    {
        public MassCentroid(double position, double intensity)
        {
            Position = position;
            Intensity = intensity;
        }

        public double Position { get; set; }
        public double Intensity { get; set; }
        public Int16 Charge { get; set; }
        public double Resolution { get; set; }

        public int CompareTo(MassCentroid other)
        {
            return Position.CompareTo(other.Position);
        }
    }

    public class MassCentroidCollection : List<MassCentroid>
    {
    }

    public class SpectrumHeader
    {
        public int SpectrumID { get; set; }
        public int FileID { get; set; }
    }

    public class ScanEvent
    {
        public MSOrderType MSOrder { get; set; }
    }

    public class PrecursorInfo
    {
        public PrecursorInfo()
        {
            Header = new SpectrumHeader();
            MonoisotopicPeakCentroids = new MassCentroidCollection();
            MeasuredMonoisotopicPeakCentroids = new MassCentroidCollection();
        }

        public SpectrumHeader Header { get; set; }
        public Int16 Charge { get; set; }
        public MassValue SinglyChargedMass { get; set; }
        public MassCentroidCollection MonoisotopicPeakCentroids { get; set; }
        public MassCentroidCollection MeasuredMonoisotopicPeakCentroids { get; set; }
    }

    public class MassSpectrum
    {
        public MassSpectrum()
        {
            Header = new SpectrumHeader();
            ScanEvent = new ScanEvent();
            PeakCentroids = new MassCentroidCollection();
        }

        public SpectrumHeader Header { get; set; }
        public ScanEvent ScanEvent { get; set; }
        public MassCentroidCollection PeakCentroids { get; set; }
        /// <summary>
        /// Null for a spectrum without a precursor (MS1).
        /// </summary>
        public PrecursorInfo Precursor { get; set; }
    }
}

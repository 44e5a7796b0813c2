using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PeakReconstruct.Tests
{
    /// <summary>
    /// Writes a raw file in the stand-in reader's text format. Each peak is a Gaussian profile
    /// (sigma 0.0025, points 0.001 apart down to 1 % of its height) flanked by zero points.
    /// </summary>
    public class RawFile
    {
        public const double Neutron = 1.0033548;
        private readonly StringBuilder text = new StringBuilder();
        private int scan = 0;

        private static string F(double x)
        {
            return x.ToString("R", CultureInfo.InvariantCulture);
        }

        public RawFile Ms1(double rt, params double[] mzHeightPairs)
        {
            Scan(1, rt);
            for (int p = 0; p < mzHeightPairs.Length; p += 2)
                Profile(mzHeightPairs[p], mzHeightPairs[p + 1]);
            return this;
        }

        public RawFile Profile(double centre, double height, double sigma = 0.0025, bool leadingZeros = true)
        {
            int reach = (int)Math.Ceiling(sigma * Math.Sqrt(2 * Math.Log(100)) / 0.001);
            for (int i = leadingZeros ? -reach - 1 : 1 - reach; i <= reach; i++)
            {
                double x = centre + (i + 0.3) * 0.001;
                double y = height * Math.Exp(-(x - centre) * (x - centre) / (2 * sigma * sigma));
                text.AppendLine(F(x) + " " + (y >= 0.01 * height ? F(y) : "0"));
            }
            return this;
        }

        /// <summary>
        /// A monoisotopic peak and its isotopes at the given charge, with heights relative to it;
        /// each isotope lies isotopeOffset beyond its expected place.
        /// </summary>
        public RawFile Cluster(double mono, double height, int charge, double isotopeOffset, params double[] isotopeRatios)
        {
            Profile(mono, height);
            for (int n = 0; n < isotopeRatios.Length; n++)
                Profile(mono + (n + 1) * Neutron / charge + isotopeOffset, height * isotopeRatios[n]);
            return this;
        }

        public RawFile Scan(int msOrder, double rt, int scanType = 0)
        {
            text.AppendLine("SCAN " + (++scan) + " " + msOrder + " " + F(rt) + " " + scanType);
            return this;
        }

        public RawFile Line(string line)
        {
            text.AppendLine(line);
            return this;
        }

        public string Save()
        {
            string path = Path.Combine(Path.GetTempPath(), "raw-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text.ToString());
            return path;
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace GARSANO.SpectrumProcessingNode
{
    /// <summary>
    /// Helper class provide empirical structural parameters for averageing predicetd peptides (this need not to be changed imo also not in other softwares seen, e.g. maxquant)
    /// </summary>
    public class Averagine
    {
        /// <summary>
        /// Per averagine unit. Example: 1111.254 Da is 10 units, which is about 49.4 carbons.
        /// </summary>
        public const double csInAveragine = 4.9384;
        public const double massOfAveragine = 111.1254;
        public const double c13ToC12 = 0.0111;

        /// <summary>
        /// Constructor is public
        /// </summary>
        public Averagine() { }

        public static double[] dummyRatios = new double[4];
        /// <summary>
        /// ToList copies the array, so later writes to dummyRatios do not reach this list.
        /// </summary>
        public static List<double> dummyRatiosList = dummyRatios.ToList();
    }
}

namespace PeakReconstruct
{
    /// <summary>
    /// Provides methods for generating molecule isotope patterns based on the 'Averagine' principle
    /// </summary>
    public class Averagine
    {
        /// <summary>
        /// % of C in it's isotope C13
        /// </summary>
        public const double csInAveragine = 4.9384; //val 1

        /// <summary>
        /// Expected mass of Averagine isotope pattern = Consider a patern of type H20N2O3S1C4.9384  
        /// </summary>
        public const double massOfAveragine = 111.1254;

        //%c1/%c0
        public const double c13ToC12 = 0.0111;

        /// <summary>
        /// A single static array shared by every user, so any write to it is seen everywhere.
        /// </summary>
        public static double[] dummyRatios = new double[] { 0, 0, 0, 0 };
    }
}

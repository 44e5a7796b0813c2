/*
 * Parses a scan number, precursor m/z and charge with the invariant culture, then opens the raw
 * file through PeakReconstruct's static methods. It prints the refined precursor m/z, a summary of
 * the 3D peak around the precursor if one is found, the scan's TIC and trailer text, and the
 * theoretical mass. initializeMSFileReader is called before every other PeakReconstruct call.
 */
using System;
using System.Globalization;
using PeakReconstruct;

namespace PeakReconstructExample
{
    /// <summary>
    /// Usage: PeakReconstructExample &lt;raw file&gt; &lt;MS1 scan&gt; &lt;precursor m/z&gt; &lt;charge&gt;
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: PeakReconstructExample <raw file> <MS1 scan> <precursor m/z> <charge>");
                return 2;
            }
            // The invariant culture makes "445.12" parse the same on every locale; text that does
            // not parse throws FormatException.
            int scan = int.Parse(args[1], CultureInfo.InvariantCulture);
            double mz = double.Parse(args[2], CultureInfo.InvariantCulture);
            short charge = short.Parse(args[3], CultureInfo.InvariantCulture);

            PeakReconstruct.PeakReconstruct.initializeMSFileReader(args[0]);

            double refined = PeakReconstruct.PeakReconstruct.compute3DPeakCentroidForPrecursor(mz, charge, scan);
            Console.WriteLine("refined m/z: " + refined.ToString("F5", CultureInfo.InvariantCulture));

            // The peak-picking settings are applied only after the refined m/z is computed, so
            // they are in place for compute3DPeakForPrecursor but not for the call above.
            PeakReconstruct.PeakReconstruct.setPeakPickingParameters(5, 5, 5, 5, 1.5, 1, true);
            Peak3d peak = PeakReconstruct.PeakReconstruct.compute3DPeakForPrecursor(mz, charge, scan);
            // When no peak is found, the standard deviation is skipped as well.
            if (peak == null)
                Console.WriteLine("3D peak: none found");
            else
            {
                Console.WriteLine("3D peak: " + peak.Peaks2d.Count + " 2D peaks");
                Console.WriteLine("  retention time: " + peak.RetentionTime.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("  FWHM: " + peak.FWHM.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("  area: " + peak.Area.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("  apex intensity: " + peak.ApexIntensity.ToString(CultureInfo.InvariantCulture));
                Console.WriteLine("  standard deviation around refined m/z: "
                    + PeakReconstruct.PeakReconstruct.calculate3dPeakStandardDeviation(peak, refined).ToString(CultureInfo.InvariantCulture));
            }

            Console.WriteLine("TIC of scan " + scan + ": " + PeakReconstruct.PeakReconstruct.getTICForScanNumber(scan).ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("trailer of scan " + scan + ":");
            Console.Write(PeakReconstruct.PeakReconstruct.readScanHeaderTrailerExtra(scan));
            // Uses the refined m/z, not the one given on the command line.
            Console.WriteLine("theoretical mass: " + PeakReconstruct.PeakReconstruct.calculateTheoreticalMass(refined, charge).ToString("F5", CultureInfo.InvariantCulture));
            return 0;
        }
    }
}

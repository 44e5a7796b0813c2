/*
 * Tests the static PeakReconstruct API directly on synthetic raw files that RawFile writes. Most
 * files hold 15 cycles, each an MS1 profile scan with a charge 2 precursor eluting, followed by an
 * MS2 scan whose trailer gives charge 2 and m/z 600.3. PeakReconstruct keeps its settings in
 * static fields, and xUnit creates a new instance per test, so the constructor resets those
 * settings before every test. The tests cover opening a file or taking a reader, and building the
 * 3D peak and its refined centroid and parameters. They also cover the split-peak checks, isotope
 * detection and the mapping of MS2 scans to MS1 scans, plus the helper calculations in Peak2d and
 * Utils.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MSFileReaderLib;
using Xunit;
using PR = PeakReconstruct.PeakReconstruct;

namespace PeakReconstruct.Tests
{
    public class PeakReconstructTests
    {
        /// <summary>
        /// Mono is the true centre that the 600.3 from the trailer should be refined to.
        /// </summary>
        private const double Mono = 600.3015;
        private static readonly double[] AveragineRatios = { 0.596, 0.174, 0.0332 };

        public PeakReconstructTests()
        {
            // PeakReconstruct keeps its settings in static fields: start each test from the defaults.
            PR.setPeakPickingParameters(5, 5, 5, 5, 1.5, 1, false);
            // The isotope values are set and detection is then switched off, so every test starts
            // with detection inactive.
            PR.activateIsotopeDetection(0.005, true, 0.5);
            PR.deActivateIsotopeDetection();
            // The second argument keeps the split-peak checks on; the split-peak tests pass false
            // to turn them off.
            PR.setDEBUG(false, true);
            PR.setInputMS2Scans(false);
            PR.setUse3dPeaks(true);
        }

        private static double Height(int k)
        {
            // This is a Gaussian over cycles with its apex at cycle 7 (scan 15) and a sigma of 2.5
            // cycles. Cycle 0 reaches e^−3.92 ≈ 0.02 of the apex.
            return 1e6 * Math.Exp(-(k - 7) * (k - 7) / (2 * 2.5 * 2.5));
        }

        /// <summary>
        /// 15 cycles of an MS1 scan (odd numbers 1..29, apex at scan 15) and an MS2 scan of the
        /// precursor; centre and height of the monoisotopic peak per cycle k, isotopes after it.
        /// </summary>
        private static string Elution(Func<int, double> centre, Func<int, double> height, double[] ratios = null, double isotopeOffset = 0)
        {
            RawFile raw = new RawFile();
            for (int k = 0; k < 15; k++)
            {
                // An MS1 scan is written even when its height is zero, so the scan numbering stays
                // 2k+1 for cycle k.
                raw.Ms1(20 + 0.05 * k);
                if (height(k) > 0)
                    raw.Cluster(centre(k), height(k), 2, isotopeOffset, ratios ?? AveragineRatios);
                // The MS2 scan k, number 2k+2, carries the trailer that readScanHeaderTrailerExtra
                // returns.
                raw.Scan(2, 20.02 + 0.05 * k).Line("Charge State: 2").Line("Monoisotopic M/Z: 600.3");
            }
            return raw.Save();
        }

        private static string StandardElution()
        {
            return Elution(k => Mono, Height);
        }

        [Fact]
        public void InitializeIndexesMs1ScansOrTakesAGivenReader()
        {
            string path = StandardElution();
            PR.initializeMSFileReader(path);
            Peak3d peak = PR.compute3DPeakForPrecursor(600.3, 2, 15);
            // All 15 MS1 scans join the peak, with retention times from 20 to 20.7.
            Assert.Equal(15, peak.Peaks2d.Count);
            Assert.Equal(Enumerable.Range(0, 15).Select(k => 20 + 0.05 * k), peak.Peaks2d.Select(p => p.RetentionTime).OrderBy(t => t));

            MSFileReader_XRawfile reader = new MSFileReader_XRawfile();
            reader.Open(path);
            PR.setMSFileReader(reader);
            Assert.Equal(15, PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Count);

            List<int> ms1 = new List<int> { 11, 13, 15, 17 };
            // The explicit list limits the peak to four MS1 scans. Their times follow the file:
            // scan 11 maps to 20 + 0.025·10 = 20.25, which is cycle 5.
            PR.setMSFileReader(reader, ms1, ms1.ToDictionary(s => s, s => 20 + 0.025 * (s - 1)));
            Assert.Equal(4, PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Count);
        }

        [Fact]
        public void RefinedMzLiesAtTheTrueCentre_InputComesBackWhenNoPeakIsFound()
        {
            // The centres alternate 0.1 mDa above and below Mono, so the scans average back to
            // Mono.
            PR.initializeMSFileReader(Elution(k => Mono + (k % 2 == 0 ? 0.0001 : -0.0001), Height));
            double refined = PR.compute3DPeakCentroidForPrecursor(600.3, 2, 15);
            Assert.InRange(refined, Mono - 0.00005, Mono + 0.00005);

            // Points in range, none within 5 ppm; and no points in the range at all.
            Assert.Equal(600.29, PR.compute3DPeakCentroidForPrecursor(600.29, 2, 15));
            Assert.Equal(800.5, PR.compute3DPeakCentroidForPrecursor(800.5, 2, 15));
        }

        [Fact]
        public void PeakParametersAndStandardDeviation()
        {
            PR.initializeMSFileReader(Elution(k => Mono + (k % 2 == 0 ? 0.0001 : -0.0001), Height));
            // The last argument is now true, and this test reads the peak's retention time, FWHM,
            // apex and area.
            PR.setPeakPickingParameters(5, 5, 5, 5, 1.5, 1, true);
            Peak3d peak = PR.compute3DPeakForPrecursor(600.3, 2, 15);

            // The apex is at cycle 7: 20 + 0.05·7 = 20.35.
            Assert.Equal(20.35, peak.RetentionTime, 6);
            // A sigma of 2.5 cycles is 0.125 in retention time. The FWHM, 2.3548·σ, is expected in
            // seconds: 2.3548·0.125·60 ≈ 17.66.
            Assert.Equal(2.3548 * 0.125 * 60, peak.FWHM, 2);
            // The expected apex is the height 1e6 scaled by a Gaussian of sigma 2.5 mDa at 0.3 mDa
            // from the centre: e^−0.0072 ≈ 0.9928.
            Assert.InRange(peak.ApexIntensity / (1e6 * Math.Exp(-0.0003 * 0.0003 / (2 * 0.0025 * 0.0025))), 0.99999, 1.00001);
            Assert.True(peak.Area > 0);

            double sd = PR.calculate3dPeakStandardDeviation(peak, Mono);
            // The ±0.1 mDa alternation gives a standard deviation of about 0.1 mDa around Mono.
            Assert.InRange(sd, 0.00009, 0.00011);

            // A peak that rises straight from a scan of zero intensity (sigma 0.1 min, apex at 0.2).
            Peak3d rising = new Peak3d(Enumerable.Range(0, 5)
                .Select(i => new Peak2d(new List<SpectrumPoint> { new SpectrumPoint(Mono, i == 0 ? 0 : 1e6 * Math.Exp(-Math.Pow(0.1 * i - 0.2, 2) / 0.02)) }, 0.1 * i, false, true, false)).ToList(), true);
            Assert.Equal(0.2, rising.RetentionTime, 6);
            // 2.3548·0.1·60 ≈ 14.13 seconds.
            Assert.Equal(2.3548 * 0.1 * 60, rising.FWHM, 2);
        }

        [Fact]
        public void IsotopesPullTheCentroidOnlyWhileDetectionIsActive()
        {
            // Isotopes 0.0006 above their expected place pull the centroid upward once they count.
            PR.initializeMSFileReader(Elution(k => Mono, Height, AveragineRatios, 0.0006));
            // While detection is off, the isotopes do not move the result from Mono.
            Assert.Equal(Mono, PR.compute3DPeakCentroidForPrecursor(600.3, 2, 15), 5);

            PR.activateIsotopeDetection(0.005, true, 0.5);
            double withIsotopes = PR.compute3DPeakCentroidForPrecursor(600.3, 2, 15);
            Assert.InRange(withIsotopes, Mono + 0.0001, Mono + 0.0006);

            PR.deActivateIsotopeDetection();
            // Switching detection off again restores the result exactly.
            Assert.Equal(Mono, PR.compute3DPeakCentroidForPrecursor(600.3, 2, 15), 5);
        }

        [Fact]
        public void SimpleIsotopeCollectionTakesAnyPattern_AveragineOnlyAModelMatch()
        {
            // With ratios of 1, the isotopes are as tall as the monoisotopic peak, which fits no
            // averagine model. Their 0.6 mDa offset lies well inside the 0.005 tolerance.
            PR.initializeMSFileReader(Elution(k => Mono, Height, new double[] { 1, 1, 1 }, 0.0006));
            PR.activateIsotopeDetection(0.005, false, 0.5);
            Peak3d simple = PR.compute3DPeakForPrecursor(600.3, 2, 15);
            Assert.All(simple.Peaks2d, p => Assert.Equal(3, p.IsotopeSpectrumPoints.Count));

            PR.activateIsotopeDetection(0.005, true, 0.5);
            Peak3d averagine = PR.compute3DPeakForPrecursor(600.3, 2, 15);
            Assert.All(averagine.Peaks2d, p => Assert.Empty(p.IsotopeSpectrumPoints));
        }

        [Fact]
        public void Ms2ScanIsMappedToItsPrecedingMs1Scan()
        {
            // The centre steps through three values with k % 3, so a scan's position shows which
            // scan it came from.
            PR.initializeMSFileReader(Elution(k => Mono + 0.0001 * (k % 3), Height));
            double fromMs1 = PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Last().Position;
            // While MS2 input is off, an MS2 scan number (16) gives no peak.
            Assert.Null(PR.compute3DPeakForPrecursor(600.3, 2, 16));

            double fromFirstMs1 = PR.compute3DPeakForPrecursor(600.3, 2, 1).Peaks2d.Last().Position;

            PR.setInputMS2Scans(true);
            // Once MS2 input is on, scan 16 resolves to MS1 scan 15, and scan 2 to MS1 scan 1.
            Assert.Equal(fromMs1, PR.compute3DPeakForPrecursor(600.3, 2, 16).Peaks2d.Last().Position);
            // The preceding MS1 scan may be the file's first one.
            Assert.Equal(fromFirstMs1, PR.compute3DPeakForPrecursor(600.3, 2, 2).Peaks2d.Last().Position);
        }

        [Fact]
        public void Ms1ScansOfScanType1Or2AreNotTakenAsPrecursorScans()
        {
            RawFile raw = new RawFile();
            for (int k = 0; k < 6; k++)
                raw.Ms1(20 + 0.05 * k).Profile(Mono, 1e6 - 1e5 * k);
            // Scan 7 is an MS1 scan written with scan type 1.
            raw.Scan(1, 20.3, 1).Line("700 5").Line("700.001 10").Line("700.002 0");
            raw.Scan(2, 20.31);
            PR.initializeMSFileReader(raw.Save());
            PR.setInputMS2Scans(true);
            Peak3d peak = PR.compute3DPeakForPrecursor(600.3, 2, 8);
            Assert.NotNull(peak);
            // The peak's latest scan is at 20.25, which is scan 6: MS2 scan 8 is mapped past scan
            // 7 to scan 6.
            Assert.Equal(20.25, peak.Peaks2d.Max(p => p.RetentionTime), 6);
        }

        [Fact]
        public void TicIsTheSumOfTheScansIntensities()
        {
            PR.initializeMSFileReader(new RawFile().Ms1(1).Line("500 10").Line("500.001 20.5").Line("500.002 30").Save());
            // 10 + 20.5 + 30 = 60.5.
            Assert.Equal(60.5, PR.getTICForScanNumber(1));
        }

        [Fact]
        public void TrailerExtraAsText()
        {
            PR.initializeMSFileReader(StandardElution());
            // Each trailer entry is written as label, tab, value and newline; scan 2 is the first
            // MS2 scan.
            Assert.Equal("Charge State:\t2\nMonoisotopic M/Z:\t600.3\n", PR.readScanHeaderTrailerExtra(2));
        }

        [Fact]
        public void TheoreticalMass()
        {
            // The neutral mass is charge times (m/z − proton): 2·(501.007276 − 1.007276) = 1000.
            Assert.Equal(1000.0, PR.calculateTheoreticalMass(501.007276, 2), 9);
        }

        [Fact]
        public void DebugWritesThePeakFiles()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string cwd = Directory.GetCurrentDirectory();
            try
            {
                // The debug files land in the current directory, so the test works in a temporary
                // directory and restores the old one in finally.
                Directory.SetCurrentDirectory(dir);
                PR.initializeMSFileReader(StandardElution());
                PR.setDEBUG(true, true);
                PR.compute3DPeakCentroidForPrecursor(600.3, 2, 15);
            }
            finally
            {
                PR.setDEBUG(false, true);
                Directory.SetCurrentDirectory(cwd);
            }
            string[] centroids = File.ReadAllLines(Path.Combine(dir, "2dCentroids.txt"));
            Assert.Equal("time\tposition\tintensity", centroids[0]);
            // A header line plus one line per MS1 scan gives 16 lines.
            Assert.Equal(16, centroids.Length);
            Assert.True(File.ReadAllLines(Path.Combine(dir, "originalPeak.txt")).Length > 5);
            Assert.True(File.ReadAllLines(Path.Combine(dir, "3dPeak.txt")).Length > 14 * 5);
        }

        [Fact]
        public void SplitPeak_SteadyMassShiftIsRejected_UnlessTheChecksAreOff()
        {
            // After the apex each later scan lies 2 ppm higher; the averaged shift passes 1.5 ppm
            // at the fourth of them.
            PR.initializeMSFileReader(Elution(k => k > 7 ? Mono * (1 + 2e-6 * (k - 7)) : Mono, Height));
            Peak3d checkedPeak = PR.compute3DPeakForPrecursor(600.3, 2, 15);
            // The peak keeps cycles 0 to 10, and the last, at 20.5, is the third scan past the
            // apex. Cycles 11 to 14 are dropped: 15 − 4 = 11.
            Assert.Equal(11, checkedPeak.Peaks2d.Count);
            Assert.Equal(20.5, checkedPeak.Peaks2d.Max(p => p.RetentionTime), 6);

            // Without the checks only the last two scans, whose profiles lie outside the window
            // around the origin centroid, are lost.
            PR.setDEBUG(false, false);
            Assert.Equal(13, PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Count);
        }

        [Fact]
        public void SplitPeak_RisingTailIsRejected_UnlessTheChecksAreOff()
        {
            // The intensity falls to 0.25 at cycle 10 and then rises again.
            double[] heights = { 0.1, 0.2, 0.4, 0.7, 0.9, 1.0, 0.95, 0.8, 0.6, 0.4, 0.25, 0.5, 0.8, 1.0, 1.0 };
            PR.initializeMSFileReader(Elution(k => Mono, k => 1e6 * heights[k]));
            // Scan 11 is cycle 5, the apex.
            Peak3d checkedPeak = PR.compute3DPeakForPrecursor(600.3, 2, 11);
            // The peak keeps cycles 0 to 11, ending at 20.55 on the first rising scan. The three
            // scans after it are dropped.
            Assert.Equal(12, checkedPeak.Peaks2d.Count);
            Assert.Equal(20.55, checkedPeak.Peaks2d.Max(p => p.RetentionTime), 6);

            PR.setDEBUG(false, false);
            Assert.Equal(15, PR.compute3DPeakForPrecursor(600.3, 2, 11).Peaks2d.Count);
        }

        [Fact]
        public void MissingScansAreSkippedUpToTheSkipCount()
        {
            // Cycle 4 (scan 9) has no cluster at all.
            string path = Elution(k => Mono, k => k == 4 ? 0 : Height(k));
            PR.initializeMSFileReader(path);
            // With a skip count of 1, set in the constructor, the gap is bridged, and 14 scans
            // remain.
            Assert.Equal(14, PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Count);

            PR.setPeakPickingParameters(5, 5, 5, 5, 1.5, 0, false);
            // With 0 the peak stops at the gap, leaving cycles 5 to 14: 10 scans.
            Assert.Equal(10, PR.compute3DPeakForPrecursor(600.3, 2, 15).Peaks2d.Count);
        }

        [Fact]
        public void SquareRootRegressionFitsTheResolutionCurve()
        {
            double k = 8.5e-7;
            // MS1 scans 1, 3, .., 15, each followed by an MS2 scan; kOf gives each cycle's coefficient.
            Func<Func<int, double>, string> labels = kOf =>
            {
                RawFile raw = new RawFile();
                for (int s = 0; s < 8; s++)
                {
                    raw.Ms1(s);
                    foreach (double mz in new double[] { 300, 550.5, 900 + s })
                        raw.Line(FormattableString.Invariant($"LABEL {mz} 1000 {1 / (kOf(s) * Math.Sqrt(mz))} 1 2 1"));
                    raw.Scan(2, s + 0.5).Line("LABEL 500 10 1 1 1 1");
                }
                return raw.Save();
            };
            MSFileReader_XRawfile reader = new MSFileReader_XRawfile();
            reader.Open(labels(s => k));
            double coefficient = 0;
            // Scans 1 to 16 cover all eight cycles. The coefficient is returned through the ref
            // argument.
            Utils.SquareRootRegression(reader, 1, 16, ref coefficient);
            Assert.Equal(k, coefficient, 12);

            // A range late in the run takes its own scans alone.
            reader.Open(labels(s => s < 4 ? 2 * k : k));
            Utils.SquareRootRegression(reader, 9, 16, ref coefficient);
            Assert.Equal(k, coefficient, 12);
        }

        [Fact]
        public void Peak2dCentroidAndParameters()
        {
            double centre = 500.0007, sigma = 0.0025;
            // This gives 15 points 1 mDa apart, offset by 0.3 mDa so that none sits on the centre,
            // on a Gaussian with σ = 2.5 mDa.
            List<SpectrumPoint> points = Enumerable.Range(-7, 15)
                .Select(i => new SpectrumPoint(centre + (i + 0.3) * 0.001, 1000 * Math.Exp(-Math.Pow((i + 0.3) * 0.001, 2) / (2 * sigma * sigma))))
                .ToList();
            Peak2d peak = new Peak2d(points, 3.5, true, true, true);

            Assert.Equal(centre, peak.Position, 6);
            Assert.Equal(points.Sum(p => p.Intensity), peak.TotalIntensity, 9);
            Assert.Equal(points.Max(p => p.Intensity), peak.ApexIntensity);
            // 2.3548·σ is about 5.89 mDa; the estimate may be 5% under it or 10% over it.
            Assert.InRange(peak.FWHM, 2.3548 * sigma * 0.95, 2.3548 * sigma * 1.1);
            // The area is that of a Gaussian with σ = FWHM/2.3548, namely apex·√(2π)·σ.
            Assert.Equal(peak.ApexIntensity * Math.Sqrt(2 * Math.PI) * peak.FWHM / 2.3548, peak.Area, 6);

            Assert.Equal(centre, Peak2d.calculateCentroid_MaxQuantMaxMinima(points), 6);
            Assert.Equal(centre, Peak2d.calculateCentroid_Average(points), 4);

            // A single point has no width.
            Peak2d single = new Peak2d(new List<SpectrumPoint> { new SpectrumPoint(500, 10) }, 3.5, true, true, true);
            Assert.Equal(0, single.FWHM);
            Assert.Equal(0, single.Area);
        }

        [Fact]
        public void CentralThreeCentroid_FewPointsAndApexAtTheEdge()
        {
            // One point gives its own position. For the two points 1.0 (1) and 2.0 (3), the
            // weighted mean is (1 + 6)/4 = 1.75.
            Assert.Equal(1.0, Peak2d.calculateCentroid_MaxQuantCentralThree(new List<SpectrumPoint> { new SpectrumPoint(1.0, 5) }));
            Assert.Equal(1.75, Peak2d.calculateCentroid_MaxQuantCentralThree(new List<SpectrumPoint> { new SpectrumPoint(1.0, 1), new SpectrumPoint(2.0, 3) }), 9);
            // When the apex is the last point, the result is the apex position, 3.0.
            Assert.Equal(3.0, Peak2d.calculateCentroid_MaxQuantCentralThree(new List<SpectrumPoint> { new SpectrumPoint(1.0, 1), new SpectrumPoint(2.0, 2), new SpectrumPoint(3.0, 3) }));
            // A zero beside the apex leaves no parabola: the three points' weighted mean.
            Assert.Equal(35.0 / 15, Peak2d.calculateCentroid_MaxQuantCentralThree(new List<SpectrumPoint> { new SpectrumPoint(1.0, 0), new SpectrumPoint(2.0, 10), new SpectrumPoint(3.0, 5) }), 9);
        }

        [Fact]
        public void ProfilePeakEndsAtZeroOrWhereTheIntensityRisesAgain()
        {
            double[] intensities = { 0, 5, 3, 8, 10, 8, 6, 0, 4 };
            List<SpectrumPoint> points = intensities.Select((y, i) => new SpectrumPoint(500 + 0.001 * i, y)).ToList();
            // The walk starts from the apex at index 4 (intensity 10). To the right it stops
            // before the zero, which is left out. To the left it keeps 3 but not the 5 beyond it,
            // where the intensity rises again.
            List<SpectrumPoint> peak = PR.collectProfilePointsFromCentroid(points, 500.004);
            Assert.Equal(new double[] { 3, 8, 10, 8, 6 }, peak.Select(p => p.Intensity));
        }
    }
}

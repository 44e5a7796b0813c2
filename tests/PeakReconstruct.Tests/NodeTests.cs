/*
 * Runs the spectrum node end to end the way the host would, with no host present. Helpers build
 * MassSpectrum objects from alternating m/z and intensity arguments and create a fresh
 * CachingSpectrumProcessingNode from "display name=value" settings. Run then passes the node one
 * descriptor per spectrum and a single spectrum file, and captures what it writes to standard
 * error. Most tests push one MS2 spectrum through Process and compare rounded centroid positions,
 * charges and intensities. The later tests write a synthetic raw file with RawFile and check the
 * precursor m/z that the node recalculates from the MS1 scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GARSANO.SpectrumProcessingNode;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.MassSpec;
using Xunit;

namespace PeakReconstruct.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// mzIntensity is read in pairs, m/z first and then intensity, so an odd count would index
        /// past the end on its last pair. FileID 1 ties each spectrum to the single SpectrumFile
        /// with ID 1 that Run supplies.
        /// </summary>
        private static MassSpectrum Spectrum(int scan, MSOrderType order, params double[] mzIntensity)
        {
            MassSpectrum spectrum = new MassSpectrum();
            spectrum.Header.SpectrumID = scan;
            spectrum.Header.FileID = 1;
            spectrum.ScanEvent.MSOrder = order;
            for (int i = 0; i < mzIntensity.Length; i += 2)
                spectrum.PeakCentroids.Add(new MassCentroid(mzIntensity[i], mzIntensity[i + 1]));
            return spectrum;
        }

        /// <summary>
        /// An MS2 spectrum of a precursor at m/z 600.3, charge 2, picked from MS1 scan ms1Scan.
        /// </summary>
        private static MassSpectrum Ms2(int scan, int ms1Scan, params double[] mzIntensity)
        {
            MassSpectrum spectrum = Spectrum(scan, MSOrderType.Ms2, mzIntensity);
            // This is the singly charged mass of the precursor: m/z times charge minus one proton,
            // so 600.3·2 − 1.007276 = 1199.592724.
            spectrum.Precursor = new PrecursorInfo { Charge = 2, SinglyChargedMass = new MassValue(600.3 * 2 - 1.007276) };
            // The precursor header names the MS1 scan the precursor came from; Recalculated sets
            // it to the MS1 scan just before each MS2 scan.
            spectrum.Precursor.Header.SpectrumID = ms1Scan;
            // Both monoisotopic lists start with the same 600.3 centroid at zero intensity;
            // Recalculated later overwrites the position in the first list.
            spectrum.Precursor.MonoisotopicPeakCentroids.Add(new MassCentroid(600.3, 0));
            spectrum.Precursor.MeasuredMonoisotopicPeakCentroids.Add(new MassCentroid(600.3, 0));
            return spectrum;
        }

        /// <summary>
        /// A node as the host makes it, with the given "display name=value" settings.
        /// </summary>
        private static CachingSpectrumProcessingNode Node(params string[] settings)
        {
            CachingSpectrumProcessingNode node = new CachingSpectrumProcessingNode();
            // The text is split at the first '=', so a value may itself contain '='. For example,
            // "Select DeIsotoping Method=Standard + Sum up isotopes" gives the name "Select
            // DeIsotoping Method". A setting with no '=' makes Substring throw.
            foreach (string setting in settings)
                node.SetParameter(setting.Substring(0, setting.IndexOf('=')), setting.Substring(setting.IndexOf('=') + 1));
            return node;
        }

        private static IList<MassSpectrum> Run(CachingSpectrumProcessingNode node, string rawFile, out string messages, params MassSpectrum[] spectra)
        {
            // Console.Error is swapped for a StringWriter so that the node's messages can be
            // asserted on. The finally block restores the old writer even when Run throws, and it
            // also assigns the out parameter.
            TextWriter error = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetError(captured);
            try
            {
                // Descriptors are built from each spectrum's own header and scan event, in input
                // order. rawFile becomes the file's physical path; tests that need no raw data
                // pass "none".
                return node.Run(spectra.Select(s => new SpectrumDescriptor(s.Header, s.ScanEvent)).ToList(), spectra,
                                new[] { new SpectrumFile { ID = 1, FullPhysicalFileName = rawFile } });
            }
            finally
            {
                Console.SetError(error);
                messages = captured.ToString();
            }
        }

        /// <summary>
        /// The centroids of one MS2 spectrum after the node with these settings.
        /// </summary>
        private static MassCentroid[] Process(string[] settings, params double[] mzIntensity)
        {
            string messages;
            // The MS2 spectrum is scan 2, taken from MS1 scan 1. Single fails the test unless
            // exactly one spectrum comes back.
            return Run(Node(settings), "none", out messages, Ms2(2, 1, mzIntensity)).Single().PeakCentroids.ToArray();
        }

        /// <summary>
        /// With no settings, the node runs on its own defaults.
        /// </summary>
        private static readonly string[] Defaults = new string[0];

        private static double[] Positions(IEnumerable<MassCentroid> centroids)
        {
            // Rounding to four decimals lets computed positions compare exactly with literals such
            // as 1099.5927.
            return centroids.Select(c => Math.Round(c.Position, 4)).ToArray();
        }

        [Fact]
        public void OnlyMs2SpectraAreForwarded_NoSpectraGivesAnErrorMessage()
        {
            string messages;
            // One MS1 scan and two MS2 scans go in, one of the MS2 scans with no peaks; only the
            // two MS2 scans are expected back, the empty one included.
            IList<MassSpectrum> forwarded = Run(Node(), "none", out messages, Spectrum(1, MSOrderType.Ms, 600.3, 1000), Ms2(2, 1, 300, 10), Ms2(3, 1));
            Assert.Equal(new[] { 2, 3 }, forwarded.Select(s => s.Header.SpectrumID));

            // An empty input gives an empty result and the message "Error: no spectra to process"
            // on standard error.
            Assert.Empty(Run(Node(), "none", out messages));
            Assert.Equal("Error: no spectra to process", messages.Trim());
        }

        [Fact]
        public void StandardDeisotopingKeepsTheMonoisotopicPeaksWithTheirCharge()
        {
            // The spacings 400.2 → 401.2034 → 402.2067 are about 1.0034, which is charge 1. The
            // spacing 550.3 → 550.8017 is 0.5017, which is charge 2. 700.4 has no partner and
            // keeps charge 0, and every isotope is removed.
            MassCentroid[] result = Process(Defaults, 400.2, 10000, 401.2034, 2000, 402.2067, 250, 550.3, 8000, 550.8017, 4400, 700.4, 3000);
            Assert.Equal(new[] { 400.2, 550.3, 700.4 }, Positions(result));
            Assert.Equal(new short[] { 1, 2, 0 }, result.Select(c => c.Charge));
        }

        [Fact]
        public void Standard_ReporterRegionUpTo132IsLeftUnlessChosen()
        {
            double[] peaks = { 126.1277, 5000, 127.1311, 1500, 131.0, 5000, 132.0034, 1500 };
            // By default 127.1311, 1.0034 above 126.1277, survives, while 132.0034 is removed as
            // 131.0's isotope; with the reporter region chosen, 127.1311 is removed too.
            Assert.Equal(new[] { 126.1277, 127.1311, 131.0 }, Positions(Process(Defaults, peaks)));
            Assert.Equal(new[] { 126.1277, 131.0 }, Positions(Process(new[] { "Deisotope Reporter Region=true" }, peaks)));
        }

        [Fact]
        public void Standard_MinimalIsotopeRatioBoundsTheIsotopesIntensity()
        {
            // The would-be isotope is three times as intense as 400.2. It stays under the defaults
            // and is removed as an isotope once the minimal ratio is 0.3.
            double[] peaks = { 400.2, 1000, 401.2034, 3000 };
            Assert.Equal(2, Process(Defaults, peaks).Length);
            Assert.Equal(new[] { 400.2 }, Positions(Process(new[] { "Minimal Isotope Ratio=0.3" }, peaks)));
        }

        [Theory]
        [InlineData("10 mmu", 2)]
        [InlineData("0.03 Da", 1)]
        [InlineData("40 ppm", 1)]
        [InlineData("20 ppm", 2)]
        public void Standard_IsotopeDistanceToleranceInMmuDaOrPpm(string tolerance, int remaining)
        {
            // The isotope lies 20 mDa beyond its place; 40 ppm of the precursor at 600.3 is 24 mDa.
            Assert.Equal(remaining, Process(new[] { "Isotope Distance Deviation Tolerance=" + tolerance }, 500.0, 10000, 501.0234, 3000).Length);
        }

        [Fact]
        public void SumUpIsotopesAddsTheirIntensityToTheMonoisotopicPeak()
        {
            // The two isotopes fold into the monoisotopic peak: 10000 + 2000 + 250 = 12250, with
            // charge 1.
            MassCentroid result = Process(new[] { "Select DeIsotoping Method=Standard + Sum up isotopes" }, 400.2, 10000, 401.2034, 2000, 402.2067, 250).Single();
            Assert.Equal(12250, result.Intensity);
            Assert.Equal(1, result.Charge);
        }

        private const string Averagine = "Select DeIsotoping Method=Averagine Modeling";

        [Fact]
        public void AveragineModellingRemovesPatternsThatFitTheModel()
        {
            // The 550.3 series (charge 2, falling intensities) is reduced to its monoisotopic
            // peak. The 700.4 pair, whose second peak is twice the first, is left whole.
            MassCentroid[] result = Process(new[] { Averagine }, 550.3, 8000, 550.8017, 4400, 551.3033, 1200, 700.4, 3000, 701.4034, 6000);
            Assert.Equal(new[] { 550.3, 700.4, 701.4034 }, Positions(result));
            Assert.Equal(2, result[0].Charge);
        }

        [Fact]
        public void Averagine_FirstMatchTakesTheHighestChargeThatFits_PatternScoringTheBestFit()
        {
            // Both the charge 2 pattern 500, 500.5017, 501.0034 and the charge 1 pattern 500,
            // 501.0034 fit; the charge 1 one fits better.
            double[] peaks = { 500.0, 10000, 500.5017, 3000, 501.0034, 2500 };
            // Without scoring, the first fit is the charge 2 pattern, and it removes both other
            // peaks.
            MassCentroid first = Process(new[] { Averagine }, peaks).Single();
            Assert.Equal(2, first.Charge);

            MassCentroid[] scored = Process(new[] { Averagine, "Use Pattern Scoring (Best - Fit Isotope Pattern Search)=true" }, peaks);
            // With scoring, the charge 1 pattern wins: only 501.0034 is removed, and 500.5017
            // remains as a peak of its own.
            Assert.Equal(new[] { 500.0, 500.5017 }, Positions(scored));
            Assert.Equal(1, scored[0].Charge);
        }

        [Fact]
        public void Averagine_AbsoluteOrRelativeIntensityThreshold()
        {
            double[] peaks = { 550.3, 8000, 550.8017, 4400, 551.3033, 1200, 900.0, 20000 };
            // Under the absolute threshold of 5000, the 8000 cluster is modelled and loses its
            // isotopes, leaving 550.3 and 900.0. Under a relative threshold of 0.5, all four peaks
            // come back.
            Assert.Equal(new[] { 550.3, 900.0 }, Positions(Process(new[] { Averagine, "Intensity Threshold=5000" }, peaks)));
            Assert.Equal(4, Process(new[] { Averagine, "Intensity Threshold=0.5", "Use Relative Intensity Threshold=true" }, peaks).Length);
        }

        [Fact]
        public void Averagine_AdaptiveModellingToleranceFollowsTheIntensity()
        {
            double[] peaks = { 550.3, 8000, 550.8017, 4400, 551.3033, 1200 };
            // The same cluster is left whole with a threshold of 16000 but collapses to one peak
            // with 4000 when adaptive modelling is on.
            Assert.Equal(3, Process(new[] { Averagine, "Apply Adaptive Modelling=true", "Intensity Threshold=16000" }, peaks).Length);
            Assert.Single(Process(new[] { Averagine, "Apply Adaptive Modelling=true", "Intensity Threshold=4000" }, peaks));
        }

        [Fact]
        public void AdaptiveIsotopeDistanceToleranceIsLearnedFromTheResolutions()
        {
            // The resolution 1/(k·√mz) sets the peak width mz/R to k·mz^1.5. This is the curve the
            // node is expected to learn from these 21 spectra.
            double k = 8.5e-7;
            List<MassSpectrum> spectra = new List<MassSpectrum>();
            for (int s = 1; s <= 21; s++)
            {
                // Each spectrum puts an off-spacing isotope 10 mDa out at 400.2 and another 20 mDa
                // out at 900.0.
                MassSpectrum spectrum = Ms2(s, 0, 400.2, 10000, 401.2134, 5000, 900.0, 10000, 901.0234, 5000);
                foreach (MassCentroid c in spectrum.PeakCentroids)
                    c.Resolution = 1 / (k * Math.Sqrt(c.Position));
                spectra.Add(spectrum);
            }
            string messages;
            IList<MassSpectrum> forwarded = Run(Node("Use Adaptive Isotope Distance Deviation Tolerance=true"), "none", out messages, spectra.ToArray());

            Assert.StartsWith("learned coefficient is: ", messages);
            // Substring(24) skips the 24-character prefix "learned coefficient is: ", and the rest
            // must equal k to 12 decimals.
            Assert.Equal(k, double.Parse(messages.Trim().Substring(24)), 12);
            // 10 mDa off at 400 exceeds k·400^1.5 = 6.8 mDa; 20 mDa off at 900 is within 23 mDa.
            Assert.Equal(new[] { 400.2, 401.2134, 900.0 }, Positions(forwarded[10].PeakCentroids));
        }

        private const string Deconvolution = "Perform Charge De-Convolution=true";

        [Fact]
        public void ChargeDeconvolutionConvertsToSinglyCharged_ExceptWithin1DaOfTheParent()
        {
            // 550.3 at charge 2 becomes 550.3·2 − 1.007276 = 1099.592724. 599.9 lies within 1 Da
            // of the precursor at 600.3, so it keeps its m/z, and only its isotope goes. Both
            // results carry charge 1.
            MassCentroid[] result = Process(new[] { Deconvolution }, 550.3, 8000, 550.8017, 4400, 599.9, 1000, 600.4017, 900);
            Assert.Equal(new[] { 599.9, 1099.5927 }, Positions(result));
            Assert.All(result, c => Assert.Equal(1, c.Charge));
        }

        [Fact]
        public void RemoveExistingMergesAConvertedPeakWithTheSinglyChargedOne()
        {
            // The existing 1099.5931 lies 0.4 mDa from the converted 1099.5927, so the plain
            // method keeps two peaks.
            double[] peaks = { 550.3, 8000, 550.8017, 4400, 1099.5931, 1000 };
            Assert.Equal(2, Process(new[] { Deconvolution }, peaks).Length);

            // With Remove Existing the two peaks merge at the converted position, and the
            // intensities add: 8000 + 1000 = 9000. The 4400 isotope is not added.
            MassCentroid merged = Process(new[] { Deconvolution, "Select Charge-Deconvolution method=Standard + Remove Existing" }, peaks).Single();
            Assert.Equal(1099.5927, merged.Position, 4);
            Assert.Equal(9000, merged.Intensity);
        }

        /// <summary>
        /// The precursor m/z that the node recalculates for the MS2 scan after MS1 scan ms1Scan,
        /// on a raw file of alternating MS1 and MS2 scans (MS1 scans 1, 3, 5, ...).
        /// </summary>
        private static double Recalculated(RawFile raw, int cycles, int ms1Scan, double precursorMz, params string[] settings)
        {
            // Each cycle k writes MS1 scan 2k+1 and MS2 scan 2k+2, the same numbering in which
            // Elution writes its scans, so the MS2 scans line up with the raw file.
            List<MassSpectrum> spectra = new List<MassSpectrum>();
            for (int k = 0; k < cycles; k++)
            {
                spectra.Add(Spectrum(2 * k + 1, MSOrderType.Ms));
                spectra.Add(Ms2(2 * k + 2, 2 * k + 1, 400.2, 1000));
                // Every MS2 scan gets precursorMz as its starting monoisotopic m/z.
                spectra.Last().Precursor.MonoisotopicPeakCentroids[0].Position = precursorMz;
            }
            string messages;
            IList<MassSpectrum> forwarded = Run(Node(settings.Append("Recalculate Precursor mass from MS1=true").ToArray()), raw.Save(), out messages, spectra.ToArray());
            Assert.Equal(cycles, forwarded.Count);
            MassSpectrum spectrum = forwarded.Single(s => s.Header.SpectrumID == ms1Scan + 1);
            // The recalculated m/z must also update the singly charged mass for charge 2: m/z·2 −
            // 1.007276.
            Assert.Equal(spectrum.Precursor.MonoisotopicPeakCentroids[0].Position * 2 - 1.007276, spectrum.Precursor.SinglyChargedMass.MassInU, 9);
            return spectrum.Precursor.MonoisotopicPeakCentroids[0].Position;
        }

        /// <summary>
        /// MS1 scans in which a charge 2 precursor elutes (apex in cycle 4), each followed by an
        /// MS2 scan; centre gives the monoisotopic centre per cycle.
        /// </summary>
        private static RawFile Elution(Func<int, double> centre)
        {
            RawFile raw = new RawFile();
            for (int k = 0; k < 9; k++)
            {
                // Cluster is called with charge 2, no isotope offset and three isotope ratios. The
                // height is 1e6 at cycle 4 and 1e6·e^−2 ≈ 1.35e5 at cycles 0 and 8. Each MS2 scan
                // follows its MS1 scan 0.02 later in retention time.
                raw.Ms1(20 + 0.05 * k).Cluster(centre(k), 1e6 * Math.Exp(-(k - 4) * (k - 4) / 8.0), 2, 0, 0.596, 0.174, 0.0332);
                raw.Scan(2, 20.02 + 0.05 * k);
            }
            return raw;
        }

        [Fact]
        public void PrecursorMzIsRecalculatedFromMs1()
        {
            // With 9 cycles, MS1 scan 9 is cycle 4, the apex.
            Assert.Equal(600.3015, Recalculated(Elution(k => 600.3015), 9, 9, 600.3), 4);
            // A precursor scan that the raw file lacks keeps the precursor as it came.
            Assert.Equal(600.3, Recalculated(Elution(k => 600.3015), 10, 19, 600.3));
        }

        [Fact]
        public void Use3dPeaksOffTakesTheOriginScansPeakAlone()
        {
            // Only the apex scan is moved to 600.3018.
            RawFile raw = Elution(k => k == 4 ? 600.3018 : 600.3015);
            // The neighbouring scans at 600.3015 pull the 3D result back toward 600.3015.
            Assert.InRange(Recalculated(raw, 9, 9, 600.3), 600.3015, 600.3017);
            Assert.Equal(600.3018, Recalculated(raw, 9, 9, 600.3, "Use 3d Peaks=false"), 6);
        }

        [Fact]
        public void Detect3dSplitPeakOffKeepsScansThatTheChecksReject()
        {
            // After the apex each later scan lies 3 ppm higher; the checks end the peak at the
            // third of them.
            RawFile raw = Elution(k => k > 4 ? 600.3015 * (1 + 3e-6 * (k - 4)) : 600.3015);
            double checkedMz = Recalculated(raw, 9, 9, 600.3);
            double uncheckedMz = Recalculated(raw, 9, 9, 600.3, "Detect 3d split-peak=false");
            // Keeping those scans drags the result more than 0.2 mDa upward.
            Assert.True(uncheckedMz > checkedMz + 0.0002);
        }

        [Fact]
        public void IsotopeDistanceToleranceIsInMmu()
        {
            // The first isotope's nearest positive point lies 5.5 mDa beyond its place: outside
            // 5 mmu, inside 5 ppm of m/z 1201.
            double mono = 1200.6015, step = RawFile.Neutron / 2;
            RawFile raw = new RawFile();
            for (int k = 0; k < 9; k++)
            {
                double height = 1e6 * Math.Exp(-(k - 4) * (k - 4) / 8.0);
                raw.Ms1(20 + 0.05 * k).Profile(mono, height).Profile(mono + step + 0.0122, height * 0.8, leadingZeros: false)
                   .Profile(mono + 2 * step, height * 0.35).Profile(mono + 3 * step, height * 0.1);
                raw.Scan(2, 20.02 + 0.05 * k);
            }
            // With averagine modelling off and the default tolerance, the shifted isotope is not
            // taken, and the result stays at mono.
            Assert.Equal(mono, Recalculated(raw, 9, 9, 1200.6, "Use Averagine Modeling=false"), 5);
            // 6 mmu admits the point 5.5 mDa off, which pulls the result more than 1 mDa above
            // mono.
            Assert.True(Recalculated(raw, 9, 9, 1200.6, "Use Averagine Modeling=false", "Isotope Distance Tolerance=6 mmu") > mono + 0.001);
        }
    }
}

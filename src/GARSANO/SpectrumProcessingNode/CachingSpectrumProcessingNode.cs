/*
 * A workflow node that caches incoming MSn spectra and then edits and forwards each MS2 spectrum
 * in one pass. For each spectrum it can recompute the precursor m/z from MS1 data through the
 * static PeakReconstruct helper, remove isotope peaks by one of three selectable strategies, and
 * move multiply charged fragments to their singly charged positions. ProcessSpectra gathers the
 * cached descriptors and hands control to ProcessAndSendSpectra. That method configures the
 * helper, can learn an adaptive tolerance coefficient from spectra around the middle of the list,
 * and then reads, edits and forwards every MS2 spectrum. Settings are copied from the parameter
 * fields into private fields (tolerance, removeReporterIons and the averagine options) just before
 * the deisotoping methods that read them run, so those fields act as hidden inputs. Edits happen
 * in place on the spectrum, except for the merging charge-deconvolution variant, which returns a
 * new collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.MassSpec;
using System.Reflection;
using MathNet.Numerics.LinearAlgebra;


namespace GARSANO.SpectrumProcessingNode
{




    /// <summary>
    /// The spectrum processor de-isotopes and charge-deconvolves MS/MS spectra and can recalculate precursor masses from MS1 data.
    /// </summary>
    [ProcessingNode("CFF4964B-1ECB-4EA1-8403-37EE2B2036EC", DisplayName = "Lab-MS2 Spectrum Processor",
      Description = "Offers de-isotoping and charge de-convolution of MS/MS spectra, as well as precise recalculation of MS1-precursor masses.", Category = "Spectrum Processing", MainVersion = 0, MinorVersion = 56)]
    [ProcessingNodeAppearanceAttribute(ImageSmallSource = "garsano_16x16.png", ImageLargeSource = "garsano_32x32.png")]
    [ProcessingNodeConstraints(UsageConstraint = UsageConstraint.OnlyOncePerWorkflow)]
    [ConnectionPointDataContract("IncomingSpectra", "http://thermo.magellan.com/owl/DataTypes/MSnSpectra")]
    [ConnectionPointDataContract("OutgoingSpectra", "http://thermo.magellan.com/owl/DataTypes/MSnSpectra", DataTypeAttributes = new string[] { "http://thermo.magellan.com/owl/DataTypes/Filtered" })]

    public class CachingSpectrumProcessingNode : CachingSpectrumProcessorNode
    {
        //Contains the spectra coming in
        private SpectrumDescriptorCollection m_spectrumDescriptors = new SpectrumDescriptorCollection();
        //the tolerance for deisotoping
        private double tolerance = 0.025;
        //the coefficient for adaptive averagine modelling and deisotoping
        private double adaptiveToleranceCoefficient = 1.0;
        //the modelling tolerance
        private double averagineModellingTolerance = 0.5;
        // File ID whose raw file the PeakReconstruct reader was last initialized with. The
        // starting value -1 makes the first spectrum trigger initialization, as long as no input
        // file carries that ID. Being an instance field, its value carries over between calls of
        // ProcessAndSendSpectra.
        private int currentInputFileID = -1;
        // Class-wide log4net logger, resolved once for the declaring type through reflection.
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(
        MethodBase.GetCurrentMethod().DeclaringType);

        // Copied from DeisotopeReporterRegion before each spectrum is deisotoped. When false, the
        // heavier peak of a candidate pair must lie above 132, so peaks at or below 132 are never
        // zeroed as that heavier partner.
        private bool removeReporterIons;
        // Copied from AveragineModellingApplyAdaptiveModelling. When set, the averagine methods
        // skip the intensity-threshold filter and instead recompute the ratio tolerance for each
        // peak from the threshold value.
        private bool applyAdaptiveModelling;
        // When true, averagineModellingIntensityThreshold is read as a fraction of the most
        // intense centroid of the spectrum rather than as an absolute intensity; it is only
        // consulted while adaptive modelling is off.
        private bool relativeIntensityThreshold;
        // Serves as an absolute intensity cutoff, a fraction of the base peak, or the base value
        // of the adaptive tolerance, depending on the two flags above. A chain head below the
        // active cutoff gets the dummy ratios instead of a fitted comparison.
        private double averagineModellingIntensityThreshold;
        // Selects best-fit scoring across all charges, instead of accepting the first charge,
        // tried from highest down, whose ratios pass the tolerance.
        private bool averagineModellingUsePatternScoring;

        // Gates every deisotoping strategy. When off, SelectDeIsotopingMethod and the isotope
        // tolerance settings are not consulted and CalculateTolerance is not run.
        [BooleanParameter(Category = "1. General Settings", DisplayName = "Perform De-Isotoping",
          Description = "Specifies whether every peak but the mono-isotopic one of any detected isotopic clusters should be removed.",
          DefaultValue = "true", Position = 1)]
        public BooleanParameter PerformDeIsotoping;

        // The selected string is compared verbatim with the case labels in ProcessAndSendSpectra.
        // If an entry in SelectionValues changes without the matching case, that choice silently
        // skips deisotoping, because the switch has no default branch.
        [StringSelectionParameter(Category = "1. General Settings", DisplayName = "Select DeIsotoping Method", Description = "Determines which method is to be applied for the deisotoping of the spectra.\n" +
            "Standard: unmodified(Savitski et al. 2010)\n" +
            "Standard + Sum up isotopes: In addition to the standard deisotoping algorithm the intensities of the removed isotopes are added to the remaining monoisotope\n" +
            "Averagine Modeling: Apply Averagine modeling to determine isotope patterns\n",
            SelectionValues = new string[] { "Standard", "Standard + Sum up isotopes", "Averagine Modeling" },
            DefaultValue = "Standard", ValueRequired = true, Position = 2)]
        public SimpleSelectionParameter<string> SelectDeIsotopingMethod;


        // Converted to daltons per spectrum by CalculateTolerance. The mmu and Da units give a
        // fixed value, while ppm is scaled by each spectrum's precursor m/z. When the adaptive
        // option is on, the deisotoping methods replace this value per peak with the learned
        // curve.
        [MassToleranceParameter(Category = "1. General Settings", DisplayName = "Isotope Distance Deviation Tolerance",
          Description = "Specififes the tolerance with which an isotope peak may deviate from its expected position and still be accepted.",
          Subset = "mmu", DefaultValue = "25.0 mmu",
          MinimumValue = "1 mmu", MaximumValue = "1000 mmu", Position = 3)]
        public MassToleranceParameter IsotopeDistanceDeviationTolerance;

        // Enters the intensity test of the isotope pair match. The Standard variants require the
        // lighter peak to reach the heavier peak's intensity times this value: with 0.5, a heavier
        // peak of 1000 needs a lighter partner of at least 500. A value of 0 makes that test
        // always pass, since 1/0 is infinity and the product becomes 0. The other deisotoping
        // methods divide by the ratio instead, so at 0.5 they demand twice the intensity.
        [DoubleParameter(Category = "1. General Settings", DisplayName = "Minimal Isotope Ratio",
          Description = "When applying the standard deisotoping method:\n" +
          "Defines the minimal intensity ratio of two consecutive peaks to still be considered isotopes.\n" +
          "I.e. a ratio of 0.5 means the first peak's intensity must be at least 0.5 of the second one.",
          DefaultValue = "0.5", MinimumValue = "0",
          MaximumValue = "10000", IsAdvanced = true, Position = 4)]
        public DoubleParameter MinimalIsotopeRatio;




        // Turns on learning of adaptiveToleranceCoefficient from up to 20 spectra around the
        // middle of the descriptor list. The deisotoping methods then use coefficient ×
        // position^1.5 per peak in place of the fixed tolerance.
        [BooleanParameter(Category = "1. General Settings", DisplayName = "Use Adaptive Isotope Distance Deviation Tolerance",
          Description = "Determines, if the tolerance is used adaptively",
          DefaultValue = "false", IsAdvanced = true, Position = 5)]
        public BooleanParameter UseAdaptiveIsotopeDistanceDeviationTolerance;

        // Copied into removeReporterIons for each spectrum; when false, the fixed boundary of 132
        // applies.
        [BooleanParameter(Category = "1. General Settings", DisplayName = "Deisotope Reporter Region",
          Description = "Determines, if the deisotoping algorithm should also be applied to ions below 132 Da",
          DefaultValue = "false", Position = 6)]
        public BooleanParameter DeisotopeReporterRegion;

        // Charge deconvolution relies on the Charge values of the centroids. The deisotoping step
        // sets them for the peaks it matched; otherwise the incoming charges are used.
        [BooleanParameter(Category = "1. General Settings", DisplayName = "Perform Charge De-Convolution",
          Description = "Specifies whether the MS/MS spectrum should be reduced to signals of singly charged ions only.",
          DefaultValue = "false", Position = 7)]
        public BooleanParameter PerformChargeDeConvolution;




        // Compared with Equals against the two literal strings; any other value leaves the
        // centroids unchanged.
        [StringSelectionParameter(Category = "1. General Settings", DisplayName = "Select Charge-Deconvolution method",
                        Description = "Standard: Standard method (Bantscheff)\nStandard + Remove Existing: If there already is a peak at the singly-charged position, remove the existing or the shifited one, depending on which one is higher.",
                        SelectionValues = new string[] { "Standard", "Standard + Remove Existing" },
                        DefaultValue = "Standard", ValueRequired = true, Position = 13)]
        public SimpleSelectionParameter<string> ChargeDeconvolutionMethod;


        // Lower bound on the folded measured-to-model ratio, where a ratio r above 1 is folded to
        // 1/r, so 0.5 accepts ratios from 0.5 to 2. It is copied into averagineModellingTolerance
        // per spectrum and overwritten per peak while adaptive modelling is on.
        [DoubleParameter(Category = "2. Averagine Modelling Settings", DisplayName = "Modelling Tolerance",
          Description = "Specifies the percentage (values [0..1]) that the ratio seenIsotopePeak / theoreticalIsotopePeak may be from the optimal value 1",
          DefaultValue = "0.5", MinimumValue = "0",
          MaximumValue = "1", IsAdvanced = true, Position = 1)]
        public DoubleParameter AveragineModellingTolerance;

        [BooleanParameter(Category = "2. Averagine Modelling Settings", DisplayName = "Use Relative Intensity Threshold",
          Description = "If this is set to true, the value specified in the field \"Intensity Threshold\" is a percentage p, (with p in the range [0,1]), s.t. only peaks that are above p * basePeakIntensity are considered as possible monoisotopic peaks of an isotope pattern",
          DefaultValue = "false", IsAdvanced = true, Position = 2)]
        public BooleanParameter AveragineModellingUseRelativeIntensityThreshold;

        // With the relative option on, 0.05 and a base peak of 2e6 skip every chain head below
        // 1e5. With it off, the number is compared with head intensities directly. The default of
        // 0 filters nothing in either mode.
        [DoubleParameter(Category = "2. Averagine Modelling Settings", DisplayName = "Intensity Threshold",
          Description = "Specifies the threshold value for consideration of averagine patterns. Only peak groups that lie above the threshold are considered as possible isotope patterns",
          DefaultValue = "0", MinimumValue = "0",
          MaximumValue = "100000000", IsAdvanced = true, Position = 3)]
        public DoubleParameter AveragineModellingIntensityThreshold;

        // Example of the adaptive formula: with a threshold of 1000, a peak of intensity 1000 gets
        // tolerance 1000 / (2 × 1000) = 0.5, while a peak of 4000 gets 0.125. Stronger peaks
        // therefore pass the ratio test more easily.
        [BooleanParameter(Category = "2. Averagine Modelling Settings", DisplayName = "Apply Adaptive Modelling", Description = "If this is active, the modeling tolerance is adaptively calculated depending on the peak intensities. Also, if active, the other Averagine Modelling settings are not used. Instead the value in the Intensity threshold field is used as a base value for the adaptive formula. If a peak has this intensity the tolerance is 0.5", DefaultValue = "false", IsAdvanced = true, Position = 4)]
        public BooleanParameter AveragineModellingApplyAdaptiveModelling;

        [BooleanParameter(Category = "2. Averagine Modelling Settings", DisplayName = "Use Pattern Scoring (Best - Fit Isotope Pattern Search)", Description = "If this is active, a scoring function is applied, to compare possible isotope patterns that meet the quality criteria and choose the better one", DefaultValue = "false", IsAdvanced = true, Position = 5)]
        public BooleanParameter AveragineModellingUsePatternScoring;

        // Enables the whole MS1 path: PeakReconstruct configuration, removal of MS1 descriptors,
        // per-file reader initialization, and RecalculatePrecursorMass for each MS2 spectrum that
        // has centroids.
        [BooleanParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Recalculate Precursor mass from MS1", Description = "Lookup the precursor and its isotope profile points in the corresponding MS1 spectrum and calculate the mass as a weighted average from these points", DefaultValue = "false", Position = 1)]
        public BooleanParameter RecalculatePrecursorMassFromMS1;

        // This and the following MS1 settings are only forwarded to the static PeakReconstruct
        // configuration in ProcessAndSendSpectra; what they do lies in that helper.
        [BooleanParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Use 3d Peaks", Description = "Choose if not just a single MS1 scan should be analyzed but a construction of a 3d peak over adjacent MS1 spectra", DefaultValue = "true", IsAdvanced = true, Position = 2)]
        public BooleanParameter Use3dPeaks;

        [MassToleranceParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "3d peak-picking tolerance", Description = "Tolerance value with which consecutive 2d-peak centroids may differ from each other in order to be added to the 3d-peak.",
          Subset = "ppm", DefaultValue = "5 ppm",
          MinimumValue = "0.001 ppm", MaximumValue = "1000 ppm", Position = 3)]
        public MassToleranceParameter Peak3dPickingTolerance;

        [IntegerParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Minimum profile points for 2d peak", Description = "Determines how many profile points need to be recorded in an MS1 scan in order to identify a peak as a proper 2d peak.", DefaultValue = "5", IsAdvanced = true, MinimumValue = "1", MaximumValue = "100", Position = 4)]
        public IntegerParameter Minimum2dProfilePoints;

        [BooleanParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Detect 3d split-peak", Description = "Should the algorithms to detect 3-dimensional split peaks be applied.", DefaultValue = "true", IsAdvanced = true, Position = 5)]
        public BooleanParameter Detect3dSplitPeak;

        [IntegerParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Regression window", Description = "How many 2d peaks should be taken into consideration when computing the regression line in order to determine, if the 3d peak should be ended.", DefaultValue = "4", IsAdvanced = true, MinimumValue = "2", MaximumValue = "100", Position = 6)]
        public IntegerParameter PointsForRegression;

        [IntegerParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Number of Skip-Scans", Description = "How many scans, containing no fitting 2d peak may be skipped during 3d peak - construction.", DefaultValue = "1", IsAdvanced = true, MinimumValue = "0", MaximumValue = "10", Position = 7)]
        public IntegerParameter NumberOfSkipScans;

        [BooleanParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Use Isotopes", Description = "Should Isotopes be sought in each MS1 scan having a fitting peak in order to obtain more data values", DefaultValue = "true", Position = 8)]
        public BooleanParameter UseIsotopes;

        // Its value is divided by 1000 before being passed on, turning the mmu the parameter is
        // restricted to into daltons.
        [MassToleranceParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Isotope Distance Tolerance", Description = "Defines the tolerance in mmu with which isotopes of peaks are fit.",
          Subset = "mmu", DefaultValue = "5 mmu",
          MinimumValue = "1 mmu", MaximumValue = "1000 mmu", IsAdvanced = true, Position = 9)]
        public MassToleranceParameter IsotopeDistanceTolerance;

        [BooleanParameter(Category = "3. MS1 Preprocessing Settings", DisplayName = "Use Averagine Modeling", Description = "If Isotopes are used, verify the plausibility of a possible isotope pattern by fitting it to the averagine model.", DefaultValue = "true", IsAdvanced = true, Position = 10)]
        public BooleanParameter UseAveragineModeling;

        // Maps each workflow input file ID to its full physical file name, so the MS1 reader can
        // be opened for the file a spectrum came from. Dictionary.Add throws if two input files
        // share an ID.
        private Dictionary<int, string> inputFileIdToNameMap;

        /// <summary>
        /// Processes the incoming spectrum...
        /// </summary>
        private void ProcessAndSendSpectra()
        {
            // With no cached descriptors, an error message is sent and nothing at all is
            // forwarded.
            if (m_spectrumDescriptors.Count == 0)
            {
                SendProcessingMessage("Error: no spectra to process");
                return;
            }
            bool adaptive;

            // The helper keeps its settings in static state, so it is configured once per run
            // here, before any reader is initialized in the loop below.
            if (RecalculatePrecursorMassFromMS1.Value)
            {
                // The settings are passed positionally. The two literal numbers and the final
                // false are fixed here and not exposed as node parameters.
                PeakReconstruct.PeakReconstruct.setPeakPickingParameters(Peak3dPickingTolerance.Value.Tolerance,
                                                                         Minimum2dProfilePoints.Value,
                                                                         PointsForRegression.Value,
                                                                         5,
                                                                         1.5,
                                                                         NumberOfSkipScans.Value,
                                                                         false);
                PeakReconstruct.PeakReconstruct.setDEBUG(false, Detect3dSplitPeak.Value);
                PeakReconstruct.PeakReconstruct.setUse3dPeaks(Use3dPeaks.Value);
                // Isotope detection gets the MS1 isotope tolerance converted from mmu, so the
                // default 5 mmu becomes 0.005. The literal 0.5 is passed unchanged.
                if (UseIsotopes.Value)
                {
                    PeakReconstruct.PeakReconstruct.activateIsotopeDetection(
                                                                             IsotopeDistanceTolerance.Value.Tolerance / 1000,
                                                                             UseAveragineModeling.Value,
                                                                             0.5);
                }
                else
                {
                    PeakReconstruct.PeakReconstruct.deActivateIsotopeDetection();
                }

                // Rebuilt from the workflow's input files on every run with recalculation enabled,
                // replacing any earlier map.
                inputFileIdToNameMap = new Dictionary<int, string>();
                var files = GetSpectrumFiles();
                foreach (SpectrumFile s in files)
                {
                    inputFileIdToNameMap.Add(s.ID, s.FullPhysicalFileName);
                }
                // now remove ms1 spectra
                // Removing survey scans here keeps them out of the tolerance sampling and the
                // loop; without recalculation they stay in the list and are dropped by the MS2
                // check.
                m_spectrumDescriptors.RemoveAll(desc => desc.ScanEvent.MSOrder == MSOrderType.Ms);
            }

            // Learning happens once per run, before any spectrum is edited, so every spectrum in
            // the run is deisotoped with the same coefficient.
            if (UseAdaptiveIsotopeDistanceDeviationTolerance.Value)
            {
                // determine the coefficient for the adaptive tolerance curve.
                // take the 20 spectra around the median

                //read 20 spectra to learn the curve with
                //we need to merge the list of centroids for all these spectra
                List<MassCentroid> centroids = new List<MassCentroid>();

                // Sampling starts at the middle index. With 100 descriptors, the first loop reads
                // indices 49 down to 40 and the second reads 51 up to 60, skipping index 50
                // itself. With 7 descriptors, the first loop reads 2, 1, 0 and the second reads 4,
                // 5, 6. A single descriptor yields no spectra, and the learning gets an empty
                // list.
                int idx = m_spectrumDescriptors.Count / 2;
                int i = 0;
                while (i < 10 && idx > 0)
                {
                    idx--;
                    MassSpectrum m = doReadSpectrumFromCache(m_spectrumDescriptors[idx]);
                    centroids.AddRange(m.PeakCentroids);
                    i++;
                }
                idx = m_spectrumDescriptors.Count / 2;
                // The counter i is not reset, so both loops share the budget of 20. If the lower
                // half supplied fewer than 10 spectra, the upper half may supply more than 10.
                // Spectra of any MS order are sampled; MS1 descriptors are only absent when
                // recalculation removed them above.
                while (i < 20 && idx < m_spectrumDescriptors.Count - 1)
                {
                    idx++;
                    MassSpectrum m = doReadSpectrumFromCache(m_spectrumDescriptors[idx]);
                    centroids.AddRange(m.PeakCentroids);
                    i++;
                }

                // sort the resulting collection by mass
                centroids.Sort();


                // learn it
                learnAdaptiveToleranceCurveParameter(centroids);
            }

            // Fixed for the whole loop, so the flag passed to each deisotoping method matches the
            // coefficient learned above.
            adaptive = UseAdaptiveIsotopeDistanceDeviationTolerance.Value;


            foreach (SpectrumDescriptor descriptor in m_spectrumDescriptors)
            {
                // The reader is re-initialized whenever the file ID differs from the previous
                // spectrum's. Descriptors grouped by file open each file once, while interleaved
                // files reopen it on every switch.
                if (RecalculatePrecursorMassFromMS1.Value && descriptor.Header.FileID != currentInputFileID)
                {
                    currentInputFileID = descriptor.Header.FileID;
                    // The map lookup throws KeyNotFoundException if a spectrum's FileID is not
                    // among the workflow input files.
                    PeakReconstruct.PeakReconstruct.initializeMSFileReader(inputFileIdToNameMap[currentInputFileID]);
                }

                MassSpectrum newSpectrum = doReadSpectrumFromCache(descriptor);

                // Only MS2 spectra are processed and forwarded; a spectrum of any other MS order
                // is neither edited nor passed on.
                if (newSpectrum.ScanEvent.MSOrder == MSOrderType.Ms2)
                {
                    ProcessingServices.SpectrumProcessingService.InitializeSpectrum(this, newSpectrum);

                    // A spectrum without centroids skips all editing but is still forwarded below.
                    if (newSpectrum.PeakCentroids.Count > 0)
                    {
                        // Recalculation runs before deisotoping, so a ppm tolerance computed by
                        // CalculateTolerance uses the updated precursor m/z.
                        if (RecalculatePrecursorMassFromMS1.Value)
                        {
                            RecalculatePrecursorMass(newSpectrum);
                        }
                        if (PerformDeIsotoping.Value)
                        {
                            // Refreshed per spectrum because the deisotoping methods read these
                            // fields instead of taking them as arguments.
                            removeReporterIons = DeisotopeReporterRegion.Value;
                            CalculateTolerance(newSpectrum);
                            try
                            {
                                // The precursor charge is the highest fragment charge tried. A
                                // charge of 0 or below leaves the charge loops empty, so no
                                // isotope pair is matched.
                                switch (SelectDeIsotopingMethod.Value)
                                {
                                    case "Standard":
                                        DeIsotopeCentroids(newSpectrum.PeakCentroids, newSpectrum.Precursor.Charge, adaptive);
                                        break;
                                    case "Standard + Sum up isotopes":
                                        DeIsotopeCentroids_AddIsotopeIntensitiesToMonoisotopicPeak(newSpectrum.PeakCentroids, newSpectrum.Precursor.Charge, adaptive);
                                        break;
                                    case "Averagine Modeling":
                                        // The averagine settings are copied only for this case;
                                        // the other cases leave these fields at their last values.
                                        relativeIntensityThreshold = AveragineModellingUseRelativeIntensityThreshold.Value;
                                        averagineModellingTolerance = AveragineModellingTolerance.Value;
                                        averagineModellingIntensityThreshold = AveragineModellingIntensityThreshold.Value;
                                        applyAdaptiveModelling = AveragineModellingApplyAdaptiveModelling.Value;
                                        averagineModellingUsePatternScoring = AveragineModellingUsePatternScoring.Value;

                                        DeIsotopeCentroids_AveragineModelling(newSpectrum.PeakCentroids, newSpectrum.Precursor.Charge, adaptive);
                                        break;

                                }
                            }
                            catch (Exception e)
                            {
                                // A failure is reported, and the spectrum is still forwarded with
                                // whatever in-place changes were made before the exception.
                                SendProcessingMessage(e.StackTrace);
                                SendProcessingMessage(e.Message);

                            }
                        }
                        // Runs after deisotoping, so the charges that step just assigned drive the
                        // conversion.
                        if (PerformChargeDeConvolution.Value)
                        {
                            if (ChargeDeconvolutionMethod.Value.Equals("Standard"))
                            {
                                ChargeDeconvolveCentroids(newSpectrum.PeakCentroids, newSpectrum.Precursor.SinglyChargedMass.MassInU);
                            }
                            else if (ChargeDeconvolutionMethod.Value.Equals("Standard + Remove Existing"))
                            {
                                // Unify builds and returns a new collection, so its result has to
                                // be assigned back, whereas the Standard variant edits in place.
                                newSpectrum.PeakCentroids = ChargeDeconvolveCentroidsUnify(newSpectrum.PeakCentroids, newSpectrum.Precursor.SinglyChargedMass.MassInU);
                            }
                        }
                    }
                    // Forwarded whenever the spectrum is MS2, whether or not any processing option
                    // is enabled.
                    doForwardSpectrum(newSpectrum);
                }
            }


        }

        // Standard deisotoping. Each pair of peaks one isotope spacing apart at some charge, with
        // enough intensity on the lighter peak, gets the heavier peak zeroed and both peaks marked
        // with that charge. All zeroed peaks are removed at the end. The collection is edited in
        // place and left in the order produced by Utils.sort with true.
        private void DeIsotopeCentroids(MassCentroidCollection centroids, Int16 maxCharge, bool adaptive)
        {
            // The loops treat later entries as lighter: a match needs position i to exceed
            // position j by about 1.0033548/z, and the inner scan stops once j lies more than 2
            // below i.
            Utils.sort(centroids, false);
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.0033548;
            double localTolerance = tolerance;
            for (int i = 0; i < centroids.Count; i++)
            {
                if (adaptive)
                {
                    // Example: with a coefficient of 1.25e-6, a peak at 900 gets 1.25e-6 × 900^1.5
                    // = 1.25e-6 × 27000 ≈ 0.034.
                    localTolerance = adaptiveToleranceCoefficient * Math.Pow(centroids[i].Position, 3.0 / 2.0);
                }
                // j starts at i, but that self-pair cannot match while the tolerance is smaller
                // than 1.0033548/z, because its position difference is 0.
                for (int j = i; j < centroids.Count; j++)
                {
                    // Charges are tried from the precursor charge down, and each match overwrites
                    // the charges, so the lowest matching charge is what remains. Once a match has
                    // zeroed peak i, the intensity test compares against 0 and passes for every
                    // further partner.
                    for (Int16 z = maxCharge; z > 0; z--)
                    {
                        // Example at charge 2 with tolerance 0.025 and ratio 0.5: peaks at 500.50
                        // (600) and 500.00 (1000) differ by 0.50, within 0.0017 of 0.5017, and
                        // 1000 ≥ 600 × 0.5. So the 500.50 peak is zeroed and both peaks are marked
                        // charge 2.
                        if ((Math.Abs((centroids[i].Position - centroids[j].Position) - (neutronMass / z)) <= localTolerance) && (centroids[j].Intensity >= centroids[i].Intensity / (1 / MinimalIsotopeRatio.Value)) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            centroids[i].Intensity = 0;
                            centroids[i].Charge = z;
                            centroids[j].Charge = z;
                        }
                    }
                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }
            }
            // Peaks whose intensity was already 0 on input are removed as well.
            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0)
            {
                // Re-sorted in the other direction for the rest of the pipeline; the sort is
                // skipped for an empty collection.
                Utils.sort(centroids, true);
            }
        }


        // Same pair search as DeIsotopeCentroids, but each zeroed heavier peak's intensity is
        // added onto its lightest matched partner. Because peaks are visited from heavy to light,
        // the sums cascade. At charge 1 with peaks 1002 (100), 1001 (300) and 1000 (500), the 1002
        // peak's 100 moves onto 1001, giving 400. That 400 then moves onto 1000, which ends as the
        // only peak, with 900.
        private void DeIsotopeCentroids_AddIsotopeIntensitiesToMonoisotopicPeak(MassCentroidCollection centroids, Int16 maxCharge, bool adaptive)
        {
            Utils.sort(centroids, false);
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.0033548;
            double localTolerance = tolerance;
            for (int i = 0; i < centroids.Count; i++)
            {
                if (adaptive)
                {
                    localTolerance = adaptiveToleranceCoefficient * Math.Pow(centroids[i].Position, 3.0 / 2.0);
                }
                // Starts from peak i's current intensity, which may already include sums passed
                // down from heavier peaks.
                double updatedIntensity = centroids[i].Intensity;
                int idxChargedNow = i;
                for (int j = i; j < centroids.Count; j++)
                {
                    for (Int16 z = maxCharge; z > 0; z--)
                    {
                        if ((Math.Abs((centroids[i].Position - centroids[j].Position) - (neutronMass / z)) <= localTolerance) && (centroids[j].Intensity >= centroids[i].Intensity / (1 / MinimalIsotopeRatio.Value)) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            updatedIntensity += centroids[j].Intensity;
                            centroids[i].Intensity = 0;
                            centroids[i].Charge = z;
                            centroids[j].Charge = z;
                            idxChargedNow = j;
                        }
                    }
                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }
                // Written back only when a partner was found; otherwise peak i was not zeroed and
                // keeps its intensity.
                if (idxChargedNow != i)
                {
                    centroids[idxChargedNow].Intensity = updatedIntensity;
                }
            }

            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0)
            {
                Utils.sort(centroids, true);
            }
        }

        // Removes whole pairs: the heavier peak is zeroed during the search, and when any partner
        // matched, the last matched lighter partner is zeroed too, so neither survives. The
        // intensity test divides by MinimalIsotopeRatio, so with 0.5 the lighter peak must reach
        // twice the heavier intensity. The fixed tolerance is always used.
        private void DeIsotopeCentroids_TestRemoveIsotopePatternsCompletely(MassCentroidCollection centroids, Int16 maxCharge)
        {
            Utils.sort(centroids, false);
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.0033548;
            for (int i = 0; i < centroids.Count; i++)
            {
                bool changedAtThis = false;
                int idxChargedNow = i;
                for (int j = i; j < centroids.Count; j++)
                {
                    for (Int16 z = maxCharge; z > 0; z--)
                    {
                        if ((Math.Abs((centroids[i].Position - centroids[j].Position) - (neutronMass / z)) <= tolerance) && (centroids[j].Intensity >= centroids[i].Intensity / 1 / MinimalIsotopeRatio.Value) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            centroids.ElementAt(i).Intensity = 0;
                            centroids.ElementAt(i).Charge = z;
                            centroids.ElementAt(j).Charge = z;
                            idxChargedNow = j;
                            changedAtThis = true;
                        }
                    }

                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }

                if (changedAtThis)
                {
                    centroids.ElementAt(idxChargedNow).Intensity = 0;
                }


            }

            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0)
            {
                Utils.sort(centroids, true);
            }
        }


        // Keeps only peaks recorded as the last matched lighter partner of some heavier peak.
        // Every other centroid is removed, including peaks that matched nothing. Heavier matched
        // peaks are zeroed along the way, but the final filter goes by list membership, not by
        // intensity.
        private void DeIsotopeCentroids_TestKeepMonoisotopicPeaksOnly(MassCentroidCollection centroids, Int16 maxCharge)
        {
            Utils.sort(centroids, false);
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.0033548;
            List<MassCentroid> monoisotopicPeaks = new List<MassCentroid>();
            for (int i = 0; i < centroids.Count; i++)
            {
                bool changedAtThis = false;
                int idxChargedNow = i;
                for (int j = i; j < centroids.Count; j++)
                {
                    for (Int16 z = maxCharge; z > 0; z--)
                    {
                        if ((Math.Abs((centroids[i].Position - centroids[j].Position) - (neutronMass / z)) <= tolerance) && (centroids[j].Intensity >= centroids[i].Intensity / 1 / MinimalIsotopeRatio.Value) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            centroids.ElementAt(i).Intensity = 0;
                            centroids.ElementAt(i).Charge = z;
                            centroids.ElementAt(j).Charge = z;
                            idxChargedNow = j;
                            changedAtThis = true;

                        }
                    }
                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }
                if (changedAtThis)
                {
                    monoisotopicPeaks.Add(centroids[idxChargedNow]);
                }

            }

            // List.Contains uses the default equality of MassCentroid, so this membership test
            // follows however that type defines equality.
            centroids.RemoveAll(entry => !monoisotopicPeaks.Contains(entry));
            if (centroids.Count > 0)
            {
                Utils.sort(centroids, true);
            }
        }

        // Uses a spacing of 1.2033548 instead of 1.0033548. Of each matching pair, the less
        // intense peak is zeroed and given the charge; on equal intensities the lighter peak is
        // zeroed.
        private void DeIsotopeCentroids_TestDeisotopeAtWrongDistance(MassCentroidCollection centroids, Int16 maxCharge)
        {
            Utils.sort(centroids, false);
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.2033548;
            for (int i = 0; i < centroids.Count; i++)
            {

                for (int j = i; j < centroids.Count; j++)
                {
                    for (Int16 z = maxCharge; z > 0; z--)
                    {
                        if ((Math.Abs((centroids[i].Position - centroids[j].Position) - (neutronMass / z)) <= tolerance) && (centroids[j].Intensity >= centroids[i].Intensity / 1 / MinimalIsotopeRatio.Value) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            if (centroids[i].Intensity < centroids[j].Intensity)
                            {
                                centroids.ElementAt(i).Intensity = 0;
                                centroids.ElementAt(i).Charge = z;
                            }
                            else
                            {
                                centroids.ElementAt(j).Intensity = 0;
                                centroids.ElementAt(j).Charge = z;
                            }
                        }
                    }
                    if (centroids[i].Position - centroids[j].Position > 2)
                    {
                        break;
                    }
                }


            }

            centroids.RemoveAll(entry => entry.Intensity == 0);
            if (centroids.Count > 0)
            {
                Utils.sort(centroids, true);
            }
        }


        // Averagine deisotoping. Peaks one isotope spacing apart at each charge are linked into
        // chains, and each chain's measured intensity profile is compared with an interpolated
        // binomial model for a peptide of that mass. Accepted chains lose every member after the
        // head, and the head gets the charge. Unlike the Standard methods, linking applies no
        // MinimalIsotopeRatio test.
        private void DeIsotopeCentroids_AveragineModelling(MassCentroidCollection centroids, Int16 maxCharge, bool adaptive)
        {
            double neutronMass = 1.0033548;
            double protonMass = 1.007276;
            double localTolerance = tolerance;
            // The base-peak intensity is found before any sorting and serves the relative
            // intensity threshold.
            double maximalCentroidIntensity = 0;

            //get maximal intensity
            foreach (MassCentroid centroid in centroids)
            {
                if (centroid.Intensity > maximalCentroidIntensity)
                {
                    maximalCentroidIntensity = centroid.Intensity;
                }
            }

            // Sorting with false here and with true at the end is what lets the reversed peak list
            // line up index by index with the centroids when intensities are copied back.
            Utils.sort(centroids, false);
            // wrap list of peaks in peak class for easier handling
            List<Peak> peaks = new List<Peak>();
            foreach (MassCentroid mc in centroids)
            {
                // Each Peak gets per-charge slots for charges 1 to maxCharge, which every
                // dictionary lookup below relies on.
                peaks.Add(new Peak(mc, maxCharge));
            }


            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            for (int i = 0; i < peaks.Count; i++)
            {
                if (adaptive)
                {
                    // centroids[i] and peaks[i] refer to the same peak here, because peaks was
                    // built in the current centroid order.
                    localTolerance = adaptiveToleranceCoefficient * Math.Pow(centroids[i].Position, 3.0 / 2.0);
                }
                for (Int16 z = maxCharge; z > 0; z--)
                {
                    // pt runs over lighter peaks. A match makes the lighter peak point to the
                    // heavier one and stores peaks.Count - 1 - i, the heavier peak's index after
                    // the list is reversed: with 10 peaks, i = 2 becomes 7. A later match at the
                    // same charge overwrites the link. The charge is written to the lighter
                    // centroid at once, so it stays even if the chain is later rejected.
                    for (int pt = i + 1; pt < peaks.Count; pt++)
                    {
                        if (Math.Abs((peaks[i].Centroid.Position - peaks[pt].Centroid.Position) - (neutronMass / z)) <= localTolerance && peaks[i].Centroid.Position > reporterIonRangeBoundary)
                        {
                            peaks[pt].Centroid.Charge = z;
                            peaks[pt].NextIsotopePeak[z] = peaks[i];
                            peaks[pt].NextIsotopePeakNumber[z] = peaks.Count - 1 - i;
                        }
                        if (peaks[i].Centroid.Position - peaks[pt].Centroid.Position > 2)
                        {
                            break;
                        }
                    }
                }
            }

            // construct acyclic graphs connecting isotope peaks
            // therefore reverse the peak list
            peaks.Reverse();

            // label the distance of each peak to the monoisotopic peak (0 meaning "in fact monoisotopic")
            for (Int16 currentCharge = 1; currentCharge <= maxCharge; currentCharge++)
            {
                // After reversal the list runs from light to heavy, so the lightest peak of a
                // chain is met first and walks its chain, numbering successors 1, 2, 3. A peak
                // that is already numbered stops the walk. Peaks never reached keep 0, which below
                // marks a chain head or an unlinked peak.
                for (int topLevelPeakIdx = 0; topLevelPeakIdx < peaks.Count; topLevelPeakIdx++)
                {
                    Peak nextPeak = peaks[topLevelPeakIdx].NextIsotopePeak[currentCharge];
                    Int16 isotopeDistance = 0;
                    while (nextPeak != null && nextPeak.IsotopeNr[currentCharge] == 0)
                    {
                        isotopeDistance += 1;
                        nextPeak.IsotopeNr[currentCharge] = isotopeDistance;
                        nextPeak = nextPeak.NextIsotopePeak[currentCharge];
                    }
                }
            }

            //calculate the ratio of each peak to it's successor
            Dictionary<int, Dictionary<Int16, double[]>> isotopeRatios = new Dictionary<int, Dictionary<short, double[]>>();



            // Builds, for every peak index and charge, the measured-to-model ratio array read by
            // both acceptance modes below. Every index and charge gets an entry, so those lookups
            // never miss.
            for (int i = 0; i < peaks.Count; i++)
            {
                Dictionary<Int16, double[]> isorat = new Dictionary<Int16, double[]>();
                for (Int16 z = 1; z <= maxCharge; z++)
                {
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[z];
                    // Non-heads, heads without a successor, and heads below the intensity
                    // threshold all receive Averagine.dummyRatios, so their outcome in the
                    // acceptance step depends on the stored values in that array.
                    if (peaks[i].IsotopeNr[z] == 0)
                    { //is monoisotopic
                        if (nextIsoPeak == null)
                        { //we do not have a valid next isotope (points to null)
                            isorat.Add(z, Averagine.dummyRatios); //replace it with a set of dummy isotope ratios
                            continue;
                        }
                        else
                        {
                            // With adaptive modelling on, the threshold filter is skipped here;
                            // the threshold is used later as the base of the per-peak tolerance.
                            if (!applyAdaptiveModelling)
                            {
                                if (!(relativeIntensityThreshold))
                                {
                                    if (peaks[i].Centroid.Intensity < averagineModellingIntensityThreshold)
                                    {
                                        isorat.Add(z, Averagine.dummyRatios);
                                        continue;
                                    }
                                }
                                else
                                {
                                    // test if the monoisotopic peak is too small
                                    // if its intensity is < maximal intensity * percentage
                                    if (peaks[i].Centroid.Intensity < maximalCentroidIntensity * (averagineModellingIntensityThreshold))
                                    {
                                        isorat.Add(z, Averagine.dummyRatios);
                                        continue;
                                    }
                                }
                            }



                            // The chain is walked twice: once for the total intensity and once for
                            // each member's share of it. counter ends as the number of members
                            // after the head, so ratios has counter + 1 entries that sum to 1.
                            double sum = peaks[i].Centroid.Intensity;
                            // sum up the intensities of the isotope pattern

                            while (nextIsoPeak != null)
                            {
                                sum += nextIsoPeak.Centroid.Intensity;
                                nextIsoPeak = nextIsoPeak.NextIsotopePeak[z];
                            }


                            // calculate isotope ratios
                            List<double> ratios = new List<double>();
                            nextIsoPeak = peaks[i].NextIsotopePeak[z];
                            int counter = 0;
                            ratios.Add(peaks[i].Centroid.Intensity / sum);
                            while (nextIsoPeak != null)
                            {
                                counter += 1;
                                ratios.Add(nextIsoPeak.Centroid.Intensity / sum);
                                nextIsoPeak = nextIsoPeak.NextIsotopePeak[z];
                            }

                            // model averagine Peptide

                            // calculate the 'composition' of the candidate in terms of the number of atoms
                            double massOfAtoms = (peaks[i].Centroid.Position * z) - (protonMass * z);

                            //calculate number of atoms to take from averagine
                            // in that we take the number of atoms, that is the mean of the largest and smallest ones
                            // apply approximation
                            // Here we use the fitting approach, see Hwang & Krokhin, paper 1
                            double numberOfAtomsAveragine = 0.04443988503078504 * massOfAtoms;

                            // massOfAtoms removes one proton mass per charge from m/z × charge.
                            // Example: a head at m/z 500.5 with charge 2 gives 1001 − 2.014552 ≈
                            // 998.99 and about 44.4 atoms, so the model blends the distributions
                            // for 44 and 45 atoms with weights of roughly 0.6 and 0.4.
                            int lowerBound = (int)Math.Floor(numberOfAtomsAveragine);
                            int upperBound = (int)Math.Ceiling(numberOfAtomsAveragine);

                            // calculate theoretically expected ratios
                            double[] theoreticRatios = new double[counter + 1];
                            // Only as many model terms as there are measured chain members are
                            // computed. They are renormalized to sum to 1 over that truncated
                            // range, matching the measured shares.
                            for (int j = 0; j < counter + 1; j++)
                            {
                                //we interpolate linearly between the binomial distributions of the next larger and the next smaller integer number of atoms
                                theoreticRatios[j] = ((1 - (numberOfAtomsAveragine - lowerBound)) *
                                    (Utils.Binom(lowerBound, j) * Math.Pow(Averagine.c13ToC12, j) * Math.Pow(0.9889, lowerBound - j)) +
                                    (numberOfAtomsAveragine - lowerBound) * (Utils.Binom(upperBound, j) * Math.Pow(Averagine.c13ToC12, j) * Math.Pow(0.9889, upperBound - j))
                                    );
                            }

                            double sumOfProbs = theoreticRatios.Sum();
                            for (int j = 0; j < theoreticRatios.Length; j++)
                            {
                                theoreticRatios[j] = theoreticRatios[j] / sumOfProbs;
                            }


                            // Testing for the best scan using the ratios as a similarity measure

                            // interpolate the ratios to the length of the theoretical ratios

                            double[] expectedRatios = new double[counter == 0 ? 2 : counter + 1];
                            // Each entry is the measured share divided by the model share, with 1
                            // meaning a perfect fit; a measured share of 0 is stored as 0 rather
                            // than divided. The array holds at least two entries because the
                            // acceptance step reads positions 0 and 1.
                            for (int j = 0; j < counter + 1; j++)
                            {
                                expectedRatios[j] = ratios[j] > 0 ? ratios[j] / theoreticRatios[j] : 0.0;
                            }
                            if (counter == 0) { expectedRatios[1] = 0; }

                            isorat.Add(z, expectedRatios);
                        }

                    }
                    else
                    { //non monoisoptic peaks remain unchanged
                        isorat.Add(z, Averagine.dummyRatios);
                        continue;
                    }
                }
                isotopeRatios.Add(i, isorat);

            }



            // Apply AveragineModelling to the peaks
            if (!averagineModellingUsePatternScoring)
            {
                // Charges are tried from highest to lowest, and the first whose first two folded
                // ratios both reach the tolerance is accepted; later chain members are not
                // compared. Example with tolerance 0.5: ratios 1.25 and 0.7 fold to 0.8 and 0.7
                // and pass, while 2.5 folds to 0.4 and fails.
                for (Int32 peakNr = 0; peakNr < peaks.Count; peakNr++)
                {
                    if (applyAdaptiveModelling)
                    {
                        // The adaptive tolerance overwrites the field, so the parameter's value
                        // stays replaced until ProcessAndSendSpectra copies it again for the next
                        // spectrum.
                        averagineModellingTolerance = averagineModellingIntensityThreshold / (2.0 * peaks[peakNr].Centroid.Intensity);
                    }
                    for (Int16 z = maxCharge; z >= 1; z--)
                    {
                        // determine maximal deviation
                        double[] expectedRatios = isotopeRatios[peakNr][z];

                        double problemOne = (expectedRatios[0] >= 1 ? 1 / expectedRatios[0] : expectedRatios[0]);
                        double problemTwo = (expectedRatios[1] >= 1 ? 1 / expectedRatios[1] : expectedRatios[1]);

                        if (problemOne >= averagineModellingTolerance && problemTwo >= averagineModellingTolerance)
                        {
                            // Acceptance zeroes the intensity of every heavier member of the
                            // chain; the head keeps its intensity and receives the charge.
                            Peak isotopePeakToRemove = peaks[peakNr].NextIsotopePeak[z];
                            while (isotopePeakToRemove != null)
                            {
                                isotopePeakToRemove.Centroid.Intensity = 0;
                                isotopePeakToRemove = isotopePeakToRemove.NextIsotopePeak[z];
                            }


                            peaks[peakNr].Centroid.Charge = z;
                            // now break to the next peak
                            break;
                        }
                    }
                }
            }
            else
            {
                // Another method .... instead of taking the first match. Compute all matches and then compute the best one.
                double[][] allMatches = new double[peaks.Count][];
                // Each peak and charge gets a score equal to the sum of the first two folded
                // ratios, between 0 and 2 for non-negative ratios, with higher meaning a closer
                // fit.
                for (int i = 0; i < allMatches.Length; i++)
                {
                    allMatches[i] = new double[maxCharge + 1];
                }
                for (Int32 peakNr = 0; peakNr < peaks.Count; peakNr++)
                {
                    for (Int16 z = 1; z <= maxCharge; z++)
                    {
                        // determine maximal deviation
                        double[] expectedRatios = isotopeRatios[peakNr][z];

                        double problemOne = (expectedRatios[0] >= 1 ? 1 / expectedRatios[0] : expectedRatios[0]);
                        double problemTwo = (expectedRatios[1] >= 1 ? 1 / expectedRatios[1] : expectedRatios[1]);


                        allMatches[peakNr][z] = problemOne + problemTwo;

                    }
                }

                // create targets
                double[] maxScore = new double[peaks.Count];
                // maxScore and maxScoreCharge start at 0. A peak keeps charge 0, meaning no
                // candidate, unless some charge scores strictly above 0. On equal scores the lower
                // charge wins, because only a strictly greater score replaces the current best.
                Int16[] maxScoreCharge = new Int16[peaks.Count];
                // now compute col max for each row, construct new targets
                for (int i = 0; i < peaks.Count; i++)
                {
                    for (short j = 1; j <= maxCharge; j++)
                    {
                        if (allMatches[i][j] > maxScore[i])
                        {
                            maxScore[i] = allMatches[i][j];
                            maxScoreCharge[i] = j;
                        }

                    }
                }

                // second step -> ignore rows having non-maximal targets for the chosen columns
                for (int i = 0; i < peaks.Count; i++)
                {
                    // A head drops its claim when any member of its chain has a strictly higher
                    // best score of its own. The walk follows NextIsotopePeakNumber to index
                    // maxScore. Example: a head scoring 1.6 whose successor scores 1.8 loses its
                    // claim, and its chain is left intact.
                    if (maxScoreCharge[i] == 0) { continue; } //already irrelevant row
                    double maximumToOutrank = maxScore[i];
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[maxScoreCharge[i]];
                    int nextIsoPeakNumber = peaks[i].NextIsotopePeakNumber[maxScoreCharge[i]];
                    while (nextIsoPeak != null)
                    {
                        if (maxScore[nextIsoPeakNumber] > maximumToOutrank)
                        {
                            // kill the max score relation we found
                            maxScoreCharge[i] = 0;
                            break;
                        }
                        nextIsoPeakNumber = nextIsoPeak.NextIsotopePeakNumber[maxScoreCharge[i]];
                        nextIsoPeak = nextIsoPeak.NextIsotopePeak[maxScoreCharge[i]];
                    }

                }

                //now apply the best matches we found
                for (int i = 0; i < peaks.Count; i++)
                {
                    // Surviving claims zero their chain members and set the head's charge, in
                    // index order.
                    if (maxScoreCharge[i] == 0) { continue; } //irrelevant row
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[maxScoreCharge[i]];
                    while (nextIsoPeak != null)
                    {
                        nextIsoPeak.Centroid.Intensity = 0;
                        nextIsoPeak = nextIsoPeak.NextIsotopePeak[maxScoreCharge[i]];
                    }
                    peaks[i].Centroid.Charge = maxScoreCharge[i];

                }
            }

            // build the resulting master list
            // first re-sort the centroids to match the reversed peak list
            Utils.sort(centroids, true);

            // put back in the updated intensities
            for (int idx = 0; idx < centroids.Count; idx++)
            {
                // Intensities are copied back by position, so the result depends on centroids and
                // peaks sharing the same order after the re-sort. The zeroed isotopes are then
                // removed, and the final order is the one from Utils.sort with true.
                centroids[idx].Intensity = peaks[idx].Centroid.Intensity;
            }

            // remove peaks that have intensity 0 (they have been deisotoped)
            centroids.RemoveAll(entry => entry.Intensity == 0);
        }

        // Averagine variant whose model covers as many isotopes as the distribution needs rather
        // than as many as were measured. Its first-match acceptance checks every model position
        // instead of only the first two. A model position with no measured peak keeps a share of
        // 0, which fails any positive tolerance in first-match mode and lowers the mean in scoring
        // mode.
        private void DeIsotopeCentroids_AveragineModellingImproved(MassCentroidCollection centroids, Int16 maxCharge, bool adaptive)
        {
            double neutronMass = 1.0033548;
            double protonMass = 1.007276;
            double localTolerance = tolerance;
            double maximalCentroidIntensity = 0;

            //get maximal intensity
            foreach (MassCentroid centroid in centroids)
            {
                if (centroid.Intensity > maximalCentroidIntensity)
                {
                    maximalCentroidIntensity = centroid.Intensity;
                }
            }

            Utils.sort(centroids, false);
            // wrap list of peaks in peak class for easier handling
            List<Peak> peaks = new List<Peak>();
            foreach (MassCentroid mc in centroids)
            {
                peaks.Add(new Peak(mc, maxCharge));
            }


            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            for (int i = 0; i < peaks.Count; i++)
            {
                if (adaptive)
                {
                    localTolerance = adaptiveToleranceCoefficient * Math.Pow(centroids[i].Position, 3.0 / 2.0);
                }
                for (Int16 z = maxCharge; z > 0; z--)
                {
                    for (int pt = i + 1; pt < peaks.Count; pt++)
                    {
                        if (Math.Abs((peaks[i].Centroid.Position - peaks[pt].Centroid.Position) - (neutronMass / z)) <= localTolerance && peaks[i].Centroid.Position > reporterIonRangeBoundary)
                        {
                            peaks[pt].Centroid.Charge = z;

                            peaks[pt].NextIsotopePeak[z] = peaks[i];
                            // Here the stored number is i, the heavier peak's index in the
                            // heavy-to-light order before reversal.
                            peaks[pt].NextIsotopePeakNumber[z] = i;
                        }
                        if (peaks[i].Centroid.Position - peaks[pt].Centroid.Position > 2)
                        {
                            break;
                        }
                    }
                }
            }

            // construct acyclic graphs connecting isotope peaks
            // therefore reverse the peak list
            peaks.Reverse();

            // label the distance of each peak to the monoisotopic peak (0 meaning "in fact monoisotopic")
            for (Int16 currentCharge = 1; currentCharge <= maxCharge; currentCharge++)
            {
                for (int topLevelPeakIdx = 0; topLevelPeakIdx < peaks.Count; topLevelPeakIdx++)
                {
                    Peak nextPeak = peaks[topLevelPeakIdx].NextIsotopePeak[currentCharge];
                    Int16 isotopeDistance = 0;
                    while (nextPeak != null && nextPeak.IsotopeNr[currentCharge] == 0)
                    {
                        isotopeDistance += 1;
                        nextPeak.IsotopeNr[currentCharge] = isotopeDistance;
                        nextPeak = nextPeak.NextIsotopePeak[currentCharge];
                    }
                }
            }

            //calculate the ratio of each peak to it's successor
            Dictionary<int, Dictionary<Int16, List<double>>> isotopeRatios = new Dictionary<int, Dictionary<short, List<double>>>();



            for (int i = 0; i < peaks.Count; i++)
            {
                Dictionary<Int16, List<double>> isorat = new Dictionary<Int16, List<double>>();
                for (Int16 z = 1; z <= maxCharge; z++)
                {
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[z];
                    if (peaks[i].IsotopeNr[z] == 0)
                    { //is monoisotopic

                        if (nextIsoPeak == null)
                        { //we do not have a valid next isotope (points to null)
                            isorat.Add(z, Averagine.dummyRatiosList);
                            continue;
                        }
                        else
                        {


                            if (!applyAdaptiveModelling)
                            {
                                if (!(relativeIntensityThreshold))
                                {
                                    if (peaks[i].Centroid.Intensity < averagineModellingIntensityThreshold)
                                    {
                                        isorat.Add(z, Averagine.dummyRatiosList);
                                        continue;
                                    }
                                }
                                else
                                {
                                    // test if the monoisotopic peak is too small
                                    // if its intensity is < maximal intensity * percentage
                                    if (peaks[i].Centroid.Intensity < maximalCentroidIntensity * (averagineModellingIntensityThreshold))
                                    {
                                        isorat.Add(z, Averagine.dummyRatiosList);
                                        continue;
                                    }
                                }
                            }



                            //calculate number of atoms to take from averagine
                            // calculate the 'composition' of the candidate in terms of the number of atoms
                            double massOfAtoms = (peaks[i].Centroid.Position * z) - (protonMass * z);

                            //calculate number of atoms to take from averagine
                            // in that we take the number of atoms, that is the mean of the largest and smallest ones
                            // apply approximation
                            // Here we use the fitting approach, see Hwang & Krokhin, paper 1
                            double numberOfAtomsAveragine = 0.04443988503078504 * massOfAtoms;

                            int lowerBound = (int)Math.Floor(numberOfAtomsAveragine);
                            int upperBound = (int)Math.Ceiling(numberOfAtomsAveragine);

                            // calculate theoretically expected ratios
                            //we interpolate linearly between the binomial distributions of the next larger and the next smaller integer number of atoms
                            List<double> theoreticRatios = new List<double>();
                            int j = 0;
                            // Model terms are generated from j = 0 until a term is both smaller
                            // than the previous one and below 0.025, so the list covers the rising
                            // part and stops on the falling tail. These terms are not
                            // renormalized.
                            while (true)
                            {

                                double theRat = (1 - (numberOfAtomsAveragine - lowerBound)) *
                                    (Utils.Binom(lowerBound, j) * Math.Pow(Averagine.c13ToC12, j) * Math.Pow(0.9889, lowerBound - j)) +
                                    (numberOfAtomsAveragine - lowerBound) * (Utils.Binom(upperBound, j) * Math.Pow(Averagine.c13ToC12, j) * Math.Pow(0.9889, upperBound - j));

                                if (j > 0 && theRat < theoreticRatios[j - 1] && theRat < 0.025) { break; }

                                theoreticRatios.Add(theRat);
                                j++;
                            }

                            // Testing for the best scan using the ratios as a similarity measure


                            // now sum up the measured intensities of the used isotope distribution
                            double sum = peaks[i].Centroid.Intensity;
                            // The measured sum covers the head plus at most theoreticRatios.Count
                            // successors, while shares below are taken for the head plus at most
                            // Count − 1 successors. Shares for positions without a measured peak
                            // stay 0.
                            j = 0;
                            while (nextIsoPeak != null && j < theoreticRatios.Count)
                            {
                                sum += nextIsoPeak.Centroid.Intensity;
                                nextIsoPeak = nextIsoPeak.NextIsotopePeak[z];
                                j += 1;
                            }


                            // calculate the empirical isotope ratios
                            double[] ratios = new double[theoreticRatios.Count];
                            nextIsoPeak = peaks[i].NextIsotopePeak[z];
                            int counter = 0;
                            ratios[counter] = peaks[i].Centroid.Intensity / sum;
                            while (nextIsoPeak != null && counter < theoreticRatios.Count - 1)
                            {
                                counter += 1;
                                ratios[counter] = nextIsoPeak.Centroid.Intensity / sum;
                                nextIsoPeak = nextIsoPeak.NextIsotopePeak[z];
                            }

                            // interpolate the ratios to the length of the theoretical ratios

                            List<double> expectedRatios = new List<double>(theoreticRatios.Count);
                            counter = 0;
                            for (; counter < theoreticRatios.Count; counter++)
                            {
                                // Each entry divides a measured share by the unnormalized model
                                // term, so a value of 1 requires the share to equal that term
                                // exactly.
                                expectedRatios.Add(ratios[counter] / theoreticRatios[counter]); //naive approach
                            }

                            isorat.Add(z, expectedRatios);

                        }
                    }

                    else
                    { //non monoisotoic peaks remain unchanged
                        isorat.Add(z, Averagine.dummyRatiosList);
                        continue;
                    }
                }
                isotopeRatios.Add(i, isorat);
            }


            // Apply AveragineModelling to the peaks
            if (!averagineModellingUsePatternScoring)
            {
                for (Int32 peakNr = 0; peakNr < peaks.Count; peakNr++)
                {

                    if (applyAdaptiveModelling)
                    {
                        averagineModellingTolerance = averagineModellingIntensityThreshold / (2.0 * peaks[peakNr].Centroid.Intensity);
                    }
                    for (Int16 z = maxCharge; z >= 1; z--)
                    {
                        // determine maximal deviation
                        List<double> expectedRatios = isotopeRatios[peakNr][z];


                        bool solution = true;

                        // Every model position must fold to at least the tolerance; a single
                        // failing position rejects the charge.
                        for (int counter = 0; counter < expectedRatios.Count; counter++)
                        {
                            if (expectedRatios[counter] >= 1 ? 1 / expectedRatios[counter] < averagineModellingTolerance : expectedRatios[counter] < averagineModellingTolerance)
                            {
                                solution = false;
                            }
                        }
                        if (solution)
                        {

                            Peak isotopePeakToRemove = peaks[peakNr].NextIsotopePeak[z];
                            while (isotopePeakToRemove != null)
                            {
                                isotopePeakToRemove.Centroid.Intensity = 0;
                                isotopePeakToRemove = isotopePeakToRemove.NextIsotopePeak[z];
                            }


                            peaks[peakNr].Centroid.Charge = z;

                            // now break to the next peak
                            break;
                        }

                    }
                }
            }
            else
            {
                // Another method .... instead of taking the first match. Compute all matches and then compute the best one.
                double[][] allMatches = new double[peaks.Count][];
                for (int i = 0; i < allMatches.Length; i++)
                {
                    allMatches[i] = new double[maxCharge + 1];
                }
                for (Int32 peakNr = 0; peakNr < peaks.Count; peakNr++)
                {
                    for (Int16 z = 1; z <= maxCharge; z++)
                    {
                        // determine maximal deviation
                        List<double> expectedRatios = isotopeRatios[peakNr][z];

                        // The score is the mean folded ratio over all model positions, so it lies
                        // between 0 and 1 for non-negative ratios.
                        allMatches[peakNr][z] = 0.0;
                        for (Int16 spectralIndex = 0; spectralIndex < expectedRatios.Count; spectralIndex++)
                        {
                            allMatches[peakNr][z] += expectedRatios[spectralIndex] >= 1 ? 1 / expectedRatios[spectralIndex] : expectedRatios[spectralIndex];
                        }
                        allMatches[peakNr][z] /= expectedRatios.Count;
                    }
                }

                // create targets
                double[] maxScore = new double[peaks.Count];
                Int16[] maxScoreCharge = new Int16[peaks.Count];
                // now compute col max for each row, construct new targets
                for (int i = 0; i < peaks.Count; i++)
                {
                    for (short j = 1; j <= maxCharge; j++)
                    {
                        if (allMatches[i][j] > maxScore[i])
                        {
                            maxScore[i] = allMatches[i][j];
                            maxScoreCharge[i] = j;
                        }
                    }
                }

                // second step -> ignore rows having non-maximal targets for the chosen columns
                for (int i = 0; i < peaks.Count; i++)
                {
                    if (maxScoreCharge[i] == 0) { continue; } //already irrelevant row
                    double maximumToOutrank = maxScore[i];
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[maxScoreCharge[i]];
                    int nextIsoPeakNumber = peaks[i].NextIsotopePeakNumber[maxScoreCharge[i]];
                    while (nextIsoPeak != null)
                    {
                        if (maxScore[nextIsoPeakNumber] > maximumToOutrank)
                        {
                            // kill the max score relation we found
                            maxScoreCharge[i] = 0;
                            break;
                        }
                        nextIsoPeakNumber = nextIsoPeak.NextIsotopePeakNumber[maxScoreCharge[i]];
                        nextIsoPeak = nextIsoPeak.NextIsotopePeak[maxScoreCharge[i]];
                    }
                }

                //now apply the best matches we found
                for (int i = 0; i < peaks.Count; i++)
                {
                    if (maxScoreCharge[i] == 0) { continue; } //irrelevant row
                    Peak nextIsoPeak = peaks[i].NextIsotopePeak[maxScoreCharge[i]];
                    while (nextIsoPeak != null)
                    {
                        nextIsoPeak.Centroid.Intensity = 0;
                        nextIsoPeak = nextIsoPeak.NextIsotopePeak[maxScoreCharge[i]];
                    }
                    peaks[i].Centroid.Charge = maxScoreCharge[i];

                }
            }


            // build the resulting master list
            // first re-sort the centroids to match the reversed peak list
            Utils.sort(centroids, true);

            // put back in the updated intensities
            for (int idx = 0; idx < centroids.Count; idx++)
            {
                centroids[idx].Intensity = peaks[idx].Centroid.Intensity;
            }

            // remove peaks that have intensity 0 (they have been deisotoped)
            centroids.RemoveAll(entry => entry.Intensity == 0);
        }



        // Pattern search in the opposite direction: each peak is taken as a possible monoisotopic
        // peak, and heavier peaks one isotope spacing from it are collected for each charge. The
        // collection is not sorted here. The spacing test and the 2-unit stop assume the entries
        // run from light to heavy.
        void DeIsotopeCentroids_ImprovedPatternSearch(MassCentroidCollection centroids, Int16 maxCharge, bool adaptive)
        {
            double reporterIonRangeBoundary = 0.0;
            if (!removeReporterIons)
            {
                reporterIonRangeBoundary = 132.0;
            }
            double neutronMass = 1.0033548;
            double localTolerance = tolerance;

            List<IsotopePattern> bestPatterns = new List<IsotopePattern>();
            for (int i = 0; i < centroids.Count; i++)
            {
                if (adaptive)
                {
                    localTolerance = adaptiveToleranceCoefficient * Math.Pow(centroids[i].Position, 3.0 / 2.0);
                }
                List<IsotopePattern> potentialPatterns = new List<IsotopePattern>();
                for (Int16 z = maxCharge; z > 0; z--)
                {
                    bool hasIsotopes = false;
                    // One candidate pattern per charge, tried from the precursor charge down.
                    IsotopePattern ip = new IsotopePattern(centroids[i], z);
                    double scoreAdder = 0.0;
                    for (int j = i + 1; j < centroids.Count; j++)
                    {
                        bool isotopeFound = false;
                        int idx = j;
                        double minimalTheoreticalDistance = Double.MaxValue;
                        int idxMinimalTheoreticalDistance = -1;
                        // From each start j, the scan walks forward over consecutive peaks that
                        // keep matching the spacing from peak i, and picks the one closest to the
                        // exact spacing. The monoisotopic peak must reach the isotope's intensity
                        // divided by MinimalIsotopeRatio. The scan stops at the first peak that
                        // fails.
                        while (Math.Abs((centroids[idx].Position - centroids[i].Position) - (neutronMass / z)) <= localTolerance && (centroids[i].Intensity >= centroids[idx].Intensity / 1 / MinimalIsotopeRatio.Value) && (centroids[i].Position > reporterIonRangeBoundary))
                        {
                            if (Math.Abs((centroids[idx].Position - centroids[i].Position) - (neutronMass / z)) < minimalTheoreticalDistance)
                            {
                                minimalTheoreticalDistance = Math.Abs((centroids[idx].Position - centroids[i].Position) - (neutronMass / z));
                                idxMinimalTheoreticalDistance = idx;
                                hasIsotopes = true;
                                isotopeFound = true;
                            }
                            idx += 1;
                            if (idx >= centroids.Count) { break; }
                        }
                        if (isotopeFound)
                        {
                            ip.Peaks.Add(centroids[idxMinimalTheoreticalDistance]);
                            // scoreAdder keeps only the deviation of the most recently accepted
                            // isotope, and it is added to the score once after the scan. The score
                            // is then divided by the number of collected isotopes minus one: a
                            // last deviation of 0.004 with three collected isotopes gives 0.002.
                            scoreAdder = Math.Abs((centroids[idxMinimalTheoreticalDistance].Position - centroids[i].Position) - (neutronMass / z));
                        }

                        if (centroids[j].Position - centroids[i].Position > 2)
                        {
                            break;
                        }

                    }
                    ip.Score += scoreAdder;

                    if (hasIsotopes)
                    {
                        ip.Score = ip.Score / (ip.Peaks.Count - 1);
                        potentialPatterns.Add(ip);
                    }
                }

                // chose between isotope patterns
                if (potentialPatterns.Count > 0)
                {
                    // The lowest score wins. On ties the earlier candidate, which has the higher
                    // charge, is kept.
                    IsotopePattern bestPattern = potentialPatterns[0];
                    double bestScore = bestPattern.Score;
                    foreach (IsotopePattern ip in potentialPatterns)
                    {
                        if (ip.Score < bestScore)
                        {
                            bestPattern = ip;
                            bestScore = ip.Score;
                        }
                    }
                    bestPatterns.Add(bestPattern);
                }
            }

            // sum up the intensities
            foreach (IsotopePattern ip in bestPatterns)
            {
                // Patterns are applied in the order their monoisotopic peaks were visited. A
                // monoisotopic peak already zeroed as another pattern's isotope is skipped, and
                // its own isotopes are not summed by it.
                if (ip.Monoisotope.Intensity > 0)
                {
                    foreach (MassCentroid mc in ip.Peaks)
                    {
                        // Each isotope's intensity moves onto the monoisotopic peak, and the
                        // isotope is zeroed so the final filter removes it. A peak collected twice
                        // adds 0 the second time, because it was already zeroed.
                        ip.Monoisotope.Intensity += mc.Intensity;
                        mc.Intensity = 0.0;
                    }
                }
            }

            // delete the ones still flagged as isotope pattern
            centroids.RemoveAll(entry => entry.Intensity == 0);
        }

        /// <summary>
        /// learnAdaptiveToleranceCurveParameter() uses a list of mass centroids to compute
        /// the slope coefficient c for the mass --> resolution curve/function, which is assumed to be
        /// ressol = c * mass^(3/2).
        /// This allows adaptive tolerance computation by using:
        /// 
        /// tol = mass / ressol = c * mass^(3/2)
        /// 
        /// </summary>
        /// <param name="centroids"></param>
        private void learnAdaptiveToleranceCurveParameter(List<MassCentroid> centroids)
        {

            // extract all mass->ressol pairs from the spectrum
            List<double> pos = new List<double>();
            // Only centroids with a nonzero resolution contribute. The target is position divided
            // by resolution, for example 0.01 for a peak at 400 with resolution 40000.
            List<double> ressol = new List<double>();

            for (int i = 0; i < centroids.Count; i++)
            {
                if (centroids[i].Resolution != 0)
                {
                    pos.Add(centroids[i].Position);
                    ressol.Add(centroids[i].Position / centroids[i].Resolution);
                }
            }

            // create a IVector for ressol
            Vector y = new Vector(ressol.Count);
            for (int i = 0; i < ressol.Count; i++)
            {
                y[i] = ressol[i];
            }

            // create input/output matrices for the regression

            if (pos.Count != ressol.Count) { throw new IndexOutOfRangeException(); }


            // a in vector per row
            Matrix a = new Matrix(pos.Count, 1);

            // create row vectors

            for (int i = 0; i < pos.Count(); i++)
            {
                // Each design row holds position^1.5 with no intercept column, so the fit is a
                // curve through the origin.
                a.SetRowVector(new Vector(new double[] { Math.Pow(pos[i], 3.0 / 2.0) }), i);
            }

            // finally, compute the least squared error parameters by solving for 'c' in
            // c = (X^T * X)^-1 * X^T * Y

            var xT = Matrix.Transpose(a);
            // yT wraps the targets as the right-hand side of the product with xT.
            var yT = new Matrix(y, y.Count());
            // For one unknown the normal equations reduce to c = Σ(x·y) / Σ(x²), with x =
            // position^1.5. A single point at 400 with target 0.01 gives x = 8000 and c = 1.25e-6.
            // The deisotoping tolerance at 900 is then 1.25e-6 × 27000 ≈ 0.034.
            adaptiveToleranceCoefficient = (xT * a).Solve(xT * yT).GetColumnVector(0)[0];

            // The learned coefficient is reported through the workflow message channel.
            SendProcessingMessage("learned coefficient is: " + adaptiveToleranceCoefficient);
        }


        /// <summary>
        /// Converts the values of the spectrum to being singly charged
        /// </summary>
        /// <param name="centroids">The collection of mass centroids of the spectrum</param>
        /// <param name="parentmass">The singly charged mass of the precursor the spectrum belongs to</param>
        private void ChargeDeconvolveCentroids(MassCentroidCollection centroids, double parentmass)
        {
            // Only centroids with a charge above 1 move. Their singly charged position is m/z × z
            // minus (z − 1) proton masses, so a peak at 500.5 with charge 2 becomes 1001 −
            // 1.007276 = 999.992724.
            double protonMass = 1.007276;
            for (int i = 0; i < centroids.Count; i++)
            {
                double position = 0;
                if (centroids[i].Charge > 1)
                {

                    position = centroids[i].Position * centroids[i].Charge - (centroids[i].Charge - 1) * protonMass;

                    // A converted value above the precursor's singly charged mass, or less than 1
                    // below it, is discarded and the original position kept. With a precursor of
                    // 1000, the value 999.99 falls in that band, so the peak stays at 500.5.
                    if (position - parentmass > -1)
                    {
                        position = centroids[i].Position;
                    }
                }
                else
                {
                    position = centroids[i].Position;
                }
                centroids[i].Position = position;
                // Every centroid ends with charge 1, including those that kept their original
                // position.
                centroids[i].Charge = 1;
            }
            // Sorted again because converted peaks have moved.
            centroids.Sort();
        }

        // Same conversion as ChargeDeconvolveCentroids, but converted peaks become new centroids,
        // and peaks that end up within 0.001 of each other are merged into one. The input
        // centroids are not written to, so the caller has to use the returned collection.
        private MassCentroidCollection ChargeDeconvolveCentroidsUnify(MassCentroidCollection centroids, double parentmass)
        {

            double protonMass = 1.007276;
            MassCentroidCollection centroidsTemp = new MassCentroidCollection();
            for (int i = 0; i < centroids.Count; i++)
            {
                double position = 0;
                if (centroids[i].Charge > 1)
                {

                    position = centroids[i].Position * centroids[i].Charge - (centroids[i].Charge - 1) * protonMass;

                    if (position - parentmass > -1)
                    {
                        // Peaks that keep their position enter the temporary list as their
                        // original objects with their original charge. The merged output centroids
                        // are all created fresh with charge 1.
                        centroidsTemp.Add(centroids[i]);
                    }
                    else
                    {
                        MassCentroid centroid = new MassCentroid(position, centroids[i].Intensity);
                        centroid.Charge = 1;
                        centroidsTemp.Add(centroid);
                    }
                }
                else
                {
                    centroidsTemp.Add(centroids[i]);
                }
            }
            centroidsTemp.Sort();
            MassCentroidCollection result = new MassCentroidCollection();
            int end;
            for (int i = 0; i < centroidsTemp.Count; i = end)
            {
                end = i + 1;
                double maximalIntensityPosition = centroidsTemp[i].Position;
                double maximalIntensity = centroidsTemp[i].Intensity;
                double adderIntensity = centroidsTemp[i].Intensity;
                // Groups are formed against the first peak of each run after sorting: a peak joins
                // while it lies within 0.001 of that first one. The merged centroid takes the
                // position of the most intense member and the summed intensity, so 999.9927 (300)
                // and 999.9930 (500) become one centroid at 999.9930 with 800.
                while (end < centroidsTemp.Count && Math.Abs(centroidsTemp[i].Position - centroidsTemp[end].Position) < 0.001)
                {
                    if (centroidsTemp[end].Intensity > maximalIntensity)
                    {
                        maximalIntensity = centroidsTemp[end].Intensity;
                        maximalIntensityPosition = centroidsTemp[end].Position;
                    }
                    adderIntensity += centroidsTemp[end].Intensity;
                    end++;
                }
                MassCentroid centroid = new MassCentroid(maximalIntensityPosition, adderIntensity);
                centroid.Charge = 1;
                result.Add(centroid);
            }
            result.Sort();
            return result;
        }

        //calculate the mass of the precursor just by looking at the MS1 area it was generated from

        private void RecalculatePrecursorMass(MassSpectrum spectrum)
        {
            // Errors anywhere in this method are reported and swallowed, leaving the spectrum
            // without the recalculated values.
            try
            {
                //get the precursor descriptor

                Int32 precursorId = spectrum.Precursor.Header.SpectrumID; //scan number of precursor
                Int16 precursorCharge = spectrum.Precursor.Charge;  //charge of precursor
                double oldSinglyChargedPrecursorMass = spectrum.Precursor.SinglyChargedMass.MassInU; //singly charged massInU
                // The first monoisotopic centroid's m/z is handed to the helper together with the
                // charge and the precursor scan ID. The helper must already have been pointed at
                // the right raw file by initializeMSFileReader.
                double oldPrecursorMz = spectrum.Precursor.MonoisotopicPeakCentroids[0].Position; //mz
                double precursorMzNow = -1;
                try
                {
                    precursorMzNow = PeakReconstruct.PeakReconstruct.compute3DPeakCentroidForPrecursor(oldPrecursorMz, precursorCharge, precursorId);
                }
                catch (Exception e)
                {
                    // The first two messages print the values from before the call, so
                    // precursorMzNow is still -1 here.
                    SendProcessingMessage("Recalculated precursor m/z for MS2 scan " + spectrum.Header.SpectrumID);
                    SendProcessingMessage("replacing " + oldPrecursorMz + " with " + precursorMzNow);
                    SendProcessingMessage("Problem occured while generating processing mesasges");
                    SendProcessingMessage(e.Message);
                    SendProcessingMessage(e.StackTrace);
                    SendProcessingMessage(e.TargetSite.Name);
                    SendProcessingMessage(e.HelpLink);
                    // Nothing was recalculated, so the precursor stays as it came.
                    return;
                }

                double protonMass = 1.007276;
                // Example: a recalculated m/z of 500.25 at charge 2 gives 1000.5 − 1.007276 =
                // 999.492724.
                double newSinglyChargedPrecursorMass = precursorMzNow * precursorCharge - ((precursorCharge - 1) * protonMass);


                // Both the monoisotopic and the measured monoisotopic centroid positions get the
                // new m/z, and a new MassValue replaces the singly charged mass. The ppm tolerance
                // and charge deconvolution read these values later.
                spectrum.Precursor.MonoisotopicPeakCentroids[0].Position = precursorMzNow;
                spectrum.Precursor.MeasuredMonoisotopicPeakCentroids[0].Position = precursorMzNow;
                spectrum.Precursor.SinglyChargedMass = new MassValue(newSinglyChargedPrecursorMass);
            }
            catch (Exception e)
            {
                SendProcessingMessage(e.Message);
                // The inner-exception chain is walked to its end, and each link is reported in
                // turn.
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    SendProcessingMessage("This happened inside");
                    SendProcessingMessage(inner.Message);
                    SendProcessingMessage(inner.StackTrace);
                    SendProcessingMessage(inner.TargetSite.Name);
                    SendProcessingMessage(inner.HelpLink);
                }

            }


        }

        /// <summary>
        /// Collects the cached spectrum descriptors and processes and forwards the spectra.
        /// </summary>
        protected override void ProcessSpectra()
        {
            // The cached descriptors are appended to m_spectrumDescriptors before the single
            // processing pass.
            m_spectrumDescriptors.AddRange(CachedSpectrumDescriptors);
            ProcessAndSendSpectra();
        }

        private void SendProcessingMessage(string message)
        {
            // Every processing message in this class goes through this one call, always with the
            // flag true.
            SendAndLogMessage(message, true);
        }

        private ReadOnlyCollection<SpectrumFile> GetSpectrumFiles()
        {
            // Input files of the current workflow, used to resolve spectrum file IDs to physical
            // paths for the MS1 reader.
            return ProcessingServices.CurrentWorkflow.GetWorkflow().GetWorkflowInputFiles();
        }

        private MassSpectrum doReadSpectrumFromCache(SpectrumDescriptor spectrumDescriptor)
        {
            return ProcessingServices.SpectrumProcessingService.ReadSpectrumFromCache(spectrumDescriptor);
        }

        //calculate the tolerance inside the input spectrum
        private void CalculateTolerance(MassSpectrum newSpectrum)
        {
            // The tolerance field is shared: it is overwritten per spectrum and read by the
            // deisotoping methods. mmu is divided by 1000 (25 mmu gives 0.025 Da), and ppm is
            // scaled by the precursor m/z, so 10 ppm at 800 gives 0.008. Any other unit leaves the
            // previous value in place.
            switch (this.IsotopeDistanceDeviationTolerance.Value.Unit)
            {
                case MassToleranceUnit.mmu:
                    tolerance = IsotopeDistanceDeviationTolerance.Value.Tolerance / 1000;
                    break;
                case MassToleranceUnit.Da:
                    tolerance = IsotopeDistanceDeviationTolerance.Value.Tolerance;
                    break;
                case MassToleranceUnit.ppm:
                    tolerance = (newSpectrum.Precursor.MonoisotopicPeakCentroids[0].Position / 1000000) * IsotopeDistanceDeviationTolerance.Value.Tolerance;
                    break;
            }
        }


        private void doForwardSpectrum(MassSpectrum SpecToForward)
        {
            ForwardSpectrum(SpecToForward);
        }

        /// <summary>
        /// Wraps a mass centroid together with its isotope relations for every charge state.
        /// Peaks are assumed to have an isotopic distribution.
        /// </summary>
        public class Peak
        {

            /// <summary>
            /// Every charge from 1 to maxCharge gets an entry: isotope number 0, no successor, and
            /// successor index −1, so lookups for those charges always succeed. A maxCharge of 0 or
            /// less leaves all three dictionaries empty.
            /// </summary>
            public Peak(MassCentroid centroid, Int16 maxCharge)
            {
                this.centroid = centroid;

                this.isotopeNr = new Dictionary<Int16, Int16>();
                this.nextIsotopePeak = new Dictionary<Int16, Peak>();
                this.nextIsotopePeakNumber = new Dictionary<Int16, int>();
                for (Int16 i = 1; i <= maxCharge; i++)
                {
                    this.isotopeNr.Add(i, 0);
                    this.nextIsotopePeak.Add(i, null);
                    this.nextIsotopePeakNumber.Add(i, -1);
                }
            }

            private MassCentroid centroid;

            public MassCentroid Centroid
            {
                get { return centroid; }
                set { centroid = value; }
            }
            /// <summary>
            /// Per charge, the distance from the chain head; 0 means a head or an unlinked peak.
            /// </summary>
            private Dictionary<Int16, short> isotopeNr;

            public Dictionary<Int16, short> IsotopeNr
            {
                get { return isotopeNr; }
                set { isotopeNr = value; }
            }
            /// <summary>
            /// Per charge, the next heavier peak one isotope spacing away, or null at the end of a
            /// chain.
            /// </summary>
            private Dictionary<Int16, Peak> nextIsotopePeak;

            public Dictionary<Int16, Peak> NextIsotopePeak
            {
                get { return nextIsotopePeak; }
                set { nextIsotopePeak = value; }
            }


            /// <summary>
            /// Per charge, a list index of that successor (−1 when there is none), used to look up
            /// per-peak scores during pattern scoring.
            /// </summary>
            private Dictionary<Int16, int> nextIsotopePeakNumber;

            public Dictionary<Int16, int> NextIsotopePeakNumber
            {
                get { return nextIsotopePeakNumber; }
                set { nextIsotopePeakNumber = value; }
            }


        }

        // A candidate monoisotopic peak with the heavier isotope peaks collected for one charge.
        // Peaks excludes the monoisotope itself, and Score is the averaged spacing deviation,
        // where lower means a better fit.
        private class IsotopePattern
        {
            private MassCentroid monoisotope;
            private Int16 charge = -1;
            private List<MassCentroid> peaks;
            private double score;

            public IsotopePattern(MassCentroid monoisotope, Int16 charge)
            {
                this.monoisotope = monoisotope;
                this.charge = charge;
                this.peaks = new List<MassCentroid>();
            }

            public MassCentroid Monoisotope
            {
                get { return monoisotope; }
                set { monoisotope = value; }
            }

            public List<MassCentroid> Peaks
            {
                get { return peaks; }
                set { peaks = value; }
            }

            public double Score
            {
                get { return score; }
                set { score = value; }
            }
            public Int16 Charge
            {
                get { return charge; }
                set { charge = value; }
            }

        }
    }


}

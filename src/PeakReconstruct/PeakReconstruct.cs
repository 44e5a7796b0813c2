using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using MathNet;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics;
using MSFileReaderLib;
   
namespace PeakReconstruct {
    /// <summary>
    /// All state is static, so only one raw file and one precursor computation are active at a
    /// time. Each call overwrites the fields the previous call left.
    /// </summary>
    public class PeakReconstruct {
        
        //holds MS1 range of acquisition
        private static int first = -1, last = -1;
        
        //holds all scan numbers with MS1 (non-MS1-centroid) scans
        private static List<int> ms1Scans = null;
        
        //holds the retention times for the MS1 scans
        private static Dictionary<int, double> ms1ScanRetentionTimes = null;
  
        //charge state of the current precursor
        private static short precursorCharge;

        //holds the amount of candidate 2d peaks
        public static int amountOf2DPeaks = 0;
        //using Thermo's MsFileReaderLib as interface to access the *.raw file directly
        private static MSFileReaderLib.IXRawfile5 msFileReader = new MSFileReaderLib.MSFileReader_XRawfile();

        //define the relation between m/z to Dalton
        private static readonly double neutron = 1.0033548;
        //1.007276
        private static readonly double proton = 1.007276;

        //DEBUG-flag
        public static bool DEBUG = false;

        //stores the original extracted 2d peak, used for determining the retention time (for signal determination)
        public static Peak2d originalPeak = null;
        //holds the isotope pattern for the origin peak
        private static List<Peak2d> originIsotopePattern;

        #region PARAMETERS FOR PEAK DETECTION
        //ppm-tolerance (symmetrical, e.g. 10 ppm window)
        private static double ppmTolerance = 5;

        //flag for using adaptive ppm-tolerance instead of fixed value
        private static bool adaptivePPMTolerance = false;

        //minimum of profile-points needed to be considered as 2d-peak
        private static int minimumProfilePoints = 5;

        //flag for detecting isotope patterns
        private static bool useIsotopePatterns = false;

        //flag for using 3d peaks
        private static bool use3dPeaks = true;
        //flag for detecting 3d splitPeaks
        private static bool detect3dSplitPeak = true;
        //stores the amount of 2d peaks used for linear regression -> detecting a down hill trend
        private static int pointsForRegression = 5;
        //stores the amount of 2d peaks used for identifying a shift in m/z
        private static int pointsForMassShiftDetection = 5;
        //stores the mass shift threshold
        private static double massShiftDetectionThreshold = 1.5;
        //stores the amount of scans that may be skipped
        private static int skipScans = 1;

        //stores the ppm-tolerance for isotope-pattern detection
        private static double isotopeDistanceTolerance = 0.005;

        //flag for calculating sophisticated isotope patterns
        private static bool useAveragineModellingForIsotopePatterns = true;

        //stores the isotope-threshold (for averagine-modelling)
        private static double averagineModellingTolerance = 0.5;
        #endregion
        
        //flag for acquiring peak parameters
        private static bool acquirePeakParameters = false;

        
        //variable for storing the slope calculated with linear regression
        private static bool currentSlopeNegative = false;
        private static bool reversedPeaks = false;
        /// <summary>
        /// Holds one ppm shift per accepted peak, in traversal order. It is reversed together with
        /// the peak list.
        /// </summary>
        private static List<Double> currentPeakMassShifts = null;
        private static Peak3d peak3D = null;
        private static List<double> currentPPMErrors = null;
        /// <summary>
        /// Set by is3DPeakPlausible on rejection and reset at the start of each check.
        /// </summary>
        private static bool isInsideToleranceRange = true;
        private static bool noLocalMinimum = true;
        private static bool noMassShift = true;

        private static bool inputMS2Scans = false;

        private static Dictionary<int, List<SpectrumPoint>> extractedMS1Spectra = new Dictionary<int, List<SpectrumPoint>>();
        
        /// <summary>
        /// Initialization routine for accessing Thermo raw files.
        /// </summary>
        /// <param name="filename"></param>
        public static void initializeMSFileReader(string filename) {
            // Closing first lets the shared static reader be reused for another file.
            msFileReader.Close();
            msFileReader.Open(filename);
            // The controller must be selected before scan numbers or spectra are read.
            msFileReader.SetCurrentController(0, 1);
            msFileReader.GetFirstSpectrumNumber(ref first);
            msFileReader.GetLastSpectrumNumber(ref last);
            // Runs last because it iterates over first to last.
            determineMS1Scans();
        }

        /// <summary>
        /// Sets parameters for peak detection.
        /// </summary>
        public static void setPeakPickingParameters(double _ppmTolerance, int _minimumProfilePoints, int _pointsForRegression, int _pointsForMassShiftDetection, 
                                                    double _massShiftDetectionThreshold, int _skipScans, bool _acquirePeakParameters)
        {
            ppmTolerance = _ppmTolerance;
            minimumProfilePoints = _minimumProfilePoints;
            pointsForRegression = _pointsForRegression;
            pointsForMassShiftDetection = _pointsForMassShiftDetection;
            massShiftDetectionThreshold = _massShiftDetectionThreshold;
            skipScans = _skipScans;
            acquirePeakParameters = _acquirePeakParameters;
        }

        /// <summary>
        /// Activate isotope pattern detection during peak reconstruction.
        /// </summary>
        public static void activateIsotopeDetection(double _isotopeDistanceTolerance, bool _useAveragineModellingForIsotopePatterns, 
                                                    double _averagineModellingTolerance)
        {
            useIsotopePatterns = true;
            isotopeDistanceTolerance = _isotopeDistanceTolerance;
            averagineModellingTolerance = _averagineModellingTolerance;
            useAveragineModellingForIsotopePatterns = _useAveragineModellingForIsotopePatterns;
        }

        /// <summary>
        /// Deactivates isotope pattern detection during peak reconstruction.
        /// </summary>
        public static void deActivateIsotopeDetection()
        {
            useIsotopePatterns = false;
        }

        /// <summary>
        /// Determines all scans which have an MS level set to 1.
        /// </summary>
        private static void determineMS1Scans() {
            ms1Scans = new List<int>();
            ms1ScanRetentionTimes = new Dictionary<int, double>();
            // Scans are visited in ascending order, which keeps ms1Scans sorted for the
            // BinarySearch in get3DPeak.
            for (int i = first; i <= last; ++i) {
                int msOrder = -10;
                msFileReader.GetMSOrderForScanNum(i, ref msOrder);
                if (msOrder == 1) {
                    ms1Scans.Add(i);
                    //get Retention time for MS1 scan
                    double time = -1;
                    msFileReader.RTFromScanNum(i, ref time);
                    ms1ScanRetentionTimes.Add(i, time);
                 }
                }
            }

        /// <summary>
        /// Calculates the 3d peak for the given pre/product with the help of the spectrum profile.
        /// </summary>
        /// <param name="precursorMZ">M/z value of the precursor</param>
        /// <param name="_precursorCharge"></param>
        /// <param name="scanNumber">scan number of the precursors MS/MS scan</param>
        /// <returns> m/z value for the 3d peak </returns>
        public static double compute3DPeakCentroidForPrecursor(double precursorMZ, short _precursorCharge, int scanNumber) {
            Peak3d result3dPeak = compute3DPeakForPrecursor(precursorMZ, _precursorCharge, scanNumber);
            double preCursor3dCentroid = precursorMZ;
            if (result3dPeak != null) {
                preCursor3dCentroid = calculate3DCentroidPosition(result3dPeak).Item1;
                // -1 is the empty-peak result of calculate3DCentroidPosition. In both that case
                // and the NaN case, the input m/z is returned unchanged.
                if (Double.IsNaN(preCursor3dCentroid) || preCursor3dCentroid == -1) {
                    preCursor3dCentroid = precursorMZ;
                }
                
            }
            return preCursor3dCentroid;
        }

        /// <summary>
        /// Calculates the 3d peak for the given pre/product with the help of the spectrum profile.
        /// </summary>
        /// <param name="precursorMZ">M/z value of the precursor</param>
        /// <param name="scanNumber">scan number of the precursors MS/MS scan</param>
        /// <returns></returns>
        public static Peak3d compute3DPeakForPrecursor(double precursorMZ, short _precursorCharge, int scanNumber) {
            int originScanNumber = scanNumber;
            //check if input is a MS2 scan, compute pseudo MS1 scan
            
                if (inputMS2Scans) {
                    // MS2 input is mapped to the closest preceding MS1 scan, from which the
                    // profile is read.
                    originScanNumber = getMS1Scan(scanNumber);
                }
            
            // The count is reset per precursor, since the fields are static.
            amountOf2DPeaks = 0;
            List<SpectrumPoint> originProfilePoints = getSpectrumProfilePoints(originScanNumber, precursorMZ);

            // Set before the isotope collectors run, since they divide by it.
            precursorCharge = _precursorCharge;

            List<SpectrumPoint> result = new List<SpectrumPoint>(); //only used for non-centroid-list input
            // An empty window also protects the index search, which needs a non-empty list.
            if (originProfilePoints.Count == 0) { //precursor mz not found in spectrum
                return null;
            }
            else { //retrieved origin scan for peak reconstruction
                result = collectProfilePointsFromCentroid(originProfilePoints, precursorMZ);
                if (result.Count == 0) {//no peak found
                    return null;
                }
                else { //peak found in origin scan
                    double originPeakMass = Peak2d.calculateCentroid_MaxQuantCentralThree(result);
                    //calculate lower/upper mass boundaries for detecting next 2d-peak within the 3d-peak
                    double lowerMassBoundary = getLowerMassValueForPPM(originPeakMass, ppmTolerance);
                    // These bounds come from the origin centroid and stay fixed for the whole
                    // traversal when locating the peak in each scan. is3DPeakPlausible instead
                    // builds its window around the last accepted peak, so its tolerance chains
                    // from scan to scan.
                    double upperMassBoundary = getUpperMassValueForPPM(originPeakMass, ppmTolerance);
                    //detect isotope pattern

                    //store origin isotope pattern
                    if (useAveragineModellingForIsotopePatterns) {
                        //detection of isotopes via averagine-model
                        originIsotopePattern = collectIsotopePatternAveragineModelling(originProfilePoints, originPeakMass);
                    }
                    else {
                        //simple isotope detection via m/z range
                        originIsotopePattern = collectIsotopePatternSimple(originProfilePoints, originPeakMass);
                    }

                    //collect 3d peak through several scans (and during traversal isotope patterns, if selected)
                    peak3D = get3DPeak(result, originScanNumber, lowerMassBoundary, upperMassBoundary);
                    return peak3D;
                }
            }
        }
        /// <summary>
        /// Retrieves a spectrum with the help of the preallocated msFileReader.
        /// </summary>
        /// <param name="scanNum">ScanNumber</param>
        /// <returns>List with SpectrumPoints, containing m/z values and the correspondent intensities</returns>
        public static List<SpectrumPoint> getSpectrumProfilePoints(int scanNum, double centroid) {
            object massList = null;
            object peakFlags = null;
            int arrayLength = 0;
            double centroidPeakWidth = 0;


            //if centroid = -1 : get the whole spectrum, otherwise gather only part of the spectrum defined by the centroid m/z value (e.g. used for precursors)
            if (centroid == -1) {
                // A centroid of -1 is the sentinel for reading the whole spectrum.
                msFileReader.GetMassListFromScanNum(ref scanNum, null, 0, 0, 0, 0, ref centroidPeakWidth, ref massList, ref peakFlags, ref arrayLength);
            }
            else {
                // Only a window around the centroid is read, extending 2 below and 5 above, so the
                // isotope peaks above the precursor are included. For centroid 500.27 the range
                // string is "498-505" after rounding.
                string massRange = Math.Round(centroid - 2).ToString() + "-" + Math.Round(centroid + 5).ToString();
                msFileReader.GetMassListRangeFromScanNum(ref scanNum, null, 0, 0, 0, 0, ref centroidPeakWidth, ref massList, ref peakFlags, massRange, ref arrayLength); 
            }
            double[,] massArray = (double[,])massList;
                
            
            // The mass list has two rows: row 0 holds m/z and row 1 holds intensity, so Length/2
            // is the point count. The loop uses arrayLength as reported by the reader.
            List<SpectrumPoint> profilePoints = new List<SpectrumPoint>(massArray.Length/2);
            for (int i = 0; i < arrayLength; i++) {
                profilePoints.Add(new SpectrumPoint(massArray[0, i], massArray[1, i]));
            }
           
            return profilePoints;
        }

        /// <summary>
        /// Collects all profile points of the 2d peak around the given m/z value.
        /// </summary>
        /// <param name="profilePoints"></param>
        /// <param name="centroidMZ"></param>
        /// <returns></returns>
        public static List<SpectrumPoint> collectProfilePointsFromCentroid(List<SpectrumPoint> profilePoints, double centroidMZ) {
            List<SpectrumPoint> result = new List<SpectrumPoint>();
            //find spectrum index according to given m/z value (original centroid value)
            int innerIndex = findIndexByMZ(profilePoints, centroidMZ);
            //check if m/z is within the selected spectrum
            if (innerIndex == -1) {
                return result;
            }

            //go in the negative m/z spectrum part
            int index = innerIndex;
            bool derivativeChangeDetected = false;
            // Walks to lower m/z until a zero-intensity point is reached or the intensity rises
            // again after falling. For intensities 5, 3, 8, 10 read leftward from the seed at 10:
            // 10, 8 and the valley point 3 are kept, and the walk stops before 5. Indexing past
            // either end of the list throws; the isotope collectors catch that exception and stop.
            while (profilePoints[index].Intensity > 0) { //unless end of 2d-peak is detected
                result.Add(new SpectrumPoint(profilePoints[index]));
                --index;
                //check for change of the derivative
                //current intensity smaller than its predecessor
                if ((profilePoints[index+1].Intensity - profilePoints[index].Intensity) > 0) {
                    derivativeChangeDetected = true;
                }
                else {//current intensity greater than its predecessor
                    if (derivativeChangeDetected) {
                        break;
                    }
                }
            }
            
            //go in the positive m/z spectrum part
            index= innerIndex + 1;
            // The flag is re-initialised from the first step to the right so the left walk's state
            // does not carry over. If the seed is already on a falling edge, a following rise ends
            // the peak at once.
            if ((profilePoints[index - 1].Intensity - profilePoints[index].Intensity) > 0) {
                derivativeChangeDetected = true;
            }
            else {
                derivativeChangeDetected = false;
            }
            
            while (profilePoints[index].Intensity > 0) { //unless end of 2d-peak is detected
                result.Add(new SpectrumPoint(profilePoints[index]));
                ++index;
                //check for change of the derivative
                //current intensity smaller than its predecessor
                if ((profilePoints[index - 1].Intensity - profilePoints[index].Intensity) > 0) {
                    derivativeChangeDetected = true;
                }
                else {//current intensity greater than its predecessor
                    if (derivativeChangeDetected) {
                        break;
                    }
                }
            }

            // Points were gathered outward from the seed in both directions. Sorting with
            // SpectrumPoint's own comparison, the same one the BinarySearch lookups use, restores
            // a single ascending order.
            result.Sort();
                return result;
            }
        /// <summary>
        /// Sets up a detector for constructing the 3d similar peak.
        /// </summary>
        /// <param name="originProfilePoints">"seed" spectrum point</param>
        /// <param name="originScanNumber">scan Number of original spectrum where the seed point resides</param>
        /// <returns></returns>
        public static Peak3d get3DPeak(List<SpectrumPoint> originProfilePoints, int originScanNumber, double lowerMassBoundary, double upperMassBoundary) {
            List<SpectrumPoint> profilePoints = new List<SpectrumPoint>();
            List<Peak2d> result = new List<Peak2d>();
            
            currentPPMErrors = new List<double>();

            currentPeakMassShifts = new List<double>();

            // ms1ScanRetentionTimes must hold the origin scan; otherwise the dictionary lookup
            // throws.
            result.Add(new Peak2d(originProfilePoints, ms1ScanRetentionTimes[originScanNumber], true, true, false));
            // The origin peak is the fallback result in calculate3DCentroidPosition.
            originalPeak = result[0];

            if (useIsotopePatterns) {
                if (useAveragineModellingForIsotopePatterns) {
                    //detection of isotopes via averagine-model
                    result[0].IsotopeSpectrumPoints = collectIsotopePatternAveragineModelling(getSpectrumProfilePoints(originScanNumber, result[0].Position), result[0].Position);
                }
                else {
                    //simple isotope detection via m/z range
                    result[0].IsotopeSpectrumPoints = collectIsotopePatternSimple(getSpectrumProfilePoints(originScanNumber, result[0].Position), result[0].Position);
                }
            }
            
            // Without 3d peaks, only the origin 2d peak is returned.
            if (!use3dPeaks) { //return only the first found 2d peak
                return new Peak3d(result, false);
            }
            
            // originScanNumber must be listed in ms1Scans, which is ascending. If it is not,
            // BinarySearch returns a negative value.
            int originScanNumberIndex = ms1Scans.BinarySearch(originScanNumber);
            int resultIndex = originScanNumberIndex;
            bool detectorTraverseUp = true;
            int amountOfSkippedScans = 0;
            
            reversedPeaks = false;

            // The walk goes to earlier scans first, then returns to the origin and goes to later
            // scans. It ends at the last MS1 scan or on a miss. If the origin is the last MS1
            // scan, only the origin peak is kept.
            while (resultIndex < (ms1Scans.Count - 1)) {
                if (detectorTraverseUp && resultIndex > 0) { //traversal upwards: decrease of scan number
                    --resultIndex;
                }
                else { //traversal downwards: increase of scan number
                    // The upward walk reached the first MS1 scan, so the walk switches direction
                    // exactly as it does after a miss.
                    if (resultIndex == 0) { //no space left on the left, change to down-going detector
                        detectorTraverseUp = false;
                        resultIndex = originScanNumberIndex;
                        amountOfSkippedScans = 0;
                        // During the upward walk, peaks are appended in descending scan order with
                        // the origin first. Reversing puts the list in ascending scan order with
                        // the origin last. The downward walk then appends later scans after it,
                        // and the plausibility checks, which compare against the last element,
                        // again start from the origin.
                        result.Reverse();
                        currentPeakMassShifts.Reverse();
                        // This tells is3DPeakPlausible to re-derive the intensity trend from the
                        // reordered tail. The slope sign kept from the upward walk was measured in
                        // the opposite direction.
                        reversedPeaks = true;
                    }
                    ++resultIndex;
                }

                //get profile points for current scan
                profilePoints = getSpectrumProfilePoints(ms1Scans[resultIndex], result[0].Position);

                //look up if current spectrum contains seed spectrum point
                int innerIndex = -1;
                if (profilePoints.Count > 0) {
                    innerIndex = findIndexInMZInterval(profilePoints, lowerMassBoundary, upperMassBoundary);
                }
                // An exact BinarySearch hit is returned even at zero intensity, so intensity is
                // tested here as well.
                if (innerIndex == -1 || profilePoints[innerIndex].Intensity <= 0) { //mz not found
                    // amountOfSkippedScans is reset only when the direction changes, not after a
                    // successful scan. skipScans therefore limits the total misses per direction,
                    // not consecutive misses.
                    if (skipScans > amountOfSkippedScans) { //skip a few scans (due to unstable ion signal for example)
                        ++amountOfSkippedScans;
                    }
                    else { //check if we already traversed the whole mass spectrum in one direction, here only 1 direction
                        if (detectorTraverseUp) { //we are in up direction
                            resultIndex = originScanNumberIndex;
                            detectorTraverseUp = false;// change traversal direction
                            amountOfSkippedScans = 0;
                            result.Reverse();
                            currentPeakMassShifts.Reverse();
                            reversedPeaks = true;
                        }
                        else {//no further 2d peak could be found
                            break;
                        }
                    }
                }
                else { //found 2d peak with maximum intensity
                    //retrieve all spectrum points of found 2d peak
                    List<SpectrumPoint> tempProfilePoints = collectProfilePointsFromCentroid(profilePoints, profilePoints[innerIndex].Position);
                    // Scans whose peak has fewer points than minimumProfilePoints count as misses.
                    if (tempProfilePoints.Count >= minimumProfilePoints) {
                        
                        //build new 2d peak
                        Peak2d newPeakForIncorporation = new Peak2d(tempProfilePoints, ms1ScanRetentionTimes[ms1Scans[resultIndex]], true, true, false);

                        if (detect3dSplitPeak) {
                            if (is3DPeakPlausible(result, newPeakForIncorporation)) { //plausibility check is executed
                                //detection of isotope patterns
                                if (useIsotopePatterns) {
                                    if (useAveragineModellingForIsotopePatterns) {
                                        //detection of isotopes via averagine-model
                                        newPeakForIncorporation.IsotopeSpectrumPoints = collectIsotopePatternAveragineModelling(profilePoints, newPeakForIncorporation.Position);
                                    }
                                    else {
                                        //simple isotope detection via m/z range
                                        newPeakForIncorporation.IsotopeSpectrumPoints = collectIsotopePatternSimple(profilePoints, newPeakForIncorporation.Position);
                                    }
                                    result.Add(newPeakForIncorporation);
                                    // ppm errors are recorded only for adaptive tolerance. They
                                    // are read by is3DPeakPlausible once more than three exist.
                                    if ((result.Count > 1) && ( adaptivePPMTolerance)) {
                                        currentPPMErrors.Add(Math.Abs(getDifferenceInPPM(result[result.Count - 2].Position, result[result.Count - 1].Position)));
                                    }
                                }
                                else {
                                    result.Add(newPeakForIncorporation);
                                    if ((result.Count > 1) && (adaptivePPMTolerance)) {
                                        currentPPMErrors.Add(Math.Abs(getDifferenceInPPM(result[result.Count - 2].Position, result[result.Count - 1].Position)));
                                    }
                                }

                            }
                            else {
                                if (skipScans > amountOfSkippedScans) { //skip a few scans (due to unstable ion signal for example)
                                    ++amountOfSkippedScans;
                                }
                                else { //check if we already traversed the whole mass spectrum in one direction, here only 1 direction
                                    if (detectorTraverseUp) { //we are in up direction
                                        // A mass-shift rejection removes the last
                                        // pointsForMassShiftDetection-1 peaks, which is 4 with the
                                        // default. Those peaks fed the average that crossed the
                                        // threshold. The flag can only be false once that many
                                        // shifts were stored, each from an accepted peak, so the
                                        // origin peak is never removed.
                                        if (!noMassShift) {
                                            //clean up the last 4 peaks from the 3d peak, with their mass shifts and ppm errors
                                            for(int k =0; k < pointsForMassShiftDetection-1; ++k) {
                                                result.RemoveAt(result.Count - 1);
                                                currentPeakMassShifts.RemoveAt(currentPeakMassShifts.Count - 1);
                                                if (adaptivePPMTolerance)
                                                    currentPPMErrors.RemoveAt(currentPPMErrors.Count - 1);
                                            }
                                        }
                                        resultIndex = originScanNumberIndex;
                                        detectorTraverseUp = false;// change traversal direction
                                        amountOfSkippedScans = 0;
                                        result.Reverse();
                                        currentPeakMassShifts.Reverse();
                                        reversedPeaks = true;
                                    }
                                    else {//no further 2d peak could be found
                                        break;
                                    }
                                }
                            }
                        }
                        else {
                            //detection of isotope patterns
                            if (useIsotopePatterns) {
                                if (useAveragineModellingForIsotopePatterns) {
                                    //detection of isotopes via averagine-model
                                    newPeakForIncorporation.IsotopeSpectrumPoints = collectIsotopePatternAveragineModelling(profilePoints, newPeakForIncorporation.Position);
                                }
                                else {
                                    //simple isotope detection via m/z range
                                    newPeakForIncorporation.IsotopeSpectrumPoints = collectIsotopePatternSimple(profilePoints, newPeakForIncorporation.Position);
                                }
                                result.Add(newPeakForIncorporation);
                                if ((result.Count > 1) && ( adaptivePPMTolerance)) {
                                    currentPPMErrors.Add(Math.Abs(getDifferenceInPPM(result[result.Count - 2].Position, result[result.Count - 1].Position)));
                                }
                            }
                            else {
                                result.Add(newPeakForIncorporation);
                                if ((result.Count > 1) && (adaptivePPMTolerance)) {
                                    currentPPMErrors.Add(Math.Abs(getDifferenceInPPM(result[result.Count - 2].Position, result[result.Count - 1].Position)));
                                }
                            }
                        }

                    }
                    else { //skip scan since not enough profile points detected
                        if (skipScans > amountOfSkippedScans) {
                            ++amountOfSkippedScans;
                        }
                        else {
                            if (detectorTraverseUp) {
                                resultIndex = originScanNumberIndex;
                                detectorTraverseUp = false;
                                amountOfSkippedScans = 0;
                                result.Reverse();
                                currentPeakMassShifts.Reverse();
                                reversedPeaks = true;
                            }
                            else {
                                break;
                            }
                        }
                    }
                }
            }

            return new Peak3d(result, acquirePeakParameters);
        }

        /// <summary>
        /// Evaluates if an additional peak may be plausible for the 3d peak.
        /// Evaluates ppm-boundaries, negative slope in local subset of 2d peaks and 
        /// checks consistency of m/z distances among 2d peaks.
        /// </summary>
        /// <param name="peak3d"></param>
        /// <param name="peak2dToAdd"></param>
        /// <returns></returns>
        public static bool is3DPeakPlausible(List<Peak2d> peak3d, Peak2d peak2dToAdd) {
            // These flags are read after a rejection. get3DPeak uses noMassShift to decide whether
            // to trim the peaks that built the shift.
            isInsideToleranceRange = true;
            noLocalMinimum = true;
            noMassShift = true;

            //EVALUATION-START
            double lowerMassBoundary = -1, upperMassBoundary = -1;

            if (adaptivePPMTolerance && (currentPPMErrors.Count > 3)) {
                double avgCurrentPPMError = 0;
                //we do not take the relative error since an average is already soft enough
                for (int i = 0; i < currentPPMErrors.Count; i++) {
                    avgCurrentPPMError += currentPPMErrors[i];
                }
                avgCurrentPPMError = avgCurrentPPMError / currentPPMErrors.Count;

                // The adaptive window is twice the averaged ppm error, centred on the last
                // accepted peak.
                lowerMassBoundary = getLowerMassValueForPPM(peak3d[peak3d.Count - 1].Position, avgCurrentPPMError * 2);
                upperMassBoundary = getUpperMassValueForPPM(peak3d[peak3d.Count - 1].Position, avgCurrentPPMError * 2);
            }
            else {
                //get boundaries for default ppm-tolerance
                lowerMassBoundary = getLowerMassValueForPPM(peak3d[peak3d.Count - 1].Position, ppmTolerance);
                // With 5 ppm around 500, the window is 499.9975 to 500.0025, centred on the last
                // accepted peak.
                upperMassBoundary = getUpperMassValueForPPM(peak3d[peak3d.Count - 1].Position, ppmTolerance);
            }
            
            //ppm-tolerance check
            if (peak2dToAdd.Position < lowerMassBoundary || peak2dToAdd.Position > upperMassBoundary) {
                isInsideToleranceRange = false;
                return false;
            }

            //mass shift check
            //calc current mass shift
            double currentMassDetection = getDifferenceInPPM(peak3d[peak3d.Count - 1].Position, peak2dToAdd.Position);
            // Each shift is taken from the earlier scan to the later one, so that the shifts of
            // both walk directions keep one sign for the same drift.
            if (peak2dToAdd.RetentionTime < peak3d[peak3d.Count - 1].RetentionTime)
                currentMassDetection = -currentMassDetection;
            // The average covers pointsForMassShiftDetection values: the last
            // pointsForMassShiftDetection-1 stored shifts plus the current one. With the defaults
            // of 5 and 1.5 ppm, four stored shifts and the candidate's shift are summed and
            // divided by 5, so a summed signed drift beyond 7.5 ppm rejects. A steady drift in one
            // direction adds up, while alternating jitter cancels out.
            if (currentPeakMassShifts.Count >= pointsForMassShiftDetection - 1) {
                double avgMassShift = 0;
                for (int i = 0; i < pointsForMassShiftDetection-1; i++) {
                    avgMassShift = avgMassShift + currentPeakMassShifts[currentPeakMassShifts.Count - 1 - i];
                }
                avgMassShift = avgMassShift + currentMassDetection;
                avgMassShift = avgMassShift / pointsForMassShiftDetection;

                //check if current ppm difference is within massShiftDetectionThreshold
                if (Math.Abs(avgMassShift) > massShiftDetectionThreshold) {
                    noMassShift = false;
                    return false;
                }
            }
            
            //local minimum detection
            //check if there are at least 5 previous peaks for consideration
            if (peak3d.Count >= pointsForRegression - 1) {
                double slope = 0;
                double offset = 0;
                
                //we reversed the order of existing points from curPeakMassShifts
                if (reversedPeaks && peak3d.Count >= pointsForRegression) {
                    List<Peak2d> collection = new List<Peak2d>();
                    Vector computeX1 = new Vector(pointsForRegression);
                    Vector computeY1 = new Vector(pointsForRegression);

                    for (int k = 0; k < pointsForRegression; ++k) {
                        collection.Add(peak3d[peak3d.Count - (pointsForRegression - k)]);
                        computeX1[k] = k;
                        computeY1[k] = peak3d[peak3d.Count - (pointsForRegression - k)].TotalIntensity;
                    }

                    //compute slope
                    try {
                        //compute slope
                        Utils.PolynomialRegression(computeX1, computeY1, 1);
                        slope = Utils.Coefficients[1];
                    }
                    catch (InvalidOperationException ex) {
                        Utils.LeastSquaresFitLinear(collection, pointsForRegression, ref slope, ref offset);
                    }

                    //detect trend and convert to boolean
                    currentSlopeNegative = slope < 0;
                    reversedPeaks = false;
                }

                //init needed data structure
                List<Peak2d> collection2 = new List<Peak2d>();
                Vector computeX = new Vector(pointsForRegression);
                Vector computeY = new Vector(pointsForRegression);
                //insert values from peak3d + peak3d2Add (proof of concept)
                for (int k = 1; k < pointsForRegression; ++k) {
                    collection2.Add(peak3d[peak3d.Count - (pointsForRegression - k)]);
                    computeX[k - 1] = k - 1;
                    computeY[k - 1] = peak3d[peak3d.Count - (pointsForRegression - k)].TotalIntensity;
                }
                collection2.Add(peak2dToAdd);
                computeX[pointsForRegression - 1] = pointsForRegression - 1;
                computeY[pointsForRegression - 1] = peak2dToAdd.TotalIntensity;

                //compute slope
                try {
                    //compute slope
                    Utils.PolynomialRegression(computeX, computeY, 1);
                    slope = Utils.Coefficients[1];
                }
                catch (InvalidOperationException ex) {
                    Utils.LeastSquaresFitLinear(collection2, pointsForRegression, ref slope, ref offset);
                }

                //Note: check if there are at least 5 previous peaks for consideration
                if (peak3d.Count > pointsForRegression - 1) {
                    //check for negative local slope maximum
                    //for tailing problem (may happen on orbitrap Elite.os)
                    if (currentSlopeNegative && slope > 0) {
                        noLocalMinimum = false;
                        return false;
                    }
                    else {
                        currentSlopeNegative = slope < 0;
                    }
                }
                else {
                    currentSlopeNegative = slope < 0;
                }
            }
            
            //verification of previously computed boundaries
            if (!isInsideToleranceRange || !noLocalMinimum || !noMassShift) {
                Console.WriteLine("found a 3d splitPeak");
                return false;
            }

            //gather mass shift
            currentPeakMassShifts.Add(currentMassDetection);

            return true;
        }

        /// <summary>
        /// Calculates position for 2d peaks with the help of a simple algorithm
        /// </summary>
        /// <param name="peak3d"></param>
        /// <returns></returns>
        public static Tuple<double, double> calculate3DCentroidPosition(Peak3d peak3d) {
            List<Peak2d> collection = peak3d.Peaks2d; //shortcut for the collection of (4m/z) peaks
            // An empty collection returns (-1, -1) as a sentinel.
            if (collection.Count == 0) {
                return Tuple.Create<double, double>(-1, -1);
            }
            else {
                // A single peak returns the origin peak from the latest get3DPeak call, not
                // collection[0].
                if (collection.Count == 1) {
                    return Tuple.Create<double, double>(originalPeak.Position, originalPeak.TotalIntensity);
                }
                double numerator = 0, denominator = 0;

                //construct weighted 2d average peaks
                List<Peak2d> weightedMovingAverage = new List<Peak2d>();
                //build weighted moving average over neighbouring 2d peaks
                //skip first two and last three 2d peaks
                for (int i = 2; i < collection.Count - 3; ++i) {
                    double weight = 0;
                    double tempMass = 0;
                    double tempIntensity = 0;
                    double tempTime = 0;
                    for (int k = i - 2; k < i + 3; ++k) {
                        weight = weight + collection[k].TotalIntensity;
                        tempMass = tempMass + (collection[k].Position * collection[k].TotalIntensity);
                        tempIntensity = tempIntensity + collection[k].TotalIntensity;
                        tempTime = tempTime + collection[k].RetentionTime;
                    }
                    weightedMovingAverage.Add(new Peak2d(null, tempTime/5, tempIntensity/5, tempMass / weight));
                }

                //determine flatness of peak via ppm error
                //if there are some jumps in the mass => don't take into account 2d peak computed centroid
                if (weightedMovingAverage.Count > 1) {
                    List<Double> movingPPMError = new List<double>();
                    // Each entry is the ppm spread between the lowest and highest of five
                    // consecutive averaged positions. This needs at least six averaged entries,
                    // which means 11 or more 2d peaks.
                    for (int i = 2; i < weightedMovingAverage.Count -3; ++i) {
                        double tempMinMass = Double.MaxValue;
                        double tempMaxMass = Double.MinValue;
                        for (int k = i-2; k < i+3; ++k) {
                            if (weightedMovingAverage[k].Position > tempMaxMass) {
                                tempMaxMass = weightedMovingAverage[k].Position;
                            }
                            if (weightedMovingAverage[k].Position < tempMinMass) {
                                tempMinMass = weightedMovingAverage[k].Position;
                            }
                        }
                        // getDifferenceInPPM(min, max) is negative or zero, hence Abs.
                        movingPPMError.Add(Math.Abs(getDifferenceInPPM(tempMinMass, tempMaxMass)));
                    }

                    //traverse through peak2d collection and compute the changes iteratively
                    if (movingPPMError.Count > 3) { //first and last element are skipped, since their behavior is often a bit drifty
                        // The first and last spreads are left out of the jump test.
                        for (int i = 1; i < movingPPMError.Count - 1; ++i) {
                            //check for maximum ppm deviation (mass jumps in the middle of single 2d peaks)
                            if (movingPPMError[i] >= 4.0 && detect3dSplitPeak) { //greater or equal than 4 ppm deviation?
                                //extreme jumps => INVALID 3DPEAK => maximum error occurs => return intensity (fallback to original 2d-peak)
                                return Tuple.Create<double, double>(originalPeak.Position, originalPeak.TotalIntensity);
                            }
                        }
                    }
                }


                //compute intensity-weighted centroid over whole 2d-peak collection
                numerator = 0;
                // Isotope points are already shifted back onto the monoisotopic m/z by the
                // collectors, so they pull toward the same centroid instead of toward higher m/z.
                // Every 2d peak needs a non-null IsotopeSpectrumPoints while useIsotopePatterns is
                // set.
                for (int i = 0; i < collection .Count; ++i) {
                    denominator = denominator + collection[i].TotalIntensity;
                    numerator = numerator + (collection[i].TotalIntensity * collection[i].Position);

                    //isotopeDistribution
                    if (useIsotopePatterns) {
                        for (int j = 0; j < collection[i].IsotopeSpectrumPoints.Count; ++j) {
                            numerator = numerator + (collection[i].IsotopeSpectrumPoints[j].TotalIntensity * collection[i].IsotopeSpectrumPoints[j].Position);
                            denominator = denominator + (collection[i].IsotopeSpectrumPoints[j].TotalIntensity);
                        }
                    }
                }
                
                //DEBUG OUTPUT
                if (DEBUG) {
                    TextWriter tw = new StreamWriter("3dPeak.txt");
                    TextWriter tw2 = new StreamWriter("originalPeak.txt");
                    TextWriter tw3 = new StreamWriter("2dCentroids.txt");

                    tw.WriteLine("time\tposition\tintensity");
                    tw2.WriteLine("time\tposition\tintensity");
                    tw3.WriteLine("time\tposition\tintensity");
                    
                    for (int i = 0; i < collection.Count; ++i) {
                        bool isOriginal = false;
                        if (collection[i] == originalPeak) {
                            isOriginal = true;
                        }
                        for (int j = 0; j < collection[i].SpectrumPoints.Count; ++j) {
                            if (isOriginal) {
                                tw2.WriteLine(collection[i].RetentionTime + "\t" + collection[i].SpectrumPoints[j].Position + "\t" + collection[i].SpectrumPoints[j].Intensity);
                            }
                            else {
                                tw.WriteLine(collection[i].RetentionTime + "\t" + collection[i].SpectrumPoints[j].Position + "\t" + collection[i].SpectrumPoints[j].Intensity);
                            }

                        }
                        tw3.WriteLine(collection[i].RetentionTime + "\t" + collection[i].Position + "\t" + collection[i].ApexIntensity);
                    }
                    tw.Close();
                    tw2.Close();
                    tw3.Close();
                }

                // If all intensities are zero this gives NaN, which
                // compute3DPeakCentroidForPrecursor replaces with the input m/z. Item2 is the
                // summed intensity, including isotopes.
                return Tuple.Create(numerator / denominator, denominator);

            }
        }

        /// <summary>
        /// Calculates ppm value for the difference of two masses.
        /// </summary>
        /// <param name="mass1"></param>
        /// <param name="mass2"></param>
        /// <returns></returns>
        public static double getDifferenceInPPM(double mass1, double mass2) {
            // The difference is relative to mass2. 500.0025 against 500.0 gives 5 ppm.
            return ((mass1 - mass2) / mass2) * 1000000;
        }

        /// <summary>
        /// Calculates the lower mass boundary for the mass with a given ppm-tolerance (+-).
        /// </summary>
        /// <param name="mass"></param>
        /// <param name="ppm"></param>
        /// <returns></returns>
        public static double getLowerMassValueForPPM(double mass, double ppm) {
            return mass - ((ppm/1000000) * mass);
        }

        /// <summary>
        /// Calculates the upper mass boundary for the mass with a given ppm-tolerance (+-).
        /// </summary>
        /// <param name="mass"></param>
        /// <param name="ppm"></param>
        /// <returns></returns>
        public static double getUpperMassValueForPPM(double mass, double ppm) {
            return mass + ((ppm/1000000) * mass);
        }
           
        /// <summary>
        /// Retrieves surrounding isotope distribution for first found isotope - pattern.
        /// </summary>
        /// <param name="profilePoints"></param>
        /// <param name="monoisotopeCentroid"></param>
        /// <returns></returns>
        public static List<Peak2d> collectIsotopePatternSimple(List<SpectrumPoint> profilePoints, double monoisotopeCentroid) {
            double currentIsotopeStep = monoisotopeCentroid;
            List<Peak2d> list = new List<Peak2d>();
            //first isotope already captured
            collectProfilePointsFromCentroid(profilePoints, monoisotopeCentroid);
            short linearCounter = 1;
            // There is no count limit: the walk stops at the first missing or too-small isotope,
            // bounded in practice by the m/z range that was fetched.
            while (true) {
                currentIsotopeStep = currentIsotopeStep + (neutron / precursorCharge);
                // isotopeDistanceTolerance is an absolute m/z window. With 0.005, the search spans
                // step-0.005 to step+0.005.
                if (findIndexInMZInterval(profilePoints, currentIsotopeStep - isotopeDistanceTolerance, currentIsotopeStep + isotopeDistanceTolerance) == -1) {
                    break;
                }
                else {
                    List<SpectrumPoint> pointCollection;
                    try {
                        pointCollection = collectProfilePointsFromCentroid(profilePoints, currentIsotopeStep);
                    }
                    catch (Exception ex) {
                        break;
                    }
                    if (pointCollection.Count < minimumProfilePoints) {
                        break;
                    }
                    else {
                        list.Add(new Peak2d(pointCollection, -1, true, true, false));
                        ++linearCounter;
                    }
                }
            }
            //Correction of distance between isotope and monoisotopic
            for (int j = 0; j < list.Count; ++j) {
                foreach (SpectrumPoint item in list[j].SpectrumPoints) {
                    item.Position = item.Position - (((neutron/precursorCharge) * (j+1)));
                }
                list[j].recomputePosition();
            }
            return list;
        }
              
        /// <summary>
        /// Retrieves the isotope distribution following the monoisotopic peak and accepts it only if it matches the averagine model.
        /// </summary>
        /// <param name="profilePoints"></param>
        /// <param name="monoisotopeCentroid"></param>
        /// <returns></returns>
        public static List<Peak2d> collectIsotopePatternAveragineModelling(List<SpectrumPoint> profilePoints, double monoisotopeCentroid) {
            double currentIsotopeStep = monoisotopeCentroid;
            //counter for isotope distribution (at most 4 isotopes according to Ledford et al.)

            double[] isotopes = new double[4] { 0, 0, 0, 0 };
            double[] modelledFractions = new double[4];
            List<Peak2d> peakCollection = new List<Peak2d>();

            //catch precursor inside isotope list (first picked isotope)
            List<SpectrumPoint> pointCollection = collectProfilePointsFromCentroid(profilePoints, monoisotopeCentroid);
            //anchor peak from where we start incrementing mass (aka 1st isotope)
            isotopes[0] = Peak2d.computeTotalIntensity(pointCollection);

            //iterate through next 3 possible isotopes
            short linearCounter = 1;
            // The loop stops at linearCounter 4, which gives at most three isotopes after the
            // anchor in isotopes[0]. It stops earlier at the first step with no match.
            do {
                //Dalton
                currentIsotopeStep = currentIsotopeStep + (neutron / precursorCharge);

                if (findIndexInMZInterval(profilePoints, currentIsotopeStep - isotopeDistanceTolerance, currentIsotopeStep + isotopeDistanceTolerance) == -1) {
                    break;
                }
                else {
                    List<SpectrumPoint> tempPointCollection = null;
                    try {
                        tempPointCollection = collectProfilePointsFromCentroid(profilePoints, currentIsotopeStep);
                    }
                    catch (Exception ex) {
                        break;
                    }
                    if (tempPointCollection.Count < minimumProfilePoints) {
                        break;
                    }
                    Peak2d newIsotope = new Peak2d(tempPointCollection, -1, true, true, false);
                    peakCollection.Add(newIsotope);
                    isotopes[linearCounter] = Peak2d.computeTotalIntensity(tempPointCollection);
                    ++linearCounter;
                }
            }
            while (linearCounter < 4);

            //compute simple statistics

            //total values
            double isotopeSum = 0;
            //init
            for (int i = 0; i < isotopes.Length; ++i) {
                // If no points were collected at all, the sum is zero. The resulting NaN fractions
                // fail the > 0 tests below and score 0, which rejects the pattern.
                isotopeSum = isotopeSum + isotopes[i];
            }

            //compute fractions

            //init
            double[] isotopeFractions = new double[4];
            //compute
            for (int i = 0; i < isotopes.Length; ++i) {
                isotopeFractions[i] = isotopes[i] / isotopeSum;
            }

            //compute averagine model

            //compute average composition (CHNOS: 4.9384, 7.7583, 1.3577, 1.4773, 0.0417)
            // Converts m/z to neutral mass. For m/z 501.007276 at charge 2: 2*501.007276 -
            // 2*1.007276 = 1000.0.
            double currentMolecularMassMS1 = (monoisotopeCentroid * precursorCharge) - (proton * precursorCharge);

            // massFactor is generally fractional. For mass 1000.0 it is about 44.44, so part1 is
            // 44 and part2 is 45, with weights 0.56 and 0.44 in the terms below.
            double massFactor = currentMolecularMassMS1 * 0.04443988503078504;//0.04439504/192.68142574364377;
            int part1 = (int)Math.Floor(massFactor);
            int part2 = (int)Math.Ceiling(massFactor);

            // M0 to M3 are binomial probabilities for k = 0 to 3 with p = 0.0111, computed at n =
            // part1 and n = part2. They are blended linearly by the fractional part of massFactor.
            // When massFactor is a whole number, part1 equals part2 and the blend collapses to one
            // term.
            double M0 = ((1 - (massFactor - part1)) * (Utils.Binom(part1, 0) * Math.Pow(Averagine.c13ToC12, 0) * Math.Pow(0.9889, part1)))
                        + ((massFactor - part1) * (Utils.Binom(part2, 0) * Math.Pow(Averagine.c13ToC12, 0) * Math.Pow(0.9889, part2)));

            double M1 = ((1 - (massFactor - part1)) * (Utils.Binom(part1, 1) * Math.Pow(Averagine.c13ToC12, 1) * Math.Pow(0.9889, part1 - 1)))
                        + ((massFactor - part1) * (Utils.Binom(part2, 1) * Math.Pow(Averagine.c13ToC12, 1) * Math.Pow(0.9889, part2 - 1)));

            double M2 = ((1 - (massFactor - part1)) * (Utils.Binom(part1, 2) * Math.Pow(Averagine.c13ToC12, 2) * Math.Pow(0.9889, part1 - 2)))
                        + ((massFactor - part1) * (Utils.Binom(part2, 2) * Math.Pow(Averagine.c13ToC12, 2) * Math.Pow(0.9889, part2 - 2)));

            double M3 = ((1 - (massFactor - part1)) * (Utils.Binom(part1, 3) * Math.Pow(Averagine.c13ToC12, 3) * Math.Pow(0.9889, part1 - 3)))
                        + ((massFactor - part1) * (Utils.Binom(part2, 3) * Math.Pow(Averagine.c13ToC12, 3) * Math.Pow(0.9889, part2 - 3)));


            // Each score is the observed intensity share divided by the modelled probability. A
            // missing isotope has share 0 and scores 0, so a pattern passes only if the anchor and
            // all three following isotopes were found.
            modelledFractions[0] = isotopeFractions[0] > 0 ? isotopeFractions[0] / M0 : 0;
            modelledFractions[1] = isotopeFractions[1] > 0 ? isotopeFractions[1] / M1 : 0;
            modelledFractions[2] = isotopeFractions[2] > 0 ? isotopeFractions[2] / M2 : 0;
            modelledFractions[3] = isotopeFractions[3] > 0 ? isotopeFractions[3] / M3 : 0;

            // Ratios above 1 are inverted, so every score falls in the range 0 to 1, with 1
            // meaning an exact match. A tolerance of 0.5 accepts deviations up to a factor of 2
            // either way.
            modelledFractions[0] = modelledFractions[0] > 1 ? 1 / modelledFractions[0] : modelledFractions[0];
            modelledFractions[1] = modelledFractions[1] > 1 ? 1 / modelledFractions[1] : modelledFractions[1];
            modelledFractions[2] = modelledFractions[2] > 1 ? 1 / modelledFractions[2] : modelledFractions[2];
            modelledFractions[3] = modelledFractions[3] > 1 ? 1 / modelledFractions[3] : modelledFractions[3];

            

            if ((modelledFractions[0] >= averagineModellingTolerance) && (modelledFractions[1] >= averagineModellingTolerance) && 
                (modelledFractions[2] >= averagineModellingTolerance) && (modelledFractions[3] >= averagineModellingTolerance)) {

                for (int j = 0; j < peakCollection.Count; ++j) {
                    foreach (SpectrumPoint item in peakCollection[j].SpectrumPoints) {
                        // Each isotope's points move back by (j+1) isotope steps, placing them on
                        // the monoisotopic m/z. These points are new objects made by
                        // collectProfilePointsFromCentroid, so profilePoints keeps its positions.
                        item.Position = item.Position - (((neutron / precursorCharge)) * (j + 1));
                    }
                    peakCollection[j].recomputePosition();
                }
                return peakCollection;  
            }
            // A pattern that does not match returns an empty list, never null, so callers can
            // iterate it directly.
            return new List<Peak2d>();
        }

        /// <summary>
        /// Calculates the intensity-weighted standard deviation of the 2d peak positions around the given centroid.
        /// </summary>
        /// <param name="peak3d"></param>
        /// <param name="centroid"></param>
        /// <returns></returns>
        public static double calculate3dPeakStandardDeviation(Peak3d peak3d, double centroid) {
            double numerator = 0, denominator = 0;
            List<Peak2d> collection = peak3d.Peaks2d;
            //iterate over all 2d peaks
            for (int i = 0; i < collection.Count; ++i) {
                numerator = numerator + (Math.Pow(collection[i].Position - centroid, 2) * collection[i].TotalIntensity);
                denominator = denominator + collection[i].TotalIntensity;
            }
            // With no peaks, or zero total intensity, this is 0/0 and the result is NaN.
            numerator = numerator / denominator;
           
            return Math.Sqrt(numerator);
        }

        /// <summary>
        /// Finds the closest preceding MS1 scan for the given scan number.
        /// </summary>
        /// <param name="scanNumber"></param>
        /// <returns></returns>
        private static int getMS1Scan(int scanNumber) {
            // Searches backward from scanNumber-1 down to first. A result of -1 means no MS1 scan
            // was found.
            for (int i = scanNumber - 1; i >= first; --i) {
                int msOrder = -1;
                int scanType = -1;

                msFileReader.GetMSOrderForScanNum(i, ref msOrder);
                msFileReader.GetScanTypeForScanNum(i, ref scanType);

                // Only MS order 1 is accepted, and scan types 1 and 2 are also passed over.
                if (msOrder == 1 && scanType != 1 && scanType != 2) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns index for given m/z value inside the spectrum profile points with a predefined ppm tolerance.
        /// </summary>
        /// <param name="profilePoints"></param>
        /// <param name="mz"></param>
        /// <returns></returns>
        public static int findIndexByMZ(List<SpectrumPoint> profilePoints, double mz) {
            // A non-negative result is an exact match, returned without the ppm check. Otherwise
            // the complement gives the insertion point, which is clamped to the last index. The
            // list must not be empty.
            int result = profilePoints.BinarySearch(new SpectrumPoint(mz, 0.0));
            if (result < 0) {
                result = ~result;
                if (result == profilePoints.Count) {
                    --result;
                }
                // The closer of the two neighbours wins; on a tie, the higher index is kept.
                if (result > 0 && Math.Abs(profilePoints[result - 1].Position - mz) < Math.Abs(profilePoints[result].Position - mz)) {
                    result--;
                }
                // A nearest point is accepted only within ±ppmTolerance of mz. At 500 and 5 ppm,
                // that is 499.9975 to 500.0025.
                if (getLowerMassValueForPPM(mz, ppmTolerance) <= profilePoints[result].Position
                   && getUpperMassValueForPPM(mz, ppmTolerance) >= profilePoints[result].Position) {
                    return result;
                }
                else {
                    return -1;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns index of a profile point with positive intensity inside the given m/z interval.
        /// </summary>
        /// <param name="profilePoints"></param>
        /// <param name="mzLow"></param>
        /// <param name="mzHigh"></param>
        /// <returns></returns>
        public static int findIndexInMZInterval(List<SpectrumPoint> profilePoints, double mzLow, double mzHigh) {
            // The search starts from the interval midpoint.
            double mz = (mzHigh + mzLow)/2;
            int result = profilePoints.BinarySearch(new SpectrumPoint(mz, 0.0));
            if (result < 0) {
                result = ~result;
                bool increment = true;
                if (result == profilePoints.Count) {
                    increment = false;
                    --result;
                }
                if (result > 0 && Math.Abs(profilePoints[result - 1].Position - mz) < Math.Abs(profilePoints[result].Position - mz)) {
                    increment = false;
                    --result;
                }
                // From the nearest point, the search slides over zero-intensity points in the
                // direction away from the midpoint: upward if the nearest lies at or above it,
                // downward otherwise. Only the final point is tested against the interval. The
                // list must not be empty.
                if (increment) {
                    while ((result < profilePoints.Count-1) && (profilePoints[result].Intensity <= 0)) {
                        ++result;
                    }
                }
                else {
                    while ((result > 0 ) && (profilePoints[result].Intensity <= 0)) {
                        --result;
                    }
                }

            }
            if (result == profilePoints.Count) {
                return -1;
            }
            else {
                if (profilePoints[result].Position >= mzLow && profilePoints[result].Position <= mzHigh) {
                    return result;
                }
                else {
                    return -1;
                }
            }
        }

        //calculates theoretical mass for a given charge state
        public static double calculateTheoreticalMass(double mzPosition, short charge) {
            // For mz 501.007276 at charge 2 this gives 1000.0.
            return charge * (mzPosition - proton);
        }

        //sets msFileReader
        public static void setMSFileReader(IXRawfile5 _msFileReader)
        {
            msFileReader = _msFileReader;
            // Rebuilds the MS1 list from first and last as last set by initializeMSFileReader.
            // They are not re-read from the new reader.
            determineMS1Scans();
        }

        //sets inputMS2Scans-flag
        public static void setInputMS2Scans(bool _inputMS2Scans)
        {
            inputMS2Scans = _inputMS2Scans;
        }

        //sets use3dPeaks-flag
        public static void setUse3dPeaks(bool _use3dPeaks)
        {
            use3dPeaks = _use3dPeaks;
        }

        #region "methods for facilitating the java interface"

        //sets DEBUG-flag and peak-detection flag
        public static void setDEBUG(bool _DEBUG, bool _detect3dSplitPeak)
        {
            DEBUG = _DEBUG;
            detect3dSplitPeak = _detect3dSplitPeak;
        }
        
        //sets msFileReader and ms1Scans and ms1ScanRetentionTimes
        public static void setMSFileReader(IXRawfile5 _msFileReader, List<int> _ms1Scans, Dictionary<int, double> _ms1ScanRetentionTimes)
        {
            // The supplied ms1Scans must be ascending, and every entry needs a retention time in
            // the dictionary.
            msFileReader = _msFileReader;
            ms1Scans = _ms1Scans;
            ms1ScanRetentionTimes = _ms1ScanRetentionTimes;
        }

        //gets tic value for scan number
        public static double getTICForScanNumber(int scanNumber)
        {
            int numPackets = 0;
            double startTime = 0.0, lowMass = 0.0, highMass = 0.0, tic = 0.0, basePeakIntensity = 0.0, basePeakMass = 0.0;
            int numChannels = 0, uniformTime = 0;
            double frequency = 0.0;

            // Only the TIC is returned; the other header values are discarded.
            msFileReader.GetScanHeaderInfoForScanNum(scanNumber, ref numPackets, ref startTime, ref lowMass, ref highMass, ref tic, ref basePeakIntensity, ref basePeakMass, ref numChannels, ref uniformTime, ref frequency);

            return tic;
        }

        //read in scan number -> provide additional information
        public static string readScanHeaderTrailerExtra(int scanNumber)
        {
            object labels = null;
            object values = null;
            int arrayLength = 0;
            
            msFileReader.GetTrailerExtraForScanNum(scanNumber, ref labels, ref values, ref arrayLength);

            StringBuilder stringBuilder = new StringBuilder("");
            string[] labels2 = (string[])labels;
            string[] values2 = (string[])values;
            for (int i = 0; i < arrayLength; ++i)
            {
                // Each entry becomes one "label:\tvalue\n" line, in the reader's order.
                stringBuilder.Append(labels2[i] + ":\t" + values2[i] + "\n");
            }

            return stringBuilder.ToString();
        }

        #endregion
   }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace PeakReconstruct
{
    public class Peak2d
    {

        /// <summary>
        /// Spectrum points that make up the peak
        /// </summary>
        public List<SpectrumPoint> SpectrumPoints { get; set; }

        /// <summary>
        /// Total intensity of the peak.
        /// </summary>
        public double TotalIntensity { get; set; }

        /// <summary>
        /// Peak apex intensity
        /// </summary>
        public double ApexIntensity { get; set; }

        /// <summary>
        /// Position of the peak (e.g. m/z value (in a one dimentional ms spectrum))
        /// </summary>
        public double Position { get; set; }

        /// <summary>
        /// Retention time of the peak.  This is only useful if the peaks are in a 3D space (e.g. like Orbitrap LC-MS results)
        /// </summary>
        public double RetentionTime { get; set; }

        /// <summary>
        /// Storage for peaks matching to this peak that represent its isotope pattern
        /// </summary>
        public List<Peak2d> IsotopeSpectrumPoints { get; set; }

        /// <summary>
        /// Area calculated by PeakParameterCalculator
        /// </summary>
        public double Area { get; set; }

        /// <summary>
        /// Full width at half maximum calculated by PeakParameterCalculator
        /// </summary>
        public double FWHM { get; set; }

        public Peak2d(List<SpectrumPoint> spectrumPoints, double retentionTime, double totalIntensity, double position)
        {
            this.SpectrumPoints = spectrumPoints;
            this.TotalIntensity = totalIntensity;
            this.Position = position;
            this.RetentionTime = retentionTime;
        }

        /// <summary>
        /// When calcPeakParams is set, calculatePeakParameters recomputes ApexIntensity and
        /// TotalIntensity, overwriting the calcIntensity results.
        /// </summary>
        public Peak2d(List<SpectrumPoint> spectrumPoints, double retentionTime, bool calcCentroid, bool calcIntensity, bool calcPeakParams)
        {
            this.SpectrumPoints = spectrumPoints;
            this.RetentionTime = retentionTime;

            if(calcIntensity)
            {
                // Apex starts at 0, so with no positive intensity ApexIntensity stays 0.
                this.ApexIntensity = 0;
                this.TotalIntensity = 0;
                for (int i = 0; i < spectrumPoints.Count; i++)
                {
                    this.TotalIntensity += spectrumPoints[i].Intensity;
                    if (spectrumPoints[i].Intensity > this.ApexIntensity)
                        this.ApexIntensity = spectrumPoints[i].Intensity;
                }
            }

            if (calcCentroid)
                this.Position = calculateCentroid_MaxQuantCentralThree(spectrumPoints);

            if (calcPeakParams)
                this.calculatePeakParameters();
        }

        public static double computeTotalIntensity(List<SpectrumPoint> spectrumPoints)
        {
            double totalIntensity = 0;
            for (int i = 0; i < spectrumPoints.Count; i++)
            {
                totalIntensity += spectrumPoints[i].Intensity;
            }

            return totalIntensity;
        }


        public void recomputePosition()
        {
            this.Position = calculateCentroid_MaxQuantCentralThree(this.SpectrumPoints);
        }

        /// <summary>
        /// Algorithms derived from MaxQuant, see http://www.biochem.mpg.de/5111795/maxquant_peakpicking.pdf for details
        /// </summary>
        public static double calculateCentroid_Average(List<SpectrumPoint> profilePoints)
        {
            // take straight average, weight by intensity
            double sum = 0;
            double weightedSum = 0;
            foreach (SpectrumPoint point in profilePoints)
            {
                weightedSum += point.Intensity * point.Position;
                sum += point.Intensity;
            }

            // An empty list or all-zero intensities make sum 0 and return NaN.
            weightedSum /= sum;

            return weightedSum;
        }

        public static double calculateCentroid_MaxQuantMaxMinima(List<SpectrumPoint> profilePoints)
        {
            // Index of the first point with the highest intensity; ties keep the earliest, and the
            // nested search costs O(n²).
            int maxIndex = profilePoints.FindIndex(p1 => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));

            double m1 = profilePoints[0].Position;
            double m2 = profilePoints[maxIndex].Position;
            double m3 = profilePoints[profilePoints.Count - 1].Position;

            // A zero end has no logarithm, so the three points' weighted mean is taken instead.
            if (profilePoints[0].Intensity <= 0 || profilePoints[profilePoints.Count - 1].Intensity <= 0)
                return calculateCentroid_Average(new List<SpectrumPoint> { profilePoints[0], profilePoints[maxIndex], profilePoints[profilePoints.Count - 1] });

            double i1 = Math.Log(profilePoints[0].Intensity);
            double i2 = Math.Log(profilePoints[maxIndex].Intensity);
            double i3 = Math.Log(profilePoints[profilePoints.Count - 1].Intensity);

            // Parabola through the log intensities of the first, highest and last points; its
            // vertex is the centroid of a Gaussian-shaped peak.
            return 0.5 * ((i2 - i3) * Math.Pow(m1, 2) + (i3 - i1) * Math.Pow(m2, 2) + (i1 - i2) * Math.Pow(m3, 2)) / ((i2 - i3) * m1 + (i3 - i1) * m2 + (i1 - i2) * m3);
        }

        /// <summary>
        /// Centroid from a parabola fitted to log intensity at the apex and its two neighbours,
        /// which is exact for a Gaussian profile.
        /// </summary>
        public static double calculateCentroid_MaxQuantCentralThree(List<SpectrumPoint> profilePoints)
        {
            int maxIndex = profilePoints.FindIndex(p1 => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));

            if (profilePoints.Count == 1)
                return profilePoints[0].Position;

            // Two points give an intensity-weighted mean instead, since a parabola needs three.
            if (profilePoints.Count == 2)
                return (profilePoints[0].Position * profilePoints[0].Intensity + profilePoints[1].Position * profilePoints[1].Intensity)
                    / (profilePoints[0].Intensity + profilePoints[1].Intensity);

            // An apex at either end lacks a neighbour, so its own position is returned.
            if (maxIndex == 0 || maxIndex == profilePoints.Count-1)
                return profilePoints[maxIndex].Position;

            // A zero neighbour has no logarithm, so the three points' weighted mean is taken instead.
            if (profilePoints[maxIndex - 1].Intensity <= 0 || profilePoints[maxIndex + 1].Intensity <= 0)
                return calculateCentroid_Average(profilePoints.GetRange(maxIndex - 1, 3));

            double m1 = profilePoints[maxIndex - 1].Position;
            double m2 = profilePoints[maxIndex].Position;
            double m3 = profilePoints[maxIndex + 1].Position;

            double i1 = Math.Log(profilePoints[maxIndex - 1].Intensity);
            double i2 = Math.Log(profilePoints[maxIndex].Intensity);
            double i3 = Math.Log(profilePoints[maxIndex + 1].Intensity);

            // Vertex of the parabola. Example: positions 1, 2, 3 with equal log intensity on both
            // sides give 0.5·(−8d)/(−2d) = 2, the middle point.
            return 0.5 * ((i2 - i3) * Math.Pow(m1, 2) + (i3 - i1) * Math.Pow(m2, 2) + (i1 - i2) * Math.Pow(m3, 2)) / ((i2 - i3) * m1 + (i3 - i1) * m2 + (i1 - i2) * m3);
        }

        /// <summary>
        /// Takes 2D peak and calculates maximum intensity and calculates
        /// full width half maximum and Area
        /// 
        /// Calculates peak distribution variance in context of the spectrum points' position
        /// </summary>
        public void calculatePeakParameters()
        {
            //find max intensity - straigt forward
            double sum = 0;
            this.ApexIntensity = 0;
            this.TotalIntensity = 0;
            for (int x = 0; x < SpectrumPoints.Count; x++)
            {
                this.TotalIntensity += this.SpectrumPoints[x].Intensity;
                if (this.SpectrumPoints[x].Intensity > this.ApexIntensity)
                    this.ApexIntensity = this.SpectrumPoints[x].Intensity;

                //calculate weighted sum for variance calc
                sum += this.SpectrumPoints[x].Intensity * this.SpectrumPoints[x].Position;
            }

            //calculate variance (http://mathworld.wolfram.com/StatisticalVariance.html)

            sum /= this.TotalIntensity;
            double variance = 0;
            for (int x = 0; x < SpectrumPoints.Count; x++)
                variance += Math.Pow(this.SpectrumPoints[x].Position - sum, 2) * this.SpectrumPoints[x].Intensity;

            variance /= this.TotalIntensity;
            // The n/(n−1) factor corrects the weighted variance for sample size; a single point
            // keeps its variance of 0, so FWHM and Area are 0.
            if (this.SpectrumPoints.Count > 1)
                variance *= ((double)this.SpectrumPoints.Count) / ((double)this.SpectrumPoints.Count - 1);
            double std = Math.Sqrt(variance);

            // 2.3548 is 2·√(2·ln 2), the FWHM of a Gaussian in units of its standard deviation.
            this.FWHM = 2.3548 * std;

            // Area of a Gaussian with this apex height and σ: height·√(2π)·σ.
            this.Area = this.ApexIntensity * Math.Sqrt(2 * Math.PI) * std;
        }
    }
}

using System;
using System.Collections.Generic;
using Thermo.Magellan.MassSpec;
using PeakReconstruct;
using System.Linq;


namespace GARSANO.SpectrumProcessingNode
{
    /// <summary>
    /// A profile peak: its points, summed and apex intensity, retention time and fitted centre
    /// (Position).
    /// </summary>
    public class Peak2d
    {

        List<SpectrumPoint> spectrumPoints;
        double totalIntensity;
        double apexIntensity;
        double position;
        private double retentionTime;
        /// <summary>
        /// Stays null until set through IsotopeSpectrumPoints, because no constructor assigns it.
        /// </summary>
        private List<Peak2d> isotopeSpectrumPoints;


        /// <summary>
        /// Intensity and position are taken as given, so ApexIntensity stays 0 here.
        /// </summary>
        public Peak2d(List<SpectrumPoint> spectrumPoints, double retentionTime, double totalIntensity, double position)
        {
            this.spectrumPoints = spectrumPoints;
            this.totalIntensity = totalIntensity;
            this.position = position;
            this.retentionTime = retentionTime;
        }

        /// <summary>
        /// Each computation is optional, and a skipped one leaves its fields at 0.
        /// </summary>
        public Peak2d(List<SpectrumPoint> spectrumPoints, double retentionTime, bool calcCentroid, bool calcIntensity)
        {
            this.spectrumPoints = spectrumPoints;
            this.retentionTime = retentionTime;

            if (calcIntensity)
            {
                // The apex starts at 0, so a list with no positive intensity reports an apex of 0.
                apexIntensity = 0;
                totalIntensity = 0;
                for (int i = 0; i < spectrumPoints.Count; i++)
                {
                    totalIntensity += spectrumPoints[i].Intensity;
                    if (spectrumPoints[i].Intensity > apexIntensity)
                        apexIntensity = spectrumPoints[i].Intensity;
                }
            }

            if (calcCentroid)
            {
                position = calculateCentroid_MaxQuantCentralThree(spectrumPoints);
            }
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

        public List<SpectrumPoint> SpectrumPoints 
        { 
            get { return spectrumPoints; }
            set { spectrumPoints = value; }
        }
        public double TotalIntensity 
        { 
            get { return totalIntensity; }
            set { totalIntensity = value; }
        }
    
        public double ApexIntensity
        {
            get { return apexIntensity; }
            set { apexIntensity = value; }
        }


        public double Position
        {
            get { return position; }
            set { position = value; }
        }

        public double RetentionTime
        {
            get { return retentionTime; }
            set { retentionTime = value; }
        }

        public List<Peak2d> IsotopeSpectrumPoints
        {
            get { return isotopeSpectrumPoints; }
            set { isotopeSpectrumPoints = value; }
        }

        /// <summary>
        /// The SpectrumPoints setter does not update Position, so call this after replacing the
        /// points.
        /// </summary>
        public void recomputePosition()
        {
            this.position = calculateCentroid_MaxQuantCentralThree(this.spectrumPoints);
        }

        /// <summary>
        /// Intensity-weighted mean position. An empty list or zero summed intensity gives 0/0,
        /// which is NaN.
        /// </summary>
        public static double calculateCentroid_Average(List<SpectrumPoint> profilePoints)
        {
            //regular average
            double den = 0;
            double num = 0;
            foreach (SpectrumPoint pe in profilePoints)
            {
                num += pe.Intensity * pe.Position;
                den += pe.Intensity;
            }

            return num / den;
        }

        /// <summary>
        /// A parabola through the log intensities of the first, highest and last points, so the
        /// apex is Gaussian over the whole profile. A zero end has no logarithm, so the three
        /// points' weighted mean is taken instead.
        /// </summary>
        public static double calculateCentroid_MaxQuantMaxMinima(List<SpectrumPoint> profilePoints)
        {
            //  find the index of the maximum of the Y (intensity) in profilePoints
            int maxIndex = profilePoints.FindIndex((p1) => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));

            //  initialize x, y data arrays in local vars, for almost no reason
            double x1 = profilePoints[0].Position;
            double x2 = profilePoints[maxIndex].Position;
            double x3 = profilePoints[profilePoints.Count - 1].Position;

            if (profilePoints[0].Intensity <= 0 || profilePoints[profilePoints.Count - 1].Intensity <= 0)
                return calculateCentroid_Average(new List<SpectrumPoint> { profilePoints[0], profilePoints[maxIndex], profilePoints[profilePoints.Count - 1] });

            double y1 = Math.Log(profilePoints[0].Intensity);
            double y2 = Math.Log(profilePoints[maxIndex].Intensity);
            double y3 = Math.Log(profilePoints[profilePoints.Count - 1].Intensity);

            //  use equation from S.Tyers and C.Beck, Pure App. Chem. 65 (1993) 2235 to solve local interp for exact max point
            return 0.5 * ((y2 - y3) * Math.Pow(x1, 2) + (y3 - y1) * Math.Pow(x2, 2) + (y1 - y2) * Math.Pow(x3, 2)) / ((y2 - y3) * x1 + (y3 - y1) * x2 + (y1 - y2) * x3);
        }

        /// <summary>
        /// Gaussian apex from the highest point and its two neighbours, found as the vertex of a
        /// parabola through their log intensities. A tie resolves to the first highest point.
        /// Example: x = 1, 2, 3 with equal neighbour intensities gives exactly 2.
        /// </summary>
        public static double calculateCentroid_MaxQuantCentralThree(List<SpectrumPoint> profilePoints)
        {
            //  find the index of the maximum of the Y (intensity) in profilePoints
            int maxIndex = profilePoints.FindIndex((p1) => !profilePoints.Exists(p2 => p2.Intensity > p1.Intensity));

            //check for 1 and 2 profile Points and a maximum at the first or last point
            if (profilePoints.Count == 1)
                return profilePoints[0].Position;
            else if (profilePoints.Count == 2)
                return ((profilePoints[0].Position * profilePoints[0].Intensity) + (profilePoints[1].Position * profilePoints[1].Intensity)) / (profilePoints[0].Intensity + profilePoints[1].Intensity);
            else if (maxIndex == 0 || maxIndex == profilePoints.Count - 1)
                return profilePoints[maxIndex].Position;

            //  initialize x, y data arrays in local vars, for almost no reason
            double x1 = profilePoints[maxIndex - 1].Position;
            // Only reached with three or more points and the maximum strictly inside, so both
            // neighbours exist.
            double x2 = profilePoints[maxIndex].Position;
            double x3 = profilePoints[maxIndex + 1].Position;

            // A zero neighbour has no logarithm, so the three points' weighted mean is taken instead.
            if (profilePoints[maxIndex - 1].Intensity <= 0 || profilePoints[maxIndex + 1].Intensity <= 0)
                return calculateCentroid_Average(profilePoints.GetRange(maxIndex - 1, 3));

            double y1 = Math.Log(profilePoints[maxIndex - 1].Intensity);
            double y2 = Math.Log(profilePoints[maxIndex].Intensity);
            double y3 = Math.Log(profilePoints[maxIndex + 1].Intensity);

            //  use equation from S.Tyers and C.Beck, Pure App. Chem. 65 (1993) 2235 to solve local interp for exact max point
            //   y1 = a*x1^2 + b*x1 + c
            //   y2 = a*x2^2 + b*x2 + c
            //   y3 = a*x3^2 + b*x3 + c
            return 0.5 * ((y2 - y3) * Math.Pow(x1, 2) + (y3 - y1) * Math.Pow(x2, 2) + (y1 - y2) * Math.Pow(x3, 2)) / ((y2 - y3) * x1 + (y3 - y1) * x2 + (y1 - y2) * x3);
        }
    }
}

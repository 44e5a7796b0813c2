/*
 * Summarises an elution profile, given as one Peak2d per scan, into apex retention time, apex
 * intensity, FWHM and area. The profile is expected in retention-time order, since the area sums
 * successive time differences. calculatePeakParameters finds the highest scan apex and cuts the
 * profile after the apex where it falls to 1% of that height. It integrates what remains by
 * trapezoids, then fits a parabola to the log intensities near the top, because the log of a
 * Gaussian is quadratic, and reads the apex and half-height width from that fit. A failed fit sets
 * all four results to -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace PeakReconstruct
{
    public class Peak3d
    {
        /// <summary>
        /// Peak parameters taken from 3D converted ot 2D peak by ms spectra summation
        /// </summary>
        public List<Peak2d> Peaks2d { get; set; }

        /// <summary>
        /// FWHM and Area are 60 times the Peaks2d retention-time unit; -1 in any of these four
        /// marks a failed calculation.
        /// </summary>
        public double FWHM { get; set; }
        public double Area { get; set; }
        public double ApexIntensity { get; set; }
        public double RetentionTime { get; set; }

        /// <summary>
        /// peaks2d is kept by reference, so calculatePeakParameters trims the caller's list in
        /// place.
        /// </summary>
        public Peak3d(List<Peak2d> peaks2d, bool peakParams)
        {
            this.Peaks2d = peaks2d;

            if (peakParams)
                calculatePeakParameters();
        }

        /// <summary>
        /// Returns true when the fit succeeded and false when every result was set to -1. Peaks2d
        /// must not be empty, because Peaks2d[indexOfApex] is read unconditionally.
        /// </summary>
        public bool calculatePeakParameters()
        {
            this.ApexIntensity = 0;
            // Stays 0 when no scan exceeds 0, so the first scan is taken as the apex. On ties the
            // first maximum wins because the comparison is strict.
            int indexOfApex = 0;

            for (int i = 0; i < this.Peaks2d.Count; i++)
            {
                if (this.Peaks2d[i].ApexIntensity > this.ApexIntensity)
                {
                    this.ApexIntensity = this.Peaks2d[i].ApexIntensity;
                    indexOfApex = i;
                }
            }

            this.RetentionTime = this.Peaks2d[indexOfApex].RetentionTime;

            int excessIndex = -1;

            // Scans from the apex onward until a scan is at or below 1% of the apex height; that
            // scan and all later ones are removed, while scans before the apex are never trimmed.
            // Example: apex 1000 followed by 400, 9, 30 drops the 9 and 30 scans.
            for (int i = indexOfApex; i < this.Peaks2d.Count; i++)
            {
                if (this.Peaks2d[i].ApexIntensity <= this.ApexIntensity * 0.01)
                {
                    excessIndex = i;
                    break;
                }
            }

            if (excessIndex != -1)
                this.Peaks2d.RemoveRange(excessIndex, this.Peaks2d.Count - excessIndex);

            this.Area = 0;
            // Trapezoid rule over consecutive scans. Example: times 1.00 and 1.05 with apexes 100
            // and 300 add 0.05 × 200 = 10 before the ×60 scaling.
            for (int i = 0; i < this.Peaks2d.Count - 1; i++)
            {
                this.Area += (this.Peaks2d[i + 1].RetentionTime - this.Peaks2d[i].RetentionTime)
                    * ((this.Peaks2d[i].ApexIntensity + this.Peaks2d[i + 1].ApexIntensity) / 2);
            }

            this.Area *= 60;

            this.RetentionTime *= 60;

            //-------------------------

            bool fitLogGaussParams = true;

            //Do least squares fit (http://mathworld.wolfram.com/LeastSquaresFitting.html) + firs peak point with slope 2(P1-P2)            

            List<int> peakList = new List<int>();

            // i1 and i2 walk left and right from the apex. After the loop, each points at the
            // first index that failed the half-height test, or at -1 or Count if it ran off the
            // list.
            int i1 = indexOfApex - 1;
            int i2 = indexOfApex + 1;

            bool halfDone1 = false, halfDone2 = false;

            peakList.Add(indexOfApex);

            // Collects scans at or above half the apex height outward from the apex; a side that
            // hits the list end is done, and the other side goes on.
            while (i1 >= 0 || i2 < this.Peaks2d.Count)
            {
                if (!halfDone1 && i1 >= 0 && this.Peaks2d[i1].ApexIntensity >= this.ApexIntensity * 0.5)
                {
                    peakList.Add(i1);
                    i1--;
                }
                else
                {
                    halfDone1 = true;
                }

                if (!halfDone2 && i2 < this.Peaks2d.Count && this.Peaks2d[i2].ApexIntensity >= this.ApexIntensity * 0.5)
                {
                    peakList.Add(i2);
                    i2++;
                }
                else
                {
                    halfDone2 = true;
                }
                if (halfDone1 && halfDone2)
                    break;
            }

            // Adds the next point beyond each side's walk, usually the first one below half
            // height, so the fit sees the flanks; a zero point has no logarithm and is left out.
            if (i1 >= 0 && this.Peaks2d[i1].ApexIntensity > 0)
                peakList.Add(i1);
            if (i2 <= this.Peaks2d.Count - 1 && this.Peaks2d[i2].ApexIntensity > 0)
                peakList.Add(i2);

            double x1FirstPoint = -1;
            double y1FirstPoint = -1;

            // Set when a mirrored point is synthesised so the quadratic fit gets three points.
            bool singleLeftRightZero = false;

            //there is only one point to the left or to the right too small to count in, peak is the same dimentions as spectra
            if (peakList.Count < 3)
            {
                // Two points means the apex has one usable neighbour. The higher one (the apex, or
                // the neighbour on a tie) becomes the pivot, and the other is reflected across it.
                // Example: apex at 10.0 with 100 and neighbour at 10.1 with 40 give a third point
                // at 9.9 with 40, so the fitted parabola peaks at 10.0. With only the apex, no fit
                // is tried.
                if (peakList.Count == 2)
                {
                    Peak2d pLeft = null;
                    Peak2d pRight = null;

                    bool leftMiss = false;

                    if (Peaks2d[peakList[0]].ApexIntensity > Peaks2d[peakList[1]].ApexIntensity)
                    {
                        pLeft = Peaks2d[peakList[0]];
                        pRight = Peaks2d[peakList[1]];
                    }
                    else
                    {
                        pLeft = Peaks2d[peakList[1]];
                        pRight = Peaks2d[peakList[0]];

                        leftMiss = true;
                    }

                    if (leftMiss)
                        x1FirstPoint = pLeft.RetentionTime + (pLeft.RetentionTime - pRight.RetentionTime);
                    else
                        x1FirstPoint = pLeft.RetentionTime - (pRight.RetentionTime - pLeft.RetentionTime);

                    y1FirstPoint = pRight.ApexIntensity;

                    singleLeftRightZero = true;
                }
                else
                    fitLogGaussParams = false;
            }

            if (fitLogGaussParams)
            {
                // The least-squares fit does not depend on point order, so peakList need not be
                // sorted by time.
                Vector x_data = new Vector(peakList.Count + ((singleLeftRightZero) ? 1 : 0));
                Vector y_data = new Vector(peakList.Count + ((singleLeftRightZero) ? 1 : 0));

                for (int i = 0; i < peakList.Count; i++)
                {
                    x_data[i] = this.Peaks2d[peakList[i]].RetentionTime;
                    y_data[i] = Math.Log(this.Peaks2d[peakList[i]].ApexIntensity);
                }

                if (singleLeftRightZero)
                {
                    x_data[peakList.Count] = x1FirstPoint;
                    y_data[peakList.Count] = Math.Log(y1FirstPoint);
                }

                try
                {
                    // Fits ln(I) = c0 + c1·t + c2·t² and leaves the coefficients in Utils' shared
                    // static state, which is read just below. Any exception it throws marks the
                    // fit as failed.
                    Utils.PolynomialRegression(x_data, y_data, 2);
                }
                catch (Exception)
                {
                    fitLogGaussParams = false;
                }
            }

            if (fitLogGaussParams)
            {
                double[] cfs = Utils.Coefficients;

                // The vertex of the parabola is the fitted apex time, and exp of the parabola
                // there is the fitted apex height; the vertex is a maximum only when c2 < 0.
                this.RetentionTime = (-cfs[1]) / (2 * cfs[2]);
                this.ApexIntensity = (Math.Pow(Math.E, cfs[0] + cfs[1] * this.RetentionTime + cfs[2] * Math.Pow(this.RetentionTime, 2)));

                // ln(A/2): setting the quadratic equal to this gives the two half-height times s1
                // and s2, and their distance times 60 is the FWHM.
                double baseLine = Math.Log(this.ApexIntensity / 2.0);

                double s1 = ((-cfs[1] + Math.Sqrt((Math.Pow(cfs[1], 2) - 4 * cfs[2] * (cfs[0] - baseLine)))) / (2 * cfs[2]));

                double s2 = ((-cfs[1] - Math.Sqrt((Math.Pow(cfs[1], 2) - 4 * cfs[2] * (cfs[0] - baseLine)))) / (2 * cfs[2]));

                this.FWHM = Math.Abs(s1 - s2) * 60;
            }
            else //invalid correction, should be rarely triggered 
            {
                this.Area = -1;
                this.FWHM = -1;
                this.ApexIntensity = -1;
                this.RetentionTime = -1;
            }

            // Double.Equals treats NaN as equal to NaN, unlike ==, so these checks catch NaN from
            // the logarithms and square roots.
            if (this.Area.Equals(Double.NaN))
                this.Area = -1;

            if (this.FWHM.Equals(Double.NaN))
                this.FWHM = -1;

            if (this.ApexIntensity.Equals(Double.NaN))
                this.ApexIntensity = -1;

            if (this.RetentionTime.Equals(Double.NaN))
                this.RetentionTime = -1;

            // FWHM is -1 after a failed fit or a NaN width. Every result is then forced to -1, so
            // callers need test only the return value.
            if (this.FWHM == -1)
            {
                this.Area = -1;
                this.ApexIntensity = -1;
                this.RetentionTime = -1;
                return false;
            }
            else
                return true;
        }
    }
}

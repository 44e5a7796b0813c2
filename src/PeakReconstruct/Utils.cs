/*
 * Numeric helpers for peak work: a binomial coefficient, a linear fit of total intensity against
 * index, a fit of resolution against m/z from scans read through IXRawfile4, and polynomial least
 * squares. PolynomialRegression stores its inputs, order and coefficients in static fields, which
 * Fit and the properties read back. Each call replaces the previous fit, so readers must run after
 * it and before the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MathNet.Numerics.LinearAlgebra;
using PeakReconstruct;
using MSFileReaderLib;

namespace PeakReconstruct
{
    public class Utils
    {
        /// <summary>
        /// Shared by PolynomialRegression, VandermondeRow, Fit and the properties; null until the
        /// first regression has run.
        /// </summary>
        private static Vector xData;
        private static Vector yData;
        private static Vector coef;
        private static int order;

        /// <summary>
        /// Uses C(n,k) = C(n,n−k) to shorten the loop and builds the product in doubles, so large
        /// values do not overflow an int. Example: Binom(5,2) gives 1·4/1 = 4, then 4·5/2 = 10.
        /// Returns 0 when k &gt; n or n &lt; 0.
        /// </summary>
        public static double Binom(int n, int k)
        {
            if (k > n || n < 0) return 0;
            if (k > n / 2) k = n - k; 
            double bin = 1;
            for (int d = 1; d <= k; d++)
                bin *= (double)(n - k + d) / d;
            return bin;
        }

        /// <summary>
        /// Fits the TotalIntensity of the first numPoints peaks against their indices
        /// 0..numPoints−1, writing slope M and intercept B rounded to three decimals. With fewer
        /// than two points the denominator d is 0, and both results are 0.
        /// </summary>
        public static void LeastSquaresFitLinear(List<Peak2d> peaks, int numPoints, ref double M, ref double B)
        {
            double sumX = 0;
            double sumY = 0;
            double sumXY = 0;
            double sumXX = 0;

            for (int i = 0; i < numPoints; i++)
            {
                sumX += i;
                sumY += peaks[i].TotalIntensity;
                sumXY += i * peaks[i].TotalIntensity;
                sumXX += i * i;
            }

            double d = numPoints * sumXX - sumX * sumX;
            if (d != 0)
            {
                M = (numPoints * sumXY - sumX * sumY) / d;
                // Rounds half up to three decimals: 2.3456 becomes floor(2345.6 + 0.5) / 1000 =
                // 2.346.
                M = Math.Floor(1000.0 * M + 0.5) / 1000.0;
                B = (sumY * sumXX - sumX * sumXY) / d;
                B = Math.Floor(1000.0 * B + 0.5) / 1000.0;
            }
            else
            {
                M = 0;
                B = 0;
            }
        }

        /// <summary>
        /// Starts at the middle scan of first..last and steps down, collecting label peaks from up
        /// to 10 scans whose MS order is 1. It then steps up from the middle until 20 such scans
        /// are collected in total. Finally it fits position/resolution = c · position^1.5 through
        /// the origin and returns c in toleranceFitCoefficient.
        /// </summary>
        public static void SquareRootRegression(IXRawfile4 msFileReader, int first, int last, ref double toleranceFitCoefficient)
        {
            object pvarLabels = null;
            object pvarFlags = null;
            List<PeakLabel> processingPeaks = new List<PeakLabel>();
            int i = first + (last - first) / 2;
            int ms_order = 0;
            int scanCount = 0;

            while (scanCount < 10 && i > first)
            {
                i--;
                msFileReader.GetMSOrderForScanNum(i, ref ms_order);
                if (ms_order != 1)
                    continue;

                int scanNumber = i;
                msFileReader.GetLabelData(ref pvarLabels, ref pvarFlags, ref scanNumber);
                double[,] data = (double[,])pvarLabels;
                // The label variant is read as a 6 × n array whose rows feed the PeakLabel
                // constructor in order: position, intensity, resolution, baseline, noise and
                // charge.
                int size = data.Length / 6;

                for (int j = 0; j < size; j++)
                    processingPeaks.Add(new PeakLabel(data[0, j], data[1, j], data[2, j], data[3, j], data[4, j], (int)data[5, j]));

                scanCount++;
            }

            i = first + (last - first) / 2;

            while (scanCount < 20 && i < last)
            {
                i++;
                msFileReader.GetMSOrderForScanNum(i, ref ms_order);
                if (ms_order != 1)
                    continue;

                int scanNumber = i;
                msFileReader.GetLabelData(ref pvarLabels, ref pvarFlags, ref scanNumber);
                double[,] data = (double[,])pvarLabels;
                int size = data.Length / 6;

                for (int j = 0; j < size; j++)
                    processingPeaks.Add(new PeakLabel(data[0, j], data[1, j], data[2, j], data[3, j], data[4, j], (int)data[5, j]));

                scanCount++;
            }

            Vector xPoss = new Vector(processingPeaks.Count);
            Vector xVals2 = new Vector(processingPeaks.Count);

            for (int j = 0; j < processingPeaks.Count; j++)
            {
                xPoss[j] = processingPeaks[j].Position;
                // The fit target is position divided by resolution for each peak.
                xVals2[j] = processingPeaks[j].Position / processingPeaks[j].Resolution;
            }

            Matrix xMatrix = new Matrix(xPoss.Count(), 1);
            for (int j = 0; j < xPoss.Count(); j++)
                xMatrix.SetRowVector(new Vector(new double[1] { Math.Pow(xPoss[j], 3.0 / 2.0) }), j);

            Matrix tempMatrix = Matrix.Transpose(xMatrix);

            Matrix resultMatrix = new Matrix(xVals2, xVals2.Count());

            // Normal equations for the one-parameter model: c = Σ x^1.5·(x/R) / Σ x^3 over all
            // collected peaks.
            Vector matrixResult = (tempMatrix * xMatrix).Solve(tempMatrix * resultMatrix).GetColumnVector(0);
            toleranceFitCoefficient = matrixResult[0];
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when the lengths differ. Builds the matrix U with rows
        /// [1, x, x², …] and solves (UᵀU)c = Uᵀy, so Coefficients[j] multiplies x^j; order 2 gives
        /// c0 + c1·x + c2·x².
        /// </summary>
        public static void PolynomialRegression(Vector x_data, Vector y_data, int _order)
        {
            if (x_data.Length != y_data.Length)
                throw new IndexOutOfRangeException();

            xData = x_data;
            yData = y_data;
            order = _order;

            int n = x_data.Length;
            Matrix U = new Matrix(n, order + 1);

            for (int i = 0; i < n; i++)
                U.SetRowVector(VandermondeRow(xData[i]), i);

            Matrix M = Matrix.Transpose(U);
            Matrix D = new Matrix(y_data, n);

            coef = (M * U).Solve(M * D).GetColumnVector(0);
        }

        /// <summary>
        /// Uses the stored order, so it must follow PolynomialRegression setting it.
        /// </summary>
        private static Vector VandermondeRow(double x)
        {
            double[] v = new double[order + 1];
            for (int j = 0; j <= order; j++)
            {
                v[j] = Math.Pow(x, j);
            }
            return new Vector(v);
        }

        /// <summary>
        /// Evaluates the most recently fitted polynomial at x, using the coefficients left by the
        /// last PolynomialRegression call.
        /// </summary>
        public static double Fit(double x)
        {
            return Vector.ScalarProduct(VandermondeRow(x), coef);
        }

        public static int Order
        {
            get { return order; }
        }

        public static Vector Coefficients
        {
            get { return coef; }
        }

        public static Vector XData
        {
            get { return xData; }
        }

        public static Vector YData
        {
            get { return yData; }
        }
    }
}

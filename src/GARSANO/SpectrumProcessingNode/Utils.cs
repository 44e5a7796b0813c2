/*
 * Provides helpers for spectrum processing: an in-place quicksort of a MassCentroidCollection by
 * Position, binomial coefficients, a straight-line least-squares fit of peak total intensities
 * against their list index, and a polynomial regression. The regression keeps its data, order and
 * coefficients in static fields. Fit and the static properties therefore reflect only the latest
 * PolynomialRegression call, and each call replaces that shared state for every caller.
 */
using System;
using System.Collections.Generic;
using Thermo.Magellan.MassSpec;
using MathNet.Numerics.LinearAlgebra;

namespace GARSANO.SpectrumProcessingNode
{
    class Utils
    {
        /// <summary>
        /// Written by PolynomialRegression and read by VandermondeRow, Fit and the properties, so
        /// they hold nothing useful before the first regression.
        /// </summary>
        private static Vector xData;
        private static Vector yData;
        private static Vector coef;
        private static int order;


        /// <summary>
        /// Sorts in place by Position. Quicksort is not stable, so equal positions may change
        /// order. An empty collection is left as it is.
        /// </summary>
        public static void sort(MassCentroidCollection centroids, bool asc)
        {
            if (centroids.Count > 0)
                qs(centroids, 0, centroids.Count - 1, asc);
        }
        public static void qs(MassCentroidCollection centroids, int left, int right, bool asc)
        {
            int i = left, j = right;
            MassCentroid mct;
            // The pivot is the middle element's position; values equal to it stop both scans, so
            // they can end up on either side.
            double x = centroids[(left + right) / 2].Position;

            if (asc)
            {
                do
                {
                    while ((centroids[i].Position < x) && (i < right)) i++;
                    while ((x < centroids[j].Position) && (j > left)) j--;
                    if (i <= j)
                    {
                        mct = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = mct;
                        i++;
                        j--;
                    }
                } while (i <= j);
            }
            else
            {
                do
                {
                    while ((centroids[i].Position > x) && (i < right)) i++;
                    while ((x > centroids[j].Position) && (j > left)) j--;
                    if (i <= j)
                    {
                        mct = centroids[i];
                        centroids[i] = centroids[j];
                        centroids[j] = mct;
                        i++;
                        j--;
                    }
                } while (i <= j);
            }

            // After partitioning, j < i, so left..j and i..right are sorted separately and may
            // share no element.
            if (left < j) qs(centroids, left, j, asc);
            if (i < right) qs(centroids, i, right, asc);

        }
        public static double Binom(int n, int k)
        {

            if (k > n)
            {
                return 0;
            }
            if (n < 0)
            {
                return 0;
            }

            // C(n,k) equals C(n,n-k), so the smaller k keeps the loop short; for Binom(5,2), res
            // goes 4/1 = 4, then 4*5/2 = 10.
            if (k > n / 2)
            {
                k = n - k;
            }
            double res = 1;
            for (int i = 1; i <= k; i++)
                res *= ((double)n - k + i) / i;
            return res;

        }

        /// <summary>
        /// Fits intensity against index 0..numPoints-1, using TotalIntensity of the first numPoints
        /// peaks, and returns the slope in M and the intercept in B; peaks must hold at least
        /// numPoints items.
        /// </summary>
        public static void LeastSquaresFitLinear(List<Peak2d> peaks, int numPoints, ref double M, ref double B)
        {

            double sumT = 0.0;
            double sumY = 0.0;
            double sumTY = 0.0;
            double sumTT = 0.0;
            for (int i = 0; i < numPoints; i++)
            {
                sumT += i;
                sumY += peaks[i].TotalIntensity;
                sumTY += i * peaks[i].TotalIntensity;
                sumTT += i * i;
            }

            // Delta is zero for zero or one point, and both outputs are then set to 0.
            double Delta = numPoints * sumTT - sumT * sumT;
            if (Delta != 0)
            {
                M = (numPoints * sumTY - sumT * sumY) / Delta;

                //slope rounded up to 3 decimal places otherwise peak detection will not find empty beginning peaks with neg slope or the first points for pos peaks
                M = Math.Floor(1000 * M + 0.5) / 1000;
                B = (sumY * sumTT - sumT * sumTY) / Delta;
                //intensity rounded up to 3 decimal places
                B = Math.Floor(1000 * B + 0.5) / 1000;
            }
            else
            {
                M = 0;
                B = 0;
            }
        }

        /// <summary>
        /// MathNet polynomial regression wrapper
        /// </summary>
        /// <param name="x_data"></param>
        /// <param name="y_data"></param>
        /// <param name="_order"></param>
        public static void PolynomialRegression(Vector x_data, Vector y_data, int _order)
        {
            // Mismatched lengths throw before any static state is changed.
            if (x_data.Length != y_data.Length)
                throw new IndexOutOfRangeException();

            xData = x_data;
            yData = y_data;
            order = _order;

            int m = x_data.Length;
            // Design matrix with m rows and order+1 columns; row i is 1, x, x^2 and so on up to
            // x^order.
            Matrix a = new Matrix(m, order + 1);
            for (int i = 0; i < m; i++)
                a.SetRowVector(VandermondeRow(xData[i]), i);

            Matrix A = Matrix.Transpose(a);
            Matrix b = new Matrix(y_data, m);
            // Solves the normal equations (A'a)c = A'y, so the coefficients run from the constant
            // term upward.
            coef = (A * a).Solve(A * b).GetColumnVector(0);
        }

        private static Vector VandermondeRow(double x)
        {
            double[] data = new double[order + 1];
            for (int j = 0; j <= order; ++j)
                data[j] = Math.Pow(x, j);
            return new Vector(data);
        }

        public static double Fit(double x)
        {
            // Evaluates c0 + c1*x + ...; with order 1 and coefficients 2 and 3, Fit(4) gives 2 +
            // 3*4 = 14.
            return Vector.ScalarProduct(VandermondeRow(x), coef);
        }

        public static int Order { get { return order; } }
        public static Vector Coefficients { get { return coef; } }
        public static Vector XData { get { return xData; } }
        public static Vector YData { get { return yData; } }
    }
}

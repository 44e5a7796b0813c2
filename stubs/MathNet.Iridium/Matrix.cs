// Stand-in for the Matrix class of the old Math.NET Iridium library, which no package registry
// serves. Only the members that the project's files call are here.
using System;

namespace MathNet.Numerics.LinearAlgebra
{
    /// <summary>
    /// A dense matrix of doubles.
    /// </summary>
    public class Matrix
    {
        private readonly double[,] data;

        public Matrix(int rows, int columns)
        {
            data = new double[rows, columns];
        }

        /// <summary>
        /// Takes the values column by column, so an array of length rows gives one column.
        /// </summary>
        public Matrix(double[] values, int rows)
        {
            // A length that is not a multiple of rows is cut silently: 7 values with 3 rows give 2
            // columns and drop the last value, where the library's packed-array constructor
            // rejects such a length.
            int columns = rows == 0 ? 0 : values.Length / rows;
            data = new double[rows, columns];
            for (int j = 0; j < columns; j++)
                for (int i = 0; i < rows; i++)
                    data[i, j] = values[j * rows + i];
        }

        private int RowCount
        {
            get { return data.GetLength(0); }
        }

        private int ColumnCount
        {
            get { return data.GetLength(1); }
        }

        public void SetRowVector(Vector v, int row)
        {
            if (v.Length != ColumnCount)
                throw new ArgumentException("The vector's length must match the column count.");
            for (int j = 0; j < ColumnCount; j++)
                data[row, j] = v[j];
        }

        public Vector GetColumnVector(int column)
        {
            Vector v = new Vector(RowCount);
            for (int i = 0; i < RowCount; i++)
                v[i] = data[i, column];
            return v;
        }

        public static Matrix Transpose(Matrix m)
        {
            Matrix t = new Matrix(m.ColumnCount, m.RowCount);
            for (int i = 0; i < m.RowCount; i++)
                for (int j = 0; j < m.ColumnCount; j++)
                    t.data[j, i] = m.data[i, j];
            return t;
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            if (a.ColumnCount != b.RowCount)
                throw new ArgumentException("Matrix dimensions must agree.");
            Matrix c = new Matrix(a.RowCount, b.ColumnCount);
            for (int i = 0; i < a.RowCount; i++)
                for (int j = 0; j < b.ColumnCount; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < a.ColumnCount; k++)
                        sum += a.data[i, k] * b.data[k, j];
                    c.data[i, j] = sum;
                }
            return c;
        }

        /// <summary>
        /// Solves this · X = rhs for a square matrix by Gaussian elimination with partial
        /// pivoting; throws InvalidOperationException when the matrix is singular.
        /// </summary>
        public Matrix Solve(Matrix rhs)
        {
            int n = RowCount;
            // Only square matrices are solved here; the library's Solve returns a least-squares
            // solution when there are more rows than columns.
            if (n != ColumnCount)
                throw new ArgumentException("The matrix must be square.");
            if (rhs.RowCount != n)
                throw new ArgumentException("Matrix row dimensions must agree.");

            int m = rhs.ColumnCount;
            double[,] a = (double[,])data.Clone();
            double[,] x = (double[,])rhs.data.Clone();

            double scale = 0;
            foreach (double value in a)
                scale = Math.Max(scale, Math.Abs(value));
            double threshold = scale * n * 1e-14;

            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int i = col + 1; i < n; i++)
                    if (Math.Abs(a[i, col]) > Math.Abs(a[pivot, col]))
                        pivot = i;
                if (!(Math.Abs(a[pivot, col]) > threshold))
                    throw new InvalidOperationException("Matrix is singular.");

                if (pivot != col)
                {
                    for (int j = 0; j < n; j++)
                    {
                        double t = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = t;
                    }
                    for (int j = 0; j < m; j++)
                    {
                        double t = x[col, j]; x[col, j] = x[pivot, j]; x[pivot, j] = t;
                    }
                }

                for (int i = col + 1; i < n; i++)
                {
                    double factor = a[i, col] / a[col, col];
                    for (int j = col; j < n; j++)
                        a[i, j] -= factor * a[col, j];
                    for (int j = 0; j < m; j++)
                        x[i, j] -= factor * x[col, j];
                }
            }

            Matrix result = new Matrix(n, m);
            for (int j = 0; j < m; j++)
                for (int i = n - 1; i >= 0; i--)
                {
                    double sum = x[i, j];
                    for (int k = i + 1; k < n; k++)
                        sum -= a[i, k] * result.data[k, j];
                    result.data[i, j] = sum / a[i, i];
                }
            return result;
        }
    }
}

// Stand-in for the Vector class of the old Math.NET Iridium library, which no package registry
// serves. Only the members that the project's files call are here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace MathNet.Numerics.LinearAlgebra
{
    /// <summary>
    /// A dense vector of doubles.
    /// </summary>
    public class Vector : IEnumerable<double>
    {
        private readonly double[] data;

        public Vector(int length)
        {
            data = new double[length];
        }

        /// <summary>
        /// Wraps the array; later writes through either are seen by both.
        /// </summary>
        public Vector(double[] components)
        {
            data = components;
        }

        public double this[int index]
        {
            get { return data[index]; }
            set { data[index] = value; }
        }

        public int Length
        {
            get { return data.Length; }
        }

        public static implicit operator double[](Vector v)
        {
            return v.data;
        }

        public static double ScalarProduct(Vector u, Vector v)
        {
            if (u.Length != v.Length)
                throw new ArgumentException("Vectors must have the same length.");
            double sum = 0;
            for (int i = 0; i < u.Length; i++)
                sum += u[i] * v[i];
            return sum;
        }

        public IEnumerator<double> GetEnumerator()
        {
            return ((IEnumerable<double>)data).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

/*
 * A dense matrix of doubles with product and sum operators. Each operator checks the shapes,
 * throws ArgumentException on a mismatch and returns a new matrix. The Matrix property hands out
 * the backing array itself, so writes through it change the matrix.
 */
using System;

namespace City.Common.Bms
{
    /// <summary>
    /// A rows x cols matrix of doubles with the matrix product and the sum.
    /// </summary>
    public class NNMatrix
    {
        private double[,] _matrix;

        public NNMatrix(int rows, int cols)
        {
            _matrix = new double[rows, cols];
        }

        public double[,] Matrix
        {
            get { return _matrix; }
            // Any shape may be assigned, because the operators read the dimensions from the array
            // on every call.
            set { _matrix = value; }
        }

        public static NNMatrix operator *(NNMatrix left, NNMatrix right)
        {
            // A rows x inner matrix times an inner x cols matrix gives rows x cols; for example,
            // 2x3 times 3x1 gives 2x1.
            int rows = left._matrix.GetLength(0), inner = left._matrix.GetLength(1), cols = right._matrix.GetLength(1);
            if (inner != right._matrix.GetLength(0))
                throw new ArgumentException("矩阵维数不匹配");
            NNMatrix result = new NNMatrix(rows, cols);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    for (int k = 0; k < inner; k++)
                        result._matrix[i, j] += left._matrix[i, k] * right._matrix[k, j];
            return result;
        }

        public static NNMatrix operator +(NNMatrix left, NNMatrix right)
        {
            int rows = left._matrix.GetLength(0), cols = left._matrix.GetLength(1);
            // Addition needs identical shapes; a 2x3 plus a 3x2 throws.
            if (rows != right._matrix.GetLength(0) || cols != right._matrix.GetLength(1))
                throw new ArgumentException("矩阵维数不匹配");
            NNMatrix result = new NNMatrix(rows, cols);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    result._matrix[i, j] = left._matrix[i, j] + right._matrix[i, j];
            return result;
        }
    }
}

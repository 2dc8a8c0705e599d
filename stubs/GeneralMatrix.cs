// Stand-in for DotNetMatrix.GeneralMatrix (the DotNetMatrix/JAMA matrix library, not served by NuGet):
// only the members that the mx* script functions and show() call, handing the work on to the served
// package MathNet.Numerics. Own code only where MathNet has no such member (Householder vectors H of
// the QR decomposition, the trace of a matrix that is not square).
using System;
using MathNet.Numerics.LinearAlgebra;

namespace DotNetMatrix
{
    public class GeneralMatrix
    {
        private readonly Matrix<double> m;

        public GeneralMatrix(int rows, int cols) { m = Matrix<double>.Build.Dense(rows, cols); }
        private GeneralMatrix(Matrix<double> matrix) { m = matrix; }

        public static GeneralMatrix Identity(int rows, int cols) { return new GeneralMatrix(Matrix<double>.Build.DenseIdentity(rows, cols)); }

        public int RowDimension { get { return m.RowCount; } }
        public int ColumnDimension { get { return m.ColumnCount; } }
        public double GetElement(int row, int col) { return m[row, col]; }
        public void SetElement(int row, int col, double value) { m[row, col] = value; }

        public GeneralMatrix Add(GeneralMatrix b) { return new GeneralMatrix(m + b.m); }
        public GeneralMatrix Multiply(double s) { return new GeneralMatrix(m * s); }
        public GeneralMatrix Multiply(GeneralMatrix b) { return new GeneralMatrix(m * b.m); }
        public GeneralMatrix ArrayMultiply(GeneralMatrix b) { return new GeneralMatrix(m.PointwiseMultiply(b.m)); }
        public GeneralMatrix ArrayRightDivide(GeneralMatrix b) { return new GeneralMatrix(m.PointwiseDivide(b.m)); }
        public GeneralMatrix Transpose() { return new GeneralMatrix(m.Transpose()); }

        public double Condition() { return m.ConditionNumber(); }
        public double Determinant() { return m.Determinant(); }
        public int Rank() { return m.Rank(); }

        public double Trace()
        {
            double t = 0;
            for (int i = 0; i < Math.Min(m.RowCount, m.ColumnCount); i++) t += m[i, i];
            return t;
        }

        /// <summary>The inverse, or the least-squares pseudo-inverse of a matrix that is not square.</summary>
        public GeneralMatrix Inverse() { return Solve(Identity(m.RowCount, m.RowCount)); }

        /// <summary>Solution of A*X = B: LU for a square A, least squares (QR) otherwise.</summary>
        public GeneralMatrix Solve(GeneralMatrix b)
        {
            if (m.RowCount == m.ColumnCount)
            {
                // MathNet's Rank counts only singular values it does not take as zero, whereas
                // JAMA's LU calls a matrix singular only on an exact zero pivot, so a nearly
                // singular matrix can throw here where JAMA would still solve it; the rank check
                // of the rectangular case below differs from JAMA's QR in the same way.
                if (m.Rank() < m.RowCount) throw new ArgumentException("Matrix is singular.");
                return new GeneralMatrix(m.LU().Solve(b.m));
            }
            if (m.RowCount < m.ColumnCount || m.Rank() < m.ColumnCount) throw new ArgumentException("Matrix is rank deficient.");
            return new GeneralMatrix(m.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(b.m));
        }

        public CholeskyDecomposition chol() { return new CholeskyDecomposition(m); }
        public EigenvalueDecomposition Eigen() { return new EigenvalueDecomposition(m); }
        public LUDecomposition LUD() { return new LUDecomposition(m); }
        public QRDecomposition QRD() { return new QRDecomposition(m); }
        public SingularValueDecomposition SVD() { return new SingularValueDecomposition(m); }

        public class CholeskyDecomposition
        {
            private readonly Matrix<double> l;
            /// <summary>
            /// MathNet's Cholesky throws for a matrix that is not positive definite, whereas JAMA's
            /// CholeskyDecomposition still builds L and only flags the matrix as not symmetric
            /// positive definite.
            /// </summary>
            internal CholeskyDecomposition(Matrix<double> a) { l = a.Cholesky().Factor; }
            public GeneralMatrix GetL() { return new GeneralMatrix(l); }
        }

        public class EigenvalueDecomposition
        {
            private readonly MathNet.Numerics.LinearAlgebra.Factorization.Evd<double> evd;
            internal EigenvalueDecomposition(Matrix<double> a) { evd = a.Evd(); }
            public GeneralMatrix GetV() { return new GeneralMatrix(evd.EigenVectors); }
            public GeneralMatrix D { get { return new GeneralMatrix(evd.D); } }
        }

        public class LUDecomposition
        {
            private readonly MathNet.Numerics.LinearAlgebra.Factorization.LU<double> lu;
            /// <summary>
            /// MathNet's LU takes only a square matrix and throws otherwise, unlike JAMA's
            /// LUDecomposition, which also factors a rectangular one.
            /// </summary>
            internal LUDecomposition(Matrix<double> a) { lu = a.LU(); }
            public GeneralMatrix L { get { return new GeneralMatrix(lu.L); } }
            public GeneralMatrix U { get { return new GeneralMatrix(lu.U); } }
        }

        public class QRDecomposition
        {
            private readonly Matrix<double> a;
            private readonly MathNet.Numerics.LinearAlgebra.Factorization.QR<double> qr;
            internal QRDecomposition(Matrix<double> matrix)
            {
                a = matrix;
                qr = matrix.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
            }
            public GeneralMatrix Q { get { return new GeneralMatrix(qr.Q); } }
            public GeneralMatrix R { get { return new GeneralMatrix(qr.R); } }

            /// <summary>Householder vectors, one a column, below and on the diagonal.</summary>
            public GeneralMatrix H
            {
                get
                {
                    Matrix<double> w = a.Clone();
                    int rows = w.RowCount, cols = w.ColumnCount;
                    Matrix<double> h = Matrix<double>.Build.Dense(rows, cols);
                    for (int k = 0; k < cols && k < rows; k++)
                    {
                        double norm = 0;
                        for (int i = k; i < rows; i++) norm = MathNet.Numerics.SpecialFunctions.Hypotenuse(norm, w[i, k]);
                        if (norm != 0)
                        {
                            if (w[k, k] < 0) norm = -norm;
                            for (int i = k; i < rows; i++) w[i, k] /= norm;
                            w[k, k] += 1;
                            for (int j = k + 1; j < cols; j++)
                            {
                                double s = 0;
                                for (int i = k; i < rows; i++) s += w[i, k] * w[i, j];
                                s = -s / w[k, k];
                                for (int i = k; i < rows; i++) w[i, j] += s * w[i, k];
                            }
                        }
                        for (int i = k; i < rows; i++) h[i, k] = w[i, k];
                    }
                    return new GeneralMatrix(h);
                }
            }
        }

        public class SingularValueDecomposition
        {
            private readonly Vector<double> s;
            internal SingularValueDecomposition(Matrix<double> a) { s = a.Svd(false).S; }
            public GeneralMatrix S { get { return new GeneralMatrix(Matrix<double>.Build.DenseOfDiagonalVector(s)); } }
        }
    }
}

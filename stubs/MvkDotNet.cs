// Stand-in for the machine's MvkDotNet and MvkDotNet64 libraries, which cannot be had here: only
// the affine matrix members that src/ calls, with the fit and the inverse handed to
// MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace MvkDotNet.Common.Params
{
    public class MvpHomMat
    {
        /// <summary>
        /// 3x3 row-major affine matrix.
        /// </summary>
        public double[] mat = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        /// <summary>
        /// Least-squares affine fit that maps each (px[i], py[i]) to (qx[i], qy[i]).
        /// </summary>
        public MvpHomMat MvpVectorToHomMat2d(double[] px, double[] py, double[] qx, double[] qy)
        {
            var a = Matrix<double>.Build.Dense(px.Length, 3, (i, j) => j == 0 ? px[i] : j == 1 ? py[i] : 1.0);
            var b = Matrix<double>.Build.DenseOfColumnArrays(qx, qy);
            var x = a.Solve(b);
            return new MvpHomMat
            {
                mat = new double[] { x[0, 0], x[1, 0], x[2, 0], x[0, 1], x[1, 1], x[2, 1], 0, 0, 1 }
            };
        }

        public MvpHomMat MvpHomMat2dInvert()
        {
            var inverse = Matrix<double>.Build.DenseOfRowMajor(3, 3, mat).Inverse();
            return new MvpHomMat { mat = inverse.ToRowMajorArray() };
        }

        public double MvpAffineTransPoint2d(double x, double y, out double qy)
        {
            qy = mat[3] * x + mat[4] * y + mat[5];
            return mat[0] * x + mat[1] * y + mat[2];
        }
    }
}

namespace MvkDotNet64
{
}

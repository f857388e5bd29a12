// Part of a plain stand-in for AutoCAD LT 2027 (not Autodesk code): points, vectors and 3D transforms.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        /// <summary>
        /// AutoCAD's Tolerance constructor takes equalVector first and equalPoint second, while
        /// this stub takes equalPoint first, so positional arguments written for AutoCAD land in
        /// the other property here.
        /// </summary>
        public Tolerance(double equalPoint, double equalVector)
        {
            EqualPoint = equalPoint;
            EqualVector = equalVector;
        }

        public double EqualPoint { get; }
        public double EqualVector { get; }
    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);

        public double GetDistanceTo(Point2d other) => (this - other).Length;
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d v) => new Point2d(a.X + v.X, a.Y + v.Y);
        public override string ToString() => "(" + Num.F(X) + "," + Num.F(Y) + ")";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>Unsigned angle between the two vectors, 0..π.</summary>
        public double GetAngleTo(Vector2d other)
        {
            return Math.Abs(Math.Atan2(X * other.Y - Y * other.X, X * other.X + Y * other.Y));
        }

        public override string ToString() => "(" + Num.F(X) + "," + Num.F(Y) + ")";
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public double GetDistanceTo(Point3d other) => (this - other).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d a, Vector3d v) => new Point3d(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
        public static Point3d operator -(Point3d a, Vector3d v) => new Point3d(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
        public override string ToString() => "(" + Num.F(X) + "," + Num.F(Y) + "," + Num.F(Z) + ")";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public Vector3d TransformBy(Matrix3d m) => m.Apply(Point3d.Origin + this) - m.Apply(Point3d.Origin);
        public override string ToString() => "(" + Num.F(X) + "," + Num.F(Y) + "," + Num.F(Z) + ")";
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Scale3d(double factor) : this(factor, factor, factor)
        {
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Affine 4x4 transform, row-major, applied to column vectors: p' = M p.
    /// A * B applies B first, then A (so transform * block.BlockTransform maps block coordinates
    /// into the outer space).</summary>
    public struct Matrix3d
    {
        private readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected", nameof(data));
            _m = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        /// <summary>Element at row, column (the default struct value reads as identity).</summary>
        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Scaling(double factor, Point3d center)
        {
            return Scaling(new Scale3d(factor), center);
        }

        public static Matrix3d Scaling(Scale3d s, Point3d center)
        {
            var origin = Point3d.Origin;
            var m = new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
            return Displacement(center - origin) * m * Displacement(origin - center);
        }

        /// <summary>Rotation by angle (radians, counter-clockwise seen against axis) about an axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            double len = axis.Length;
            if (len < 1e-12) throw new ArgumentException("zero axis", nameof(axis));
            double x = axis.X / len, y = axis.Y / len, z = axis.Z / len;
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1
            });
            var origin = Point3d.Origin;
            return Displacement(center - origin) * r * Displacement(origin - center);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                    r[i * 4 + j] = sum;
                }
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            if (_m == null) return p;
            return new Point3d(
                _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3],
                _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7],
                _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11]);
        }

        /// <summary>Inverse by Gauss-Jordan elimination; throws for a singular matrix.</summary>
        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, i + 4] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) throw new InvalidOperationException("Matrix is singular");
                for (int j = 0; j < 8; j++)
                {
                    double tmp = a[col, j];
                    a[col, j] = a[pivot, j];
                    a[pivot, j] = tmp;
                }
                double d = a[col, col];
                for (int j = 0; j < 8; j++) a[col, j] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int j = 0; j < 8; j++) a[r, j] -= f * a[col, j];
                }
            }
            var res = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) res[i * 4 + j] = a[i, j + 4];
            return new Matrix3d(res);
        }

        public bool IsEqualTo(Matrix3d other, Tolerance tol)
        {
            double eps = tol == null ? 1e-10 : Math.Max(tol.EqualPoint, tol.EqualVector);
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - other[i, j]) > eps) return false;
            return true;
        }
    }

    internal static class Num
    {
        public static string F(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
    }
}

// Stand-in for AutoCAD's geometry types (Autodesk.AutoCAD.Geometry): only the members that the
// plug-in calls, with real 4x4 matrix arithmetic (column vectors: (A * B) applies B first).
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() => new Vector3d(X / Length, Y / Length, Z / Length);
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public Point3d TransformBy(Matrix3d m)
        {
            var p = new[] { X, Y, Z, 1.0 };
            var r = new double[4];
            for (var i = 0; i < 4; i++)
                for (var k = 0; k < 4; k++)
                    r[i] += m[i, k] * p[k];
            return new Point3d(r[0] / r[3], r[1] / r[3], r[2] / r[3]);
        }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public struct Matrix3d
    {
        private readonly double[] _m; // row-major 4x4; null stands for the identity

        private Matrix3d(double[] m) { _m = m; }

        public double this[int row, int col] => _m == null ? (row == col ? 1.0 : 0.0) : _m[row * 4 + col];

        public static Matrix3d Identity => new Matrix3d(null);

        private static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Vector3d t) => new Matrix3d(new[]
        {
            x.X, y.X, z.X, t.X,
            x.Y, y.Y, z.Y, t.Y,
            x.Z, y.Z, z.Z, t.Z,
            0, 0, 0, 1.0
        });

        public static Matrix3d Displacement(Vector3d v) =>
            FromAxes(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), Vector3d.ZAxis, v);

        public static Matrix3d Scaling(double s, Point3d center) =>
            FromAxes(new Vector3d(s, 0, 0), new Vector3d(0, s, 0), new Vector3d(0, 0, s),
                new Vector3d(center.X * (1 - s), center.Y * (1 - s), center.Z * (1 - s)));

        /// <summary>Rotation by angle (counter-clockwise) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var rot = FromAxes(
                new Vector3d(t * u.X * u.X + c, t * u.X * u.Y + s * u.Z, t * u.X * u.Z - s * u.Y),
                new Vector3d(t * u.X * u.Y - s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z + s * u.X),
                new Vector3d(t * u.X * u.Z + s * u.Y, t * u.Y * u.Z - s * u.X, t * u.Z * u.Z + c),
                new Vector3d(0, 0, 0));
            return Displacement(center.GetAsVector()) * rot * Displacement(Point3d.Origin - center);
        }

        /// <summary>From the plane of the given normal to the world, the plane's X axis taken by the
        /// arbitrary axis rule of DXF files.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var xAxis = (Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64
                ? new Vector3d(0, 1, 0).CrossProduct(z)
                : Vector3d.ZAxis.CrossProduct(z)).GetNormal();
            return FromAxes(xAxis, z.CrossProduct(xAxis), z, new Vector3d(0, 0, 0));
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    for (var k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting.</summary>
        public Matrix3d Inverse()
        {
            var a = new double[4, 8];
            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 4; j++) a[i, j] = this[i, j];
                a[i, i + 4] = 1;
            }
            for (var col = 0; col < 4; col++)
            {
                var pivot = col;
                for (var i = col + 1; i < 4; i++)
                    if (Math.Abs(a[i, col]) > Math.Abs(a[pivot, col])) pivot = i;
                if (a[pivot, col] == 0) throw new InvalidOperationException("singular matrix");
                for (var j = 0; j < 8; j++)
                {
                    var tmp = a[col, j]; a[col, j] = a[pivot, j]; a[pivot, j] = tmp;
                }
                var d = a[col, col];
                for (var j = 0; j < 8; j++) a[col, j] /= d;
                for (var i = 0; i < 4; i++)
                {
                    if (i == col) continue;
                    var f = a[i, col];
                    for (var j = 0; j < 8; j++) a[i, j] -= f * a[col, j];
                }
            }
            var r = new double[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    r[i * 4 + j] = a[i, j + 4];
            return new Matrix3d(r);
        }
    }
}

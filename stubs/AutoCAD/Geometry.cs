// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.Geometry), written from the project's callers:
// points, vectors and 4x4 matrices with the plain vector math those callers need. Not AutoCAD.
using System;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d p) => GetVectorTo(p).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1).AsPoint();

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(DotProduct(this));
        /// <summary>
        /// AutoCAD's Vector3d makes DotProduct, CrossProduct and TransformBy public; here they are
        /// internal, so code outside this assembly cannot call them.
        /// </summary>
        internal double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        internal Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d GetNormal() => MultiplyBy(1 / Length);
        public Vector3d MultiplyBy(double f) => new Vector3d(X * f, Y * f, Z * f);
        internal Vector3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 0);
        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

        /// <summary>Projects along projectionDirection onto the plane through the origin with the given normal.</summary>
        public Vector3d ProjectTo(Vector3d planeNormal, Vector3d projectionDirection)
            => this - projectionDirection.MultiplyBy(DotProduct(planeNormal) / projectionDirection.DotProduct(planeNormal));

        /// <summary>Angle in [0, 2π) of the vector's projection on the plane, from the plane's X axis.</summary>
        public double AngleOnPlane(Plane plane)
        {
            var a = Math.Atan2(DotProduct(plane.YAxis), DotProduct(plane.XAxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        internal Point3d AsPoint() => new Point3d(X, Y, Z);

        /// <summary>The DXF "arbitrary axis" rule: the X axis a plane with normal n takes.</summary>
        internal static Vector3d ArbitraryXAxis(Vector3d n)
            => (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? YAxis.CrossProduct(n) : ZAxis.CrossProduct(n)).GetNormal();
    }

    public class Plane
    {
        /// <summary>
        /// This constructor ignores the origin argument, and Normal, XAxis and YAxis are internal
        /// here, while AutoCAD's Plane keeps its origin and exposes Normal publicly.
        /// </summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Normal = normal.GetNormal();
            XAxis = Vector3d.ArbitraryXAxis(Normal);
            YAxis = Normal.CrossProduct(XAxis);
        }
        internal Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }

    /// <summary>
    /// AutoCAD's CoordinateSystem3d also carries Origin, Yaxis and Zaxis; this one holds only
    /// Xaxis, so Matrix3d.CoordinateSystem3d gives just the image of the X axis.
    /// </summary>
    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Vector3d x) { Xaxis = x; }
        public Vector3d Xaxis { get; }
    }

    /// <summary>A 4x4 affine matrix acting on column vectors (x, y, z, w).</summary>
    public struct Matrix3d
    {
        private readonly double[,] m;
        private Matrix3d(double[,] m) { this.m = m; }
        private double[,] M => m ?? new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public static Matrix3d Identity => new Matrix3d(null);

        public static Matrix3d Displacement(Vector3d v)
            => new Matrix3d(new double[,] { { 1, 0, 0, v.X }, { 0, 1, 0, v.Y }, { 0, 0, 1, v.Z }, { 0, 0, 0, 1 } });

        /// <summary>Right-handed rotation by angle about axis through center (Rodrigues' formula).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var r = new double[,]
            {
                { t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0 },
                { t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0 },
                { t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0 },
                { 0, 0, 0, 1 }
            };
            var shift = center.GetAsVector() - new Matrix3d(r).Apply(center.X, center.Y, center.Z, 0);
            r[0, 3] = shift.X; r[1, 3] = shift.Y; r[2, 3] = shift.Z;
            return new Matrix3d(r);
        }

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(1, 0, 0, 0));

        /// <summary>The stand-in builds only moves and turns, so the inverse is the transposed turn and the move undone.</summary>
        public Matrix3d Inverse()
        {
            // AutoCAD's Inverse works for any invertible matrix, while this one transposes the 3x3
            // part. A matrix that scales or shears therefore gets a wrong inverse here.
            var a = M;
            var inv = new double[4, 4];
            inv[3, 3] = 1;
            for (var r = 0; r < 3; r++)
                for (var c = 0; c < 3; c++)
                {
                    inv[r, c] = a[c, r];
                    inv[r, 3] -= a[c, r] * a[c, 3];
                }
            return new Matrix3d(inv);
        }

        internal Vector3d Apply(double x, double y, double z, double w)
        {
            var a = M;
            return new Vector3d(a[0, 0] * x + a[0, 1] * y + a[0, 2] * z + a[0, 3] * w,
                a[1, 0] * x + a[1, 1] * y + a[1, 2] * z + a[1, 3] * w,
                a[2, 0] * x + a[2, 1] * y + a[2, 2] * z + a[2, 3] * w);
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }
    }

    public class Point3dCollection : Collection<Point3d>
    {
    }
}

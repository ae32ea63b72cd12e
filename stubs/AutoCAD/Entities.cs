// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices entities), written from the project's
// callers. Where AutoCAD runs a geometry kernel this does the simplest honest thing, said at each place. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public int ColorIndex { get; set; } = 256;

        /// <summary>The DXF type name a selection filter matches (DxfCode.Start).</summary>
        internal abstract string DxfName { get; }

        /// <summary>The stand-in's database defaults: layer "0", colour ByLayer.</summary>
        public void SetDatabaseDefaults()
        {
            Layer = "0";
            ColorIndex = 256;
        }

        internal virtual IEnumerable<Point3d> Outline() => throw new InvalidOperationException("The entity has no extents");

        /// <summary>The box around the entity's outline (see each Outline).</summary>
        public Extents3d GeometricExtents
        {
            get
            {
                var pts = Outline().ToList();
                return new Extents3d(new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                    new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
            }
        }
    }

    /// <summary>
    /// AutoCAD runs a geometry kernel on curves. The stand-in's simplest honest replacement: every curve is a path of
    /// straight pieces (circles and polyline arcs sampled into short chords, rays and xlines cut 1e9 units long), and
    /// closest points, distances along the curve, intersections and extents are worked out on that path. Curves are
    /// never extended, and intersections are found in the XY projection.
    /// </summary>
    public abstract class Curve : Entity
    {
        internal const double Far = 1e9;
        internal abstract List<Point3d> Path();
        internal override IEnumerable<Point3d> Outline() => Path();

        public Point3d StartPoint => Path()[0];

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => Closest(givenPoint, null, out _);

        /// <summary>The path point nearest to givenPoint when both are seen along direction (projected on its plane).</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => Closest(givenPoint, direction, out _);

        /// <summary>The length of the path up to the path point nearest to point.</summary>
        public double GetDistAtPoint(Point3d point)
        {
            Closest(point, null, out var dist);
            return dist;
        }

        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            if (!(entityPointer is Curve other)) return;
            List<Point3d> a = Path(), b = other.Path();
            for (var i = 0; i + 1 < a.Count; i++)
                for (var j = 0; j + 1 < b.Count; j++)
                    if (Cross(a[i], a[i + 1], b[j], b[j + 1], out var hit) && !points.Any(p => p.DistanceTo(hit) < 1e-9))
                        points.Add(hit);
        }

        private Point3d Closest(Point3d p, Vector3d? direction, out double dist)
        {
            Vector3d Seen(Vector3d v) => direction is Vector3d d ? v.ProjectTo(d, d) : v;
            var path = Path();
            var best = path[0];
            double bestGap = double.MaxValue, run = 0;
            dist = 0;
            for (var i = 0; i + 1 < path.Count; i++)
            {
                var seg = path[i + 1] - path[i];
                var seen = Seen(seg);
                var len2 = seen.DotProduct(seen);
                var t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, Seen(p - path[i]).DotProduct(seen) / len2));
                var q = path[i] + seg.MultiplyBy(t);
                if (Seen(p - q).Length < bestGap)
                {
                    bestGap = Seen(p - q).Length;
                    best = q;
                    dist = run + seg.Length * t;
                }
                run += seg.Length;
            }
            return best;
        }

        /// <summary>Where segments a0-a1 and b0-b1 cross in XY; the point is taken on the shorter one.</summary>
        private static bool Cross(Point3d a0, Point3d a1, Point3d b0, Point3d b1, out Point3d hit)
        {
            hit = a0;
            double rx = a1.X - a0.X, ry = a1.Y - a0.Y, sx = b1.X - b0.X, sy = b1.Y - b0.Y, qx = b0.X - a0.X, qy = b0.Y - a0.Y;
            var d = rx * sy - ry * sx;
            if (Math.Abs(d) <= 1e-12 * Math.Sqrt((rx * rx + ry * ry) * (sx * sx + sy * sy))) return false;
            double t = (qx * sy - qy * sx) / d, u = (qx * ry - qy * rx) / d;
            const double eps = 1e-9;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return false;
            hit = (a1 - a0).Length <= (b1 - b0).Length ? a0 + (a1 - a0).MultiplyBy(t) : b0 + (b1 - b0).MultiplyBy(u);
            return true;
        }

        /// <summary>Points of an arc about center in the plane with the given normal, from angle start through sweep.</summary>
        internal static IEnumerable<Point3d> Arc(Point3d center, Vector3d normal, double radius, double start, double sweep, int steps)
        {
            var x = Vector3d.ArbitraryXAxis(normal);
            var y = normal.GetNormal().CrossProduct(x);
            for (var k = 0; k <= steps; k++)
            {
                var a = start + sweep * k / steps;
                yield return center + x.MultiplyBy(radius * Math.Cos(a)) + y.MultiplyBy(radius * Math.Sin(a));
            }
        }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }
        public new Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        internal override string DxfName => "LINE";
        internal override List<Point3d> Path() => new List<Point3d> { StartPoint, EndPoint };
    }

    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }
        public Point3d Center { get; }
        public Vector3d Normal { get; }
        public double Radius { get; }
        internal override string DxfName => "CIRCLE";
        internal override List<Point3d> Path() => Arc(Center, Normal, Radius, 0, 2 * Math.PI, 128).ToList();
    }

    /// <summary>A lightweight polyline in a plane parallel to XY at its elevation; start and end widths are not kept.</summary>
    public class Polyline : Curve
    {
        private List<Point2d> vertices = new List<Point2d>();
        private List<double> bulges = new List<double>();
        private double elevation;

        public bool Closed { get; set; }
        public int NumberOfVertices => vertices.Count;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            vertices.Insert(index, pt);
            bulges.Insert(index, bulge);
        }

        public void SetBulgeAt(int index, double bulge) => bulges[index] = bulge;
        public Point3d GetPoint3dAt(int value) => new Point3d(vertices[value].X, vertices[value].Y, elevation);

        /// <summary>Moves the vertices; the polyline stays parallel to XY, so only moves and turns about Z are exact.</summary>
        public void TransformBy(Matrix3d transform)
        {
            for (var i = 0; i < vertices.Count; i++)
            {
                var p = GetPoint3dAt(i).TransformBy(transform);
                vertices[i] = new Point2d(p.X, p.Y);
            }
            elevation = new Point3d(0, 0, elevation).TransformBy(transform).Z;
        }

        public override object Clone()
        {
            var c = (Polyline)base.Clone();
            c.vertices = new List<Point2d>(vertices);
            c.bulges = new List<double>(bulges);
            return c;
        }

        internal override string DxfName => "LWPOLYLINE";

        /// <summary>A bulge b is tan(θ/4) of the arc's included angle θ, counter-clockwise when positive.</summary>
        internal override List<Point3d> Path()
        {
            var path = new List<Point3d>();
            if (vertices.Count > 0) path.Add(GetPoint3dAt(0));
            var count = Closed ? vertices.Count : vertices.Count - 1;
            for (var i = 0; i < count; i++)
            {
                Point3d p = GetPoint3dAt(i), q = GetPoint3dAt((i + 1) % vertices.Count);
                var b = bulges[i];
                if (b == 0 || p == q)
                {
                    path.Add(q);
                    continue;
                }
                var chord = q - p;
                var left = new Vector3d(-chord.Y, chord.X, 0).GetNormal();
                var center = p + chord.MultiplyBy(0.5) + left.MultiplyBy(chord.Length * (1 - b * b) / (4 * b));
                var start = Math.Atan2(p.Y - center.Y, p.X - center.X);
                path.AddRange(Arc(center, Vector3d.ZAxis, p.DistanceTo(center), start, 4 * Math.Atan(b), 16).Skip(1));
            }
            return path;
        }
    }

    /// <summary>Old-style polylines keep their vertices as separate objects in the database.</summary>
    public abstract class VertexPolyline<TVertex> : Curve, IEnumerable<ObjectId> where TVertex : Vertex
    {
        private readonly List<TVertex> vertices = new List<TVertex>();

        /// <summary>The polyline must already be in a database.</summary>
        public ObjectId AppendVertex(TVertex vertexToAppend)
        {
            Database.Add(vertexToAppend);
            vertices.Add(vertexToAppend);
            return vertexToAppend.Id;
        }

        public IEnumerator<ObjectId> GetEnumerator() => vertices.Select(v => v.Id).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal override string DxfName => "POLYLINE";
        internal override List<Point3d> Path() => vertices.Where(v => !v.IsErased).Select(v => v.Position).ToList();
    }

    public class Polyline2d : VertexPolyline<Vertex2d>
    {
    }

    public class Polyline3d : VertexPolyline<PolylineVertex3d>
    {
    }

    public abstract class Vertex : Entity
    {
        public Point3d Position { get; set; }
        internal override string DxfName => "VERTEX";
    }

    /// <summary>Bulges of old-style 2D polylines are not kept: their segments are straight.</summary>
    public class Vertex2d : Vertex
    {
    }

    public class PolylineVertex3d : Vertex
    {
    }

    public class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        internal override string DxfName => "RAY";
        internal override List<Point3d> Path() => new List<Point3d> { BasePoint, BasePoint + UnitDir.MultiplyBy(Far) };
    }

    public class Xline : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        internal override string DxfName => "XLINE";
        internal override List<Point3d> Path() => new List<Point3d> { BasePoint + UnitDir.MultiplyBy(-Far), BasePoint + UnitDir.MultiplyBy(Far) };
    }

    public class BlockReference : Entity
    {
        private readonly ObjectId blockTableRecord;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            this.blockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public string Name => (blockTableRecord.Object as BlockTableRecord)?.Name ?? "";
        internal override string DxfName => "INSERT";
    }

    public enum TextHorizontalMode
    {
        TextLeft,
        TextCenter
    }

    public enum TextVerticalMode
    {
        TextBase,
        TextVerticalMid
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        internal override string DxfName => "TEXT";

        /// <summary>
        /// AutoCAD measures text with its font. The stand-in has no fonts: each character is a box 0.8 of the height
        /// wide and the height tall, placed from Position for left/baseline text and from AlignmentPoint otherwise.
        /// </summary>
        internal override IEnumerable<Point3d> Outline()
        {
            double w = 0.8 * Height * TextString.Length, h = Height;
            var anchor = HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase ? Position : AlignmentPoint;
            var x0 = HorizontalMode == TextHorizontalMode.TextCenter ? -w / 2 : 0;
            var y0 = VerticalMode == TextVerticalMode.TextVerticalMid ? -h / 2 : 0;
            var turn = Matrix3d.Rotation(Rotation, Vector3d.ZAxis, anchor);
            return new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) }
                .Select(c => new Point3d(anchor.X + c.Item1, anchor.Y + c.Item2, anchor.Z).TransformBy(turn));
        }
    }

    public enum HatchPatternType
    {
        PreDefined
    }

    public enum HatchLoopTypes
    {
        Outermost
    }

    /// <summary>
    /// AutoCAD evaluates a hatch's fill from its loops. The stand-in keeps each loop as its boundary curves' path,
    /// taken when the loop is appended (so the boundary may be erased afterwards), and computes no fill lines.
    /// </summary>
    public class Hatch : Entity
    {
        private readonly List<List<Point3d>> loops = new List<List<Point3d>>();
        private string patternName;

        public bool Associative { get; set; }
        public double Elevation { get; set; }

        public void SetHatchPattern(HatchPatternType patternType, string patternName) => this.patternName = patternName;

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjectIds)
            => loops.Add(dbObjectIds.SelectMany(id => ((Curve)id.Object).Path()).ToList());

        /// <summary>Fails as AutoCAD does when there is nothing to evaluate.</summary>
        public void EvaluateHatch(bool underestimateNumLines)
        {
            if (patternName == null || loops.Count == 0) throw new InvalidOperationException("The hatch has no pattern or no loop");
        }

        internal override string DxfName => "HATCH";
        internal override IEnumerable<Point3d> Outline() => loops.SelectMany(l => l).Select(p => new Point3d(p.X, p.Y, Elevation));
    }
}

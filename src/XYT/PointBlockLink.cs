/*
 * Pairs a point with a block's ObjectId and name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Brimeto.XYT
{
    public class PointBlockLink
    {
        public Point3d Point { get; set; }
        public ObjectId BlockId { get; set; }
        public string BlockName { get; set; }
    }
}

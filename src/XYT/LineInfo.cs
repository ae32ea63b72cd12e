/*
 * Holds, for one numbered label, its text parts, positions, rotation and the ObjectIds of the
 * drawing entities tied to it, and opens those entities on demand through a caller's transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Brimeto.XYT
{
    public class LineInfo
    {
        public string Prefix;
        public string Sufix;
        public int Number;
        public Point3d Point;
        public Point3d TextPoint;
        public double Rotation;
        public ObjectId LineId;
        public ObjectId TextId;
        public ObjectId ContainerId;
        public ObjectId DotId;
        public ObjectId BackGroundId;
        public ObjectId BlockId;
        public string BlockName;

        public LineInfo(string prefix, string sufix)
        {
            Prefix = prefix;
            Sufix = sufix;
        }
        /// <summary>
        /// Builds the label text by concatenation; for example Prefix "P", Number 12 and Sufix "-A"
        /// give "P12-A". The constructor leaves Number at 0 until it is assigned.
        /// </summary>
        public string GetString() => Prefix + Number.ToString() + Sufix;
        /// <summary>
        /// Each getter returns null when its id is ObjectId.Null instead of opening it, and opens
        /// for write only when write is true; the cast throws if the id refers to a different
        /// entity type.
        /// </summary>
        public Line GetLine(Transaction acTrans, bool write = false) => LineId != ObjectId.Null ? (Line)acTrans.GetObject(LineId, write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
        public DBText GetText(Transaction acTrans, bool write = false) => TextId != ObjectId.Null ? (DBText)acTrans.GetObject(TextId, write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
        public Entity GetContainer(Transaction acTrans, bool write = false) => ContainerId != ObjectId.Null ? (Entity)acTrans.GetObject(ContainerId, write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
        public Entity GetDot(Transaction acTrans, bool write = false) => DotId != ObjectId.Null ? (Entity)acTrans.GetObject(DotId, write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
        public Entity GetBackground(Transaction acTrans, bool write = false) => BackGroundId != ObjectId.Null ? (Entity)acTrans.GetObject(BackGroundId, write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
        /// <summary>
        /// Unlike the other getters, this one also returns null for an erased block, and it opens
        /// through ObjectId.GetObject rather than through acTrans.
        /// </summary>
        public BlockReference GetBlock(Transaction acTrans, bool write = false) => (BlockId != ObjectId.Null && !BlockId.IsErased) ? (BlockReference)BlockId.GetObject(write ? OpenMode.ForWrite : OpenMode.ForRead) : null;
    }
}

// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.EditorInput), written from the project's callers: an Editor
// whose prompts are answered from a queue the caller fills, and select-all with type and layer filters. Not AutoCAD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
        None,
        Error
    }

    // The stand-in has no command line, so prompt messages are not shown anywhere.

    public class PromptIntegerOptions
    {
        private int defaultValue;
        public PromptIntegerOptions(string messageAndKeywords) { }
        internal bool HasDefault { get; private set; }
        public int DefaultValue
        {
            get => defaultValue;
            set
            {
                defaultValue = value;
                HasDefault = true;
            }
        }
    }

    public class PromptPointOptions
    {
        public PromptPointOptions(string messageAndKeywords) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public class PromptEntityOptions
    {
        public PromptEntityOptions(string messageAndKeywords) { }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, int value) : base(status) { Value = value; }
        public int Value { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id) : base(status) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }
        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    public class SelectionFilter
    {
        internal readonly TypedValue[] Conditions;
        public SelectionFilter(TypedValue[] value) { Conditions = value; }
    }

    public class Editor
    {
        internal Editor(Document document) { Document = document; }

        public Document Document { get; }

        /// <summary>
        /// The stand-in has no user: each prompt takes the next queued answer, an int for GetInteger, a Point3d (in
        /// UCS) for GetPoint, an ObjectId for GetEntity, ObjectIds (any IEnumerable&lt;ObjectId&gt;) for GetSelection,
        /// or a PromptStatus: None is Enter (asked again unless the prompt allows none; it takes the default of an
        /// integer prompt), Cancel is Esc. An empty queue answers Cancel.
        /// </summary>
        public Queue<object> Answers { get; } = new Queue<object>();

        public Matrix3d CurrentUserCoordinateSystem { get; } = Matrix3d.Identity;

        private PromptStatus Next<T>(bool allowNone, out T value)
        {
            while (true)
            {
                value = default(T);
                if (Answers.Count == 0) return PromptStatus.Cancel;
                var answer = Answers.Dequeue();
                if (!(answer is PromptStatus status))
                {
                    value = (T)answer;
                    return PromptStatus.OK;
                }
                if (status != PromptStatus.None || allowNone) return status;
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var status = Next(options.HasDefault, out int value);
            if (status == PromptStatus.None) return new PromptIntegerResult(PromptStatus.OK, options.DefaultValue);
            return new PromptIntegerResult(status, value);
        }

        public PromptPointResult GetPoint(PromptPointOptions options) => new PromptPointResult(Next(options.AllowNone, out Point3d p), p);
        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options) => new PromptEntityResult(Next(false, out ObjectId id), id);

        /// <summary>Enter or an empty pick selects nothing, which AutoCAD answers with Error.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
            => Selected(Next(true, out IEnumerable<ObjectId> ids), ids?.ToArray());

        public PromptSelectionResult SelectAll() => SelectAll(null);

        /// <summary>
        /// Every entity in model space that meets all the filter's conditions: DxfCode.Start (the DXF type name) and
        /// DxfCode.LayerName, each matched without case, with * and ? wildcards and comma-separated alternatives.
        /// </summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var ids = Document.Database.ModelSpace.Entities
                .Where(e => !e.IsErased && (filter == null || filter.Conditions.All(c => Matches(e, c))))
                .Select(e => e.Id).ToArray();
            return Selected(PromptStatus.OK, ids);
        }

        private static PromptSelectionResult Selected(PromptStatus status, ObjectId[] ids)
        {
            if (status == PromptStatus.None || (status == PromptStatus.OK && ids.Length == 0)) status = PromptStatus.Error;
            return new PromptSelectionResult(status, status == PromptStatus.OK ? new SelectionSet(ids) : null);
        }

        private static bool Matches(Entity e, TypedValue condition)
        {
            string actual;
            switch ((DxfCode)condition.TypeCode)
            {
                case DxfCode.Start:
                    actual = e.DxfName;
                    break;
                case DxfCode.LayerName:
                    actual = e.Layer;
                    break;
                default:
                    throw new ArgumentException("The stand-in filters only on entity type and layer name");
            }
            var pattern = Regex.Escape((string)condition.Value).Replace(@"\*", ".*").Replace(@"\?", ".").Replace(",", "|");
            return Regex.IsMatch(actual, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase);
        }

        /// <summary>The stand-in has no screen to update.</summary>
        public void UpdateScreen() { }
    }
}

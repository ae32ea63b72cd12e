// Stand-in for AutoCAD's managed API (Autodesk.AutoCAD.DatabaseServices.Table and its cells), written from the
// project's callers. Not AutoCAD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellMargins
    {
        Top,
        Left,
        Bottom,
        Right
    }

    public class Column
    {
        public double Width { get; set; } = 10;
    }

    public class Row
    {
        internal List<Cell> Cells = new List<Cell>();
        internal double Height;
        public double TextHeight { get; set; }

        internal Row CopyFor(Table table)
        {
            var r = new Row { Height = Height, TextHeight = TextHeight };
            r.Cells = Cells.Select(c => c.CopyFor(table, r)).ToList();
            return r;
        }
    }

    public class CellBorder
    {
        public Color Color { get; set; }
    }

    public class CellBorders
    {
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
    }

    public class Cell
    {
        private readonly Table table;
        private readonly Row row;
        internal double[] Margins = new double[4];

        internal Cell(Table table, Row row)
        {
            this.table = table;
            this.row = row;
        }

        public int Row => table.RowList.IndexOf(row);
        public int Column => row.Cells.IndexOf(this);
        public object Value { get; set; }
        public string TextString
        {
            get => Value?.ToString() ?? "";
            set => Value = value;
        }
        public Color ContentColor { get; set; }
        public CellBorders Borders { get; } = new CellBorders();

        internal Cell CopyFor(Table t, Row r)
        {
            var c = new Cell(t, r) { Value = Value, ContentColor = ContentColor, Margins = (double[])Margins.Clone() };
            foreach (var side in new Func<CellBorders, CellBorder>[] { b => b.Top, b => b.Bottom, b => b.Left, b => b.Right })
                side(c.Borders).Color = side(Borders).Color;
            return c;
        }
    }

    /// <summary>A block of cells from (topRow, leftColumn) to (bottomRow, rightColumn); its indexer counts from its corner.</summary>
    public class CellRange
    {
        private readonly Table table;
        internal readonly int Top, Left, Bottom, Right;

        private CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            this.table = table;
            Top = topRow;
            Left = leftColumn;
            Bottom = bottomRow;
            Right = rightColumn;
        }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
            => new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);

        public Cell this[int row, int column] => table.CellAt(Top + row, Left + column);

        internal bool Overlaps(CellRange o) => Top <= o.Bottom && o.Top <= Bottom && Left <= o.Right && o.Left <= Right;
        internal CellRange Moved(Table t, int rows) => new CellRange(t, Top + rows, Left, Bottom + rows, Right);
    }

    /// <summary>
    /// A grid of rows and columns placed at Position (its top-left corner), its rows running along Direction and
    /// stacked downwards. A cell inside merged cells stands for the merge's top-left cell when indexed.
    /// </summary>
    public class Table : BlockReference, IEnumerable
    {
        internal List<Row> RowList = new List<Row>();
        private List<Column> columns = new List<Column>();
        private List<CellRange> merged = new List<CellRange>();

        public Table() : base(Point3d.Origin, ObjectId.Null) { }

        public ObjectId TableStyle { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public IReadOnlyList<Row> Rows => RowList;
        public IReadOnlyList<Column> Columns => columns;
        public CellRange Cells => CellRange.Create(this, 0, 0, RowList.Count - 1, columns.Count - 1);
        internal override string DxfName => "ACAD_TABLE";

        internal Cell CellAt(int row, int column)
        {
            var m = merged.FirstOrDefault(r => r.Overlaps(CellRange.Create(this, row, column, row, column)));
            return m == null ? RowList[row].Cells[column] : RowList[m.Top].Cells[m.Left];
        }

        /// <summary>New rows are 1 unit high and new columns 10 units wide.</summary>
        public void SetSize(int rows, int columns)
        {
            while (this.columns.Count < columns)
            {
                this.columns.Add(new Column());
                foreach (var r in RowList) r.Cells.Add(new Cell(this, r));
            }
            while (this.columns.Count > columns)
            {
                this.columns.RemoveAt(this.columns.Count - 1);
                foreach (var r in RowList) r.Cells.RemoveAt(r.Cells.Count - 1);
            }
            if (RowList.Count > rows) RowList.RemoveRange(rows, RowList.Count - rows);
            InsertRows(RowList.Count, 1, rows - RowList.Count);
        }

        public void InsertRows(int row, double height, int rows)
        {
            for (var i = 0; i < rows; i++)
            {
                var r = new Row { Height = height };
                r.Cells = columns.Select(c => new Cell(this, r)).ToList();
                RowList.Insert(row + i, r);
            }
            if (rows > 0) merged = merged.Select(m => m.Top >= row ? m.Moved(this, rows) : m).ToList();
        }

        public void MergeCells(CellRange range)
        {
            UnmergeCells(range);
            merged.Add(range);
        }

        public void UnmergeCells(CellRange range) => merged.RemoveAll(m => m.Overlaps(range));

        public void SetMargin(int row, int column, CellMargins nMargin, double fMargins) => RowList[row].Cells[column].Margins[(int)nMargin] = fMargins;

        /// <summary>
        /// AutoCAD lays a table out with its fonts. The stand-in only grows each row to fit its text height plus its
        /// cells' largest top and bottom margins.
        /// </summary>
        public void GenerateLayout()
        {
            foreach (var r in RowList)
                r.Height = Math.Max(r.Height, r.TextHeight + r.Cells.Select(c => c.Margins[(int)CellMargins.Top] + c.Margins[(int)CellMargins.Bottom]).DefaultIfEmpty().Max());
        }

        public void TransformBy(Matrix3d transform)
        {
            // Only Position and Direction change here, so a scaling matrix leaves column widths
            // and row heights as they were, whereas AutoCAD applies the whole matrix to the table.
            Position = Position.TransformBy(transform);
            Direction = Direction.TransformBy(transform).GetNormal();
        }

        internal override IEnumerable<Point3d> Outline()
        {
            var along = Direction.GetNormal().MultiplyBy(columns.Sum(c => c.Width));
            var down = Vector3d.ZAxis.CrossProduct(Direction.GetNormal()).MultiplyBy(-RowList.Sum(r => r.Height));
            return new[] { Position, Position + along, Position + down, Position + along + down };
        }

        public override object Clone()
        {
            var t = (Table)base.Clone();
            t.columns = columns.Select(c => new Column { Width = c.Width }).ToList();
            t.RowList = RowList.Select(r => r.CopyFor(t)).ToList();
            t.merged = merged.Select(m => m.Moved(t, 0)).ToList();
            return t;
        }

        public IEnumerator GetEnumerator() => RowList.SelectMany(r => r.Cells).GetEnumerator();
    }
}

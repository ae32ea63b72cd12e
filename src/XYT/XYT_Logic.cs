/*
 * Numbers points in an AutoCAD drawing and keeps a coordinate table in step with them: each
 * numbered point gets a leader line from the point to its label, a circle, rectangle or slot
 * holding the number text, and optionally a solid dot and a solid background. ProcessCommand runs
 * one dialog action per transaction; most actions load a table into the shared TableInfo field
 * through ReadTableInfo, change its Lines list, and call GenerateTable, which erases and redraws
 * the table and every label and then stores the state back through WriteTableInfo. The table keeps
 * its settings and per-row entity handles in Xrecords, and each leader line, label text and linked
 * block keeps the table's handle, which is how GetTableFromEntity finds the owning table. Database
 * and command events collect tables whose entities were edited and, when the command ends,
 * renumber and refresh them. Because TableInfo is replaced on every read, each method must read
 * the table it means to change just before using TableInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using MoreLinq;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Brimeto.XYT
{
    /// <summary>
    /// One instance serves one document. TableInfo, Format, PreviousTableId and the modification
    /// lists are shared by every action and event handler of that document, and most methods below
    /// read or write TableInfo instead of taking the table as a parameter.
    /// </summary>
    internal class XYT_Logic
    {
        /// <summary>
        /// Dialog model created from the drawing's file name; ProcessCommand fills its
        /// DocumentLayers before each dialog, ShowDialog reads its Action and Format, and
        /// CopyFormatToForm writes a table's format back into it.
        /// </summary>
        private readonly Model frmConf;

        /// <summary>
        /// Document whose transaction manager, lock, editor and events every action and handler
        /// uses; set once by the constructor.
        /// </summary>
        private Document acDoc;

        // Xrecord keywords
        private const string KeywordConfig = "TCOORD-Configuration";
        /// <summary>
        /// Keys of the per-row lists stored on each table. Entry k of every list belongs to table
        /// row k + 2, because rows 0 and 1 hold the titles, and WriteTableInfo writes all lists in
        /// the order of TableInfo.Lines so the indices stay aligned.
        /// </summary>
        private const string KeywordLineList = "TCOORD-LineList";
        private const string KeywordTextList = "TCOORD-TextList";
        private const string KeywordContainerList = "TCOORD-ContainerList";
        private const string KeywordDotList = "TCOORD-DotList";
        private const string KeywordRotationList = "TCOORD-RotationList";
        private const string KeywordBackGround = "TCOORD-BackGround";
        /// <summary>
        /// Key of the one-handle Xrecord written on each leader line and label text, pointing back
        /// to the owning table; GetTableFromEntity reads it.
        /// </summary>
        private const string KeywordEntityData = "TCOORD-EntityData";
        /// <summary>
        /// Used in two places: on a table it is the per-row list of block handles, and on a linked
        /// block reference it is a one-handle Xrecord pointing to the owning table.
        /// </summary>
        private const string KeywordBlockData = "TCOORD-BlockData";
        /// <summary>
        /// On the table, a per-row flag telling ReadTableInfo whether the matching entry of the
        /// block handle list is a real link.
        /// </summary>
        private const string KeywordBlockDataContained = "TCOORD-BlockDataContained";
        /// <summary>
        /// Per-row block names, written for every row whether or not it has a linked block.
        /// </summary>
        private const string KeywordBlockDataNames = "TCOORD-BlockDataNames";

        /// <summary>
        /// Shown in the type column for rows whose block name is null or empty, such as the points
        /// made by Number3DLines, which use an empty name.
        /// </summary>
        private const string noBlockNameString = "*";

        // Undo controller
        public ObjectId? PreviousTableId;

        /// <summary>
        /// Working copy of the table being edited. ReadTableInfo replaces it with a new object on
        /// every call and GenerateTable draws from it, so it describes the table read or generated
        /// last. PreviousTableId, declared above, is set by GenerateTable and ProcessModifiedTable
        /// and is the fallback used by SelectTable.
        /// </summary>
        public TableInfo TableInfo = new TableInfo();

        /// <summary>
        /// Format chosen in the dialog; ShowDialog sets it after an accepted dialog and CopyFormat
        /// copies it into TableInfo before tables are built or regenerated.
        /// </summary>
        public TableInfo Format = new TableInfo();
        /// <summary>
        /// Tables whose leader lines, label texts or linked blocks were changed by a command;
        /// filled by the modification handlers and processed and emptied in acadDoc_CommandEnded.
        /// </summary>
        public List<ObjectId> ModifiedTables = new List<ObjectId>();
        public List<DBText> ModifiedTexts = new List<DBText>();
        /// <summary>
        /// Ids of changed linked blocks, grouped by the table they belong to. ProcessModifiedblocks
        /// reads the entry for the current table; entries are cleared only by ClearAcad, not at the
        /// end of each command.
        /// </summary>
        public Dictionary<ObjectId, List<ObjectId>> ModifiedBlocksByTable = new Dictionary<ObjectId, List<ObjectId>>();
        /// <summary>
        /// True for the whole of ProcessCommand, so the modification handlers ignore the entities
        /// that the command itself creates, moves or erases.
        /// </summary>
        private bool CreatingTable;

        /// <summary>
        /// Set when an undone entity is seen and cleared at the next command end, which then skips
        /// refreshing tables.
        /// </summary>
        private bool IsUndoing;

        /// <summary>
        /// Construction needs a document, so only the internal constructor below is usable from
        /// outside.
        /// </summary>
        private XYT_Logic()
        {
        }

        /// <summary>
        /// Binds the instance to the document and builds the dialog model from the drawing's file
        /// name, the same name ShowDialog uses when saving the format state.
        /// </summary>
        internal XYT_Logic(Document acDoc)
        {
            this.acDoc = acDoc;
            frmConf = new Model(acDoc.Database.Filename);
        }

        /// <summary>
        /// Drops all working state; called when an undo is detected and when the document starts
        /// closing.
        /// </summary>
        private void ClearAcad()
        {
            TableInfo?.Clear();
            Format?.Clear();
            ModifiedTables.Clear();
            ModifiedTexts.Clear();
            ModifiedBlocksByTable.Clear();
            // ObjectId.Null rather than null, so SelectTable still takes it as a fallback and
            // IsValidTable then rejects it, giving the caller ObjectId.Null.
            PreviousTableId = ObjectId.Null;
        }

        /// <summary>
        /// Runs dialog actions until one ends the command. Each pass opens a transaction, locks the
        /// document, shows the dialog and runs the chosen action; the actions' own try blocks
        /// swallow most failures, so whatever an action drew before failing is still committed.
        /// </summary>
        public void ProcessCommand()
        {
            ActionType action;

            CreatingTable = true;

            // Only the format actions (ModifyFormat, InheritFormat, ResetRotation) loop back to
            // the dialog, so the user can keep adjusting formats; None, from a cancelled dialog,
            // and every other action end the command after one pass.
            do
            {
                using (var acTrans = acDoc.TransactionManager.StartTransaction())
                {
                    using (DocumentLock acLckDoc = acDoc.LockDocument())
                    {
                        // Load the current direct layers
                        frmConf.DocumentLayers = AT.GetDirectLayers(acTrans, acDoc.Database);
                        Editor acEditor = acDoc.Editor;

                        // The dialog is shown inside the transaction and the lock, after
                        // DocumentLayers is assigned from AT.GetDirectLayers, so the layer choices
                        // reflect the drawing as it is at this pass.
                        action = ShowDialog();

                        switch (action)
                        {
                            case ActionType.None:
                                break;
                            case ActionType.NewTable:
                                CreateNewTable(acEditor, acTrans);
                                break;
                            case ActionType.AddPoints:
                                AddPoints(acEditor, acTrans);
                                break;
                            case ActionType.DeletePointsBySelection:
                                DeletePointsBySelection(acEditor, acTrans);
                                break;
                            case ActionType.DeletePointsByRange:
                                DeletePointsByNumericRange(acEditor, acTrans);
                                break;
                            case ActionType.ModifyFormat:
                                ModifyFormat(acEditor, acTrans);
                                action = ActionType.ModifyFormat;
                                break;
                            case ActionType.JoinTables:
                                JoinTables(acEditor, acTrans);
                                break;
                            case ActionType.DivideTable:
                                DivideTable(acEditor, acTrans);
                                break;
                            case ActionType.NumberLines:
                                NumberLines(acEditor, acTrans);
                                break;
                            case ActionType.NumberBlocks:
                                NumberBlocks(acEditor, acTrans);
                                break;
                            case ActionType.NumberBlocksByName:
                                NumberblocksConsideringName(acEditor, acTrans);
                                break;
                            case ActionType.InheritFormat:
                                InheritFormat(acEditor, acTrans);
                                action = ActionType.InheritFormat;
                                break;
                            case ActionType.ResetRotation:
                                ResetRotation(acEditor, acTrans);
                                action = ActionType.ResetRotation;
                                break;
                            case ActionType.SetTableFirstNumber:
                                SetFirstNumber(acEditor, acTrans);
                                break;
                            case ActionType.RenumberPointsByAxis:
                                RenumberPointsByAxis(acEditor, acTrans);
                                break;
                            case ActionType.RenumberPointsByCurve:
                                RenumberPointsByCurve(acEditor, acTrans);
                                break;
                            case ActionType.LinkPointWithBlock:
                                ConnectLinesWithBlocks(acEditor, acTrans);
                                break;
                            case ActionType.LinkPointsWithBlocks:
                                LinkPointsWithBlocksConsideringNames(acEditor, acTrans);
                                break;
                            case ActionType.Number3DLines:
                                Number3DLines(acEditor, acTrans);
                                break;
                            default:
                                // An unknown action throws before Commit, so disposing the
                                // transaction aborts it and nothing from this pass is kept.
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    // Committed once per pass, so each action's drawing changes form one unit and
                    // the next dialog pass sees them.
                    acTrans.Commit();
                }

                // Redraws the screen after the commit so the result is visible before the dialog
                // opens again.
                acDoc.Editor.UpdateScreen();
            } while (action == ActionType.ModifyFormat || action == ActionType.InheritFormat ||
                     action == ActionType.ResetRotation);

            CreatingTable = false;
        }

        /// <summary>
        /// Shows the modal dialog bound to frmConf. A null or false result counts as a cancel and
        /// returns ActionType.None; on acceptance the chosen format is saved under the drawing's
        /// file name and becomes Format for the action that follows.
        /// </summary>
        public ActionType ShowDialog()
        {
            var frm = new MainDialog {DataContext = frmConf};
            if (!(frm.ShowDialog() ?? false)) return ActionType.None;

            // Save current state
            frmConf.Format.SaveState(acDoc.Database.Filename);
            Format = frmConf.Format;

            return frmConf.Action;
        }

        /// <summary>
        ///     Creates a new TableInfo object and fills it with points data from the user
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        private void CreateNewTable(Editor acEditor, Transaction acTrans)
        {
            // InitializeTable must come first: it copies the dialog format and the current UCS
            // rotation into TableInfo, which the plotting calls inside GetPointsFromUser read.
            InitializeTable(acEditor, acTrans);
            // Numbering of a new table is offered starting at 1.
            GetPointsFromUser(acEditor, acTrans, 1);

            try
            {
                // The table is only generated when the insertion prompt returns OK; if the user
                // cancels, the labels already drawn stay in the drawing without a table, and an
                // exception is swallowed so they are still committed.
                if (GetTableInsertionPoint(acEditor))
                    GenerateTable(acTrans, acEditor.Document.Database);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Iterates through numbers and inserts a line for every two points chosen by the user
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        /// <param name="newNumber"></param>
        public void GetPointsFromUser(Editor acEditor, Transaction acTrans, int newNumber)
        {
            // A false result from the first-number prompt ends the method before anything is
            // drawn; otherwise number grows by one for each accepted pair.
            var result = AT.GetInteger(acEditor, "\nPrimer número:", out var number, newNumber);
            if (!result) return;
            // Iterate points until the user cancels
            var allDrawnCurves = new List<Curve>();
            // Each pass reads one pair: the point to number, then the spot for its label, with the
            // first point passed as base to the second prompt. A false result from either prompt
            // ends the loop; the containers drawn so far are kept in allDrawnCurves so later
            // labels can avoid them.
            while (true)
            {
                var inserted1 = AT.GetPoint(acEditor, "\nSeleccionar punto " + number, out var p1);
                if (!inserted1) break;

                var inserted2 = AT.GetPoint(acEditor, "\nSeleccionar punto donde colocar la bola", out var p2, p1);
                if (!inserted2) break;
                // Skip the pair if both points are in the same place
                if (p1.DistanceTo(p2) <= 0) continue;

                // A failure while drawing a pair is swallowed and the loop goes on; if it happens
                // after number was increased, that number is left unused.
                try
                {
                    // Save the points relative to current UCS
                    var matrix = acEditor.CurrentUserCoordinateSystem;
                    // Both points are converted from the current UCS to world coordinates, which
                    // is what the entities and the table store.
                    p1 = p1.TransformBy(matrix);
                    p2 = p2.TransformBy(matrix);

                    // Insert the point into the table
                    var newLine = TableInfo.NewLine();
                    newLine.Point = p1;
                    newLine.TextPoint = p2;
                    newLine.Number = number;
                    // Each label takes the angle of the current UCS X axis, read again for every
                    // pair.
                    newLine.Rotation = GetCurrentAngle(acEditor);
                    number++;

                    // Create circle and line and container CAD entities
                    PlotDot(acTrans, acEditor.Document.Database, newLine);
                    var container = PlotGeometricShape(acTrans, acEditor.Document.Database, newLine, allDrawnCurves);
                    allDrawnCurves.Add(container);
                    var textLine = PlotLine(acTrans, acEditor.Document.Database, newLine);
                    // Moves the line's end to its nearest crossing with the container, so the
                    // leader stops at the label's edge.
                    ExtendLineToCurve(textLine, container);

                    // Add point data to Xrecord
                    InsertLineOnTable(newLine);

                    // Queues a graphics flush so each pair appears while the user is still picking
                    // points.
                    acEditor.Document.Database.TransactionManager.QueueForGraphicsFlush();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Asks where the table goes and stores the world position in TableInfo.Position. The
        /// position is read from the prompt's Value before the status is tested, and callers only
        /// call GenerateTable when the status is OK.
        /// </summary>
        private bool GetTableInsertionPoint(Editor acEditor)
        {
            var insertedPoint = acEditor.GetPoint("\nPunto de inserción de la tabla: ");
            // Save the points relative to current UCS
            var matrix = acEditor.CurrentUserCoordinateSystem;
            TableInfo.Position = insertedPoint.Value.TransformBy(matrix);

            return insertedPoint.Status == PromptStatus.OK;
        }

        /// <summary>
        /// Inserts newLine before the first row whose number is equal or larger, and pushes up the
        /// following run of numbers that would otherwise collide. Example: rows 1, 2, 3, 5 and a
        /// new row 2 give 1, 2 (new), 3, 4, 5, since the old 2 and 3 become 3 and 4 and the
        /// shifting stops at 5, which is already larger. A number above all others is appended.
        /// </summary>
        public void InsertLineOnTable(LineInfo newLine)
        {
            // Order the line components by line number
            var i = 0;
            while (i < TableInfo.Lines.Count)
            {
                if (TableInfo.Lines[i].Number >= newLine.Number)
                {
                    TableInfo.Lines.Insert(i, newLine);

                    // After the insertion the next number point is displaced so it's necessary to displace
                    // next lines accordingly
                    var next = i + 1;
                    var newNumber = newLine.Number;
                    while (next < TableInfo.Lines.Count)
                    {
                        // Stops at the first row already numbered above the running number, so a
                        // gap absorbs the shift.
                        if (TableInfo.Lines[next].Number > newNumber) break;

                        TableInfo.Lines[next].Number = newNumber + 1;
                        newNumber++;
                        next++;
                    }

                    return;
                }

                i++;
            }

            TableInfo.Lines.Add(newLine);
        }

        /// <summary>
        /// Adds points to an existing table: reads it, continues numbering after its last row, lets
        /// the user pick new pairs and regenerates the table in place.
        /// </summary>
        private void AddPoints(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            var firstPointNumber = 1;
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                // Get table data
                ReadTableInfo(acTrans, tb);
                // Rows are kept ordered by number, so the last row holds the highest number; an
                // empty or unreadable table leaves the start at 1.
                if (TableInfo.Lines.Count > 0) firstPointNumber = TableInfo.Lines.Last().Number + 1;
            }
            catch
            {
            }

            // New rows are inserted into the TableInfo just read, so they join the existing rows
            // when the table is regenerated.
            GetPointsFromUser(acEditor, acTrans, firstPointNumber);
            try
            {
                // replace: true erases the old table entity before a new one is built from
                // TableInfo, and every label is redrawn.
                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the rows whose leader lines the user selects, erases their drawing entities and
        /// regenerates the table.
        /// </summary>
        private void DeletePointsBySelection(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                // Get table data
                ReadTableInfo(acTrans, tb);
            }
            catch
            {
            }

            try
            {
                var linesToRemove = GetTableRowsBySelection(acEditor, "Seleccione las líneas a eliminar: ");
                // Rows leave TableInfo before regeneration because GenerateTable redraws every row
                // still in the list; the remaining numbers are not compacted, so deleting 3 from
                // rows 1 to 5 leaves 1, 2, 4, 5.
                RemoveLinesFromTable(linesToRemove);
                DeleteLineInfosEntities(acTrans, linesToRemove);
                // Regenerate table
                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the user's selection to rows of TableInfo by leader line id only; picking a label
        /// text or container matches no row. A false selection result gives an empty list.
        /// </summary>
        private List<LineInfo> GetTableRowsBySelection(Editor acEditor, string message)
        {
            ObjectId[] objIds;
            var ownRows = new List<LineInfo>();
            var result = AT.GetEntities(acEditor, message, out objIds);
            if (result)
                ownRows =
                    TableInfo.Lines.Where(lineInfo => objIds.Contains(lineInfo.LineId)).ToList();
            return ownRows;
        }

        private void RemoveLinesFromTable(List<LineInfo> linesToRemove)
        {
            foreach (var line in linesToRemove)
                TableInfo.Lines.Remove(line);
        }

        private void DeleteLineInfosEntities(Transaction acTrans, List<LineInfo> linesToDelete)
        {
            // All five entities of each line are opened before erasing; a dot or background left
            // unset (not shown) gives null and is skipped.
            foreach (var entity in linesToDelete.SelectMany(lineInfo => new DBObject[]
            {lineInfo.GetLine(acTrans, true), lineInfo.GetBackground(acTrans, true), lineInfo.GetContainer(acTrans, true), lineInfo.GetDot(acTrans, true), lineInfo.GetText(acTrans, true)}))
            {
                entity?.Erase();
            }
        }

        /// <summary>
        /// Deletes every row whose number lies in an inclusive range given by the user, then erases
        /// their entities and regenerates the table.
        /// </summary>
        private void DeletePointsByNumericRange(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                // Get table data
                ReadTableInfo(acTrans, tb);
            }
            catch
            {
            }

            try
            {
                int minValue;
                int maxValue;
                while (true)
                {
                    // The lower bound defaults to 1; a false result from either prompt ends the
                    // method with nothing removed.
                    var first = AT.GetInteger(acEditor, "\nDefina valor inferior del rango numérico:", out minValue, 1);
                    if (!first) return;
                    // The upper default is the row count, at least 1, which matches the last
                    // number only when rows are numbered 1 to n.
                    var tableLastValue = Math.Max(TableInfo.Lines.Count, 1);
                    var second =
                        AT.GetInteger(acEditor, "\nDefina valor superior del rango numérico:", out maxValue,
                            tableLastValue);
                    if (!second) return;
                    // Equal bounds are accepted and delete a single number; a reversed range shows
                    // a message and asks for both bounds again.
                    if (maxValue >= minValue) break;
                    MessageBox.Show("El segundo número debe ser mayor al primero.");
                }

                // Inclusive on both ends: with rows 1 to 8 and range 3 to 5, rows 3, 4 and 5 go
                // and 1, 2, 6, 7, 8 remain with their numbers.
                var linesToRemove =
                    TableInfo.Lines.Where(li => minValue <= li.Number && li.Number <= maxValue).ToList();
                RemoveLinesFromTable(linesToRemove);
                DeleteLineInfosEntities(acTrans, linesToRemove);
                // Regenerate table
                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the dialog format to every selected table. Selected entities that are not tables
        /// with a line list are skipped by IsValidTable, and each table is read, given the format
        /// and regenerated in turn, since TableInfo holds one table at a time.
        /// </summary>
        private void ModifyFormat(Editor acEditor, Transaction acTrans)
        {
            try
            {
                // Select Tables
                var result = AT.GetEntities(acEditor, "\nSeleccione tablas a modificar:", out var selectedTablesIds);
                if (result)
                    foreach (var tableId in selectedTablesIds)
                        if (IsValidTable(acTrans, tableId))
                        {
                            // Get table data
                            var tb = (Table) acTrans.GetObject(tableId, OpenMode.ForWrite);
                            ReadTableInfo(acTrans, tb);
                            CopyFormat(acTrans, acEditor.Document.Database, Format);
                            GenerateTable(acTrans, tb.Database, true);
                        }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies every format setting from format into TableInfo, pushes the new prefix and suffix
        /// into each row, normalises the number format and makes sure the target layers exist. Rows
        /// and geometry are untouched; callers regenerate afterwards.
        /// </summary>
        private void CopyFormat(Transaction acTrans, Database acDb, TableInfo format)
        {
            // Load format
            TableInfo.LineColor = format.LineColor;
            TableInfo.ContainerColor = format.ContainerColor;
            TableInfo.TextColor = format.TextColor;
            TableInfo.ExteriorTableColor = format.ExteriorTableColor;
            TableInfo.InteriorTableColor = format.InteriorTableColor;
            TableInfo.TitleTextColor = format.TitleTextColor;
            TableInfo.TableTextcolor = format.TableTextcolor;
            TableInfo.TableLayer = format.TableLayer;
            TableInfo.TextsLayer = format.TextsLayer;
            TableInfo.ContainerLayer = format.ContainerLayer;
            TableInfo.BackgroundLayer = format.BackgroundLayer;
            TableInfo.LinesLayer = format.LinesLayer;
            TableInfo.PointsLayer = format.PointsLayer;
            TableInfo.TitlePoints = format.TitlePoints;
            TableInfo.TitleCoordinates = format.TitleCoordinates;
            TableInfo.TitleX = format.TitleX;
            TableInfo.TitleY = format.TitleY;
            TableInfo.TitleZ = format.TitleZ;
            TableInfo.TitleColumnType = format.TitleColumnType;
            TableInfo.Format = format.Format;
            TableInfo.Shape = format.Shape;
            TableInfo.TextHeight = format.TextHeight;
            TableInfo.Prefix = format.Prefix;
            TableInfo.ShowDots = format.ShowDots;
            TableInfo.AvoidOverlaping = format.AvoidOverlaping;
            TableInfo.ShowColumnType = format.ShowColumnType;
            TableInfo.ShowBackground = format.ShowBackground;
            TableInfo.BackgroundColor = format.BackgroundColor;
            TableInfo.Sufix = format.Sufix;
            TableInfo.Dimension = format.Dimension;
            // Update the prefixes and sufixes
            foreach (var line in TableInfo.Lines)
            {
                // Each row keeps its own prefix and suffix, so they must be updated here for the
                // labels and number cells to change.
                line.Prefix = TableInfo.Prefix;
                line.Sufix = TableInfo.Sufix;
            }

            // A zero or negative height is replaced by 1, because container sizes, dot radius,
            // margins and column widths are all multiples of it.
            if (TableInfo.TextHeight <= 0) TableInfo.TextHeight = 1;

            // Format of numbers
            TableInfo.Inverted = false;
            // Decides whether the format uses '.' for thousands and ',' for decimals. Examples:
            // "0.00" and "#,##0.00" are not inverted; "#.##0,00" is, because '.' comes before ',';
            // "0,00" is, because it has a comma and no dot.
            if (TableInfo.Format.Contains("."))
            {
                if (TableInfo.Format.Contains("," ))
                    if (TableInfo.Format.IndexOf(".", StringComparison.Ordinal) <
                        TableInfo.Format.IndexOf(",", StringComparison.Ordinal))
                        TableInfo.Inverted = true;
            }
            else if (TableInfo.Format.Contains(","))
                TableInfo.Inverted = true;

            // An inverted format is stored with the two signs swapped, so "#.##0,00" becomes
            // "#,##0.00" for double.ToString, and FillTable swaps the signs back in the formatted
            // coordinates.
            if (TableInfo.Inverted) TableInfo.Format = InvertirPuntoComa(TableInfo.Format);

            // Create destination layers if they don't exist
            try
            {
                // A failure here is swallowed; each plotting method checks its layer again before
                // assigning it.
                AT.CreateLayer(acTrans, acDb, TableInfo.TableLayer);
                AT.CreateLayer(acTrans, acDb, TableInfo.TextsLayer);
                AT.CreateLayer(acTrans, acDb, TableInfo.BackgroundLayer);
                AT.CreateLayer(acTrans, acDb, TableInfo.ContainerLayer);
                AT.CreateLayer(acTrans, acDb, TableInfo.LinesLayer);
                AT.CreateLayer(acTrans, acDb, TableInfo.PointsLayer);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Merges the rows of the selected tables into one new table. Source tables are ordered by
        /// their first row number, their rows are concatenated, duplicate or falling numbers are
        /// pushed up, and the new table gets the dialog format and the current UCS rotation.
        /// </summary>
        private void JoinTables(Editor acEditor, Transaction acTrans)
        {
            try
            {
                // Select Tables
                var result = AT.GetEntities(acEditor, "\nSeleccione tablas a combinar:", out var selectedTablesIds);
                if (result)
                {
                    var tuplesList = new List<Tuple<int, List<LineInfo>>>();
                    var sourceTables = new List<Table>();
                    foreach (var tableId in selectedTablesIds)
                        if (IsValidTable(acTrans, tableId))
                        {
                            // Get table data
                            var tb = (Table) acTrans.GetObject(tableId, OpenMode.ForWrite);
                            ReadTableInfo(acTrans, tb);
                            // Tables without rows are neither erased nor joined.
                            if (TableInfo.Lines.Count > 0)
                            {
                                sourceTables.Add(tb);
                                // The first data row number is the sort key; the tuple keeps the
                                // TableInfo.Lines list object of the table just read.
                                var tuple = Tuple.Create(TableInfo.Lines[0].Number, TableInfo.Lines);
                                tuplesList.Add(tuple);
                            }
                        }

                    // Example: tables starting at 10 and at 1 are joined with the rows of the
                    // table starting at 1 first.
                    List<List<LineInfo>> orderedLinesByTableNum =
                        (from lin in tuplesList orderby lin.Item1 select lin.Item2).ToList();
                    // The joined list must be built before InitializeTable, because that call
                    // clears TableInfo.Lines, which is the same list object captured for the last
                    // table read.
                    var JoinedLinesList = new List<LineInfo>();
                    foreach (var linesList in orderedLinesByTableNum) JoinedLinesList.AddRange(linesList);

                    InitializeTable(acEditor, acTrans);
                    TableInfo.Lines = JoinedLinesList;
                    CopyFormat(acTrans, acEditor.Document.Database, Format);
                    // Needed because joined tables may overlap: rows 1 to 5 followed by 3 to 6
                    // become 1 to 9, as each number not above its predecessor is lifted.
                    RenumberDuplicateNumbers();
                    if (GetTableInsertionPoint(acEditor))
                    {
                        // The source tables are erased only once the new table's point is given.
                        sourceTables.ForEach(t => t.Erase());
                        GenerateTable(acTrans, acEditor.Document.Database);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        ///     Renumber duplicate numbers in the table information
        /// </summary>
        private void RenumberDuplicateNumbers()
        {
            // Walks the list in order and lifts any number not above its predecessor to
            // predecessor + 1; gaps are kept. Example: 1, 2, 2, 5, 3 becomes 1, 2, 3, 5, 6. An
            // empty list is left as is.
            if (!(TableInfo.Lines.Count > 0)) return;
            var lastNumber = TableInfo.Lines[0].Number;
            for (var i = 1; i < TableInfo.Lines.Count; i++)
            {
                if (TableInfo.Lines[i].Number <= lastNumber) TableInfo.Lines[i].Number = lastNumber + 1;
                lastNumber = TableInfo.Lines[i].Number;
            }
        }

        /// <summary>
        ///     Divides the selected table into two or more parts
        /// </summary>
        private void DivideTable(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            // The old table is erased once and each chunk of at most maxlines rows becomes a new
            // table, placed below the previous one along the table's rotated Y direction.
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                // Get table data
                ReadTableInfo(acTrans, tb);

                var unplottedLines = TableInfo.Lines.ToList();
                // The default splits the rows in two halves, rounded up: 7 rows give 4, so tables
                // of 4 and 3 rows.
                var result = AT.GetInteger(acEditor, "\nNúmero máximo de líneas: ", out var maxlines,
                    (TableInfo.Lines.Count + 1) / 2);
                // New tables are inserted with at most maxlines lines each
                if (result && maxlines > 0)
                {
                    // Erase Old table
                    acTrans.GetObject(TableInfo.TableId, OpenMode.ForWrite).Erase();
                    while (unplottedLines.Count > 0)
                    {
                        // Create a list of lines with a maximum of maxlines lines
                        TableInfo.Lines.Clear();
                        while (TableInfo.Lines.Count < maxlines && unplottedLines.Count > 0)
                        {
                            TableInfo.Lines.Add(unplottedLines[0]);
                            unplottedLines.RemoveAt(0);
                        }

                        // Generate the table
                        CopyFormat(acTrans, acEditor.Document.Database, Format);
                        // GenerateTable creates a new table at TableInfo.Position, points
                        // TableInfo.TableId at it and redraws the labels of this chunk's rows.
                        GenerateTable(acTrans, selectedTableId.Database);

                        // Move the position to a lower space
                        var cloneTb =
                            (Table) acTrans.GetObject(TableInfo.TableId, OpenMode.ForWrite).Clone();
                        // The height is measured on a clone turned back by the table rotation, so
                        // its extents are axis-aligned; the clone is never added to the database
                        // and is disposed right after.
                        var restoreInMatrix = Matrix3d.Rotation(TableInfo.Rotation, Vector3d.ZAxis,
                            Point3d.Origin);
                        cloneTb.TransformBy(restoreInMatrix.Inverse());
                        var extents = cloneTb.GeometricExtents;
                        cloneTb.Dispose();
                        var cloneTableHeight = (extents.MaxPoint - extents.MinPoint).Y;
                        // The next table starts one text height below this one, in the table's own
                        // frame: with height 30 and text height 2.5 the position moves 32.5 along
                        // the table's local -Y.
                        var moveVector = new Vector3d(0, -cloneTableHeight - TableInfo.TextHeight, 0)
                            .RotateBy(TableInfo.Rotation, Vector3d.ZAxis);
                        TableInfo.Position = TableInfo.Position.Add(moveVector);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Numbers the endpoints of the selected lines and polylines, then asks for the table
        /// position; the table is only built when points were processed and the position prompt
        /// returns OK.
        /// </summary>
        private void NumberLines(Editor acEditor, Transaction acTrans)
        {
            try
            {
                InitializeTable(acEditor, acTrans);
                var inserted = false;
                try
                {
                    inserted = GetPointsFromLines(acEditor, acTrans);
                }
                catch
                {
                }

                try
                {
                    if (inserted)
                        if (GetTableInsertionPoint(acEditor))
                            GenerateTable(acTrans, acEditor.Document.Database);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects candidate points and hands them to ProcessLinks. A line adds both endpoints and
        /// a polyline adds the points from AT.GetPointsOfPolyline; other entity types add nothing.
        /// Returns false when the selection or a direction prompt in ProcessLinks gives a false
        /// result.
        /// </summary>
        private bool GetPointsFromLines(Editor acEditor, Transaction acTrans)
        {
            ObjectId[] selectedLineIds;
            var points = new List<Point3d>();
            // Select the lines directly by the user
            if (!AT.GetEntities(acEditor, "\nSeleccione las líneas a numerar:", out selectedLineIds)) return false;
            var selectedEntities = AT.GetEntitiesFromIds(acTrans, selectedLineIds);
            foreach (var ent in selectedEntities)
            {
                if (ent is Line line)
                {
                    points.Add(line.StartPoint);
                    points.Add(line.EndPoint);
                }

                if (!(ent is Polyline)) continue;
                points.AddRange(AT.GetPointsOfPolyline(acTrans, ent));
            }

            // The links carry no block; ProcessLinks removes points at the same position, such as
            // the shared endpoint of two touching lines.
            var links = (from p in points select new PointBlockLink {Point = p, BlockId = ObjectId.Null, BlockName = null})
                .ToList();

            return ProcessLinks(acEditor, acTrans, links);
        }

        /// <summary>
        ///     Insert points for every block the user select on the screen
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        private void NumberBlocks(Editor acEditor, Transaction acTrans)
        {
            // InitializeTable runs before the selection, so the format and UCS rotation are set
            // even if the user then cancels.
            InitializeTable(acEditor, acTrans);
            try
            {
                ObjectId[] selectedEntities;
                // Select the blocks directly by the user
                var entitiesSelected = AT.GetEntities(acEditor, "\nSeleccione los bloques a numerar: ",
                    out selectedEntities);
                if (!entitiesSelected) return;

                // Process the blocks selected by the user
                var blockData = selectedEntities
                    .Select(id => acTrans.GetObject(id, OpenMode.ForRead))
                    .OfType<BlockReference>()
                    .Select(block => new PointBlockLink
                    { BlockId = block.Id, Point = block.Position, BlockName = block.Name }).ToList();

                // Each block reference found above becomes a point at its insertion point carrying
                // its id and name; other selected entities were dropped by OfType.
                ProcessLinks(acEditor, acTrans, blockData);

                if (GetTableInsertionPoint(acEditor))
                {
                    // GenerateTable stores the rows, and WriteTableInfo writes the new table's
                    // handle on each linked block.
                    GenerateTable(acTrans, acEditor.Document.Database);

                    // The new table is read back from its Xrecords so TableInfo holds the block
                    // ids as stored, then each linked block gets its table handle Xrecord.
                    if (PreviousTableId != null && !PreviousTableId.Value.IsNull && PreviousTableId.Value.IsValid)
                        ReadTableInfo(acTrans,
                            acTrans.GetObject(PreviousTableId.Value, OpenMode.ForRead) as Table);


                    LinkTableBlocksWithTable(acTrans);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the current table's handle on every linked block that is not erased, so block
        /// edits can be traced back to this table.
        /// </summary>
        private void LinkTableBlocksWithTable(Transaction acTrans)
        {
            var tb = (Table) acTrans.GetObject(TableInfo.TableId, OpenMode.ForRead);
            var linkedLines = TableInfo.Lines.Where(li => li.BlockId != ObjectId.Null && !li.BlockId.IsErased);
            foreach (var linkedLine in linkedLines)
            {
                var br = (BlockReference) acTrans.GetObject(linkedLine.BlockId, OpenMode.ForWrite);
                LinkBlockWithTable(acTrans, br);
            }
        }

        /// <summary>
        /// Removes any earlier table link on the block first, so a block points to the one table
        /// linked last.
        /// </summary>
        private void LinkBlockWithTable(Transaction acTrans, BlockReference br)
        {
            // Remove the data if it already exists
            AT.RemoveXRecordAt(acTrans, br.Id, KeywordBlockData);

            // Write the data
            var rbmHandle = new ResultBufferManager();
            rbmHandle.AddHandle(acTrans.GetObject(TableInfo.TableId, OpenMode.ForRead).Handle);
            AT.AddXRecordAt(acTrans, br.Id, rbmHandle.resultBuffer, KeywordBlockData);
        }

        /// <summary>
        ///     Inserts lines for every point text link, where a point is inserted and a text is linked to the point, the information
        ///     of link is specified in the point list links
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        /// <param name="links"></param>
        private bool ProcessLinks(Editor acEditor, Transaction acTrans, List<PointBlockLink> links)
        {
            // Two points give the numbering direction; they are converted to world coordinates and
            // only their difference is used.
            if (!AT.GetPoint(acEditor, "\nSeleccionar dirección de numeración:", out var p1)) return false;
            if (!AT.GetPoint(acEditor, "\nSeleccionar dirección de numeración:", out var p2, p1)) return false;
            // Save points relative to current UCS
            var matrix = acEditor.CurrentUserCoordinateSystem;
            p1 = p1.TransformBy(matrix);
            p2 = p2.TransformBy(matrix);

            var numberingVect = p2 - p1;

            // Sort the connections and filter the duplicates
            links = links.OrderBy(link => ScalarProduct(link.Point, numberingVect)).ToList();
            // Links are sorted by their projection on the numbering direction in plan, then runs
            // with the same projection are scanned and a link at the same position as an earlier
            // one is removed. Example: direction from (0,0) to (10,0) and points at x = 5 and x =
            // 2 give 50 and 20, so the point at x = 2 is numbered first.
            for (var i = 0; i < links.Count; i++)
            {
                var j = i + 1;
                while (j < links.Count &&
                       Math.Abs(ScalarProduct(links[i].Point, numberingVect) -
                                ScalarProduct(links[j].Point, numberingVect)) < 5e-323)
                {
                    // Filter repeat connections
                    if (links[i].Point.DistanceTo(links[j].Point) < 5e-323) links.RemoveAt(j);
                    else j++;
                }
            }

            // The second pair of points gives the label offset; every label is placed at its point
            // plus this same vector, so offset (3,4) puts the label of point (10,10) at (13,14).
            if (!AT.GetPoint(acEditor, "\nSeleccionar dirección de la etiqueta:", out var p3)) return false;
            if (!AT.GetPoint(acEditor, "\nSeleccionar dirección de la etiqueta:", out var p4, p3)) return false;
            p3 = p3.TransformBy(matrix);
            p4 = p4.TransformBy(matrix);
            var labelVect = p4 - p3;

            // Ask number parameters
            AT.GetInteger(acEditor, "\nIntroducir el primer número:", out var number, 1);

            // Create text container to check if the text is over another text container and move it if it's necessary
            var containerTextList = new List<Curve>();

            // Numbering starts at the value from the first-number prompt, 1 by default, and grows
            // by one per link in sorted order; containers drawn so far are passed on for overlap
            // avoidance.
            foreach (var link in links)
            {
                var blockPoint = link.Point;
                var textPoint = link.Point.Add(labelVect);

                // Create a LineInfo object
                var newLine = TableInfo.NewLine();
                newLine.Point = blockPoint;
                newLine.TextPoint = textPoint;
                newLine.Number = number;
                // All labels share the table rotation set by InitializeTable, unlike
                // GetPointsFromUser, which reads the UCS angle for each pair.
                newLine.Rotation = TableInfo.Rotation;
                newLine.BlockId = link.BlockId;
                newLine.BlockName = link.BlockName;
                number++;

                // Create circle and line and container CAD entities
                var container = PlotGeometricShape(acTrans, acEditor.Document.Database, newLine, containerTextList);
                containerTextList.Add(container);
                var textLine = PlotLine(acTrans, acEditor.Document.Database, newLine);
                ExtendLineToCurve(textLine, container);

                // Add point data to Xrecord
                InsertLineOnTable(newLine);
            }

            // Also true when there were no links, so callers still ask for a table position.
            return true;
        }

        /// <summary>
        ///     Insert points for every block with the selected name that the user select on the screen
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        private void NumberblocksConsideringName(Editor acEditor, Transaction acTrans)
        {
            // Like NumberBlocks, but only block references sharing the name of a sample block are
            // numbered. The entities are selected first, then the sample; picking a non-block
            // shows a message and asks again.
            InitializeTable(acEditor, acTrans);
            try
            {
                ObjectId[] selectedEntities;

                // Select the blocks directly by the user
                var entitiesSelected = AT.GetEntities(acEditor, "\nSeleccione las entidades a numerar: ",
                    out selectedEntities);
                if (!entitiesSelected) return;

                BlockReference br;
                while (true)
                {
                    // Select the block
                    var blockSelected = AT.GetEntity(acEditor, "\nSeleccione tipo de bloque a numerar: ",
                        out var blockId);
                    if (!blockSelected) return;
                    var ent = (Entity) acTrans.GetObject(blockId, OpenMode.ForRead);
                    if (!(ent is BlockReference))
                    {
                        MessageBox.Show("Por favor, elija un bloque.");
                        continue;
                    }

                    br = (BlockReference) ent;
                    break;
                }

                // Process the entities selected by the user and filter the bloks by name
                var allBlocks = selectedEntities
                    .Select(id => acTrans.GetObject(id, OpenMode.ForRead))
                    .OfType<BlockReference>()
                    .Where(block => block.Name == br.Name)
                    .Select(block => new PointBlockLink
                    { BlockId = block.Id, Point = block.Position, BlockName = block.Name }).ToList();

                ProcessLinks(acEditor, acTrans, allBlocks);

                // The table is built only when the position prompt returns OK; WriteTableInfo then
                // writes the table handle on each linked block.
                if (GetTableInsertionPoint(acEditor))
                    GenerateTable(acTrans, acEditor.Document.Database);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads a table's format into the dialog model. Nothing in the drawing changes;
        /// ProcessCommand reopens the dialog afterwards, so the user sees the table's settings and
        /// can apply them with another action.
        /// </summary>
        private void InheritFormat(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            if (selectedTableId == ObjectId.Null) return;

            // Load the format of this table and show it in the dialog
            try
            {
                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                // Get table data
                ReadTableInfo(acTrans, tb);
                CopyFormatToForm();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the labels chosen by the user back to the current UCS angle. Each selected text is
        /// traced to its table through its handle Xrecord, its number is parsed from the label, and
        /// every row of that table with one of those numbers gets the new rotation before the table
        /// is regenerated.
        /// </summary>
        private void ResetRotation(Editor acEditor, Transaction acTrans)
        {
            try
            {
                // Select the table entity
                var result = AT.GetEntities(acEditor, "\nSeleccione textos de los que restablecer la rotación:",
                    out var selectedTextsIds);
                if (result)
                {
                    var currentAngle = GetCurrentAngle(acEditor);

                    var textElements = AT.GetEntitiesFromIds(acTrans, selectedTextsIds);
                    // Record the numbers of the texts that are going to be rotated for every table
                    var tablesDictionary = new Dictionary<Table, List<int>>();
                    // Numbers to rotate are grouped per table, so each table is regenerated once
                    // however many of its labels were picked.
                    foreach (var text in textElements)
                    {
                        // Filter only texts
                        if (!(text is DBText dbText)) continue;

                        // Get the table where this text belongs
                        var tb = GetTableFromEntity(acTrans, dbText);
                        // Texts not tied to a table, such as unrelated drawing texts, are skipped.
                        if (tb == null) continue;
                        // The table is read for each text because its prefix and suffix are needed
                        // to parse the label's number; a label that does not parse makes int.Parse
                        // throw, ending the whole action.
                        if (!tablesDictionary.ContainsKey(tb)) tablesDictionary.Add(tb, new List<int>());

                        // Read the table info
                        ReadTableInfo(acTrans, tb);

                        // Get the number from the text string
                        var num = ExtractNumberFromText(dbText.TextString, TableInfo.Prefix, TableInfo.Sufix);

                        // Add it to the list
                        tablesDictionary[tb].Add(num);
                    }

                    foreach (var item in tablesDictionary)
                    {
                        // Read the table info
                        ReadTableInfo(acTrans, item.Key);
                        // Rows are matched by number, so if a table holds two rows with the same
                        // number both are rotated.
                        var linesToRotate = TableInfo.Lines.Where(line => item.Value.Contains(line.Number));
                        foreach (var line in linesToRotate) 
                            line.Rotation = currentAngle;

                        // The rotation takes effect by redrawing: texts and rectangle or slot
                        // containers take each row's Rotation.
                        GenerateTable(acTrans, item.Key.Database, true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Angle of the current UCS X axis measured in the world XY plane; a UCS turned 30 degrees
        /// about Z gives about 0.5236 radians.
        /// </summary>
        private double GetCurrentAngle(Editor acEditor)
        {
            return acEditor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis
                .AngleOnPlane(new Plane(Point3d.Origin, Vector3d.ZAxis));
        }

        private void SetFirstNumber(Editor acEditor, Transaction acTrans)
        {
            // Select the table entity
            var selectedTableId = SelectTable(acEditor, acTrans, "\nElija tabla a modificar: [anterior]");
            if (selectedTableId == ObjectId.Null) return;
            try
            {
                SetFirstNumber(acEditor, acTrans, selectedTableId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renumbers all rows consecutively from the given first number in their numeric order:
        /// rows 4, 7, 9 with first number 10 become 10, 11, 12. The order of rows in the list is
        /// not changed, and an empty table ends the method without regenerating.
        /// </summary>
        private void SetFirstNumber(Editor acEditor, Transaction acTrans, ObjectId selectedTableId)
        {
            var defaultValue = 1;
            var result = AT.GetInteger(acEditor, "Introduzca primer número: ", out var number, defaultValue);
            if (!result) return;
            // Read the data of the table and get the lines info
            var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
            ReadTableInfo(acTrans, tb);
            if (TableInfo.Lines.Count == 0) return;
            // Order the lines by number and number them sequentially
            foreach (var line in TableInfo.Lines.OrderBy(li => li.Number)) line.Number = number++;
            // Display the table data
            GenerateTable(acTrans, selectedTableId.Database, true);
        }

        /// <summary>
        /// Renumbers selected rows of a table by their position along a chosen curve, then
        /// regenerates it. Picking an entity that is not a curve shows a message and asks again; a
        /// false result from any prompt ends the method.
        /// </summary>
        private void RenumberPointsByCurve(Editor acEditor, Transaction acTrans)
        {
            var selectedTableId = SelectTable(acEditor, acTrans, "\nSeleccione tabla a la que reordenar puntos [anterior]:");
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var result = AT.GetInteger(acEditor, "\nIntroduzca primer número <1>:", out var newFirstNumber, 1);
                if (!result) return;
                Curve axis;
                while (true)
                {
                    var axisDefined = AT.GetEntity(acEditor, "\nSeleccione curva de ordenación:", out var axisId);
                    if (!axisDefined) return;
                    var axisEntity = acTrans.GetObject(axisId, OpenMode.ForRead);
                    if (!(axisEntity is Curve))
                    {
                        MessageBox.Show("Por favor, seleccione una curva.");
                        continue;
                    }

                    axis = (Curve) acTrans.GetObject(axisId, OpenMode.ForRead);

                    break;
                }

                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                ReadTableInfo(acTrans, tb);
                // Rows are chosen by their leader lines after the table is read, since the
                // selection is matched against TableInfo.Lines.
                var ownRows =
                    GetTableRowsBySelection(acEditor, "\nSeleccione las líneas a renumerar:");

                RenumberPointsByCurve(ownRows, newFirstNumber, axis);
                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same as the curve variant, but the ordering line is given by two points, converted to
        /// world coordinates before use.
        /// </summary>
        private void RenumberPointsByAxis(Editor acEditor, Transaction acTrans)
        {
            var selectedTableId = SelectTable(acEditor, acTrans, "\nSeleccione tabla a la que reordenar puntos: [anterior]");
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                var isFirstPointDefined = AT.GetPoint(acEditor, "\nSeleccionar dirección de numeración:", out var p1);
                if (!isFirstPointDefined) return;
                
                var isSecondPointDefined =
                    AT.GetPoint(acEditor, "\nSeleccionar dirección de numeración:", out var p2, p1);
                if (!isSecondPointDefined) return;

                var result = AT.GetInteger(acEditor, "\nIntroduzca primer número: ", out var newFirstNumber, 1);
                if (!result) return;

                // Save points relative to current UCS
                var matrix = acEditor.CurrentUserCoordinateSystem;
                p1 = p1.TransformBy(matrix);
                p2 = p2.TransformBy(matrix);

                var tb = (Table) acTrans.GetObject(selectedTableId, OpenMode.ForWrite);
                ReadTableInfo(acTrans, tb);
                var ownRows = GetTableRowsBySelection(acEditor, "\nSeleccione las líneas a renumerar:");

                RenumberPointsByAxis(ownRows, p1, p2, newFirstNumber);
                
                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Renumber a list of lines by an axis, the new ordered lines are placed in the first position of a table
        /// </summary>
        /// <param name="selectedLines"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <param name="newFirstNumber"></param>
        private void RenumberPointsByAxis(List<LineInfo> selectedLines, Point3d p1, Point3d p2, int newFirstNumber)
        {
            // An unbounded construction line through p1 in the picked direction; it is never added
            // to the database and only serves as the ordering curve.
            var axis = new Xline {BasePoint = p1, UnitDir = p1.GetVectorTo(p2).GetNormal()};
            RenumberPointsByCurve(selectedLines, newFirstNumber, axis);
        }

        /// <summary>
        ///     Renumber a list of lines by a curve, the new ordered lines are placed in the first position of a table
        /// </summary>
        /// <param name="selectedLines"></param>
        /// <param name="newFirstNumber"></param>
        /// <param name="curve"></param>
        private void RenumberPointsByCurve(List<LineInfo> selectedLines, int newFirstNumber, Curve curve)
        {
            // Orders the selected rows by the distance along the curve of the curve point nearest
            // to each row's point, without extending the curve, and numbers them from
            // newFirstNumber.
            var newNumber = newFirstNumber;
            var newOrderedLineInfos =
                selectedLines.OrderBy(li => curve.GetDistAtPoint(curve.GetClosestPointTo(li.Point, false)))
                    .ToList();

            // Assign a new number to the selected lines
            foreach (var li in newOrderedLineInfos)
                li.Number = newNumber++;

            // Renumber the other lines that are not included in the selection
            if (selectedLines.Count > 0)
            {
                // Every unselected row numbered newFirstNumber or higher is renumbered after the
                // selection, in list order. Example: rows 1 to 6, rows 2 and 5 selected, first
                // number 1: the selected get 1 and 2, and rows 1, 3, 4, 6 become 3, 4, 5, 6. Rows
                // below newFirstNumber keep their numbers.
                var maxNumber = selectedLines.Max(li => li.Number);
                foreach (var li in from li in TableInfo.Lines
                    where !selectedLines.Contains(li) && !(li.Number < newFirstNumber)
                    select li)
                    li.Number = ++maxNumber;

                // The list is re-sorted so the table rows follow the new numbers.
                TableInfo.Lines = TableInfo.Lines.OrderBy(li => li.Number).ToList();
            }
        }

        /// <summary>
        /// Links chosen rows to chosen blocks of one table by nearest position, ignoring names,
        /// then regenerates the table and writes the table handle on each linked block. An invalid
        /// table pick shows a message and asks again.
        /// </summary>
        private void ConnectLinesWithBlocks(Editor acEditor, Transaction acTrans)
        {
            try
            {
                // Ask for the table
                while (true)
                {
                    var tableIsDefined = AT.GetEntity(acEditor, "\nSeleccione tabla: ", out var tableId);
                    if (!tableIsDefined) return;
                    var tableEntity = acTrans.GetObject(tableId, OpenMode.ForWrite);
                    if (tableEntity is Table && IsValidTable(acTrans, tableId))
                    {
                        var tb = (Table) tableEntity;
                        ReadTableInfo(acTrans, tb);
                        break;
                    }

                    MessageBox.Show("Por favor, seleccione una tabla válida.");
                }

                // Get the points
                ObjectId[] lineIds;
                if (!AT.GetEntities(acEditor, "\nSeleccione líneas a enlazar:", out lineIds)) return;
                ObjectId[] blockIds;
                if (!AT.GetEntities(acEditor, "\nSeleccione bloques a enlazar:", out blockIds)) return;
                // Must only consider lines and blocks related to this table
                var lineInfos = TableInfo.Lines.Where(li => lineIds.Contains(li.LineId)).ToList();
                var brs = blockIds.Select(id => acTrans.GetObject(id, OpenMode.ForWrite)).OfType<BlockReference>()
                    .ToList();

                // Only rows of the chosen table take part, so lines from other tables match
                // nothing; block names are ignored here.
                ConnectLinesWithBlocks(acTrans, lineInfos, brs, false);

                GenerateTable(acTrans, acEditor.Document.Database, true);
                if (PreviousTableId != null && !PreviousTableId.Value.IsNull && PreviousTableId.Value.IsValid)
                    ReadTableInfo(acTrans,
                        acTrans.GetObject(PreviousTableId.Value, OpenMode.ForRead) as Table);

                LinkTableBlocksWithTable(acTrans);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pairs rows and blocks that are each other's nearest: a row's nearest block must have
        /// that row as its own nearest row, and the pair is linked only if their distance is no
        /// longer than the row's leader line. With considerNames, candidates must share the block
        /// name. Matched pairs leave both lists even when too far apart to link, and passes repeat
        /// until one finds no pair. Both lists passed in are shrunk.
        /// </summary>
        private void ConnectLinesWithBlocks(Transaction acTrans, List<LineInfo> lineInfos, List<BlockReference> brs, bool considerNames)
        {
            // Functions that find the nearest candidates
            Func<LineInfo, BlockReference> findBrCandidate = li =>
            {
                var brCandidates = brs.ToList();
                if (considerNames) brCandidates = brCandidates.Where(br => br.Name == li.BlockName).ToList();
                return brCandidates.Count > 0
                    ? brCandidates.MinBy(br => br.Position.DistanceTo(li.Point)).First()
                    : null;
            };

            Func<BlockReference, LineInfo> findLiCandidate = br =>
            {
                var liCandidates = lineInfos.ToList();
                if (considerNames) liCandidates = liCandidates.Where(li => li.BlockName == br.Name).ToList();
                return liCandidates.Count > 0
                    ? liCandidates.MinBy(li => li.Point.DistanceTo(br.Position)).First()
                    : null;
            };

            // Lengths of the lines
            var lineLengths =
                lineInfos.ToDictionary(li => li, li => ((Line) acTrans.GetObject(li.LineId, OpenMode.ForRead)).Length);

            // Check how the lines and blocks are initially related
            while (lineInfos.Count > 0 && brs.Count > 0)
            {
                // Leader lengths were measured before any row moves. Example: a row at (0,0) with
                // a leader of length 5 links to a block at (3,4), distance 5, but not to one at
                // (3,5), about 5.83.
                var linked = false;
                // A copy is iterated because matched rows are removed from lineInfos inside the
                // loop.
                foreach (var li in lineInfos.ToList())
                {
                    var brCandidate = findBrCandidate(li);
                    if (brCandidate == null) continue;

                    var liCandidate = findLiCandidate(brCandidate);
                    if (liCandidate != li) continue;

                    // Link the lines and the blocks
                    if (li.Point.DistanceTo(brCandidate.Position) <= lineLengths[liCandidate])
                        LinkLineWithBlock(liCandidate, brCandidate);
                    lineInfos.Remove(liCandidate);
                    brs.Remove(brCandidate);
                    linked = true;
                }

                if (!linked) break;
            }
        }

        /// <summary>
        /// The row's point moves to the block's insertion point, so the redrawn leader starts at
        /// the block.
        /// </summary>
        private void LinkLineWithBlock(LineInfo lineInfo, BlockReference br)
        {
            lineInfo.BlockId = br.Id;
            lineInfo.BlockName = br.Name;
            lineInfo.Point = br.Position;
        }

        /// <summary>
        /// Relinks rows that remember a block name to blocks of that name anywhere in the drawing,
        /// by mutual nearest position, then stores the links and regenerates the table. Rows
        /// without a block name are left out.
        /// </summary>
        private void LinkPointsWithBlocksConsideringNames(Editor acEditor, Transaction acTrans)
        {
            var selectedTableId = SelectTable(acEditor, acTrans, "\nSeleccione tabla a la que conectar puntos con bloques [anterior]: ");
            if (selectedTableId == ObjectId.Null) return;

            try
            {
                // Get table data
                ReadTableInfo(acTrans, acTrans.GetObject(selectedTableId, OpenMode.ForRead) as Table);

                var allBlocks = GetEntitiesOfType<BlockReference>(acEditor, acTrans);
                var linesWithBlockName =
                    TableInfo.Lines.Where(li => !string.IsNullOrEmpty(li.BlockName)).ToList();
                var allBlocksWithValidName = linesWithBlockName.Select(li => li.BlockName)
                    .Distinct().SelectMany(blockName => allBlocks.Where(br => br.Name == blockName)).ToList();

                ConnectLinesWithBlocks(acTrans, linesWithBlockName, allBlocksWithValidName, true);

                // Run before GenerateTable, so the blocks first get the handle of the table as
                // read; WriteTableInfo later rewrites each linked block's Xrecord with the new
                // table's handle.
                LinkTableBlocksWithTable(acTrans);

                GenerateTable(acTrans, selectedTableId.Database, true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Numbers the vertices of chosen 2D polylines, each lifted to the height of the nearest
        /// chosen 3D curve, then builds the table if points were processed and the position prompt
        /// returns OK.
        /// </summary>
        private void Number3DLines(Editor acEditor, Transaction acTrans)
        {
            try
            {
                InitializeTable(acEditor, acTrans);
                var inserted = false;
                try
                {
                    var curves3d = SelectCurves<Curve>(acEditor, acTrans, "Seleccione cruvas 3D a considerar: ");
                    if (curves3d.Count > 0)
                    {
                        var polylines2d = SelectCurves<Polyline>(acEditor, acTrans, "Seleccione cruvas 2D a considerar: ");
                        if (polylines2d.Count > 0)
                        {
                            var links = GetPoints3DToNumber(curves3d, polylines2d);
                            ProcessLinks(acEditor, acTrans, links);
                            inserted = true;
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (inserted)
                        if (GetTableInsertionPoint(acEditor))
                            GenerateTable(acTrans, acEditor.Document.Database);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets the nearest 3D points of a list of 2D polylines from a list of 3D polylines
        /// </summary>
        /// <param name="lines3d"></param>
        /// <param name="lines2d"></param>
        /// <returns></returns>
        private List<PointBlockLink> GetPoints3DToNumber(List<Curve> lines3d, List<Polyline> lines2d)
        {
            // All vertices of the 2D polylines are gathered; each one keeps its X and Y and takes
            // its Z from the 3D curve nearest in plan, at the point seen along the Z axis.
            var twoDimensionalPointsOfLines2d = new List<Point3d>();
            foreach (var polyline in lines2d)
            {
                var count = 0;
                while (count < polyline.NumberOfVertices)
                {
                    twoDimensionalPointsOfLines2d.Add(polyline.GetPoint3dAt(count));
                    count++;
                }
            }

            var allPointsOfLines3d = new List<PointBlockLink>();
            foreach (var point in twoDimensionalPointsOfLines2d)
            {
                // Each 3D curve gives its point nearest to the vertex when viewed along Z, so
                // height differences do not affect the search.
                var pointLine3d = lines3d.Select(l => l.GetClosestPointTo(point, Vector3d.ZAxis, false));
                // Candidates are compared in plan by giving them the vertex's Z. Example: vertex
                // (10,5,0), curve A giving (10,5,12) and curve B giving (11,5,3): A is at plan
                // distance 0, so the point becomes (10,5,12).
                var nearestPoint = pointLine3d.MinBy(p => new Point3d(p.X, p.Y, point.Z).DistanceTo(point)).First();
                // No block is linked and the name is empty, so the type column shows the
                // placeholder for these rows.
                allPointsOfLines3d.Add(new PointBlockLink
                {
                    BlockId = ObjectId.Null,
                    BlockName = "",
                    Point = new Point3d(point.X, point.Y, nearestPoint.Z)
                });
            }

            return allPointsOfLines3d;
        }

        /// <summary>
        /// Asks until at least one object of type T is picked, or returns an empty list when the
        /// selection gives a false result. With T as Polyline only lightweight polylines match;
        /// Polyline2d and Polyline3d are separate types.
        /// </summary>
        private List<T> SelectCurves<T>(Editor acEditor, Transaction acTrans, string message)
        {
            var curves = new List<T>();
            while (true)
            {
                var result = AT.GetEntities(acEditor, message, out var selectedIds);
                if (!result) break;
                // Objects are only read, so curves on a locked layer can be picked too; non-matching
                // types are dropped and an empty pick asks again.
                curves = selectedIds.Select(id => acTrans.GetObject(id, OpenMode.ForRead))
                    .Where(obj => obj is T).Cast<T>().ToList();
                if (curves.Count == 0)
                {
                    MessageBox.Show("Seleccione almenos una curva.");
                    continue;
                }

                break;
            }

            return curves;
        }

        /// <summary>
        /// Draws the container for newLine in the configured shape and returns it; the shape
        /// methods store text, container and background ids on newLine. An unknown shape draws
        /// nothing and returns null.
        /// </summary>
        private Curve PlotGeometricShape(Transaction acTrans, Database acDb, LineInfo newLine, List<Curve> textContainers)
        {
            switch (TableInfo.Shape)
            {
                case Shapes.Circle:
                    return PlotCircle(acTrans, acDb, newLine, textContainers);
                case Shapes.Rectangle:
                    return PlotRectangle(acTrans, acDb, newLine, textContainers);
                case Shapes.Slot:
                    return PlotRectangle(acTrans, acDb, newLine, textContainers, slot: true);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Draws the leader from the point to the label point with the line layer and colour and
        /// records its id on newLine; callers then clip or extend its end to the container.
        /// </summary>
        private Line PlotLine(Transaction acTrans, Database acDb, LineInfo newLine)
        {
            var pntStr = newLine.Point;
            var pntEnd = newLine.TextPoint;

            // Create the main line
            var line = new Line(pntStr, pntEnd) {Layer = TableInfo.LinesLayer, ColorIndex = TableInfo.LineColor};
            AT.AddEntityToDB(acTrans, acDb, line);
            newLine.LineId = line.Id;
            return line;
        }

        /// <summary>
        /// Draws the dot when dots are shown; otherwise DotId is set to ObjectId.Null so later
        /// erasing and writing skip it.
        /// </summary>
        private void PlotDot(Transaction acTrans, Database acDb, LineInfo newLine)
        {
            if (TableInfo.ShowDots)
            {
                var position = newLine.Point;
                var dot = CreateDotCad(acTrans, acDb, position);
                newLine.DotId = dot.Id;
            }
            else
                newLine.DotId = ObjectId.Null;
        }

        /// <summary>
        /// Builds a rectangle or slot around the number, with its optional background, adds it and
        /// the number text to the drawing, and stores their ids on newLine. The text goes where
        /// CreateTextContainer placed the container's center.
        /// </summary>
        private Curve PlotRectangle(Transaction acTrans, Database acDb, LineInfo newLine,
            List<Curve> textContainers, bool slot = false)
        {
            // Calculate points of rectangle
            var pntStr = newLine.Point;
            var pntEnd = newLine.TextPoint;
            var numText = newLine.GetString();

            var container = CreateTextContainer(pntStr, pntEnd, numText, newLine.Rotation, out var textPosition, textContainers, slot);
            // Create solid background hatch if it's enabled
            var backgroundHatch = PlotBackground(acTrans, acDb, container);

            // Adjust the rectangle's properties
            container.ColorIndex = TableInfo.ContainerColor;

            // Set rectangle's layer
            if (!AT.LayerExists(acTrans, acDb, TableInfo.ContainerLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.ContainerLayer);
            container.Layer = TableInfo.ContainerLayer;

            // Write the rectangle in the block table of the db
            AT.AddEntityToDB(acTrans, acDb, container);

            // Create the number text
            var numCad = CreateTextCad(acTrans, acDb, numText, textPosition, newLine.Rotation);

            newLine.ContainerId = container.Id;
            newLine.TextId = numCad.Id;
            // Without a background the id is ObjectId.Null, which is how WriteTableInfo and
            // readers tell there is none.
            newLine.BackGroundId = backgroundHatch?.Id ?? ObjectId.Null;

            return container;
        }

        /// <summary>
        /// Draws a circle container sized to the number, its center one radius past the label point
        /// along the leader, so the circle's near edge passes through the label point.
        /// </summary>
        private Curve PlotCircle(Transaction acTrans, Database acDb, LineInfo newLine, List<Curve> textContainers)
        {
            var pntStr = newLine.Point;
            var pntEnd = newLine.TextPoint;
            var numText = newLine.GetString();

            // Calculate sizes of container
            var size = CalculateTextDimensions(numText);
            var h = TableInfo.TextHeight;
            // Radius is half the text width plus 0.55 text heights, at least 1.1 text heights.
            // With height 2.5: a text 4 wide gives 3.375; a text 1.5 wide gives 2.125, raised to
            // 2.75.
            var rad = Math.Max((size.MaxPoint - size.MinPoint).X / 2 + 0.55 * h, 1.1 * h);

            // Calculate the position of the circle
            var direction = pntStr.GetVectorTo(pntEnd).GetNormal();
            // The direction is flattened to the XY plane; a purely vertical leader has no plan
            // direction, so the X axis is used.
            var labelDisplacement = new Vector3d(direction.X, direction.Y, 0);
            labelDisplacement = labelDisplacement.Length < 1e-10
                ? Vector3d.XAxis
                : labelDisplacement.GetNormal();
            var pos = pntEnd.Add(labelDisplacement.MultiplyBy(rad));
            var container = GetCircleContainer(rad, pos);

            // Create solid background hatch if it's enabled
            var backgroundHatch = PlotBackground(acTrans, acDb, container);

            // Write the circle in the block table of the db
            CreateCircleCad(acTrans, acDb, container);
            // Create the number text
            var numCad = CreateTextCad(acTrans, acDb, numText, pos, newLine.Rotation);

            newLine.ContainerId = container.Id;
            newLine.TextId = numCad.Id;
            newLine.BackGroundId = backgroundHatch?.Id ?? ObjectId.Null;
            return container;
        }

        /// <summary>
        /// Builds the rectangle or slot outline for a label and returns it, not yet in the
        /// database; textPosition receives the container's center, where the text goes.
        /// </summary>
        private Polyline CreateTextContainer(Point3d p1, Point3d p2, string num, double angle,
            out Point3d textPosition, List<Curve> textContainers, bool slot = false)
        {
            textPosition = default(Point3d);

            var size = CalculateTextDimensions(num);
            var textRectSize = size.MaxPoint - size.MinPoint;
            // Height is the text height plus one text height of padding, width the text width plus
            // one text height but at least 1.1 times the height. With height 2.5 and a text 4 by
            // 2.5: height 5, width max(6.5, 5.5) = 6.5.
            var textRectHeight = textRectSize.Y + TableInfo.TextHeight;
            var rectWidth = Math.Max(textRectSize.X + TableInfo.TextHeight, 1.1 * textRectHeight);
            var xDis = rectWidth / 2;
            var yDis = textRectHeight / 2;
            // Corners are listed counterclockwise around the origin, so vertex 1 to 2 is the right
            // side and vertex 3 to 0 the left side.
            var ptIni = new List<Point3d>
            {
                new Point3d(-xDis, -yDis, 0),
                new Point3d(xDis, -yDis, 0),
                new Point3d(xDis, yDis, 0),
                new Point3d(-xDis, yDis, 0)
            };

            var container = new Polyline();

            // Create the rectangle with the calculated properties and make the trans the coordinates
            foreach (var vertex2d in ptIni.Select(v => new Point2d(v.X, v.Y)))
                container.AddVertexAt(container.NumberOfVertices, vertex2d, 0, 0, 0);

            // Close the rectangle and round its sides for slots
            container.Closed = true;
            // A bulge is the tangent of a quarter of the arc angle, so tan(22.5 degrees), about
            // 0.414, turns the right and left sides into 90-degree arcs bowing outward.
            const double BulgeAngle = 22.5 * Math.PI / 180;
            if (slot)
            {
                var bulgeFactor = Math.Tan(BulgeAngle);
                container.SetBulgeAt(1, bulgeFactor);
                container.SetBulgeAt(3, bulgeFactor);
            }

            // Rotate the rectangle
            container.TransformBy(Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));

            var ray = new Ray();
            var dirText = p1.GetVectorTo(p2);
            // Flattened onto the XY plane along Z, so only the plan direction of the leader
            // matters.
            dirText = dirText.ProjectTo(Vector3d.ZAxis, Vector3d.ZAxis);
            ray.UnitDir = dirText.GetNormal();

            // Adjust rectangle position if necessary
            var points = new Point3dCollection();
            // The ray starts at its default base point, the origin, which is the center of the
            // unmoved container, and its exit point marks the edge facing along the leader. Moving
            // the container by the label point plus that exit vector puts the opposite edge of
            // these point-symmetric outlines on the label point.
            ray.IntersectWith(container, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
            // Without a crossing, textPosition stays at its default and the container is not
            // moved.
            if (points.Count > 0)
            {
                textPosition = p2.Add(points[0].GetAsVector());
                container.TransformBy(Matrix3d.Displacement(textPosition.GetAsVector()));
            }

            // Pushes the container further along the leader until it no longer crosses earlier
            // containers; textPosition follows it.
            if (TableInfo.AvoidOverlaping)
                textPosition = MoveContainerUntillNoOverlap(p1, textPosition, textContainers, container);
            return container;
        }

        /// <summary>
        /// Moves pol in steps of one text height along the direction from p1 to p2 until its
        /// outline crosses none of textContainers, and returns p2 shifted by the same amount. It
        /// clears the first remaining collider, then rechecks all of them. Example: text height 2.5
        /// and two steps give a shift of 5.
        /// </summary>
        private Point3d MoveContainerUntillNoOverlap(Point3d p1, Point3d p2, List<Curve> textContainers,
            Polyline pol)
        {
            var finalPosition = p2;
            var dirText = p1.GetVectorTo(p2);
            dirText = dirText.GetNormal();
            var moveVect = dirText.MultiplyBy(TableInfo.TextHeight);
            var moveMatrix = Matrix3d.Displacement(moveVect);
            var colliders = textContainers.Where(c => CurvesIntersect(c, pol)).ToList();
            var existsOverlaping = colliders.Count > 0;
            while (existsOverlaping)
            {
                var auxCollider = colliders.First();
                // Displace polyline until there's no overlaping with another container
                var firstTime = true;
                while (firstTime || CurvesIntersect(auxCollider, pol))
                {
                    pol.TransformBy(moveMatrix);
                    finalPosition = finalPosition.Add(moveVect);
                    firstTime = false;
                }

                colliders = textContainers.Where(c => CurvesIntersect(c, pol)).ToList();
                existsOverlaping = colliders.Count > 0;
            }

            return finalPosition;
        }

        /// <summary>
        ///     Gets the size of the texts contained within a text container
        /// </summary>
        /// <param name="num">String of the text</param>
        /// <returns>3D Extents of the string</returns>
        private Extents3d CalculateTextDimensions(string num)
        {
            // A temporary text with the drawing's default settings and the table's text height; it
            // is never added to the database and only the size of its extents is used.
            var text = new DBText();
            text.SetDatabaseDefaults();
            text.TextString = num;
            text.Height = TableInfo.TextHeight;

            return text.GeometricExtents;
        }

        /// <summary>
        ///     Gets the circle container object
        /// </summary>
        /// <param name="rad">Radius of the desired container</param>
        /// <param name="p1">Center of the desired container</param>
        /// <returns>Circle representing the container</returns>
        private Circle GetCircleContainer(double rad, Point3d p1)
        {
            return new Circle(p1, Vector3d.ZAxis, rad);
        }

        /// <summary>
        ///     Create a new circle entity on the current drawing
        /// </summary>
        /// <param name="acTrans">DBTransaction from caller (for performance, we don't create a new one)</param>
        /// <param name="acDb">Database of the drawing</param>
        /// <param name="cir">Circle to paste</param>
        private void CreateCircleCad(Transaction acTrans, Database acDb, Circle cir)
        {
            // Adjust the circle's properties
            cir.ColorIndex = TableInfo.ContainerColor;

            // Set circle's layer
            if (!AT.LayerExists(acTrans, acDb, TableInfo.ContainerLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.ContainerLayer);
            cir.Layer = TableInfo.ContainerLayer;

            // Write the circle in the block table of the db
            AT.AddEntityToDB(acTrans, acDb, cir);
        }

        /// <summary>
        ///     Create a new text entity on the current drawing
        /// </summary>
        /// <param name="acTrans">DBTransaction from caller (for performance, we don't create a new one)</param>
        /// <param name="acDb">Database of the drawing</param>
        /// <param name="num">Text string to display in the drawing</param>
        /// <param name="position">Center of the text within the container</param>
        /// <param name="angle">Rotation of the text</param>
        /// <returns>The created text</returns>
        private DBText CreateTextCad(Transaction acTrans, Database acDb, string num,
            Point3d position, double angle)
        {
            var text = new DBText();
            text.SetDatabaseDefaults();
            text.TextString = num;
            // Adjust the text's properties
            text.ColorIndex = TableInfo.TextColor;
            // Set text's layer
            if (!AT.LayerExists(acTrans, acDb, TableInfo.TextsLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.TextsLayer);
            text.Layer = TableInfo.TextsLayer;

            // Center the text within its container
            text.Position = position;
            text.Height = TableInfo.TextHeight;
            text.HorizontalMode = TextHorizontalMode.TextCenter;
            text.VerticalMode = TextVerticalMode.TextVerticalMid;
            // With centre and middle justification the text is placed by AlignmentPoint, so both
            // it and Position get the container's center.
            text.AlignmentPoint = position;
            text.Rotation = angle;

            // Write the text in the block table of the db
            AT.AddEntityToDB(acTrans, acDb, text);
            return text;
        }

        /// <summary>
        ///     Create a new dot entity on the current drawing
        /// </summary>
        /// <param name="acTrans">DBTransaction from caller (for performance, we don't create a new one)</param>
        /// <param name="acDb">Database of the drawing</param>
        /// <param name="p1">center of the dot</param>
        /// <returns>The hatch of the dot</returns>
        private Hatch CreateDotCad(Transaction acTrans, Database acDb, Point3d p1)
        {
            // Create a circular region
            var boundary = AT.CreateCircle(acTrans, acDb, p1, TableInfo.TextHeight / 4);
            // The dot has a radius of one quarter of the text height, 0.625 for height 2.5. A
            // temporary circle is hatched and erased after the hatch is added; the hatch is not
            // associative, so erasing its boundary leaves it in place.
            var curveIds = new ObjectIdCollection {boundary.ObjectId};

            var hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hatch.Associative = false;
            hatch.AppendLoop(HatchLoopTypes.Outermost, curveIds);
            // Elevation comes from the point so the dot lies at the point's height.
            hatch.Elevation = p1.Z;
            // Evaluate the hatch object
            hatch.EvaluateHatch(true);

            // Set the color of the dot
            hatch.ColorIndex = TableInfo.LineColor;
            // Set the layer of the dot
            if (!AT.LayerExists(acTrans, acDb, TableInfo.PointsLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.PointsLayer);
            hatch.Layer = TableInfo.PointsLayer;

            AT.AddEntityToDB(acTrans, acDb, hatch);
            // Erase the regions
            boundary.Erase();

            return hatch;
        }

        /// <summary>
        /// Returns null when backgrounds are off or the clone is not an entity. Otherwise the
        /// container is cloned, added as a temporary boundary, filled with a solid non-associative
        /// hatch at the container's height, and the clone is erased.
        /// </summary>
        private Hatch PlotBackground(Transaction acTrans, Database acDb, Curve boundary)
        {
            if (!TableInfo.ShowBackground) return null;
            // Clone the text container
            if (!(boundary.Clone() is Entity backGroundHatchBoundary))
                return null;
            AT.AddEntityToDB(acTrans, acDb, backGroundHatchBoundary);

            // Compute the hatch
            var curveIds = new ObjectIdCollection {backGroundHatchBoundary.Id};
            var hatch = new Hatch();
            hatch.SetDatabaseDefaults();
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            hatch.Associative = false;
            hatch.AppendLoop(HatchLoopTypes.Outermost, curveIds);
            hatch.Elevation = boundary.StartPoint.Z;
            hatch.EvaluateHatch(true);

            // Set hatch properties
            // Set the color of the hatch
            hatch.ColorIndex = TableInfo.BackgroundColor;
            // Set the layer of the text box
            if (!AT.LayerExists(acTrans, acDb, TableInfo.BackgroundLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.BackgroundLayer);
            hatch.Layer = TableInfo.BackgroundLayer;

            AT.AddEntityToDB(acTrans, acDb, hatch);
            backGroundHatchBoundary.Erase();
            return hatch;
        }

        /// <summary>
        ///     Reads the table writen in the TCOORD-* Xrecords and puts it at the TableInfo data
        /// </summary>
        /// <param name="acTrans"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public void ReadTableInfo(Transaction acTrans, Table table)
        {
            // Replaces TableInfo with the state stored on table; a null table keeps the current
            // TableInfo. If any required Xrecord is missing, TableInfo stays new and empty,
            // without a TableId. Settings come from the configuration list by fixed index, titles
            // from the title cells, and each data row from entry row - 2 of the per-row lists plus
            // its leader line.
            if (table == null) return;
            // Restart the TableInfo data
            TableInfo = new TableInfo();
            TableInfo.DeletedNumbers.Clear();

            // Read the table properties
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordConfig, out var rbConfigData)) return;
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordLineList, out var rbLines)) return;
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordTextList, out var rbTexts)) return;
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordContainerList, out var rbContainers)) return;
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordDotList, out var rbCircleDots)) return;
            if (!AT.GetXRecordAt(acTrans, table.Id, KeywordRotationList, out var rbRotation)) return;
            // The background list is optional and rows only read it when the configuration also
            // enables backgrounds. Configuration indexes 0 to 16 below are read in the order
            // WriteTableInfo adds them; both methods must keep the same order.
            var hasBackgroundList = AT.GetXRecordAt(acTrans, table.Id, KeywordBackGround, out var rbBackground);

            // Fill the Configuration part of the table data
            rbConfigData.GetInt(0, out var intData);
            TableInfo.ContainerColor = (short) intData;
            rbConfigData.GetInt(1, out intData);
            TableInfo.ExteriorTableColor = (short) intData;
            rbConfigData.GetString(2, out var stringData);
            TableInfo.Format = stringData;
            rbConfigData.GetString(3, out stringData);
            TableInfo.InputFormat = stringData;
            rbConfigData.GetInt(4, out intData);
            TableInfo.InteriorTableColor = (short) intData;
            rbConfigData.GetBool(5, out var boolData);
            TableInfo.Inverted = boolData;
            rbConfigData.GetString(6, out stringData);
            TableInfo.TableLayer = stringData;
            rbConfigData.GetInt(7, out intData);
            TableInfo.LineColor = (short) intData;
            rbConfigData.GetInt(8, out intData);
            TableInfo.NumRows = intData;
            rbConfigData.GetString(9, out stringData);
            TableInfo.Prefix = stringData;
            rbConfigData.GetDouble(10, out var doubleData);
            TableInfo.Rotation = doubleData;
            rbConfigData.GetInt(11, out var shape);
            TableInfo.Shape = (Shapes) shape;
            rbConfigData.GetInt(12, out intData);
            TableInfo.TableTextcolor = (short) intData;
            rbConfigData.GetInt(13, out intData);
            TableInfo.TextColor = (short) intData;
            rbConfigData.GetDouble(14, out doubleData);
            TableInfo.TextHeight = doubleData;
            rbConfigData.GetInt(15, out intData);
            TableInfo.TitleTextColor = (short) intData;
            rbConfigData.GetBool(16, out boolData);
            TableInfo.ShowDots = boolData;

            // Positions 17 to 20 may be absent from tables written with fewer config entries; a
            // failed read leaves hasBackgroundConfig false so per-row background handles are not
            // touched.
            var hasBackgroundConfig = true;
            try
            {
                rbConfigData.GetString(17, out stringData);
                TableInfo.Sufix = stringData;
                rbConfigData.GetString(18, out stringData);
                TableInfo.BackgroundLayer = stringData;
                rbConfigData.GetInt(19, out intData);
                TableInfo.BackgroundColor = (short) intData;
                rbConfigData.GetBool(20, out boolData);
                TableInfo.ShowBackground = boolData;
            }
            catch
            {
                hasBackgroundConfig = false;
            }

            // Indexes 21 to 24 hold the four entity layers; when absent, the layers keep the
            // values of the new TableInfo.
            try
            {
                rbConfigData.GetString(21, out stringData);
                TableInfo.TextsLayer = stringData;
                rbConfigData.GetString(22, out stringData);
                TableInfo.ContainerLayer = stringData;
                rbConfigData.GetString(23, out stringData);
                TableInfo.LinesLayer = stringData;
                rbConfigData.GetString(24, out stringData);
                TableInfo.PointsLayer = stringData;
            }
            catch
            {
                //ignored
            }

            // Last data blocks added so an exception will be given if the table is an old version
            ResultBufferManager rbBlock = null;
            ResultBufferManager rbBlockContainedData = null;
            ResultBufferManager rbBlockNamesData = null;
            // Indexes 25 and 26 and the block lists are read together; if any read throws,
            // readBlocks is false and the 3D setting and type column are derived from the table's
            // columns below.
            var readBlocks = true;
            try
            {
                AT.GetXRecordAt(acTrans, table.Id, KeywordBlockData, out rbBlock);
                AT.GetXRecordAt(acTrans, table.Id, KeywordBlockDataContained, out rbBlockContainedData);
                AT.GetXRecordAt(acTrans, table.Id, KeywordBlockDataContained, out rbBlockContainedData);
                AT.GetXRecordAt(acTrans, table.Id, KeywordBlockDataNames, out rbBlockNamesData);

                rbConfigData.GetBool(25, out boolData);
                var dimension = boolData;
                rbConfigData.GetBool(26, out boolData);
                TableInfo.ShowColumnType = boolData;

                TableInfo.Dimension = dimension ? Dimension.D3 : Dimension.D2;
                // In 3D the Z title is read from row 1, column 3; otherwise it is "Z".
                TableInfo.TitleZ = TableInfo.Dimension == Dimension.D3 ? table.Cells[1, 3].Value as string : "Z";
                if (!TableInfo.ShowColumnType) TableInfo.TitleColumnType = "TYPE";
                else
                {
                    // The type column follows the coordinates: column 3 in 2D, column 4 in 3D,
                    // with its title in row 0.
                    var indexTypeColumn = 3;
                    if (TableInfo.Dimension == Dimension.D3) indexTypeColumn++;
                    TableInfo.TitleColumnType = table.Cells[0, indexTypeColumn].Value as string;
                }
            }
            catch
            {
                readBlocks = false;
            }

            TableInfo.TableId = table.Id;
            TableInfo.Direction = table.Direction;
            TableInfo.Position = table.Position;
            TableInfo.TitlePoints = table.Cells[0, 0].Value as string;
            TableInfo.TitleCoordinates = table.Cells[0, 1].Value as string;
            TableInfo.TitleX = table.Cells[1, 1].Value as string;
            TableInfo.TitleY = table.Cells[1, 2].Value as string;

            if (!readBlocks)
            {
                // Without the stored flags, a 3-column table is 2D and any other is 3D, and no
                // type column is assumed.
                TableInfo.Dimension = table.Columns.Count == 3 ? Dimension.D2 : Dimension.D3;
                TableInfo.TitleZ = table.Columns.Count == 3 ? "Z" : table.Cells[1, 3].Value as string;
                TableInfo.ShowColumnType = false;
                TableInfo.TitleColumnType = "TYPE";
            }

            // Fill the TableInfo.Lines part of the table data
            // For every row in the table
            for (var rowPos = 2; rowPos < table.Rows.Count; rowPos++)
            {
                // Rows 0 and 1 are titles, so data row rowPos uses list entry rowPos - 2. pNum
                // starts at 1, so a row whose number text fails to parse records 1 in
                // DeletedNumbers; a row that fails later, for example when its leader line cannot
                // be read, records its parsed number. Either way the row is left out of Lines.
                var pNum = 1;
                try
                {
                    int pos = rowPos - 2;
                    var p = TableInfo.NewLine();
                    // Get the string and retrieve the numeric part
                    var strNum = table.Cells[rowPos, 0].TextString;
                    pNum = ExtractNumberFromText(strNum, TableInfo.Prefix, TableInfo.Sufix);
                    p.Number = pNum;
                    // Get the point ids
                    rbLines.GetHandle(pos, out var handle);
                    p.LineId = AT.GetIdFromHandle(table.Id.Database, handle);

                    // Get initial positions of the lines
                    var l = p.GetLine(acTrans, false);
                    // The point and label point come from the leader line, whose end was moved to
                    // the container edge when drawn, so a redraw keeps the label where it was,
                    // including any shift from overlap avoidance.
                    p.Point = l.StartPoint;
                    p.TextPoint = l.EndPoint;

                    // Get the rest of the ids
                    rbTexts.GetHandle(pos, out handle);
                    p.TextId = AT.GetIdFromHandle(table.Id.Database, handle);
                    rbContainers.GetHandle(pos, out handle);
                    p.ContainerId = AT.GetIdFromHandle(table.Id.Database, handle);
                    // The dot list holds entries only for tables written with dots on, so it is
                    // read only then.
                    if (TableInfo.ShowDots)
                    {
                        rbCircleDots.GetHandle(pos, out handle);
                        p.DotId = AT.GetIdFromHandle(table.Id.Database, handle);
                    }
                    else
                        p.DotId = ObjectId.Null;

                    // Only tables whose configuration has the background entries touch
                    // BackGroundId; for others it is left as NewLine set it.
                    if (hasBackgroundConfig)
                    {
                        if (hasBackgroundList && TableInfo.ShowBackground)
                        {
                            rbBackground.GetHandle(pos, out handle);
                            p.BackGroundId = AT.GetIdFromHandle(table.Id.Database, handle);
                        }
                        else
                            p.BackGroundId = ObjectId.Null;
                    }

                    // Get texts rotation
                    rbRotation.GetDouble(pos, out p.Rotation);

                    // The contained flag says whether the block handle entry is a real link;
                    // unlinked rows keep the BlockId set by NewLine, while every row reads its
                    // block name.
                    if (readBlocks)
                    {
                        // Get the block if it's linked
                        rbBlockContainedData.GetBool(pos, out var linked);
                        if (linked)
                        {
                            rbBlock.GetHandle(pos, out handle);
                            p.BlockId = AT.GetIdFromHandle(table.Id.Database, handle);
                        }

                        // Get the block name
                        rbBlockNamesData.GetString(pos, out var blockName);
                        p.BlockName = blockName;
                    }

                    TableInfo.Lines.Add(p);
                }
                catch (Exception)
                {
                    TableInfo.DeletedNumbers.Add(pNum);
                }
            }
        }

        /// <summary>
        ///     Writes the table data in the TCOORD-* Xrecords
        /// </summary>
        /// <param name="acTrans"></param>
        private void WriteTableInfo(Transaction acTrans)
        {
            // Inicialise ResultBufferManagers
            var rbConfigData = new ResultBufferManager();
            var rbLines = new ResultBufferManager();
            var rbTexts = new ResultBufferManager();
            var rbContainers = new ResultBufferManager();
            var rbCircleDots = new ResultBufferManager();
            var rbRotation = new ResultBufferManager();
            var rbBackground = new ResultBufferManager();
            var rbBlock = new ResultBufferManager();
            var rbBlockContainedData = new ResultBufferManager();
            var rbBlockNamesData = new ResultBufferManager();

            // Stores TableInfo on its table: the configuration list, the per-row lists in the
            // order of TableInfo.Lines, which is also the row order FillTable uses, and the table
            // handle on each row's leader line, label text and linked block. Each row's text, line
            // and container must exist, since their handles are read directly.
            var tb = (Table) acTrans.GetObject(TableInfo.TableId, OpenMode.ForRead);
            // Remove the old extension dictionary
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordConfig);

            // Save all the table data
            rbConfigData.AddInt(TableInfo.ContainerColor);
            rbConfigData.AddInt(TableInfo.ExteriorTableColor);
            rbConfigData.AddString(TableInfo.Format);
            rbConfigData.AddString(TableInfo.InputFormat);
            rbConfigData.AddInt(TableInfo.InteriorTableColor);
            rbConfigData.AddBool(TableInfo.Inverted);
            rbConfigData.AddString(TableInfo.TableLayer);
            rbConfigData.AddInt(TableInfo.LineColor);
            // Index 8 stores the table's current row count, title rows included.
            rbConfigData.AddInt(tb.Rows.Count);
            rbConfigData.AddString(TableInfo.Prefix);
            rbConfigData.AddDouble(TableInfo.Rotation);
            rbConfigData.AddInt((int) TableInfo.Shape);
            rbConfigData.AddInt(TableInfo.TableTextcolor);
            rbConfigData.AddInt(TableInfo.TextColor);
            rbConfigData.AddDouble(TableInfo.TextHeight);
            rbConfigData.AddInt(TableInfo.TitleTextColor);
            rbConfigData.AddBool(TableInfo.ShowDots);
            rbConfigData.AddString(TableInfo.Sufix);
            rbConfigData.AddString(TableInfo.BackgroundLayer);
            rbConfigData.AddInt(TableInfo.BackgroundColor);
            rbConfigData.AddBool(TableInfo.ShowBackground);
            rbConfigData.AddString(TableInfo.TextsLayer);
            rbConfigData.AddString(TableInfo.ContainerLayer);
            rbConfigData.AddString(TableInfo.LinesLayer);
            rbConfigData.AddString(TableInfo.PointsLayer);
            rbConfigData.AddBool(TableInfo.Dimension == Dimension.D3);
            rbConfigData.AddBool(TableInfo.ShowColumnType);
            // Write out the new xrecord
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbConfigData.resultBuffer, KeywordConfig);

            // Do the same with the lines info
            // Erase the old data
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordLineList);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordTextList);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordContainerList);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordDotList);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordRotationList);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordBlockData);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordBlockDataContained);
            AT.RemoveXRecordAt(acTrans, TableInfo.TableId, KeywordBlockDataNames);
            foreach (var li in TableInfo.Lines)
            {
                var text = li.GetText(acTrans, false);
                var line = li.GetLine(acTrans, false);
                var container = li.GetContainer(acTrans, false);
                var blockRef = li.GetBlock(acTrans, false);
                rbLines.AddHandle(line.Handle);
                rbTexts.AddHandle(text.Handle);
                rbContainers.AddHandle(container.Handle);
                // Rotation is taken from the drawn text rather than from the row, so it records
                // what is on screen.
                rbRotation.AddDouble(text.Rotation);
                rbBlockContainedData.AddBool(blockRef != null);
                // Unlinked rows still get an entry, a placeholder handle, so all per-row lists
                // keep the same length; the flag list tells readers to ignore it.
                rbBlock.AddHandle(blockRef?.Handle ?? new Handle(long.MaxValue));
                rbBlockNamesData.AddString(li.BlockName);

                // Dot and background entries are only written when the feature is on, matching the
                // conditions under which ReadTableInfo reads them.
                if (TableInfo.ShowDots)
                {
                    var dot = li.GetDot(acTrans, false);
                    rbCircleDots.AddHandle(dot.Handle);
                }

                if (TableInfo.ShowBackground)
                {
                    var backGround = li.GetBackground(acTrans, false);
                    rbBackground.AddHandle(backGround.Handle);
                }

                // Also assign the handle to the TableInfo object in each segment
                var rbmHandle = new ResultBufferManager();
                rbmHandle.AddHandle(tb.Handle);
                AT.RemoveXRecordAt(acTrans, li.LineId, KeywordEntityData);
                AT.AddXRecordAt(acTrans, li.LineId, rbmHandle.resultBuffer, KeywordEntityData);
                rbmHandle = new ResultBufferManager();
                rbmHandle.AddHandle(tb.Handle);
                AT.RemoveXRecordAt(acTrans, li.TextId, KeywordEntityData);
                AT.AddXRecordAt(acTrans, li.TextId, rbmHandle.resultBuffer, KeywordEntityData);
                if (blockRef != null)
                {
                    rbmHandle = new ResultBufferManager();
                    rbmHandle.AddHandle(tb.Handle);
                    AT.RemoveXRecordAt(acTrans, li.BlockId, KeywordBlockData);
                    AT.AddXRecordAt(acTrans, li.BlockId, rbmHandle.resultBuffer, KeywordBlockData);
                }
            }

            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbLines.resultBuffer, KeywordLineList);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbTexts.resultBuffer, KeywordTextList);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbContainers.resultBuffer, KeywordContainerList);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbCircleDots.resultBuffer, KeywordDotList);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbRotation.resultBuffer, KeywordRotationList);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbBackground.resultBuffer, KeywordBackGround);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbBlock.resultBuffer, KeywordBlockData);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbBlockContainedData.resultBuffer, KeywordBlockDataContained);
            AT.AddXRecordAt(acTrans, TableInfo.TableId, rbBlockNamesData.resultBuffer, KeywordBlockDataNames);
        }


        /// <summary>
        /// Hooks the document's command-ended, object-modified and close events, then reads every
        /// valid table in the drawing and opens each row's leader line, label text and linked block
        /// for write inside this transaction. Failures are swallowed and the transaction is still
        /// committed.
        /// </summary>
        internal void DocumentManager_DocumentActivated()
        {
            using (var acTrans = acDoc.TransactionManager.StartTransaction())
            {
                using (acDoc.LockDocument())
                {
                    try
                    {
                        acDoc.CommandEnded += acadDoc_CommandEnded;
                        acDoc.Database.ObjectModified += Database_ObjectModified;
                        acDoc.CloseWillStart += AcDoc_CloseWillStart;

                        // ACAD_TABLE is the DXF name of table entities; only tables that pass
                        // IsValidTable are read.
                        var allTables =
                            AT.GetAllEntitiesOfType(acDoc, "ACAD_TABLE")
                                .Where(t => IsValidTable(acTrans, t))
                                .Select(id => (Table) acTrans.GetObject(id, OpenMode.ForRead)).ToList();

                        // Update events of all lines to listen
                        foreach (var tb in allTables)
                        {
                            ReadTableInfo(acTrans, tb);
                            foreach (var line in TableInfo.Lines)
                            {
                                UpdateEventsOfLine(acTrans, line.LineId);
                                UpdateEventsOfText(acTrans, line.TextId);
                                UpdateEventsOfBlock(acTrans, line.BlockId);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                acTrans.Commit();
            }
        }

        /// <summary>
        /// Clears the working state and unhooks the three document events hooked on activation.
        /// </summary>
        private void AcDoc_CloseWillStart(object sender, EventArgs e)
        {
            ClearAcad();
            acDoc.CloseWillStart -= AcDoc_CloseWillStart;
            acDoc.Database.ObjectModified -= Database_ObjectModified;
            acDoc.CommandEnded -= acadDoc_CommandEnded;
        }

        /// <summary>
        ///     Handles the modified event of entities to detect what tables have been modified
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Database_ObjectModified(object sender, ObjectEventArgs e)
        {
            // Routes entity changes to the handler for leader lines, texts or block references;
            // other objects are ignored. The changed entity is passed as the sender and the event
            // arguments as null.
            if (!(e.DBObject is Entity ent)) return;
            // During undo the state is cleared and IsUndoing is set, so the command end that
            // follows refreshes no table.
            if (ent.IsUndoing)
            {
                // Changes are undone, the numbering is updated in ACAD
                ClearAcad();
                IsUndoing = true;
                return;
            }

            if (ent is Line)
                OnModifiedLine(ent, null);
            else if (ent is DBText)
                OnModifiedText(ent, null);
            else if (ent is BlockReference)
                OnModifiedBlock(ent, null);
        }

        /// <summary>
        ///     When a line is modified, text render relations must be renewed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnModifiedLine(object sender, EventArgs e)
        {
            // Records the table owning a changed leader line, once per table; changes made while
            // ProcessCommand runs are ignored. The table is found by its handle Xrecord through a
            // separate transaction on the entity's database, and any failure is swallowed.
            if (CreatingTable) return;
            try
            {
                var ent = (Entity) sender;
                using (var acTrans = ent.Database.TransactionManager.StartTransaction())
                {
                    var tb = GetTableFromEntity(acTrans, ent);
                    if (tb != null)
                    {
                        var tableId = tb.Id;
                        if (!ModifiedTables.Contains(tableId))
                            ModifiedTables.Add(tableId);
                    }

                    acTrans.Commit();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Like OnModifiedLine, and also records the block id under its table for
        /// ProcessModifiedblocks; a block changed twice is listed twice.
        /// </summary>
        private void OnModifiedBlock(object sender, EventArgs e)
        {
            if (CreatingTable) return;

            try
            {
                var br = (BlockReference) sender;
                using (var acTrans = br.Database.TransactionManager.StartTransaction())
                {
                    var tb = GetTableFromEntity(acTrans, br);
                    if (tb != null)
                    {
                        var tableId = tb.Id;
                        if (!ModifiedBlocksByTable.ContainsKey(tableId)) ModifiedBlocksByTable.Add(tableId, new List<ObjectId>());
                        ModifiedBlocksByTable[tableId].Add(br.Id);
                        if (!ModifiedTables.Contains(tableId))
                            ModifiedTables.Add(tableId);
                    }

                    acTrans.Commit();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the table owning a changed label text; this is how a number typed into a label
        /// reaches RenumberTable.
        /// </summary>
        private void OnModifiedText(object sender, EventArgs e)
        {
            if (CreatingTable) return;

            try
            {
                var ent = (Entity) sender;
                using (var acTrans = ent.Database.TransactionManager.StartTransaction())
                {
                    var tb = GetTableFromEntity(acTrans, ent);

                    if (tb != null)
                    {
                        var tableId = tb.Id;
                        if (!ModifiedTables.Contains(tableId))
                            ModifiedTables.Add(tableId);
                    }

                    acTrans.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// At the end of a command, refreshes each recorded table of this document in one
        /// transaction, unless an undo was seen. Both lists are emptied in every case, so tables
        /// recorded for another database are dropped.
        /// </summary>
        internal void acadDoc_CommandEnded(object sender, CommandEventArgs e)
        {
            if (IsUndoing)
            {
                // Wait until the command ended processing to disable undo because autocad does multiple modifications in the same time
                IsUndoing = false;
            }
            else if (ModifiedTables.Count > 0 && acDoc != null)
                using (var acTrans = acDoc.TransactionManager.StartTransaction())
                {
                    using (acDoc.LockDocument())
                    {
                        try
                        {
                            foreach (var tableId in ModifiedTables.Where(t => t.Database == acDoc.Database))
                                ProcessModifiedTable(acTrans, tableId);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    acTrans.Commit();
                }

            ModifiedTables.Clear();
            ModifiedTexts.Clear();
        }

        /// <summary>
        /// Opens the label text for write; an id that is null, erased or not a text makes the open
        /// or the cast throw, which is ignored.
        /// </summary>
        private void UpdateEventsOfText(Transaction acTrans, ObjectId textId)
        {
            // Update events of texts
            try
            {
                var text = (DBText) acTrans.GetObject(textId, OpenMode.ForWrite);
            }
            catch
            {
                // Don't count text event erroes
            }
        }

        /// <summary>
        /// Same as UpdateEventsOfText, for a leader line.
        /// </summary>
        private void UpdateEventsOfLine(Transaction acTrans, ObjectId lineId)
        {
            // Update events of lines because can be erased by avoiding containers
            try
            {
                var lc = (Line) acTrans.GetObject(lineId, OpenMode.ForWrite);
            }
            catch
            {
                // Don't count line event erroes
            }
        }

        /// <summary>
        /// Unlinked or erased blocks are skipped before opening; any other failure reaches the
        /// caller's catch.
        /// </summary>
        private void UpdateEventsOfBlock(Transaction acTrans, ObjectId blockId)
        {
            if (blockId.IsNull || blockId.IsErased) return;
            var br = (BlockReference) acTrans.GetObject(blockId, OpenMode.ForWrite);
        }


        /// <summary>
        /// Brings one edited table back in step: reads it, moves rows to their changed blocks,
        /// renumbers from the label texts, then rebuilds the table when the row count changed or
        /// updates it in place. Example: a table with 5 data rows has 7 rows; if one leader line
        /// was erased, ReadTableInfo keeps 4 rows, 7 - 2 is not 4, and the table is regenerated.
        /// </summary>
        private void ProcessModifiedTable(Transaction acTrans, ObjectId tableId)
        {
            try
            {
                var tb = (Table) acTrans.GetObject(tableId, OpenMode.ForWrite);
                ReadTableInfo(acTrans, tb);
                ProcessModifiedblocks(acTrans);
                RenumberTable(acTrans);
                // If the rows number == table.row number -2 update text, if not REGENERATE
                if (tb.Rows.Count - 2 != TableInfo.Lines.Count)
                {
                    // When the table has been divided or joined or a point has deleted 
                    GenerateTable(acTrans, tb.Database, true);
                }
                else
                {
                    // In-place update: labels are redrawn, the existing cells are rewritten
                    // without adding rows, and the Xrecords are stored again for the same table.
                    UpdateTexts(acTrans, tableId.Database);
                    FillTable(tb);
                    WriteTableInfo(acTrans);
                    PreviousTableId = tb.Id;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Renumber erased numbers after edition (it works when the numbers are in order and the point is erased
        /// </summary>
        private void RenumberErasedNumbers()
        {
            // Sort the DeletedNumbers values list in descending order
            TableInfo.DeletedNumbers = TableInfo.DeletedNumbers.OrderBy(x => -x).ToList();

            // Closes the gap left by each number in DeletedNumbers, highest first so closing one
            // gap does not move the numbers another gap is searched for. For each, the row
            // numbered one above is lowered by one, and so is each following row that was
            // consecutive with it. Example: rows 1, 2, 4, 5, 7 with 3 deleted become 1, 2, 3, 4,
            // 7.
            foreach (var num in TableInfo.DeletedNumbers)
                for (var j = 0; j < TableInfo.Lines.Count; j++)
                    // Search the number of the erased number
                    if (TableInfo.Lines[j].Number == num + 1)
                    {
                        // Decrease the number and the next ones of the TableInfo.Lines
                        TableInfo.Lines[j].Number--;
                        var k = j + 1;
                        while (k < TableInfo.Lines.Count && TableInfo.Lines[k].Number == TableInfo.Lines[k - 1].Number + 2)
                        {
                            TableInfo.Lines[k].Number--;
                            k++;
                        }

                        break;
                    }

            TableInfo.DeletedNumbers.Clear();
        }

        /// <summary>
        /// Makes the stored numbers follow the label texts. A row whose label no longer shows its
        /// number is taken out, its old number is treated as deleted and it takes the label's
        /// number; the gaps are then closed and the taken rows put back in order, with duplicates
        /// pushed up. Example: rows 1 to 5 with label 3 edited to 1 give the edited row as 1 and
        /// the former 1, 2, 4, 5 as 2, 3, 4, 5.
        /// </summary>
        private void RenumberTable(Transaction acTrans)
        {
            try
            {
                // Verify the numbers in the list are correct and the order is consecutive
                var i = 0;
                var tableInfoLinesToReorder = new List<LineInfo>();
                // If a label cannot be read or parsed, the scan stops there and the rows after it
                // are not checked.
                try
                {
                    while (i < TableInfo.Lines.Count)
                    {
                        var auxNum = ExtractNumberFromText(TableInfo.Lines[i].GetText(acTrans, false).TextString,
                            TableInfo.Prefix, TableInfo.Sufix);
                        if (auxNum != TableInfo.Lines[i].Number)
                        {
                            // Save this number to readjust it later
                            TableInfo.DeletedNumbers.Add(TableInfo.Lines[i].Number);
                            // Copy the LineInfos that are wrongly configured and order them later
                            tableInfoLinesToReorder.Add(TableInfo.Lines[i]);
                            // Rewrite the number
                            TableInfo.Lines[i].Number = auxNum;
                            TableInfo.Lines.RemoveAt(i);
                        }
                        else
                            i++;
                    }
                }
                catch
                {
                }

                // Readjust the missing numbers of the table
                RenumberErasedNumbers();

                // Order lines to reorder by their value and insert them in the list
                tableInfoLinesToReorder = tableInfoLinesToReorder.OrderBy(x => x.Number).ToList();
                foreach (var li in tableInfoLinesToReorder)
                {
                    var pos = 0;
                    while (pos <= TableInfo.Lines.Count)
                    {
                        // If it's the last LineInfo 
                        if (pos == TableInfo.Lines.Count || TableInfo.Lines[pos].Number >= li.Number)
                        {
                            // LineInfo insertion
                            TableInfo.Lines.Insert(pos, li);
                            // Renumber erroneous data
                            RenumberDuplicateNumbers();
                            break;
                        }

                        pos++;
                    }
                }

                RenumberDuplicateNumbers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each changed block linked to a row of this table: an erased block unlinks the row;
        /// otherwise the row takes the block's name and insertion point, so the redrawn leader
        /// follows the block. Blocks not linked to any row are ignored.
        /// </summary>
        private void ProcessModifiedblocks(Transaction acTrans)
        {
            if (!ModifiedBlocksByTable.ContainsKey(TableInfo.TableId)) return;
            var modifiedBlocks = ModifiedBlocksByTable[TableInfo.TableId];

            foreach (var blockId in modifiedBlocks)
            {
                var lineInfo = TableInfo.Lines.FirstOrDefault(li => li.BlockId == blockId);
                if (lineInfo == null) continue;

                if (blockId.IsErased) lineInfo.BlockId = ObjectId.Null;
                else
                {
                    var modifiedBr = (BlockReference)acTrans.GetObject(blockId, OpenMode.ForRead);
                    lineInfo.BlockName = modifiedBr.Name;
                    lineInfo.Point = modifiedBr.Position;
                    lineInfo.BlockId = modifiedBr.Id;
                }
            }
        }

        /// <summary>
        /// Writes TableInfo's format into the dialog model so the dialog shows the format of the
        /// table read last.
        /// </summary>
        private void CopyFormatToForm()
        {
            frmConf.Format.LineColor = TableInfo.LineColor;
            frmConf.Format.ContainerColor = TableInfo.ContainerColor;
            frmConf.Format.TextColor = TableInfo.TextColor;
            frmConf.Format.ExteriorTableColor = TableInfo.ExteriorTableColor;
            frmConf.Format.InteriorTableColor = TableInfo.InteriorTableColor;
            frmConf.Format.TitleTextColor = TableInfo.TitleTextColor;
            frmConf.Format.TableTextcolor = TableInfo.TableTextcolor;
            frmConf.Format.TableLayer = TableInfo.TableLayer;
            frmConf.Format.TextsLayer = TableInfo.TextsLayer;
            frmConf.Format.ContainerLayer = TableInfo.ContainerLayer;
            frmConf.Format.BackgroundLayer = TableInfo.BackgroundLayer;
            frmConf.Format.LinesLayer = TableInfo.LinesLayer;
            frmConf.Format.PointsLayer = TableInfo.PointsLayer;
            // The table keeps its number format with dots and commas already swapped; the form
            // shows it as the user typed it.
            frmConf.Format.Format = TableInfo.Inverted ? InvertirPuntoComa(TableInfo.Format) : TableInfo.Format;
            frmConf.Format.Shape = TableInfo.Shape;
            frmConf.Format.TextHeight = TableInfo.TextHeight;
            frmConf.Format.Prefix = TableInfo.Prefix;
            frmConf.Format.ShowDots = TableInfo.ShowDots;
            frmConf.Format.AvoidOverlaping = TableInfo.AvoidOverlaping;
            frmConf.Format.ShowColumnType = TableInfo.ShowColumnType;
            frmConf.Format.Dimension = TableInfo.Dimension;
            frmConf.Format.ShowBackground = TableInfo.ShowBackground;
            frmConf.Format.BackgroundColor = TableInfo.BackgroundColor;
            frmConf.Format.Sufix = TableInfo.Sufix;
        }

        /// <summary>
        ///     Gets the AutoCAD entity color from the color number
        /// </summary>
        /// <param name="colorNumber"></param>
        /// <returns></returns>
        private Color GetColor(int colorNumber)
        {
            // Convert.ToInt16 throws for values outside the short range.
            return Color.FromColorIndex(ColorMethod.ByColor, Convert.ToInt16(colorNumber));
        }

        /// <summary>
        ///     Interchanges the commas(,) and the full stops(.)
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string InvertirPuntoComa(string txt)
        {
            // Swaps '.' and ',' using 'X' as a marker: "1,234.5" becomes "1,234X5", then
            // "1.234X5", then "1.234,5". Any 'X' already in the text also ends up as a comma.
            while (txt.Contains("."))
                txt = txt.Replace(".", "X");
            while (txt.Contains(","))
                txt = txt.Replace(",", ".");
            while (txt.Contains("X"))
                txt = txt.Replace("X", ",");
            return txt;
        }

        /// <summary>
        ///     New table format
        /// </summary>
        /// <param name="acTrans"></param>
        /// <param name="acDb"></param>
        /// <param name="tb"></param>
        private void FormatTable(Transaction acTrans, Database acDb, Table tb)
        {
            // Format Table

            var exteriorColor = GetColor(TableInfo.ExteriorTableColor);
            var interiorColor = GetColor(TableInfo.InteriorTableColor);
            var tableTextColor = GetColor(TableInfo.TableTextcolor);
            var titleTextColor = GetColor(TableInfo.TitleTextColor);
            var textHeight = TableInfo.TextHeight;

            // Every cell gets side margins of one text height and top and bottom margins of half
            // of it.
            foreach (Cell cell in tb)
            {
                tb.SetMargin(cell.Row, cell.Column, CellMargins.Right, textHeight);
                tb.SetMargin(cell.Row, cell.Column, CellMargins.Left, textHeight);
                tb.SetMargin(cell.Row, cell.Column, CellMargins.Top, textHeight / 2);
                tb.SetMargin(cell.Row, cell.Column, CellMargins.Bottom, textHeight / 2);

                // Horizontal borders inside the data use the interior colour and vertical borders
                // the exterior colour; title rows 0 and 1, the top of row 2 and the bottom of the
                // last row use the exterior colour, framing titles and data.
                cell.Borders.Bottom.Color = interiorColor;
                cell.Borders.Top.Color = interiorColor;
                cell.Borders.Left.Color = exteriorColor;
                cell.Borders.Right.Color = exteriorColor;

                if (cell.Row <= 1)
                {
                    cell.ContentColor = titleTextColor;
                    cell.Borders.Bottom.Color = exteriorColor;
                    cell.Borders.Top.Color = exteriorColor;
                }
                else
                {
                    cell.ContentColor = tableTextColor;
                    if (cell.Row == 2) cell.Borders.Top.Color = exteriorColor;
                    if (cell.Row == tb.Rows.Count - 1) cell.Borders.Bottom.Color = exteriorColor;
                }
            }

            foreach (Row row in tb.Rows) row.TextHeight = textHeight;

            // Widths are multiples of the text height: 7 for the number and type columns and 11
            // for each coordinate, so 17.5 and 27.5 for height 2.5.
            tb.Columns[0].Width = textHeight * 7;
            tb.Columns[1].Width = textHeight * 11;
            tb.Columns[2].Width = textHeight * 11;
            if (TableInfo.Dimension == Dimension.D3)
                tb.Columns[3].Width = textHeight * 11;
            if (TableInfo.ShowColumnType)
            {
                var indexTypeColumn = 3;
                if (TableInfo.Dimension == Dimension.D3) indexTypeColumn++;
                tb.Columns[indexTypeColumn].Width = textHeight * 7;
            }

            // Layout is regenerated after margins, heights and widths are set, before the layer is
            // assigned.
            tb.GenerateLayout();
            if (!AT.LayerExists(acTrans, acDb, TableInfo.TableLayer))
                AT.CreateLayer(acTrans, acDb, TableInfo.TableLayer);
            tb.Layer = TableInfo.TableLayer;
        }

        /// <summary>
        /// Prepares TableInfo for a new table: dialog format, no rows, and direction and rotation
        /// from the current UCS X axis, so a UCS turned 90 degrees gives a table and labels turned
        /// 90 degrees.
        /// </summary>
        private void InitializeTable(Editor acEditor, Transaction acTrans)
        {
            CopyFormat(acTrans, acEditor.Document.Database, Format);

            TableInfo.Lines.Clear();
            // Take in account the current UCS
            var matrix = acEditor.CurrentUserCoordinateSystem;
            TableInfo.Direction = matrix.CoordinateSystem3d.Xaxis;
            TableInfo.Rotation = TableInfo.Direction.AngleOnPlane(new Plane(Point3d.Origin, Vector3d.ZAxis));
        }

        /// <summary>
        /// Builds a table entity from TableInfo and makes it current. The order matters: rows are
        /// filled before FormatTable so every row is styled, labels are redrawn before
        /// WriteTableInfo so their new handles are stored, and WriteTableInfo runs last because it
        /// records the final row count.
        /// </summary>
        public void GenerateTable(Transaction acTrans, Database acDb, bool replace = false)
        {
            // Erase the previous version
            if (replace)
            {
                // With replace, the table at TableInfo.TableId is erased; an id whose object is
                // not a table gives null and nothing is erased.
                Entity en = acTrans.GetObject(TableInfo.TableId, OpenMode.ForWrite) as Table;
                en?.Erase();
            }

            // Create Table
            var tb = new Table {TableStyle = acDb.Tablestyle};
            // The new table uses the drawing's current table style; it is added to the database
            // before its id, position, direction and size are set.
            AT.AddEntityToDB(acTrans, acDb, tb);
            TableInfo.TableId = tb.Id;
            tb.Position = TableInfo.Position;
            tb.Direction = TableInfo.Direction;
            // Columns: number, X, Y, then Z in 3D, then the type column if shown; 3D with the type
            // column gives 5.
            var numColumns = 3;
            if (TableInfo.Dimension == Dimension.D3) numColumns++;
            if (TableInfo.ShowColumnType) numColumns++;
            tb.SetSize(2, numColumns);

            // Any merge over the title cells is undone, then the number title spans rows 0 and 1
            // of column 0 and the coordinates title spans row 0 over the coordinate columns.
            tb.UnmergeCells(CellRange.Create(tb, 0, 0, 1, 2));
            tb.MergeCells(CellRange.Create(tb, 0, 0, 1, 0));
            var lastCoord = 2;
            if (TableInfo.Dimension == Dimension.D3) lastCoord++;
            tb.MergeCells(CellRange.Create(tb, 0, 1, 0, lastCoord));
            tb.Cells[0, 0].Value = TableInfo.TitlePoints;
            tb.Cells[0, 1].Value = TableInfo.TitleCoordinates;
            tb.Cells[1, 1].Value = TableInfo.TitleX;
            tb.Cells[1, 2].Value = TableInfo.TitleY;
            if (TableInfo.Dimension == Dimension.D3) tb.Cells[1, 3].Value = TableInfo.TitleZ;
            var indexColumnType = GetColumnTypeIndex();
            if (indexColumnType != -1)
            {
                tb.Cells[0, indexColumnType].Value = TableInfo.TitleColumnType;
                // The type title also spans both title rows.
                tb.MergeCells(CellRange.Create(tb, 0, indexColumnType, 1, indexColumnType));
            }

            FillTable(tb);
            UpdateTexts(acTrans, acDb);
            FormatTable(acTrans, acDb, tb);

            WriteTableInfo(acTrans);

            PreviousTableId = tb.Id;
        }

        /// <summary>
        /// Gets the index of the type column, or -1 when it is not shown
        /// </summary>
        /// <returns></returns>
        private int GetColumnTypeIndex()
        {
            var typeColumnIndex = -1;
            if (TableInfo.ShowColumnType)
            {
                typeColumnIndex = 3;
                if (TableInfo.Dimension == Dimension.D3) typeColumnIndex++;
            }

            return typeColumnIndex;
        }

        /// <summary>
        /// Writes one table row per TableInfo row starting at row 2, adding a row whenever the
        /// table has none yet, so it serves both a new table and an in-place refresh of a table
        /// with the same row count.
        /// </summary>
        private void FillTable(Table tb)
        {
            for (var i = 0; i < TableInfo.Lines.Count; i++)
            {
                var p = TableInfo.Lines[i];

                var pntXStr = p.Point.X.ToString(TableInfo.Format);
                var pntYStr = p.Point.Y.ToString(TableInfo.Format);
                var pntZ = p.Point.Z;
                // A Z within 1e-10 of zero shows as " -- " instead of a number.
                var pntZStr = Math.Abs(pntZ) < 1e-10 ? " -- " : pntZ.ToString(TableInfo.Format);

                // For an inverted format the formatted text has its dots and commas swapped: with
                // the stored "#,##0.00" and a culture using '.' for decimals, 1234.5 gives
                // "1,234.50" and is shown as "1.234,50".
                if (TableInfo.Inverted)
                {
                    pntXStr = InvertirPuntoComa(pntXStr);
                    pntYStr = InvertirPuntoComa(pntYStr);
                    pntZStr = InvertirPuntoComa(pntZStr);
                }

                var row = i + 2;
                // Add the row if necessary
                if (row == tb.Rows.Count)
                    tb.InsertRows(row, TableInfo.TextHeight, 1);

                tb.Cells[row, 0].TextString = p.GetString();
                tb.Cells[row, 1].TextString = pntXStr;
                tb.Cells[row, 2].TextString = pntYStr;
                if (TableInfo.Dimension == Dimension.D3)
                    tb.Cells[row, 3].TextString = pntZStr;
                if (TableInfo.ShowColumnType)
                {
                    var indexTypeColumn = 3;
                    if (TableInfo.Dimension == Dimension.D3) indexTypeColumn++;
                    // Rows without a block name show the placeholder.
                    tb.Cells[row, indexTypeColumn].Value = string.IsNullOrEmpty(p.BlockName) ? noBlockNameString : p.BlockName;
                }
            }
        }

        /// <summary>
        /// Erases and redraws every row's label, container, dot, background and leader in list
        /// order, so the ids on each row point to the new entities. Containers are collected as
        /// they are drawn so later labels can avoid earlier ones.
        /// </summary>
        private void UpdateTexts(Transaction acTrans, Database acDb)
        {
            // Generate new form
            var allDrawnCurves = new List<Curve>();
            foreach (var point in TableInfo.Lines)
            {
                try
                {
                    // Failures while erasing are swallowed so a missing entity does not stop the
                    // redraw; the leader line is erased in its own try so it goes even when an
                    // earlier erase failed.
                    point.GetText(acTrans, true)?.Erase();
                    point.GetContainer(acTrans, true)?.Erase();
                    point.GetDot(acTrans, true)?.Erase();
                    point.GetBackground(acTrans, true)?.Erase();
                }
                catch
                {
                }

                try
                {
                    var line = point.GetLine(acTrans, true);
                    line?.Erase();
                }
                catch
                {
                }

                // Insert the text and line
                PlotDot(acTrans, acDb, point);
                var container = PlotGeometricShape(acTrans, acDb, point, allDrawnCurves);
                allDrawnCurves.Add(container);
                var textLine = PlotLine(acTrans, acDb, point);
                ExtendLineToCurve(textLine, container);

                if (!AT.LayerExists(acTrans, acDb, TableInfo.LinesLayer))
                    AT.CreateLayer(acTrans, acDb, TableInfo.LinesLayer);
                textLine.Layer = TableInfo.LinesLayer;
            }
        }

        /// <summary>
        ///     Select a table entity, the selection method and variables are configurabe in the function
        ///     If the user cancels the point selection, if there's no current table or if it input a non valid table the
        ///     previousTableId variable will be imput
        /// </summary>
        /// <param name="acEditor">current editor</param>
        /// <param name="acTrans">transaction used in the command call</param>
        /// <param name="message">prompt shown to the user</param>
        /// <returns>ObjectId of the selected table</returns>
        private ObjectId SelectTable(Editor acEditor, Transaction acTrans, string message)
        {
            // assume null is invalid
            var ret = ObjectId.Null;

            // Wait for entity selection
            try
            {
                // A false result from the entity prompt falls back to PreviousTableId, then the id
                // is checked; anything that is not a valid table, or any failure, gives
                // ObjectId.Null, which callers treat as a cancel.
                if (!AT.GetEntity(acEditor, message, out ret))
                    if (PreviousTableId != null)
                        ret = PreviousTableId.Value;

                // Verify the id is valid, if not return ObjectId.Null
                if (!IsValidTable(acTrans, ret))
                    ret = ObjectId.Null;
            }
            catch (Exception)
            {
                // error, so returning nothing
            }

            return ret;
        }


        /// <summary>
        /// Performs the scalar product of a point with a vector
        /// </summary>
        /// <param name="pl"></param>
        /// <param name="vect"></param>
        /// <returns></returns>
        private double ScalarProduct(Point3d pl, Vector3d vect)
        {
            // Only X and Y are used, so points are ordered in plan: (2,3,9) with the vector
            // (10,0,5) gives 20.
            return pl.X * vect.X + pl.Y * vect.Y;
        }

        /// <summary>
        ///     Function that transforms a text string to an int number, it must be a special string with prefix and sufix, no
        ///     extra numbers are permitted
        /// </summary>
        /// <param name="numberText"></param>
        /// <param name="prefix"></param>
        /// <param name="sufix"></param>
        /// <returns></returns>
        private int ExtractNumberFromText(string numberText, string prefix, string sufix)
        {
            // Removes every occurrence of the prefix and suffix, not only at the ends, trims and
            // parses: prefix "P-" and suffix "a" turn "P-12a" into 12. Anything left that is not
            // an integer makes int.Parse throw.
            var strNumber = numberText;
            if (prefix.Length > 0) strNumber = strNumber.Replace(prefix, "");
            if (sufix.Length > 0) strNumber = strNumber.Replace(sufix, "");
            strNumber = strNumber.Trim();
            return int.Parse(strNumber);
        }

        /// <summary>
        /// A valid table is a non-erased Table entity that carries a line list Xrecord;
        /// ObjectId.Null and any failure count as invalid.
        /// </summary>
        private bool IsValidTable(Transaction acTrans, ObjectId tableId)
        {
            // Verify is a valid id
            if (tableId == ObjectId.Null) return false;

            var valid = false;
            try
            {
                // Verify given id is acTable and has an xRecord
                var tb = acTrans.GetObject(tableId, OpenMode.ForRead);
                if (tb is Table && !tb.IsErased)
                    valid = AT.GetXRecordAt(acTrans, tableId, KeywordLineList, out _);
            }
            catch
            {
            }

            return valid;
        }

        /// <summary>
        ///     Gets the Acad table object from a dimension entity
        /// </summary>
        /// <param name="acTrans"></param>
        /// <param name="ent"></param>
        /// <returns></returns>
        private static Table GetTableFromEntity(Transaction acTrans, Entity ent)
        {
            Table tb = null;
            ResultBufferManager rbTableHandle = null;

            // Lines and label texts carry the table handle as entity data, block references as
            // block data; any other entity returns null.
            if (ent is Line || ent is DBText)
            {
                if (!AT.GetXRecordAt(acTrans, ent.Id, KeywordEntityData, out rbTableHandle))
                    return null;
            }
            if (ent is BlockReference)
            {
                if (!AT.GetXRecordAt(acTrans, ent.Id, KeywordBlockData, out rbTableHandle))
                    return null;
            }

            // Obtain the table from the stored handle
            if (rbTableHandle != null)
            {
                // Obtain the id from this entity
                rbTableHandle.GetHandle(0, out var handle);
                // Entry 0 of the Xrecord holds the table handle written by WriteTableInfo or
                // LinkBlockWithTable.
                tb = (Table) AT.GetEntityFromHandle(acTrans, ent.Database, handle, true);
            }

            return tb;
        }

        /// <summary>
        ///     Gets all the entities of a given type
        /// </summary>
        /// <param name="acEditor"></param>
        /// <param name="acTrans"></param>
        /// <returns></returns>
        private List<T> GetEntitiesOfType<T>(Editor acEditor, Transaction acTrans)
        {
            ObjectId[] entityIds;
            // The ids from AT.GetAllEntities are opened and only objects of type T are kept.
            AT.GetAllEntities(acEditor, out entityIds);
            var entities = AT.GetEntitiesFromIds(acTrans, entityIds);
            return entities.OfType<T>().ToList();
        }

        /// <summary>
        /// True when the two outlines meet; with OnBothOperands a point counts only if it lies on
        /// both curves as they are, not on their extensions.
        /// </summary>
        private static bool CurvesIntersect(Curve curve, Curve c)
        {
            var points = new Point3dCollection();
            c.IntersectWith(curve, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
            return points.Count > 0;
        }

        /// <summary>
        /// Moves the line's end to the crossing with curve nearest its start along the line's
        /// direction, which can shorten or lengthen it. Example: line (0,0)-(10,0) and a circle of
        /// radius 3 at (13,0) cross at x = 10 and 16, so the end stays at (10,0); with the circle
        /// at (18,0) the end goes to (15,0). Without a crossing the line is unchanged.
        /// </summary>
        private void ExtendLineToCurve(Line line, Curve curve)
        {
            var ray = new Ray
            {
                BasePoint = line.StartPoint,
                UnitDir = line.StartPoint.GetVectorTo(line.EndPoint).GetNormal()
            };

            var pts = new Point3dCollection();
            ray.IntersectWith(curve, Intersect.OnBothOperands, pts, IntPtr.Zero, IntPtr.Zero);
            if (pts.Count > 0)
                line.EndPoint = pts.Cast<Point3d>().MinBy(p => p.DistanceTo(line.StartPoint)).First();
        }
    }
}

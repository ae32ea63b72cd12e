/*
 * Tests the AcadTools helpers against a fresh drawing: typed result buffers, layers, model-space
 * entities and selection, polyline vertex lists, extension-dictionary xrecords, handle lookups and
 * editor prompts. Most tests open one transaction, build layers or entities through AT, and check
 * what the same or a later transaction reads back. The prompt test queues editor answers first,
 * and each later prompt takes the next one in order, so the prompts must run in the same order as
 * the queued answers.
 */
using System;
using System.Linq;
using AcadTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using acApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Brimeto.Tests
{
    /// <summary>AcadTools on the AutoCAD stand-in (stubs/AutoCAD), each test in a new drawing.</summary>
    public class AcadToolsTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// document from this initializer, and nothing drawn in one test shows up in another.
        /// </summary>
        private readonly Document doc = acApp.DocumentManager.Add("");
        private Database Db => doc.Database;

        [Fact]
        public void ResultBufferValuesReadBackByPositionAndAWrongTypeReadsFalse()
        {
            // Values are appended in order, so positions 0 to 5 below match these six Add calls
            // one by one.
            var written = new ResultBufferManager();
            written.AddInt(7);
            written.AddBool(true);
            written.AddLong(1L << 40);
            written.AddString("P");
            written.AddDouble(2.5);
            written.AddHandle(new Handle(42));
            // The reading manager wraps the written buffer, so the same positions give back the
            // typed values.
            var read = new ResultBufferManager(written.resultBuffer);

            Assert.True(read.GetInt(0, out var i) && i == 7);
            Assert.True(read.GetBool(1, out var b) && b);
            // 1L << 40 is 1099511627776, which is outside the int range, so this passes only if
            // all 64 bits survive.
            Assert.True(read.GetLong(2, out var l) && l == 1L << 40);
            Assert.True(read.GetString(3, out var s) && s == "P");
            Assert.True(read.GetDouble(4, out var d) && d == 2.5);
            Assert.True(read.GetHandle(5, out var h) && h.Value == 42);
            // GetType gives the DXF type code as an int; position 4 came from AddDouble, so it is
            // Real.
            Assert.Equal((int)DxfCode.Real, read.GetType(4));
            // The getters check the type code and return false rather than convert: the int at 0
            // is not read as a string, "P" is not parsed as an int, the long is not widened to a
            // double, and the real is not read as a handle.
            Assert.False(read.GetString(0, out s));
            Assert.False(read.GetInt(3, out i));
            Assert.False(read.GetDouble(2, out d));
            Assert.False(read.GetHandle(4, out h));
        }

        [Fact]
        public void LayersAreCreatedOnceFoundAndListedWithoutXrefLayers()
        {
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // A second CreateLayer with the same name must neither throw nor add a second row.
                AT.CreateLayer(tr, Db, "Walls");
                AT.CreateLayer(tr, Db, "Walls");
                // A name with a pipe marks a layer that depends on an external reference, and
                // GetDirectLayers leaves it out.
                AT.CreateLayer(tr, Db, "Site|Roads");
                Assert.True(AT.LayerExists(tr, Db, "Walls"));
                Assert.False(AT.LayerExists(tr, Db, "Roof"));
                // Layer "0" is in every new drawing, so the list is "0" and then "Walls", in table
                // order.
                Assert.Equal(new[] { "0", "Walls" }, AT.GetDirectLayers(tr, Db));
                tr.Commit();
            }
        }

        [Fact]
        public void EntitiesAddedToModelSpaceAreSelectedByLayerAndType()
        {
            // In an empty drawing, selection gives false with an empty array, not null.
            Assert.False(AT.GetAllEntities(doc.Editor, out var ids));
            Assert.Empty(ids);
            Circle circle;
            // The line's layer is set before the line is added, so "Lines" is created in the same
            // transaction, ahead of AddEntityToDB.
            var line = new Line(Point3d.Origin, new Point3d(1, 1, 0)) { Layer = "Lines" };
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                AT.CreateLayer(tr, Db, "Lines");
                circle = AT.CreateCircle(tr, Db, new Point3d(1, 2, 0), 3);
                AT.AddEntityToDB(tr, Db, line);
                tr.Commit();
            }

            Assert.Equal(3, circle.Radius);
            // The type is given in lower case and matches only the circle.
            Assert.Equal(new[] { circle.Id }, AT.GetAllEntitiesOfType(doc, "circle"));
            Assert.Empty(AT.GetAllEntitiesOfType(doc, "text"));
            Assert.True(AT.GetAllEntitiesInLayer(doc.Editor, "Lines", out ids));
            Assert.Equal(new[] { line.Id }, ids);
            Assert.False(AT.GetAllEntitiesInLayer(doc.Editor, "Roof", out ids));
            Assert.Empty(ids);
            Assert.True(AT.GetAllEntities(doc.Editor, out ids));
            // Entities come back in the order they were added: the circle first, then the line.
            using (var tr = doc.TransactionManager.StartTransaction())
                Assert.Equal(new Entity[] { circle, line }, AT.GetEntitiesFromIds(tr, ids));
        }

        [Fact]
        public void VertexListsOfLinesAndOfTheThreePolylineKinds()
        {
            // These points form a 4-by-3 right triangle, all with Z of 0, so the lightweight
            // polyline loses nothing when Z is dropped.
            var pts = new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 3, 0) };
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var pl = new Polyline();
                var pl2d = new Polyline2d();
                var pl3d = new Polyline3d();
                // The 2D and 3D polylines go into the drawing before their vertices are appended;
                // the lightweight one is never added, because AddVertexAt works on it as it is.
                AT.AddEntityToDB(tr, Db, pl2d);
                AT.AddEntityToDB(tr, Db, pl3d);
                foreach (var p in pts)
                {
                    // Inserting at NumberOfVertices appends the vertex; a bulge and widths of 0
                    // give straight segments.
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.X, p.Y), 0, 0, 0);
                    pl2d.AppendVertex(new Vertex2d { Position = p });
                    pl3d.AppendVertex(new PolylineVertex3d { Position = p });
                }

                // A line gives its start and end points, which are the first two points.
                Assert.Equal(pts.Take(2), AT.GetPointsOfPolyline(tr, new Line(pts[0], pts[1])));
                foreach (var polyline in new Entity[] { pl, pl2d, pl3d })
                    Assert.Equal(pts, AT.GetPointsOfPolyline(tr, polyline));
                // Entity kinds that are not handled give an empty list, not null.
                Assert.Empty(AT.GetPointsOfPolyline(tr, new Circle(pts[0], Vector3d.ZAxis, 1)));
            }
        }

        [Fact]
        public void XrecordsAreStoredReadReplacedAndRemovedOnTheExtensionDictionary()
        {
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // The circle gives an object whose extension dictionary holds the xrecord.
                var id = AT.CreateCircle(tr, Db, Point3d.Origin, 1).Id;
                // Before anything is written, both reading and removing report false.
                Assert.False(AT.GetXRecordAt(tr, id, "Data", out var read));
                Assert.False(AT.RemoveXRecordAt(tr, id, "Data"));
                // The second write under the same key replaces the first, so the read below gets
                // "second".
                foreach (var value in new[] { "first", "second" })
                {
                    var rbm = new ResultBufferManager();
                    rbm.AddString(value);
                    AT.AddXRecordAt(tr, id, rbm.resultBuffer, "Data");
                }

                Assert.True(AT.GetXRecordAt(tr, id, "Data", out read));
                Assert.True(read.GetString(0, out var s) && s == "second");
                // Lookup is by the exact key, so "Other" is not found.
                Assert.False(AT.GetXRecordAt(tr, id, "Other", out _));
                Assert.True(AT.RemoveXRecordAt(tr, id, "Data"));
                Assert.False(AT.GetXRecordAt(tr, id, "Data", out read));
                // A failed read still gives a manager whose buffer is empty, not null.
                Assert.Empty(read.resultBuffer.AsArray());
                tr.Commit();
            }
        }

        [Fact]
        public void EntityIsFoundAgainFromItsStoredHandle()
        {
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var circle = AT.CreateCircle(tr, Db, Point3d.Origin, 1);
                var rbm = new ResultBufferManager();
                // The handle is kept in a result buffer and read back from it, the same way stored
                // data refers to an entity.
                rbm.AddHandle(circle.Handle);

                Assert.True(rbm.GetHandle(0, out var handle));
                // Within one transaction, resolving the handle gives back the very object that was
                // created.
                Assert.Same(circle, AT.GetEntityFromHandle(tr, Db, handle, true));
                // The layer table's handle resolves to an object that is not an entity, so the
                // result is null.
                Assert.Null(AT.GetEntityFromHandle(tr, Db, tr.GetObject(Db.LayerTableId, OpenMode.ForRead).Handle));
                circle.Erase();
                // After the erase, the handle still resolves to an id, and that id reports
                // IsErased.
                Assert.True(AT.GetIdFromHandle(Db, handle).IsErased);
            }
        }

        [Fact]
        public void PromptHelpersGiveTheAnswerAndFalseWhenCancelled()
        {
            var ed = doc.Editor;
            var p = new Point3d(1, 2, 3);
            var id = Db.LayerTableId;
            // Answers are used one per prompt: 5, then None for the second integer prompt, p for
            // each point prompt, the id for GetEntity and the array for GetEntities.
            foreach (var answer in new object[] { 5, PromptStatus.None, p, p, id, new[] { id } })
                ed.Answers.Enqueue(answer);

            Assert.True(AT.GetInteger(ed, "n", out var n, 9) && n == 5);
            // A None answer leaves the default of 9 and still counts as success.
            Assert.True(AT.GetInteger(ed, "n", out n, 9) && n == 9);
            Assert.True(AT.GetPoint(ed, "p", out var q) && q == p);
            // Giving a base point does not change the point that was answered.
            Assert.True(AT.GetPoint(ed, "p", out q, Point3d.Origin) && q == p);
            Assert.True(AT.GetEntity(ed, "e", out var e) && e == id);
            Assert.True(AT.GetEntities(ed, "s", out var ids));
            Assert.Equal(new[] { id }, ids);
            // The queue is empty now, which answers Cancel.
            Assert.False(AT.GetInteger(ed, "n", out n));
            Assert.False(AT.GetPoint(ed, "p", out q));
            Assert.False(AT.GetEntity(ed, "e", out e));
            Assert.False(AT.GetEntities(ed, "s", out ids));
            // A cancelled selection gives an empty array, not null.
            Assert.Empty(ids);
        }
    }
}

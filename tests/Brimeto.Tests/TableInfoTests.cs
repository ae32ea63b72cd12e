/*
 * Tests how TableInfo saves and loads its state. A saved drawing keeps its state in XYT.state.xml
 * in its own folder, and only the format settings are read back, not the table of that drawing. A
 * drawing with no saved path uses FormState.xml beside the assembly, and drawings with no state of
 * their own also read that file. With neither file present, defaults apply, and a state file that
 * contains a DOCTYPE is refused. Drawings are empty files in random temp folders, and the default
 * file is deleted at the end.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using Brimeto.XYT;
using Xunit;

namespace Brimeto.Tests
{
    public class TableInfoTests
    {
        /// <summary>
        /// An empty file is enough, because only its path and folder are used.
        /// </summary>
        static string NewDrawing(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "");
            return path;
        }

        static string NewDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        [Fact]
        public void FormatSavedBesideDrawingKeepsSettingsButNotTheTableOfThisDrawing()
        {
            var dwg = NewDrawing(NewDir(), "plan.dwg");
            var format = new TableInfo
            {
                Prefix = "P", Sufix = "A", TextHeight = 2.5, Format = "0.00", TitleX = "E", TextColor = 5,
                TableLayer = "T", Shape = Shapes.Slot, Dimension = Dimension.D3, ShowDots = false, ShowColumnType = true,
                Rotation = 1, NumRows = 9, Position = new Point3d(1, 2, 3),
            };
            // Lines and deleted numbers describe this drawing's table, which the loaded state is
            // expected to drop.
            format.Lines.Add(format.NewLine());
            format.DeletedNumbers.Add(4);

            format.SaveState(dwg);

            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dwg), "XYT.state.xml")));
            var loaded = TableInfo.LoadState(dwg);
            Assert.Equal(("P", "A", 2.5, "0.00", "E", (short)5, "T"),
                (loaded.Prefix, loaded.Sufix, loaded.TextHeight, loaded.Format, loaded.TitleX, loaded.TextColor, loaded.TableLayer));
            Assert.Equal((Shapes.Slot, Dimension.D3, false, true),
                (loaded.Shape, loaded.Dimension, loaded.ShowDots, loaded.ShowColumnType));
            // Rotation, row count, position, lines and deleted numbers come back at their
            // defaults.
            Assert.Equal((0.0, 0, Point3d.Origin, 0, 0),
                (loaded.Rotation, loaded.NumRows, loaded.Position, loaded.Lines.Count, loaded.DeletedNumbers.Count));
        }

        [Fact]
        public void UnsavedDrawingUsesDefaultFileWhichDrawingsWithoutOwnStateAlsoRead()
        {
            var dir = NewDir();
            // The default file lives beside the assembly; CodeBase is a URI, so it is turned into
            // a local path first.
            var defaultFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(TableInfo).Assembly.CodeBase).LocalPath), "FormState.xml");
            try
            {
                // An empty path stands for an unsaved drawing, so the state goes to the default
                // file.
                new TableInfo { Prefix = "D" }.SaveState("");
                Assert.True(File.Exists(defaultFile));
                Assert.Equal("D", TableInfo.LoadState(Path.Combine(dir, "unsaved.dwg")).Prefix);

                var dwg = NewDrawing(dir, "plan.dwg");
                // A drawing file whose folder has no XYT.state.xml also reads the default file.
                Assert.Equal("D", TableInfo.LoadState(dwg).Prefix);
                new TableInfo { Prefix = "B" }.SaveState(dwg);
                // Saving for the drawing writes its own state file, and the default file is left
                // as it was.
                Assert.Equal("B", TableInfo.LoadState(dwg).Prefix);
                Assert.Equal("D", TableInfo.LoadState("").Prefix);

                File.Delete(defaultFile);
                // With no file at all, the defaults are an empty prefix and "POINTS" as the points
                // title.
                Assert.Equal(("", "POINTS"), (TableInfo.LoadState("").Prefix, TableInfo.LoadState("").TitlePoints));

                // A state file with a DOCTYPE is refused, even one that would read well without it.
                File.WriteAllText(Path.Combine(dir, "XYT.state.xml"), "<!DOCTYPE TableInfo [<!ENTITY e \"X\">]><TableInfo><Prefix>X</Prefix></TableInfo>");
                // The file goes beside plan.dwg, and ThrowsAny also accepts exceptions derived
                // from InvalidOperationException.
                Assert.ThrowsAny<InvalidOperationException>(() => TableInfo.LoadState(dwg));
            }
            finally
            {
                File.Delete(defaultFile);
            }
        }
    }
}

/*
 * Checks that SelectByViewPort, called privately by reflection, selects only model-space block
 * references visible through a paper-space viewport, first by its rectangle and then by a
 * non-rectangular clip outline.
 */
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace CADnormLegende.Tests
{
    public class ViewportTests
    {
        /// <summary>Calls SelectByViewPort as cnLeg does; returns the names of the selected blocks.</summary>
        private static string[] Select(Database db, out double blkScale)
        {
            // Keeps only INSERT entities on the Model layout.
            var filter = new ResultBuffer(new TypedValue((int)DxfCode.Start, "INSERT"), new TypedValue((int)DxfCode.LayoutName, "Model"));
            // Invoke writes the by-reference scale back into this array's third slot.
            var args = new object[] { "WP", filter, 1.0 };
            var ids = (ObjectIdCollection)typeof(Commands).GetMethod("SelectByViewPort", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            blkScale = (double)args[2];
            if (ids == null) return null;
            using (var tr = db.TransactionManager.StartTransaction())
                return ids.Select(id => ((BlockReference)tr.GetObject(id, OpenMode.ForRead)).Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void SelectsTheModelSpaceBlocksInsideTheViewportOrItsClipOutline()
        {
            var db = Drawing.New();
            db.TileMode = false;
            // No viewport exists yet, so the selection is null.
            Assert.Null(Select(db, out _));

            // At 1:100 the viewport [50,150]x[60,140] shows model space [0,10000]x[1000,9000].
            var vp = new Viewport { CenterPoint = new Point3d(100, 100, 0), Width = 100, Height = 80, ViewCenter = new Point2d(5000, 5000), CustomScale = 0.01 };
            Drawing.Append(db, BlockTableRecord.PaperSpace, vp);
            Drawing.Insert(db, "centre", 5000, 5000);
            Drawing.Insert(db, "coin", 9500, 8500);
            // This point is above the visible top y of 9000, so it is excluded.
            Drawing.Insert(db, "dehors", 5000, 9500);
            Drawing.Insert(db, "arc", 8500, 5000);

            Assert.Equal(new[] { "arc", "centre", "coin" }, Select(db, out var blkScale));
            // The reported block scale equals the viewport's CustomScale.
            Assert.Equal(0.01, blkScale);

            // The clip keeps the left half and a half disc of radius 40 round the centre: the corner is out.
            var clip = new Polyline { Closed = true };
            clip.AddVertexAt(0, new Point2d(50, 60), 0, 0, 0);
            // Bulge 1 makes this segment a half circle on the 80-unit chord, with radius 40 and
            // centre (100,100), bulging toward +x. Model (8500,5000) maps to paper (135,100), 35
            // from the centre, so it is kept; (9500,8500) maps to (145,135), about 57 away, so it
            // is dropped.
            clip.AddVertexAt(1, new Point2d(100, 60), 1, 0, 0);
            clip.AddVertexAt(2, new Point2d(100, 140), 0, 0, 0);
            clip.AddVertexAt(3, new Point2d(50, 140), 0, 0, 0);
            vp.NonRectClipEntityId = Drawing.Append(db, BlockTableRecord.PaperSpace, clip);
            vp.NonRectClipOn = true;
            Assert.Equal(new[] { "arc", "centre" }, Select(db, out _));
        }
    }
}

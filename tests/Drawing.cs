using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

// The stand-in's active drawing and the options' registry key are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CADnormLegende.Tests
{
    internal static class Drawing
    {
        /// <summary>Opens a new drawing and makes it the active one.</summary>
        public static Database New() => Application.DocumentManager.Add(null).Database;

        /// <summary>Inserts the named block, defined on first use, in model space, with the
        /// attributes given as tag, value, tag, value...</summary>
        public static BlockReference Insert(Database db, string name, double x, double y, params string[] atts)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                if (!bt.Has(name)) bt.Add(new BlockTableRecord { Name = name });
                var br = new BlockReference(new Point3d(x, y, 0), bt[name]);
                Append(db, BlockTableRecord.ModelSpace, br);
                for (var i = 0; i < atts.Length; i += 2)
                    br.AttributeCollection.AppendAttribute(new AttributeReference { Tag = atts[i], TextString = atts[i + 1] });
                tr.Commit();
                return br;
            }
        }

        public static ObjectId Append(Database db, string space, Entity entity)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var id = ((BlockTableRecord)tr.GetObject(bt[space], OpenMode.ForWrite)).AppendEntity(entity);
                tr.Commit();
                return id;
            }
        }
    }
}

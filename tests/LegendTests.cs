/*
 * Checks the BlockAttribute snapshot of a block reference and the DataTable and AutoCAD table
 * built from such snapshots, on drawings made through Drawing. ToAcadTable puts a title row and a
 * header row above one row per distinct block.
 */
using System;
using System.Data;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CADnormLegende.Tests
{
    public class LegendTests
    {
        [Fact]
        public void SnapshotTakesEffectiveNameModeleAndFilledAttributes()
        {
            var db = Drawing.New();
            var br = Drawing.Insert(db, "*U7", 0, 0, "CN_DESIGN", "Prise double", "REF", "", "MARQUE", "Legrand");
            // The anonymous *U7 reference now points at cn_Prise as its dynamic block, so the
            // snapshot is named cn_Prise; of the two dynamic properties only the string Double
            // appears, as Modèle, and the empty REF attribute is left out.
            br.DynamicBlockTableRecord = Drawing.Insert(db, "cn_Prise", 0, 0).BlockTableRecord;
            br.DynamicBlockReferencePropertyCollection.Add(new DynamicBlockReferenceProperty { PropertyTypeCode = 1, PropertyName = "Distance MODELE", Value = 2.0 });
            br.DynamicBlockReferencePropertyCollection.Add(new DynamicBlockReferenceProperty { PropertyTypeCode = 5, PropertyName = "Choix modele", Value = "Double" });

            using (db.TransactionManager.StartTransaction())
            {
                Assert.Equal("cn_Prise: Modèle=Double; CN_DESIGN=Prise double; MARQUE=Legrand", new BlockAttribute(br, false).ToString());
                Assert.Equal("cn_Prise: Modèle=Double; CN_DESIGN=Prise double", new BlockAttribute(br, true).ToString());
            }
            // Built from the ObjectId with no transaction open, the snapshot gives the same text
            // as the reference with true.
            Assert.Equal("cn_Prise: Modèle=Double; CN_DESIGN=Prise double", new BlockAttribute(br.ObjectId, true).ToString());
        }

        private static DataTable Legend(Database db)
        {
            var blocks = new[]
            {
                Drawing.Insert(db, "cn_Prise", 0, 0, "CN_DESIGN", "Prise", "MARQUE", "L"),
                Drawing.Insert(db, "cn_Inter", 0, 0, "MARQUE", "H"),
                Drawing.Insert(db, "cn_Prise", 5, 5, "CN_DESIGN", "Prise", "MARQUE", "L"),
            };
            // Select runs lazily, so each BlockAttribute is made inside ToDataTable, while this
            // transaction is still open.
            using (db.TransactionManager.StartTransaction())
                return blocks.Select(br => new BlockAttribute(br)).ToDataTable("Prises");
        }

        [Fact]
        public void LegendDataCountsIdenticalBlocksAndNamesThemByCnDesign()
        {
            var dt = Legend(Drawing.New());

            Assert.Equal(new[] { "Symbole", "Nom", "MARQUE", "Quantité" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // Both cn_Prise references carry the same attributes and fold into one row with
            // Quantité 2; cn_Inter has no CN_DESIGN, so its Nom is its block name.
            Assert.Equal(new object[] { "cn_Prise", "Prise", "L", 2 }, dt.Rows[0].ItemArray);
            Assert.Equal(new object[] { "cn_Inter", "cn_Inter", "H", 1 }, dt.Rows[1].ItemArray);
            Assert.Equal(2, dt.Rows.Count);
        }

        [Fact]
        public void AcadTableHoldsTitleHeadersBlocksAndValuesAtScale()
        {
            var db = Drawing.New();
            var table = Legend(db).ToAcadTable(true, 10, false, 0.5);

            Assert.Equal("Prises", table.Cells[0, 0].Value);
            Assert.Equal(new object[] { "Symbole", "Nom", "MARQUE", "Quantité" }, Enumerable.Range(0, 4).Select(j => table.Cells[1, j].Value));
            Assert.Equal(Drawing.Insert(db, "cn_Prise", 0, 0).BlockTableRecord, table.Cells[2, 0].BlockTableRecordId);
            Assert.Equal(0.5, table.Cells[2, 0].Contents[0].Scale);
            Assert.Equal(new object[] { "Prise", "L", 2 }, Enumerable.Range(1, 3).Select(j => table.Cells[2, j].Value));
            Assert.Equal(new object[] { "cn_Inter", "H", 1 }, Enumerable.Range(1, 3).Select(j => table.Cells[3, j].Value));
            Assert.Equal(new[] { 6.7, 4.7, 4.7, 4.7 }, table.Rows.Select(r => Math.Round(r.Height, 9)));
            Assert.Equal(new[] { 20.0, 50, 40, 15 }, table.Columns.Select(c => Math.Round(c.Width, 9)));

            // With the first argument false and the third true, the Quantité column is gone.
            table = Legend(db).ToAcadTable(false, 10, true, 0.5);
            Assert.Equal(3, table.Columns.Count);
            Assert.Equal(new object[] { "Symbole", "Nom", "MARQUE" }, Enumerable.Range(0, 3).Select(j => table.Cells[1, j].Value));
        }
    }
}

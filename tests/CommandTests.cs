/*
 * Runs the cnLeg command through Start.Program.RunCommand on a drawing with one block reference
 * and checks that it stops before its dialog is made: the options key stays absent, model space
 * keeps its one entity and paper space stays empty.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Xunit;

namespace CADnormLegende.Tests
{
    public class CommandTests
    {
        internal const string OptionsKey = @"Software\FenraVan\CADnorm\Legende";

        [Fact]
        public void CnLegStopsAtTheLicenceCheck()
        {
            // Deleting the key first is what lets its absence below show that no dialog was
            // created.
            Registry.CurrentUser.DeleteSubKeyTree(OptionsKey, false);
            var db = Drawing.New();
            Drawing.Insert(db, "cn_Prise", 0, 0, "CN_DESIGN", "Prise");

            Start.Program.RunCommand(typeof(Commands).Assembly, "cnLeg");

            // The dialog writes its key as soon as it is created.
            Assert.Null(Registry.CurrentUser.OpenSubKey(OptionsKey));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                Assert.Single((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead));
                Assert.Empty((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.PaperSpace], OpenMode.ForRead));
            }
        }
    }
}

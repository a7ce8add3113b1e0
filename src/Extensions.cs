/*
 * Provides the helpers the legend command uses: opening objects through the innermost open
 * transaction, resolving dynamic-block names, appending entities, and turning block data first
 * into a DataTable and then into an AutoCAD Table. The object helpers rely on TopTransaction, so a
 * transaction must already be open on the object's database. GetObjects is lazy and must be
 * enumerated while that transaction lasts. ToDataTable merges equal blocks with a count, and
 * ToAcadTable lays the rows into a new table using the working database's current style.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace CADnormLegende
{
    internal static class Extensions
    {
        /// <summary>
        /// Opens the object in the innermost transaction open on its own database.
        /// </summary>
        public static T GetObject<T>(this ObjectId id, OpenMode mode = OpenMode.ForRead) where T : DBObject
        {
            // Requires an open transaction on the object's own database, since TopTransaction is
            // null otherwise.
            return (T)id.Database.TransactionManager.TopTransaction.GetObject(id, mode);
        }

        /// <summary>
        /// Opens each object and keeps those of type T.
        /// </summary>
        public static IEnumerable<T> GetObjects<T>(this IEnumerable<ObjectId> ids, OpenMode mode) where T : DBObject
        {
            // Every id is opened, but objects not of type T are skipped rather than cast, so a
            // mixed list yields only the matching ones.
            return ids.Select(id => id.GetObject<DBObject>(mode)).OfType<T>();
        }

        /// <summary>
        /// Opens the attribute references of a block reference.
        /// </summary>
        public static IEnumerable<AttributeReference> GetObjects(this AttributeCollection atts)
        {
            return atts.Cast<ObjectId>().GetObjects<AttributeReference>(OpenMode.ForRead);
        }

        /// <summary>
        /// An anonymous dynamic-block copy (*U..) reports the name of the dynamic block it comes
        /// from; any other reference its own name.
        /// </summary>
        public static string GetEffectiveName(this BlockReference br)
        {
            return br.IsDynamicBlock
                ? br.DynamicBlockTableRecord.GetObject<BlockTableRecord>().Name
                : br.Name;
        }

        /// <summary>
        /// Opens whichever block record CurrentSpaceId names, which is model space or the current
        /// layout's space.
        /// </summary>
        public static BlockTableRecord GetCurrentSpace(this Database db, OpenMode mode)
        {
            return db.CurrentSpaceId.GetObject<BlockTableRecord>(mode);
        }

        /// <summary>
        /// Appends the entity to the record and to the innermost open transaction.
        /// </summary>
        public static ObjectId Add(this BlockTableRecord btr, Entity entity)
        {
            var id = btr.AppendEntity(entity);
            btr.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(entity, true);
            return id;
        }

        /// <summary>
        /// Builds one row per distinct block as judged by BlockAttributeEqualityComparer, with the
        /// number of equal entries. Symbole and Nom both start as the block name. Each attribute
        /// tag adds a string column the first time it appears, so rows lacking that tag hold DBNull
        /// in it.
        /// </summary>
        public static DataTable ToDataTable(this IEnumerable<BlockAttribute> blockAtts, string name)
        {
            var legendDt = new DataTable(name);
            legendDt.Columns.Add("Symbole", typeof(string));
            legendDt.Columns.Add("Nom", typeof(string));
            legendDt.Columns.Add("Qté", typeof(int));
            foreach (var blk in blockAtts.GroupBy(blk => blk, (blk, blks) => new {Block = blk, Count = blks.Count()}, new BlockAttributeEqualityComparer()))
            {
                var row = legendDt.Rows.Add(blk.Block.Name, blk.Block.Name, blk.Count);
                // A CN_DESIGN value replaces Nom and is removed from the block's attributes so it
                // does not also become its own column; this changes the BlockAttribute used as the
                // group key.
                if (blk.Block.Attributes.ContainsKey("CN_DESIGN"))
                {
                    row["Nom"] = blk.Block.Attributes["CN_DESIGN"];
                    blk.Block.Attributes.Remove("CN_DESIGN");
                }
                foreach (var att in blk.Block.Attributes)
                {
                    if (!legendDt.Columns.Contains(att.Key)) legendDt.Columns.Add(att.Key, typeof(string));
                    row[att.Key] = att.Value;
                }
            }
            // Moves the count to the end, after every attribute column: Symbole, Nom, Qté, REF
            // becomes Symbole, Nom, REF, Quantité.
            legendDt.Columns.Add("Quantité", typeof(int));
            foreach (DataRow row in legendDt.Rows)
            {
                row["Quantité"] = row["Qté"];
            }
            legendDt.Columns.Remove("Qté");
            return legendDt;
        }
        
        /// <summary>
        /// Row 0 holds the DataTable name as title, row 1 the column names, and each later row one
        /// data row, with column 0 showing the block named in Symbole. Sizes are multiples of
        /// scale; scale 50 gives a 33.5-high title row, a 100-wide symbol column and a 250-wide
        /// name column. Dropping Quantité changes the caller's DataTable.
        /// </summary>
        public static Table ToAcadTable(this DataTable dTable, bool qtyCol, double scale, bool autoScale, double blockScale)
        {
            //Creates an empty AutoCAD table
            var hostDwg = HostApplicationServices.WorkingDatabase;
            var ret = new Table();
            if (!qtyCol)
            {
                dTable.Columns.Remove("Quantité");
            }

            using (var tr = hostDwg.TransactionManager.StartTransaction())
            {
                var blkTable = hostDwg.BlockTableId.GetObject<BlockTable>(OpenMode.ForRead);
                ret.TableStyle = hostDwg.Tablestyle;
                ret.Rows[0].Height = .67*scale;
                ret.Columns[0].Width = 2 * scale;
                // Inserts Count-1 columns after column 0, each 4*scale wide, so the table gets one
                // column per DataTable column.
                ret.InsertColumns(1, 4 * scale, dTable.Columns.Count - 1);
                ret.Columns[1].Width = 5*scale;

                if (qtyCol)
                {
                    // With quantities on, the last column is Quantité, because ToDataTable appends
                    // it last.
                    ret.Columns[dTable.Columns.Count - 1].Width = 1.5*scale; //Last column called QTY
                }

                // Count+1 rows after the title: one header row plus one row per data row.
                ret.InsertRows(1, .47*scale, dTable.Rows.Count + 1);
                
                ret.Cells[0, 0].Value = dTable.TableName;
                // The style's text heights are multiplied by scale for the title, header and value
                // cells.
                ret.Cells[0, 0].TextHeight = ret.Cells[0, 0].TextHeight*scale;

                for (var j = 0; j < dTable.Columns.Count; j++)
                {
                    var dc = dTable.Columns[j];
                    ret.Cells[1, j].Value = dc.ColumnName;
                    ret.Cells[1, j].TextHeight = ret.Cells[1, j].TextHeight*scale;
                    for (var i = 0; i < dTable.Rows.Count; i++)
                    {
                        ret.Rows[i + 2].Alignment = CellAlignment.MiddleCenter;
                        // Column 0 cells show the block definition of the same name, auto-scaled
                        // or at blockScale, with top and bottom margins of 0.1*scale.
                        ret.Cells[i + 2, 0].BlockTableRecordId = blkTable[dTable.Rows[i][0].ToString()];
                        ret.Cells[i + 2, 0].Contents[0].IsAutoScale = autoScale;
                        if (!autoScale)
                        {
                            ret.Cells[i + 2, 0].Contents[0].Scale = blockScale;
                        }
                        ret.Cells[i + 2, 0].Borders.Bottom.Margin = scale*0.1;
                        ret.Cells[i + 2, 0].Borders.Top.Margin = scale * 0.1;
                        // Value cells are filled only from column 1 on.
                        if (j <= 0) continue;
                        ret.Cells[i + 2, j].Value = dTable.Rows[i][j];
                        ret.Cells[i + 2, j].TextHeight = ret.Cells[i + 2, j].TextHeight* scale;
                    }
                }

                tr.Commit();
            }
            return ret;
        }

    }
}

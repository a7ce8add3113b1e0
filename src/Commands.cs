/*
 * Implements the cnLeg command, which builds legend tables from block references found in model
 * space. After an activation check and a dialog whose choices are also written to the current
 * user's registry, the command selects references in one of two ways: directly when model space is
 * active, or, on a layout, inside a picked viewport through SelectByViewPort and
 * GetViewPortBoundary. The references are grouped by layer, and a Cn_Legende table style is made
 * current, copied in from a styles drawing when the drawing lacks it. Then, for each layer, the
 * user picks a point and a table built by the Extensions helpers is added to the current space.
 * Each stage runs in its own transaction, so the grouped data is read into an array before the
 * first one closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace CADnormLegende
{
    /// <summary>
    /// Holds the command entry point and its selection helpers; it has no fields, so nothing is
    /// kept between runs.
    /// </summary>
    public class Commands
    {

        #region private function

        /// <summary>
        /// Calls the LISP function gc:validapp through Application.Invoke while the document is
        /// locked, and returns true only when the first returned value is the T atom; a null result
        /// counts as not activated.
        /// </summary>
        bool IsActivated()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc .Editor;

            using (doc.LockDocument())
            {
                ResultBuffer rb = new ResultBuffer
                    {
                        new TypedValue((int)LispDataType.Text , "gc:validapp")
                    };
                ResultBuffer resultBuffer = Autodesk.AutoCAD.ApplicationServices.Core.Application.Invoke(rb);

                if (resultBuffer == null) return false;

                return ((TypedValue)resultBuffer.AsArray()[0]).TypeCode == (short)LispDataType.T_atom;
            }
        }
        #endregion

        [CommandMethod("cnLeg")]
        public void CnLegCmd()
        {
            // When the check fails the command ends silently, before any prompt or registry write.
            if (!IsActivated()) return;
            
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor acDocEd = acDoc.Editor;

            var dlg = new CnLegDlg();

            // Cancelling the dialog ends the command before any setting is saved.
            if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) == DialogResult.Cancel) return;
            var allBlks = dlg.optAll.Checked;
            var qty = dlg.chkQty.Checked;
            var allAtts = dlg.chkAll.Checked;
            var autoScale = dlg.chkScale.Checked;
            var currentLayer = dlg.optCurrent.Checked;
            // Each choice is stored as 0 or 1 under the current user's key, and the key is created
            // if missing; CnBlockType is inverted, so 0 means all blocks were chosen.
            using (var regKey = Registry.CurrentUser.CreateSubKey("Software\\FenraVan\\CADnorm\\Legende"))
            {
                regKey.SetValue("CnBlockType", allBlks ? 0 : 1);
                regKey.SetValue("CnBlockCount", qty ? 1 : 0);
                regKey.SetValue("CnAttributes", allAtts ? 1 : 0);
                regKey.SetValue("CnAutoScale", autoScale ? 1 : 0);
                regKey.SetValue("CnTableLayer", currentLayer ? 1 : 0);
            }
            // The filter always requires INSERT entities in the Model layout, so references placed
            // in paper space are never selected, even when picking through a viewport.
            var blksFilter = new ResultBuffer(new TypedValue((int)DxfCode.Start, "INSERT"), new TypedValue((int)DxfCode.LayoutName, "Model"));
            if (allBlks)
            {
                // With all blocks chosen, references whose name matches A$C* are excluded through
                // a NOT group.
                blksFilter.Add(new TypedValue((int)DxfCode.Operator, "<NOT"));
                blksFilter.Add(new TypedValue((int)DxfCode.BlockName, "A$C*"));
                blksFilter.Add(new TypedValue((int)DxfCode.Operator, "NOT>"));
            }
            else
            {
                // Otherwise only names starting with cn_ pass, or, because the backquote escapes
                // the asterisk, names starting with *U. These anonymous dynamic-block copies are
                // let through here and sorted by effective name below.
                blksFilter.Add(new TypedValue((int)DxfCode.BlockName, "cn_*,`*U*"));
            }
            // Stays 1.0 in model space; SelectByViewPort overwrites it with the picked viewport's
            // custom scale.
            var blkScale = 1.0;
            ObjectIdCollection blks ;
            // TILEMODE 1 means model space is active, so the user selects directly; otherwise
            // selection goes through a viewport on the current layout.
            if (acCurDb.TileMode)
            {
                var selRes = acDocEd.GetSelection(new SelectionFilter(blksFilter.AsArray()));
                if (selRes.Status != PromptStatus.OK) return;
                blks = new ObjectIdCollection(selRes.Value.GetObjectIds());
            }
            else
            {
                blks = SelectByViewPort("WP", blksFilter, ref blkScale);
            }

            // A null result (viewport pick not OK) or an empty selection ends the command.
            if (blks == null || blks.Count == 0) return;

            IGrouping<string, BlockAttribute>[] allBlkAtts;
            using (var tr = acCurDb.TransactionManager.StartTransaction())
            {
                // Drops proxies and references to external-reference blocks. In cn_ mode it keeps
                // only references whose effective name starts with cn_ in any case, which weeds
                // out *U copies of other dynamic blocks. The rest are grouped by layer, one table
                // per group, each reference becoming a BlockAttribute with !allAtts as second
                // argument. ToArray forces all reads while the transaction is open.
                allBlkAtts = blks.Cast<ObjectId>()
                    .GetObjects<BlockReference>(OpenMode.ForRead)
                    .Where(br =>
                    {
                        return !br.IsAProxy && !br.BlockTableRecord.GetObject<BlockTableRecord>(OpenMode.ForRead).IsFromExternalReference && 
                        (allBlks || br.GetEffectiveName().ToLower().StartsWith("cn_"));
                    })
                    .GroupBy(br => br.Layer, br => new BlockAttribute(br, !allAtts))
                    .ToArray();

                //Select table style //
                var tableStyleDictId = acCurDb.TableStyleDictionaryId;
                // If the table-style dictionary already has Cn_Legende, it is simply made current;
                // otherwise it is copied in from the styles drawing first.
                var tableStyleDict = tableStyleDictId.GetObject<DBDictionary>(OpenMode.ForRead);
                if (tableStyleDict.Contains("Cn_Legende"))
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("ctablestyle", "Cn_Legende");
                }
                else
                {
                    try
                    {
                        // Any exception while finding, reading or cloning ends in an alert, and
                        // the command goes on with whatever table style is current.
                        var strFileName = HostApplicationServices.Current.FindFile(@"CADnorm_Styles.dwg", acCurDb, 0);
                        using (Database dwgToClone = new Database(false, true))
                        {
                            var tableStyleToClone = new ObjectIdCollection();
                            dwgToClone.ReadDwgFile(strFileName, FileShare.Read, false, "");
                            using (Transaction tr2 = dwgToClone.TransactionManager.StartTransaction())
                            {
                                DBDictionary tableStyleDictClone =
                                    dwgToClone.TableStyleDictionaryId.GetObject<DBDictionary>(OpenMode.ForRead);
                                tableStyleToClone.Add(tableStyleDictClone.GetAt("Cn_Legende"));

                                tr2.Commit();
                            }
                            var idMap = new IdMapping();
                            // Copies the style into this drawing's table-style dictionary; with
                            // Ignore, an entry of the same name already there is kept rather than
                            // replaced.
                            dwgToClone.WblockCloneObjects(tableStyleToClone, tableStyleDictId, idMap,
                                DuplicateRecordCloning.Ignore, false);
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("ctablestyle", "Cn_Legende");
                        }
                    }
                    catch
                    {
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Le style de tableau 'Cn_Legende' est introuvable");
                    }
                }
                tr.Commit();
            }
            // One insertion point is asked per layer group. Cancelling a prompt ends the command,
            // but tables already committed for earlier layers stay in the drawing.
            foreach (var group in allBlkAtts)
            {
                var retPoint = acDocEd.GetPoint(string.Format("\nPoint d'insertion pour le calque '{0}': ", group.Key));
                if (retPoint.Status != PromptStatus.OK) return;
                // GetPoint returns a UCS point; the transform turns it into WCS, as Table.Position
                // expects.
                var insPt = retPoint.Value.TransformBy(acDocEd.CurrentUserCoordinateSystem);
                using (var tr2 = acCurDb.TransactionManager.StartTransaction())
                {
                    var curSpace = acCurDb.GetCurrentSpace(OpenMode.ForWrite);
                    double tblScale;
                    // In model space the table scale is fixed at 50. On a layout it follows the
                    // current layout's custom print scale: with numerator 1 and denominator 2,
                    // tblScale = 10 * 2 / 1 = 20.
                    if (acCurDb.TileMode)
                    {
                        tblScale = 50.0; //tableScale when tilemode = 1
                    }
                    else
                    {
                        var layoutScale = LayoutManager.Current.GetLayoutId(LayoutManager.Current.CurrentLayout)
                            .GetObject<Layout>(OpenMode.ForRead)
                            .CustomPrintScale;
                        tblScale = 10.0 * layoutScale.Denominator / layoutScale.Numerator; // tableScale when tilemode = 0
                    }
                    // Converts the group into a DataTable named after its layer, then lays that
                    // out as an AutoCAD Table; the block cells use blkScale when auto-scale is
                    // off.
                    Table acTable = group.ToDataTable(group.Key).ToAcadTable(qty, tblScale, autoScale, blkScale);
                    acTable.Position = insPt;

                    // Unless the current layer was chosen, the table goes on the group's layer.
                    // Every cell whose content type is exactly Value gets ACI colour 7, so block
                    // cells keep their own colours.
                    if (!currentLayer)
                    {
                        acTable.Layer = group.Key;
                        for (int i = 0; i < acTable.Rows.Count; i++)
                        {
                            for (int j = 0; j < acTable.Columns.Count; j++)
                            {
                                if (acTable.Cells[i, j].ContentTypes == CellContentTypes.Value)
                                    acTable.Cells[i, j].ContentColor = Color.FromColorIndex(ColorMethod.ByAci, 7);
                            }
                        }
                    }

                    // The Add extension appends the table and also registers it with the open
                    // transaction, so committing tr2 keeps it.
                    curSpace.Add(acTable);
                    tr2.Commit();
                }
            }
            acDocEd.Regen();
        }

        /// <summary>
        /// Lets the user pick one viewport on the current layout and selects model-space objects
        /// inside its outline, returning their ids, or null if the viewport pick is not OK. The
        /// viewport's custom scale comes back through blkScale. A mode containing C in any case
        /// gives a crossing polygon, any other mode a window polygon; the command passes WP.
        /// </summary>
        private static ObjectIdCollection SelectByViewPort(string mode, ResultBuffer filter, ref double blkScale)
        {
            Document acDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database acCurDb = acDoc.Database;
            Editor acDocEd = acDoc.Editor;
            var retvals = new ObjectIdCollection();
            // CVPORT 1 is the paper-space viewport; if a floating viewport is active, the editor
            // switches to paper space so the viewport entity itself can be picked.
            if ((short) Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT") != 1)
            {
                acDocEd.SwitchToPaperSpace();
            }
    
            var typedValue = new[]
            {
                new TypedValue((int) DxfCode.Start, "VIEWPORT")
            };
            // Picking one object ends selection; only the first selected object is used below.
            var selectionOptions = new PromptSelectionOptions()
            {
                SelectEverythingInAperture = true,
                SinglePickInSpace = true
            };
            var selectionRes = acDocEd.GetSelection(selectionOptions, new SelectionFilter(typedValue));
            if (selectionRes.Status != PromptStatus.OK) return null;
            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                using (ViewTableRecord cView = acDocEd.GetCurrentView())
                {
                    var vp = selectionRes.Value[0].ObjectId.GetObject<Viewport>(OpenMode.ForRead);
                    blkScale = vp.CustomScale;
                    var vpExtent = vp.GeometricExtents; 
                    var viewResized = false;
                    var oldViewWidth = cView.Width;
                    var oldViewHeight = cView.Height;
                    var oldCenterPoint = cView.CenterPoint;
                    // Polygon selection only finds objects shown on screen, so when the viewport's
                    // extents reach outside the current view, the view is set to exactly those
                    // extents and restored after selecting.
                    if (vpExtent.MinPoint.X < oldCenterPoint.X - oldViewWidth/2 || 
                        vpExtent.MinPoint.Y < oldCenterPoint.Y - oldViewHeight/2 ||
                        oldCenterPoint.X + oldViewWidth/2 < vpExtent.MaxPoint.X ||
                        oldCenterPoint.Y + oldViewHeight/2 < vpExtent.MaxPoint.Y)
                    {
                        cView.Width = vpExtent.MaxPoint.X - vpExtent.MinPoint.X;
                        cView.Height = vpExtent.MaxPoint.Y - vpExtent.MinPoint.Y;
                        cView.CenterPoint = new Point2d((vpExtent.MaxPoint.X + vpExtent.MinPoint.X) / 2.0, (vpExtent.MaxPoint.Y + vpExtent.MinPoint.Y) / 2.0);
                        acDocEd.SetCurrentView(cView);
                        viewResized = true;
                    }
                    // The composed matrix maps display coordinates to paper space: it moves
                    // ViewCenter onto the viewport's CenterPoint and then scales about CenterPoint
                    // by the custom scale. Its inverse therefore takes paper-space outline points
                    // into the viewport's display plane.
                    var objectToScreenCoordSystem = (Matrix3d.Scaling(vp.CustomScale, vp.CenterPoint) * Matrix3d.Displacement(vp.CenterPoint.GetAsVector()) *
                                 Matrix3d.Displacement(new Point3d(-vp.ViewCenter.X, -vp.ViewCenter.Y, 0).GetAsVector()))
                    .Inverse();
            // Maps display coordinates to WCS: plane-to-world for the view direction, a move to
            // the view target, then a rotation by the negative twist angle about the view
            // direction through the target.
            var objectToWorldCoordSystem = Matrix3d.Rotation(-vp.TwistAngle, vp.ViewDirection, vp.ViewTarget) * 
                                Matrix3d.Displacement(vp.ViewTarget - Point3d.Origin) *
                                Matrix3d.PlaneToWorld(vp.ViewDirection);
            // Chains paper space to display to WCS to the current UCS, since the polygon selection
            // methods take points in UCS.
            var toUcsMat = acDocEd.CurrentUserCoordinateSystem.Inverse() * objectToWorldCoordSystem *
                           objectToScreenCoordSystem;

                    var vpBoundary = GetViewPortBoundary(vp, tr)
                        .Select(pt => pt.TransformBy(toUcsMat)).ToArray();
                    // Model space is entered and CVPORT set to the picked viewport's number so the
                    // polygon is applied in that viewport; paper space is restored right after.
                    acDocEd.SwitchToModelSpace();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CVPORT", vp.Number);
                    PromptSelectionResult blockRes;
                    if (filter == null)
                        blockRes = (mode.ToUpper().Contains("C"))
                            ? acDocEd.SelectCrossingPolygon(new Point3dCollection(vpBoundary))
                            : acDocEd.SelectWindowPolygon(new Point3dCollection(vpBoundary));
                    else
                    {
                        blockRes = (mode.ToUpper().Contains("C"))
                            ? acDocEd.SelectCrossingPolygon(new Point3dCollection(vpBoundary),
                                new SelectionFilter(filter.AsArray()))
                            : acDocEd.SelectWindowPolygon(new Point3dCollection(vpBoundary),
                                new SelectionFilter(filter.AsArray()));
                    }
                    acDocEd.SwitchToPaperSpace();
                    
                    // A non-OK result, such as nothing found, leaves the collection empty rather
                    // than returning null.
                    if (blockRes.Status == PromptStatus.OK)
                    {
                        foreach (var id in blockRes.Value.GetObjectIds())
                        {
                            retvals.Add(id);
                        }
                    }
                    // Restores the original width, height and centre only when the view was
                    // changed above.
                    if (viewResized) //restore the view to original state
                    {
                        cView.Width = oldViewWidth;
                        cView.Height = oldViewHeight;
                        cView.CenterPoint = oldCenterPoint;
                        acDocEd.SetCurrentView(cView);
                    }
                    tr.Commit();
                }
            }
            return retvals;
        }

        /// <summary>
        /// Returns the viewport outline as paper-space points. For a non-rectangular clip, the clip
        /// entity is read: a polyline gives its vertices plus points every 2 units along arc
        /// segments, and any other curve is sampled every 2 units from its start. Any other entity
        /// type gives an empty list. A rectangular viewport gives the four corners of its extents,
        /// counter-clockwise from the minimum point.
        /// </summary>
        private static IEnumerable<Point3d> GetViewPortBoundary(Viewport vp, Transaction tr)
        {
            var retVals = new List<Point3d>();
            if (vp.NonRectClipOn)
            {
                var obj = (Entity)tr.GetObject(vp.NonRectClipEntityId, OpenMode.ForRead);
                if (obj is Polyline vpPoly)
                {
                    for (var i = 0; i < vpPoly.NumberOfVertices; i++)
                    {
                        var pt = vpPoly.GetPoint3dAt(i);
                        retVals.Add(pt);
                        // Straight segments need only their start vertex, while arc segments are
                        // approximated: an arc segment running from distance 10 to 15 adds points
                        // at 12 and 14.
                        if (vpPoly.GetBulgeAt(i) == 0) continue;
                        for (var d = vpPoly.GetDistanceAtParameter(i) + 2.0;
                            d < vpPoly.GetDistanceAtParameter(i + 1);
                            d += 2.0)
                        {
                            retVals.Add(vpPoly.GetPointAtDist(d));
                        }
                    }
                }
                else if (obj is Curve curve)
                {
                    for (var d = 0.0; d < curve.GetDistanceAtParameter(curve.EndParam); d += 2)
                    {
                        retVals.Add(curve.GetPointAtDist(d));
                    }
                }
            }
            else
            {
                var vpExtent = vp.GeometricExtents; retVals.Add(vpExtent.MinPoint);
                retVals.Add(new Point3d(vpExtent.MaxPoint.X, vpExtent.MinPoint.Y, 0));
                retVals.Add(vpExtent.MaxPoint);
                retVals.Add(new Point3d(vpExtent.MinPoint.X, vpExtent.MaxPoint.Y, 0));
            }
            return retVals;
        }


    }
}

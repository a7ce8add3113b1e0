// Stand-in for AutoCAD's application, documents, editor, colours and runtime: only the members that
// the plug-in, its start and its tests call. There is no screen and no user: a selection takes every
// object of its type, a point prompt is cancelled. No Lisp is loaded, so Lisp calls answer nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Application
    {
        public static DialogResult ShowModalDialog(Form form) => form.ShowDialog();
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; private set; } = new Document();

        /// <summary>Opens a new drawing and makes it the active one; no template is read.</summary>
        public Document Add(string templateFileName) => MdiActiveDocument = new Document();
    }

    public class Document
    {
        internal Document()
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        /// <summary>
        /// The lock returned here does nothing when disposed; in AutoCAD, the document stays locked
        /// against other changes until the lock is disposed.
        /// </summary>
        public IDisposable LockDocument() => new DocumentLock();

        private class DocumentLock : IDisposable
        {
            public void Dispose() { }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>No Lisp function is defined here, so none answers.</summary>
        public static ResultBuffer Invoke(ResultBuffer args) => null;

        private static Dictionary<string, object> Variables => DocumentManager.MdiActiveDocument.Database.Variables;

        public static object GetSystemVariable(string name) => Variables[name];

        /// <summary>A variable keeps its type; CTABLESTYLE sets the drawing's table style.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument.Database;
            if (name.Equals("CTABLESTYLE", StringComparison.OrdinalIgnoreCase))
                db.Tablestyle = ((DBDictionary)db.TableStyleDictionaryId.Object).GetAt((string)value);
            else
                Variables[name] = Convert.ChangeType(value, Variables[name].GetType());
        }

        /// <summary>
        /// The message goes to the console and nothing waits for the user, unlike AutoCAD, which
        /// shows a modal alert box.
        /// </summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine(message);
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Error = -5001, Cancel = -5002, OK = 5100 }

    public class SelectionFilter
    {
        public SelectionFilter(TypedValue[] values) { Values = values; }
        internal TypedValue[] Values { get; }

        /// <summary>The stand-in reads only the entity type (DXF code 0) of a filter.</summary>
        internal bool Matches(Entity entity) =>
            Values.Where(v => v.TypeCode == (short)DxfCode.Start).All(v => v.Value as string == entity.DxfName);
    }

    public class PromptSelectionOptions
    {
        public bool SelectEverythingInAperture { get; set; }
        public bool SinglePickInSpace { get; set; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] _ids;
        internal SelectionSet(ObjectId[] ids) { _ids = ids; }
        public ObjectId[] GetObjectIds() => _ids;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(ObjectId[] ids)
        {
            Status = ids.Length == 0 ? PromptStatus.Error : PromptStatus.OK;
            Value = ids.Length == 0 ? null : new SelectionSet(ids);
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class PromptPointResult
    {
        public PromptStatus Status { get; internal set; }
        public Point3d Value { get; internal set; }
    }

    public class Editor
    {
        private readonly Document _document;
        private ViewTableRecord _view = new ViewTableRecord { Width = 420, Height = 297, CenterPoint = new Point2d(210, 148.5) };

        internal Editor(Document document) { _document = document; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        private static IEnumerable<Entity> Entities(ObjectId space) =>
            ((BlockTableRecord)space.Object).Select(id => (Entity)id.Object);

        /// <summary>As if the user picked every object of the current space that the filter takes.</summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter) =>
            new PromptSelectionResult(Entities(_document.Database.CurrentSpaceId)
                .Where(filter.Matches).Select(e => e.ObjectId).ToArray());

        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(null, filter);

        /// <summary>The model space blocks that the filter takes whose insertion point lies inside the
        /// polygon, given in UCS.</summary>
        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon, SelectionFilter filter)
        {
            var pts = polygon.Select(p => p.TransformBy(CurrentUserCoordinateSystem)).ToArray();
            var modelSpace = ((BlockTable)_document.Database.BlockTableId.Object)[BlockTableRecord.ModelSpace];
            return new PromptSelectionResult(Entities(modelSpace).OfType<BlockReference>()
                .Where(br => (filter == null || filter.Matches(br)) && Inside(pts, br.Position))
                .Select(br => br.ObjectId).ToArray());
        }

        public PromptSelectionResult SelectWindowPolygon(Point3dCollection polygon) => SelectWindowPolygon(polygon, null);

        /// <summary>An insertion point is inside or outside whatever the mode.</summary>
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter) =>
            SelectWindowPolygon(polygon, filter);

        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => SelectWindowPolygon(polygon, null);

        /// <summary>Even-odd rule in the XY plane.</summary>
        private static bool Inside(Point3d[] polygon, Point3d p)
        {
            var inside = false;
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                Point3d a = polygon[i], b = polygon[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>No user is here to pick a point.</summary>
        public PromptPointResult GetPoint(string message) => new PromptPointResult { Status = PromptStatus.Cancel };

        public ViewTableRecord GetCurrentView() => GetCopy(_view);

        public void SetCurrentView(ViewTableRecord view) => _view = GetCopy(view);

        private static ViewTableRecord GetCopy(ViewTableRecord v) =>
            new ViewTableRecord { Width = v.Width, Height = v.Height, CenterPoint = v.CenterPoint };

        public void SwitchToPaperSpace() => _document.Database.Variables["CVPORT"] = (short)1;

        public void SwitchToModelSpace() => _document.Database.Variables["CVPORT"] = (short)2;

        /// <summary>
        /// Nothing is redrawn here, whereas AutoCAD regenerates the drawing's display.
        /// </summary>
        public void Regen() { }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByAci = 195 }

    public class Color
    {
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }

        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color { ColorMethod = method, ColorIndex = index };
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// This stub keeps only a message, while AutoCAD's runtime exception also carries an
    /// ErrorStatus.
    /// </summary>
    public class Exception : System.Exception
    {
        public Exception(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }
}

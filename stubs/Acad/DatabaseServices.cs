// Stand-in for AutoCAD's drawing database (Autodesk.AutoCAD.DatabaseServices): only the members
// that the plug-in, its start and its tests call. A drawing lives in memory; no DWG file is read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum DuplicateRecordCloning { Ignore = 1 }

    public enum DxfCode { Operator = -4, Start = 0, BlockName = 2, LayoutName = 410 }

    public enum LispDataType { Text = 5005, T_atom = 5021 }

    public enum CellAlignment { MiddleCenter = 5 }

    public enum CellContentTypes { Unknown = 0, Value = 1, Block = 4 }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : List<TypedValue>
    {
        public ResultBuffer(params TypedValue[] values) : base(values) { }
        public TypedValue[] AsArray() => ToArray();
    }

    /// <summary>Points at a database-resident object; the stand-in keeps the object itself.</summary>
    public struct ObjectId
    {
        internal readonly DBObject Object;
        internal ObjectId(DBObject obj) { Object = obj; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Object == null;
        public Database Database => Object?.Database;
        public static bool operator ==(ObjectId a, ObjectId b) => a.Object == b.Object;
        public static bool operator !=(ObjectId a, ObjectId b) => a.Object != b.Object;
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => Object?.GetHashCode() ?? 0;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
    }

    public class IdMapping { }

    public class Database : IDisposable
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "TILEMODE", (short)1 }, { "CVPORT", (short)2 }
        };

        /// <summary>A new drawing: model and paper space, one layout each, the Standard table style.</summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            // Both arguments are ignored: model space, paper space, the two layouts and the
            // Standard style are always made, whereas AutoCAD leaves a database built with
            // buildDefaultDrawing false empty for ReadDwgFile to fill.
            var blockTable = Add(new BlockTable());
            blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            BlockTableId = blockTable.ObjectId;
            var styles = Add(new DBDictionary());
            styles.SetAt("Standard", new TableStyle());
            TableStyleDictionaryId = styles.ObjectId;
            Tablestyle = styles.GetAt("Standard");
            Layouts = Add(new DBDictionary());
            Layouts.SetAt("Model", new Layout());
            Layouts.SetAt("Layout1", new Layout());
        }

        internal T Add<T>(T obj) where T : DBObject
        {
            obj.Database = this;
            return obj;
        }

        internal DBDictionary Layouts { get; }

        public ObjectId BlockTableId { get; }

        public ObjectId TableStyleDictionaryId { get; }

        public ObjectId Tablestyle { get; set; }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public bool TileMode
        {
            get { return (short)Variables["TILEMODE"] == 1; }
            set { Variables["TILEMODE"] = (short)(value ? 1 : 0); }
        }

        /// <summary>Paper space while a layout is on and no viewport is active (CVPORT 1).</summary>
        public ObjectId CurrentSpaceId => ((BlockTable)BlockTableId.Object)[
            TileMode || (short)Variables["CVPORT"] != 1 ? BlockTableRecord.ModelSpace : BlockTableRecord.PaperSpace];

        /// <summary>
        /// Always throws here, unlike AutoCAD, which loads the named file into this database;
        /// WblockCloneObjects below throws the same way instead of copying the objects into owner.
        /// </summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCpConversion, string password) =>
            throw new NotSupportedException("The stand-in reads no DWG file: " + fileName);

        public void WblockCloneObjects(ObjectIdCollection ids, ObjectId owner, IdMapping mapping,
            DuplicateRecordCloning cloning, bool deferTranslation) =>
            throw new NotSupportedException("The stand-in reads no DWG file to clone from.");

        public void Dispose() { }
    }

    public class TransactionManager
    {
        private readonly Stack<Transaction> _open = new Stack<Transaction>();

        public Transaction StartTransaction()
        {
            var tr = new Transaction(this);
            _open.Push(tr);
            return tr;
        }

        /// <summary>The innermost open transaction, or null.</summary>
        public Transaction TopTransaction => _open.Count == 0 ? null : _open.Peek();

        internal void End(Transaction tr)
        {
            if (_open.Count > 0 && _open.Peek() == tr) _open.Pop();
        }
    }

    /// <summary>Objects are changed in place: an abort undoes nothing.</summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        internal Transaction(TransactionManager manager) { _manager = manager; }

        /// <summary>
        /// The mode is not checked here, so an object opened ForRead can be changed, whereas
        /// AutoCAD throws eNotOpenForWrite when such an object is modified.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) =>
            id.Object ?? throw new Runtime.Exception("eNullObjectId");

        /// <summary>
        /// Does nothing here, since objects join the drawing through Database.Add; in AutoCAD this
        /// call ties a new object to the transaction so that an abort removes it.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }

        public void Commit() { }

        public void Dispose() => _manager.End(this);
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        public static Database WorkingDatabase => Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>The stand-in has no support path: only the working folder is searched.</summary>
        public string FindFile(string fileName, Database db, int hint) =>
            File.Exists(fileName) ? Path.GetFullPath(fileName) : throw new Runtime.Exception("eFileNotFound: " + fileName);
    }

    public class DBObject : IDisposable
    {
        public Database Database { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsAProxy { get; }
        public void Dispose() { }
    }

    public class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        internal virtual string DxfName => null;
    }

    public class BlockTable : DBObject
    {
        private readonly Dictionary<string, ObjectId> _records = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => _records.ContainsKey(name);

        public ObjectId this[string name] =>
            _records.TryGetValue(name, out var id) ? id : throw new Runtime.Exception("eKeyNotFound: " + name);

        public ObjectId Add(BlockTableRecord record)
        {
            // A name already in the table makes the dictionary throw ArgumentException here, where
            // AutoCAD throws its own exception for a duplicate record name.
            _records.Add(record.Name, Database.Add(record).ObjectId);
            return record.ObjectId;
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<ObjectId> _entities = new List<ObjectId>();

        public string Name { get; set; }
        public bool IsFromExternalReference { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Add(entity);
            _entities.Add(entity.ObjectId);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() => _entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBDictionary : DBObject
    {
        private readonly Dictionary<string, ObjectId> _entries = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string name) => _entries.ContainsKey(name);

        public ObjectId GetAt(string name) =>
            _entries.TryGetValue(name, out var id) ? id : throw new Runtime.Exception("eKeyNotFound: " + name);

        public ObjectId SetAt(string name, DBObject obj)
        {
            Database.Add(obj);
            return _entries[name] = obj.ObjectId;
        }
    }

    public class TableStyle : DBObject { }

    public class CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
    }

    public class Layout : DBObject
    {
        /// <summary>
        /// Always one to one and read-only here; in AutoCAD the scale comes from the layout's plot
        /// settings.
        /// </summary>
        public CustomScale CustomPrintScale { get; } = new CustomScale(1, 1);
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        /// <summary>
        /// Any paper space layout reads as Layout1 here, because this stub has only that one, while
        /// AutoCAD returns the name of the layout that is actually current.
        /// </summary>
        public string CurrentLayout => HostApplicationServices.WorkingDatabase.TileMode ? "Model" : "Layout1";

        public ObjectId GetLayoutId(string name) => HostApplicationServices.WorkingDatabase.Layouts.GetAt(name);
    }

    public class ViewTableRecord : DBObject
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d CenterPoint { get; set; }
    }

    public class AttributeReference : Entity
    {
        public string Tag { get; set; }
        public string TextString { get; set; }
    }

    public class AttributeCollection : List<ObjectId>
    {
        private readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            _owner.Database.Add(attribute);
            Add(attribute.ObjectId);
            return attribute.ObjectId;
        }
    }

    public class DynamicBlockReferenceProperty
    {
        public string PropertyName { get; set; }
        public short PropertyTypeCode { get; set; }
        public object Value { get; set; }
    }

    public class BlockReference : Entity
    {
        private ObjectId _dynamicBlockTableRecord;

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        internal override string DxfName => "INSERT";
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public string Name => ((BlockTableRecord)BlockTableRecord.Object).Name;
        public AttributeCollection AttributeCollection { get; }
        public List<DynamicBlockReferenceProperty> DynamicBlockReferencePropertyCollection { get; } =
            new List<DynamicBlockReferenceProperty>();
        /// <summary>
        /// True here only once properties have been added to the list; AutoCAD decides it from the
        /// block definition that the reference uses.
        /// </summary>
        public bool IsDynamicBlock => DynamicBlockReferencePropertyCollection.Count > 0;

        /// <summary>The dynamic block that an anonymous copy comes from; else the block itself.</summary>
        public ObjectId DynamicBlockTableRecord
        {
            get { return _dynamicBlockTableRecord.IsNull ? BlockTableRecord : _dynamicBlockTableRecord; }
            set { _dynamicBlockTableRecord = value; }
        }
    }

    public class Viewport : Entity
    {
        internal override string DxfName => "VIEWPORT";
        public int Number { get; set; } = 2;
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double TwistAngle { get; set; }
        public double CustomScale { get; set; } = 1.0;
        public bool NonRectClipOn { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }

        public Extents3d GeometricExtents => new Extents3d(
            new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, 0),
            new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, 0));
    }

    public abstract class Curve : Entity
    {
        public abstract double EndParam { get; }
        public abstract double GetDistanceAtParameter(double param);
        public abstract Point3d GetPointAtDist(double dist);
    }

    /// <summary>A lightweight polyline in the XY plane: vertices with the bulge of the segment
    /// that starts at each (tan of a quarter of its arc angle, positive counter-clockwise).</summary>
    public class Polyline : Curve
    {
        private readonly List<Point2d> _points = new List<Point2d>();
        private readonly List<double> _bulges = new List<double>();

        public bool Closed { get; set; }
        public int NumberOfVertices => _points.Count;
        public override double EndParam => Closed ? _points.Count : _points.Count - 1;

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            // The two widths are dropped here, while AutoCAD stores them for the vertex.
            _points.Insert(index, point);
            _bulges.Insert(index, bulge);
        }

        public Point3d GetPoint3dAt(int index) => new Point3d(_points[index].X, _points[index].Y, 0);

        public double GetBulgeAt(int index) => _bulges[index];

        public override double GetDistanceAtParameter(double param)
        {
            if (param < 0 || param > EndParam) throw new Runtime.Exception("eInvalidInput");
            var dist = 0.0;
            for (var i = 0; i < param; i++) dist += SegmentLength(i) * Math.Min(1.0, param - i);
            return dist;
        }

        public override Point3d GetPointAtDist(double dist)
        {
            for (var i = 0; i < EndParam; i++)
            {
                var length = SegmentLength(i);
                if (dist <= length) return PointOnSegment(i, length == 0 ? 0 : dist / length);
                dist -= length;
            }
            throw new Runtime.Exception("eInvalidInput");
        }

        private double SegmentLength(int i)
        {
            var chord = GetPoint3dAt((i + 1) % _points.Count) - GetPoint3dAt(i);
            var angle = 4 * Math.Atan(_bulges[i]);
            return angle == 0 ? chord.Length : chord.Length / 2 / Math.Abs(Math.Sin(angle / 2)) * Math.Abs(angle);
        }

        private Point3d PointOnSegment(int i, double t)
        {
            Point3d a = GetPoint3dAt(i), b = GetPoint3dAt((i + 1) % _points.Count);
            var angle = 4 * Math.Atan(_bulges[i]);
            if (angle == 0) return new Point3d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
            // The centre lies left of the chord for a counter-clockwise arc under a half turn.
            var offset = 0.5 / Math.Tan(angle / 2);
            var centre = new Point3d((a.X + b.X) / 2 - (b.Y - a.Y) * offset, (a.Y + b.Y) / 2 + (b.X - a.X) * offset, 0);
            return a.TransformBy(Matrix3d.Rotation(angle * t, Vector3d.ZAxis, centre));
        }
    }

    public class Table : Entity
    {
        private readonly Dictionary<(Row, Column), Cell> _cells = new Dictionary<(Row, Column), Cell>();

        /// <summary>A new table has one row and one column.</summary>
        public Table()
        {
            Rows.Add(new Row());
            Columns.Add(new Column());
            Cells = new CellRange(this);
        }

        public ObjectId TableStyle { get; set; }
        public Point3d Position { get; set; }
        public List<Row> Rows { get; } = new List<Row>();
        public List<Column> Columns { get; } = new List<Column>();
        public CellRange Cells { get; }

        public void InsertRows(int index, double height, int count)
        {
            for (var i = 0; i < count; i++) Rows.Insert(index, new Row { Height = height });
        }

        public void InsertColumns(int index, double width, int count)
        {
            for (var i = 0; i < count; i++) Columns.Insert(index, new Column { Width = width });
        }

        public class CellRange
        {
            private readonly Table _table;
            internal CellRange(Table table) { _table = table; }

            public Cell this[int row, int column]
            {
                get
                {
                    var key = (_table.Rows[row], _table.Columns[column]);
                    if (!_table._cells.TryGetValue(key, out var cell)) _table._cells[key] = cell = new Cell();
                    return cell;
                }
            }
        }
    }

    public class Row
    {
        public double Height { get; set; }
        public CellAlignment Alignment { get; set; }
    }

    public class Column
    {
        public double Width { get; set; }
    }

    public class Cell
    {
        public object Value { get; set; }
        /// <summary>The text height of the stand-in's one table style.</summary>
        public double TextHeight { get; set; } = 1.0;
        public ObjectId BlockTableRecordId { get; set; }
        public List<CellContent> Contents { get; } = new List<CellContent> { new CellContent() };
        public CellBorders Borders { get; } = new CellBorders();
        public Color ContentColor { get; set; }

        public CellContentTypes ContentTypes => !BlockTableRecordId.IsNull ? CellContentTypes.Block
            : Value != null ? CellContentTypes.Value : CellContentTypes.Unknown;
    }

    public class CellContent
    {
        public bool IsAutoScale { get; set; } = true;
        public double Scale { get; set; } = 1.0;
    }

    public class CellBorders
    {
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
    }

    public class CellBorder
    {
        public double Margin { get; set; }
    }
}

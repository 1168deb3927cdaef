// Plain stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices: database, objects, tables, dictionaries), not AutoCAD: an in-memory drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DxfCode
    {
        XTextString = 300,
        SoftPointerId = 330
    }

    public enum UnitsValue
    {
        Undefined = 0, Inches, Feet, Miles, Millimeters, Centimeters, Meters, Kilometers, MicroInches, Mils, Yards,
        Angstroms, Nanometers, Microns, Decimeters, Dekameters, Hectometers, Gigameters, Astronomical, LightYears, Parsecs
    }

    public static class UnitsConverter
    {
        private static readonly double[] s_Meters = { 1, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1, 1000, 2.54e-8, 2.54e-5, 0.9144,
            1e-10, 1e-9, 1e-6, 0.1, 10, 100, 1e9, 1.495978707e11, 9.4607304725808e15, 3.0856775814913673e16 };

        public static double GetConversionFactor(UnitsValue from, UnitsValue to)
        {
            return s_Meters[(int)from] / s_Meters[(int)to];
        }
    }

    public struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; private set; }

        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    public struct ObjectId
    {
        private static long s_LastSerial = 0x7FF700000000;
        internal readonly DBObject m_Object;

        internal ObjectId(DBObject obj)
        {
            m_Object = obj;
        }

        public static ObjectId Null
        {
            get { return new ObjectId(); }
        }

        public bool IsNull
        {
            get { return m_Object == null; }
        }

        public bool IsValid
        {
            get { return m_Object != null && m_Object.m_Database != null; }
        }

        public bool IsErased
        {
            get { return m_Object != null && m_Object.m_Erased; }
        }

        public bool IsEffectivelyErased
        {
            get { return IsErased || (m_Object != null && m_Object.m_Owner != null && m_Object.m_Owner.Id.IsEffectivelyErased); }
        }

        public Handle Handle
        {
            get { return new Handle(m_Object == null ? 0 : m_Object.m_Handle); }
        }

        public DBObject GetObject(OpenMode mode)
        {
            return GetObject(mode, false);
        }

        /// <summary>
        /// The mode is ignored: the same live object is returned for read or write. AutoCAD throws
        /// eNotOpenForWrite when an object opened for read is modified; here nothing does.
        /// </summary>
        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            if (m_Object == null)
            {
                throw new Runtime.Exception("eNullObjectId");
            }
            if (m_Object.m_Erased && !openErased)
            {
                throw new Runtime.Exception("eWasErased");
            }
            return m_Object;
        }

        internal static long NextSerial()
        {
            return s_LastSerial += 16;
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.m_Object == b.m_Object;
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return a.m_Object != b.m_Object;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && this == (ObjectId)obj;
        }

        public override int GetHashCode()
        {
            return m_Object == null ? 0 : m_Object.m_Serial.GetHashCode();
        }

        public override string ToString()
        {
            return "(" + (m_Object == null ? 0 : m_Object.m_Serial) + ")";
        }
    }

    public class DBObject : DisposableWrapper
    {
        internal Database m_Database;
        internal DBObject m_Owner;
        internal DBObject m_IdOf;
        internal long m_Handle;
        internal long m_Serial;
        internal bool m_Erased;

        public ObjectId Id
        {
            get { return new ObjectId(m_IdOf); }
        }

        public void Erase()
        {
            CheckDatabase();
            m_Erased = true;
        }

        /// <summary>
        /// Does nothing here, because objects are never opened read-only in this stub. In AutoCAD
        /// this upgrades an object opened for read so it can be written.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        internal Database CheckDatabase()
        {
            if (m_Database == null)
            {
                throw new Runtime.Exception("eNoDatabase");
            }
            return m_Database;
        }

        // A copy that belongs to no database (for GetTransformedCopy).
        internal DBObject Detached()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            copy.m_Database = null;
            copy.m_Owner = null;
            copy.m_IdOf = null;
            copy.m_Handle = 0;
            copy.m_Erased = false;
            return copy;
        }
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
        internal DatabaseIOEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    public class Database : DisposableWrapper
    {
        private readonly Dictionary<long, DBObject> m_Objects = new Dictionary<long, DBObject>();
        private long m_Handseed = 1;
        internal TransactionManager m_TransactionManager;
        internal ViewportTableRecord m_ActiveViewport;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            m_TransactionManager = new TransactionManager();
            Insunits = UnitsValue.Inches;
            Filename = "";
            if (!buildDefaultDrawing)
            {
                return;
            }
            BlockTable blockTable = new BlockTable();
            BlockTableId = Add(blockTable, null);
            LayerTable layerTable = new LayerTable();
            LayerTableId = Add(layerTable, null);
            ViewTableId = Add(new ViewTable(), null);
            ViewportTable viewportTable = new ViewportTable();
            Add(viewportTable, null);
            DBDictionary namedObjects = new DBDictionary();
            NamedObjectsDictionaryId = Add(namedObjects, null);
            DBDictionary materials = new DBDictionary();
            MaterialDictionaryId = namedObjects.SetAt("ACAD_MATERIAL", materials);

            blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            layerTable.Add(new LayerTableRecord { Name = "0" });
            foreach (string name in new[] { "ByBlock", "ByLayer", "Global" })
            {
                materials.SetAt(name, new Material { Name = name });
            }
            m_ActiveViewport = new ViewportTableRecord { Name = "*Active" };
            viewportTable.Add(m_ActiveViewport);
        }

        public event DatabaseIOEventHandler BeginSave;

        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId ViewTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId MaterialDictionaryId { get; private set; }
        public UnitsValue Insunits { get; set; }
        public string Filename { get; internal set; }

        public Handle Handseed
        {
            get { return new Handle(m_Handseed); }
        }

        public TransactionManager TransactionManager
        {
            get { return m_TransactionManager; }
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            DBObject obj;
            bool found = m_Objects.TryGetValue(handle.Value, out obj);
            id = found ? obj.Id : ObjectId.Null;
            return found;
        }

        // The drawing lives in memory: saving raises BeginSave, as AutoCAD does, and keeps what the handlers stored.
        public void Save()
        {
            if (BeginSave != null)
            {
                BeginSave(this, new DatabaseIOEventArgs(Filename));
            }
        }

        internal ObjectId Add(DBObject obj, DBObject owner)
        {
            if (obj.m_Database != null)
            {
                throw new Runtime.Exception("eAlreadyInDb");
            }
            obj.m_Database = this;
            obj.m_Owner = owner;
            obj.m_IdOf = obj;
            obj.m_Handle = m_Handseed++;
            obj.m_Serial = ObjectId.NextSerial();
            m_Objects.Add(obj.m_Handle, obj);
            return obj.Id;
        }
    }

    public class TransactionManager
    {
        internal TransactionManager()
        {
        }

        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    // Objects are live in memory: a transaction hands them out; it keeps no undo record.
    public class Transaction : DisposableWrapper
    {
        internal Transaction()
        {
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return id.GetObject(mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return id.GetObject(mode, openErased);
        }

        /// <summary>
        /// The add argument is ignored, and the object is already live. In AutoCAD it decides
        /// whether the transaction takes charge of the object.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            obj.CheckDatabase();
        }

        public void Commit()
        {
        }
    }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        internal static Extents3d? Of(IEnumerable<Point3d> points)
        {
            Extents3d? e = null;
            foreach (Point3d p in points)
            {
                e = e == null ? new Extents3d(p, p) : new Extents3d(
                    new Point3d(Math.Min(e.Value.MinPoint.X, p.X), Math.Min(e.Value.MinPoint.Y, p.Y), Math.Min(e.Value.MinPoint.Z, p.Z)),
                    new Point3d(Math.Max(e.Value.MaxPoint.X, p.X), Math.Max(e.Value.MaxPoint.Y, p.Y), Math.Max(e.Value.MaxPoint.Z, p.Z)));
            }
            return e;
        }
    }

    public struct DBDictionaryEntry
    {
        internal DBDictionaryEntry(ObjectId value)
        {
            Value = value;
        }

        public ObjectId Value { get; private set; }
    }

    // Entries whose object was erased are gone, as in AutoCAD.
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly SortedDictionary<string, DBObject> m_Entries = new SortedDictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public int Count
        {
            get { return m_Entries.Values.Count(o => !o.m_Erased); }
        }

        public bool Contains(string entryName)
        {
            DBObject obj;
            return m_Entries.TryGetValue(entryName, out obj) && !obj.m_Erased;
        }

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName))
            {
                throw new Runtime.Exception("eKeyNotFound");
            }
            return m_Entries[entryName].Id;
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Database db = CheckDatabase();
            DBObject old;
            if (m_Entries.TryGetValue(searchKey, out old) && old != newValue && !old.m_Erased)
            {
                old.m_Erased = true;
            }
            if (newValue.m_Database == null)
            {
                db.Add(newValue, this);
            }
            m_Entries[searchKey] = newValue;
            return newValue.Id;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            return m_Entries.Where(e => !e.Value.m_Erased).Select(e => new DBDictionaryEntry(e.Value.Id)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public struct TypedValue
    {
        /// <summary>
        /// The type code is dropped, so a value keeps no group code here. AutoCAD's TypedValue
        /// keeps it as TypeCode.
        /// </summary>
        public TypedValue(int typeCode, object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class ResultBuffer : DisposableWrapper
    {
        private readonly TypedValue[] m_Values;

        public ResultBuffer(params TypedValue[] values)
        {
            m_Values = (TypedValue[])values.Clone();
        }

        public TypedValue[] AsArray()
        {
            return (TypedValue[])m_Values.Clone();
        }
    }

    public class Xrecord : DBObject
    {
        private TypedValue[] m_Data;

        public bool XlateReferences { get; set; }

        public ResultBuffer Data
        {
            get { return m_Data == null ? null : new ResultBuffer(m_Data); }
            set { m_Data = value == null ? null : value.AsArray(); }
        }
    }

    public class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> m_Records = new List<SymbolTableRecord>();

        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord record = Find(key);
                if (record == null)
                {
                    throw new Runtime.Exception("eKeyNotFound");
                }
                return record.Id;
            }
        }

        /// <summary>
        /// Names are not checked, so a duplicate name adds a second record and lookups find the
        /// first. AutoCAD throws eDuplicateRecordName.
        /// </summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            CheckDatabase().Add(value, this);
            m_Records.Add(value);
            return value.Id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return m_Records.Where(r => !r.m_Erased).Select(r => r.Id).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private SymbolTableRecord Find(string key)
        {
            return m_Records.Find(r => !r.m_Erased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";

        private readonly List<Entity> m_Entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            Database db = CheckDatabase();
            db.Add(entity, this);
            if (entity.m_LayerId.IsNull)
            {
                entity.m_LayerId = ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead))["0"];
            }
            if (entity.m_MaterialId.IsNull)
            {
                entity.m_MaterialId = ((DBDictionary)db.MaterialDictionaryId.GetObject(OpenMode.ForRead)).GetAt("ByLayer");
            }
            m_Entities.Add(entity);
            return entity.Id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return m_Entities.Where(e => !e.m_Erased).Select(e => e.Id).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public LayerTableRecord()
        {
            Color = Color.FromRgb(255, 255, 255);
        }

        public Color Color { get; set; }
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
    }

    public class AbstractViewTableRecord : SymbolTableRecord
    {
        private DBObject m_Sun;

        public AbstractViewTableRecord()
        {
            ViewDirection = new Vector3d(0, 0, 1);
            LensLength = 50;
        }

        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; }
        public bool PerspectiveEnabled { get; set; }
        public double LensLength { get; set; }
        public double ViewTwist { get; set; }

        public ObjectId SunId
        {
            get { return m_Sun == null ? ObjectId.Null : m_Sun.Id; }
        }

        public ObjectId SetSun(DBObject sun)
        {
            if (sun.m_Database == null)
            {
                CheckDatabase().Add(sun, this);
            }
            m_Sun = sun;
            return sun.Id;
        }
    }

    public class ViewTable : SymbolTable
    {
    }

    public class ViewTableRecord : AbstractViewTableRecord
    {
        public bool IsPaperspaceView { get; set; }
    }

    public class ViewportTable : SymbolTable
    {
    }

    public class ViewportTableRecord : AbstractViewTableRecord
    {
    }

    public class Sun : DBObject
    {
        public Sun()
        {
            SunDirection = new Vector3d(0, 0, 1);
        }

        public bool IsOn { get; set; }
        public Vector3d SunDirection { get; set; }
    }

    public class Material : DBObject
    {
        public Material()
        {
            Name = "";
            Diffuse = new MaterialDiffuseComponent(new MaterialColor(Method.Inherit, 1.0, new EntityColor(128, 128, 128)), new MaterialMap());
            Specular = new MaterialSpecularComponent(new MaterialColor(Method.Inherit, 1.0, new EntityColor(255, 255, 255)), new MaterialMap(), 0.5);
            Opacity = new MaterialOpacityComponent(1.0, new MaterialMap());
            Bump = new MaterialMap();
        }

        public string Name { get; set; }
        public MaterialDiffuseComponent Diffuse { get; set; }
        public MaterialSpecularComponent Specular { get; set; }
        public MaterialOpacityComponent Opacity { get; set; }
        public MaterialMap Bump { get; set; }
        public double Translucence { get; set; }
    }
}

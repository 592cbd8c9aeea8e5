// Stand-in for AutoCAD's API (DatabaseServices): a drawing's database in memory, with only the members that the plug-in and the host program call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum FindFileHint
    {
        Default = 0
    }

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();

        public static Database WorkingDatabase { get; internal set; }

        // Looks in the drawing's folder, then in each folder of the support path (the ACAD environment variable).
        public string FindFile(string fileName, Database database, FindFileHint hint)
        {
            List<string> folders = new List<string> { Path.GetDirectoryName(database.Filename) };
            folders.AddRange((Environment.GetEnvironmentVariable("ACAD") ?? string.Empty).Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string folder in folders)
            {
                string path = Path.Combine(folder, fileName);
                if (File.Exists(path))
                    return Path.GetFullPath(path);
            }
            throw new FileNotFoundException("Fichier introuvable", fileName);
        }
    }

    public class Database
    {
        internal readonly LinetypeTable LinetypeTable = new LinetypeTable();
        internal readonly LayerTable LayerTable = new LayerTable();
        internal readonly BlockTable BlockTable = new BlockTable();

        internal Database(string filename)
        {
            this.Filename = filename;
        }

        internal string Filename { get; private set; }

        public TransactionManager TransactionManager { get; } = new TransactionManager();

        public ObjectId LinetypeTableId => this.LinetypeTable.ObjectId;

        public ObjectId LayerTableId => this.LayerTable.ObjectId;

        public ObjectId BlockTableId => this.BlockTable.ObjectId;

        // The linetypes that a .lin file defines: for each "*NAME,description" line, its name and description.
        internal static IEnumerable<string[]> ReadLinFile(string filename)
        {
            return File.ReadAllLines(filename).Where(l => l.StartsWith("*")).Select(l => l.Substring(1).Split(new char[] { ',' }, 2)).Select(p => new string[] { p[0], p.Length > 1 ? p[1] : string.Empty });
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }
    }

    public class Transaction : IDisposable
    {
        private readonly List<DBObject> m_opened = new List<DBObject>();

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return this.GetObject(id, mode, false);
        }

        /// <summary>
        /// The openErased flag is ignored in this stub, and ForRead leaves an object as it was, so
        /// an object already opened for write stays writable.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            DBObject dbObject = id.GetObject();
            if (mode == OpenMode.ForWrite)
            {
                dbObject.IsWriteEnabled = true;
                this.m_opened.Add(dbObject);
            }
            return dbObject;
        }

        /// <summary>
        /// Commit does nothing and Dispose keeps every change, unlike AutoCAD, where disposing a
        /// transaction that was not committed rolls its changes back.
        /// </summary>
        public void Commit()
        {
        }

        public void Dispose()
        {
            foreach (DBObject dbObject in this.m_opened)
                dbObject.IsWriteEnabled = false;
        }
    }

    public struct ObjectId
    {
        private readonly DBObject m_object;

        internal ObjectId(DBObject dbObject)
        {
            this.m_object = dbObject;
        }

        internal DBObject GetObject()
        {
            return this.m_object;
        }
    }

    public class DBObject
    {
        internal ObjectId ObjectId => new ObjectId(this);

        internal bool IsWriteEnabled { get; set; }

        protected void AssertWriteEnabled()
        {
            if (!this.IsWriteEnabled)
                throw new InvalidOperationException("eNotOpenForWrite");
        }
    }

    public class SymbolTableRecord : DBObject
    {
        internal SymbolTableRecord(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }
    }

    public class SymbolTable : DBObject, IEnumerable
    {
        private readonly List<SymbolTableRecord> m_records = new List<SymbolTableRecord>();

        /// <summary>
        /// A name not in the table makes First throw InvalidOperationException in this stub, unlike
        /// AutoCAD, whose indexer throws its own exception with eKeyNotFound.
        /// </summary>
        public ObjectId this[string name] => this.m_records.First(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ObjectId;

        internal bool Has(string name)
        {
            return this.m_records.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(SymbolTableRecord record)
        {
            this.m_records.Add(record);
        }

        public IEnumerator GetEnumerator()
        {
            return this.m_records.Select(r => r.ObjectId).GetEnumerator();
        }
    }

    public class LinetypeTable : SymbolTable
    {
    }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        internal string m_description;

        internal LinetypeTableRecord(string name, string description) : base(name)
        {
            this.m_description = description;
        }

        public string AsciiDescription => this.m_description;
    }

    public class LayerTable : SymbolTable
    {
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        private ObjectId m_linetypeId;

        internal LayerTableRecord(string name, ObjectId linetypeId) : base(name)
        {
            this.m_linetypeId = linetypeId;
        }

        public ObjectId LinetypeObjectId
        {
            get { return this.m_linetypeId; }
            set { this.AssertWriteEnabled(); this.m_linetypeId = value; }
        }
    }

    public class BlockTable : SymbolTable
    {
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal readonly List<Entity> Entities = new List<Entity>();

        internal BlockTableRecord(string name) : base(name)
        {
        }

        public IEnumerator GetEnumerator()
        {
            return this.Entities.Select(e => e.ObjectId).GetEnumerator();
        }
    }

    public class Entity : DBObject
    {
        private string m_linetype;
        private double m_linetypeScale = 1.0;

        internal Entity(string layer, string linetype)
        {
            this.Layer = layer;
            this.m_linetype = linetype;
        }

        internal string Layer { get; private set; }

        public string Linetype
        {
            get { return this.m_linetype; }
            set { this.AssertWriteEnabled(); this.m_linetype = value; }
        }

        public double LinetypeScale
        {
            get { return this.m_linetypeScale; }
            set { this.AssertWriteEnabled(); this.m_linetypeScale = value; }
        }
    }

    public class Line : Entity
    {
        internal Line(string layer, string linetype) : base(layer, linetype)
        {
        }
    }

    public class TypedValue
    {
        /// <summary>
        /// The type code is dropped in this stub, unlike AutoCAD's TypedValue, which keeps it in
        /// TypeCode.
        /// </summary>
        public TypedValue(int typeCode, object value = null)
        {
            this.Value = value;
        }

        internal object Value { get; private set; }
    }

    public class ResultBuffer : IDisposable
    {
        internal readonly TypedValue[] Values;

        public ResultBuffer(params TypedValue[] values)
        {
            this.Values = values;
        }

        public void Dispose()
        {
        }
    }
}

// Stand-in for AutoCAD's API (Runtime, ApplicationServices, Internal): only the members that the plug-in and the host program call.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// Only DWGPREFIX is known to GetSystemVariable in this stub, and every other name throws
    /// ArgumentException, unlike AutoCAD, which answers for every system variable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            this.GlobalName = globalName;
        }

        public string GlobalName { get; private set; }
    }

    public enum LispDataType
    {
        Text = 5005,
        T_atom = 5021
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document(Database database)
        {
            this.Database = database;
        }

        public Database Database { get; private set; }

        /// <summary>
        /// The lock returned here holds nothing and its Dispose does nothing, unlike AutoCAD, where
        /// LockDocument locks the document until the lock is disposed.
        /// </summary>
        public DocumentLock LockDocument()
        {
            return new DocumentLock();
        }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            if (!name.Equals("DWGPREFIX", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Variable système inconnue : " + name);
            return Path.GetDirectoryName(DocumentManager.MdiActiveDocument.Database.Filename) + Path.DirectorySeparatorChar;
        }

        public static void ShowAlertDialog(string message)
        {
            MessageBox.Show(message, "AutoCAD");
        }

        // Stands in for the LISP functions loaded beside the plug-in; only gc:ReplaceLineType (name, .lin file) is known.
        public static ResultBuffer Invoke(ResultBuffer args)
        {
            object[] values = args.Values.Select(v => v.Value).ToArray();
            if (!"gc:ReplaceLineType".Equals(values[0]))
                throw new InvalidOperationException("; erreur: no function definition: " + values[0]);
            string name = (string)values[1];
            string[] definition = Database.ReadLinFile((string)values[2]).FirstOrDefault(d => d[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            if (definition == null)
                throw new InvalidOperationException("; erreur: type de ligne " + name + " absent de " + values[2]);
            LinetypeTable linetypes = HostApplicationServices.WorkingDatabase.LinetypeTable;
            if (linetypes.Has(name))
                ((LinetypeTableRecord)linetypes[name].GetObject()).m_description = definition[1];
            else
                linetypes.Add(new LinetypeTableRecord(definition[0], definition[1]));
            return new ResultBuffer(new TypedValue((int)LispDataType.T_atom));
        }
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        // Stands in for AutoCAD's renderer: a horizontal line across a white bitmap of the asked size.
        public static IntPtr DrawLineTypePattern(ObjectId linetypeId, int left, int top, int right, int bottom)
        {
            using (Bitmap bitmap = new Bitmap(right - left, bottom - top))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawLine(Pens.Black, 0, bitmap.Height / 2, bitmap.Width, bitmap.Height / 2);
                }
                return bitmap.GetHbitmap();
            }
        }
    }
}

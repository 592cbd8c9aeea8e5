// Stand-in for AutoCAD, the host program: opens a drawing, loads the plug-in as NETLOAD does and calls one of its LISP functions
// as the user's (NAME) does, then prints the drawing. A drawing here is a .lin file: the linetypes that it defines, and for each
// a layer of that name drawn with it and one line on that layer drawn with it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

public static class Host
{
    private static string s_pluginFolder;

    // The loaded plug-in's own dependencies are found beside it, whatever version it asks for.
    static Host()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
        {
            string path = s_pluginFolder == null ? null : Path.Combine(s_pluginFolder, new AssemblyName(e.Name).Name + ".dll");
            return File.Exists(path) ? Assembly.LoadFrom(path) : null;
        };
    }

    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: AutoCADStub.exe DESSIN.lin PLUGIN.dll FONCTION_LISP");
            return 2;
        }
        Database database = Open(args[0]);
        Console.WriteLine("(" + args[2] + ") => " + (Call(args[1], args[2]) == null ? "nil" : "T"));
        Console.Write(Print(database));
        return 0;
    }

    public static Database Open(string drawing)
    {
        Database database = new Database(Path.GetFullPath(drawing));
        foreach (string name in new string[] { "ByBlock", "ByLayer", "Continuous" })
            database.LinetypeTable.Add(new LinetypeTableRecord(name, string.Empty));
        BlockTableRecord modelSpace = new BlockTableRecord("*Model_Space");
        database.BlockTable.Add(modelSpace);
        foreach (string[] linetype in Database.ReadLinFile(drawing))
        {
            LinetypeTableRecord record = new LinetypeTableRecord(linetype[0], linetype[1]);
            database.LinetypeTable.Add(record);
            database.LayerTable.Add(new LayerTableRecord(linetype[0], record.ObjectId));
            modelSpace.Entities.Add(new Line(linetype[0], linetype[0]));
        }
        Application.DocumentManager.MdiActiveDocument = new Document(database);
        HostApplicationServices.WorkingDatabase = database;
        return database;
    }

    // What NETLOAD then (NAME) do: the method whose [LispFunction] is NAME, on a new instance of its class, with no arguments.
    public static ResultBuffer Call(string plugin, string name)
    {
        s_pluginFolder = Path.GetDirectoryName(Path.GetFullPath(plugin));
        MethodInfo method = Assembly.LoadFrom(plugin).GetTypes().SelectMany(t => t.GetMethods())
            .First(m => m.GetCustomAttributes<LispFunctionAttribute>().Any(a => a.GlobalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
        return (ResultBuffer)method.Invoke(Activator.CreateInstance(method.DeclaringType), new object[] { null });
    }

    public static string Print(Database database)
    {
        StringBuilder text = new StringBuilder();
        foreach (LinetypeTableRecord linetype in database.LinetypeTable.Cast<ObjectId>().Select(id => id.GetObject()))
            text.AppendLine("Type de ligne " + linetype.Name + " : " + linetype.AsciiDescription);
        foreach (LayerTableRecord layer in database.LayerTable.Cast<ObjectId>().Select(id => id.GetObject()))
            text.AppendLine("Calque " + layer.Name + " : " + ((LinetypeTableRecord)layer.LinetypeObjectId.GetObject()).Name);
        foreach (BlockTableRecord block in database.BlockTable.Cast<ObjectId>().Select(id => id.GetObject()))
        {
            foreach (Entity entity in block.Entities)
                text.AppendLine(entity.GetType().Name + " sur " + entity.Layer + " : " + entity.Linetype + ", échelle " + entity.LinetypeScale.ToString(CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }
}

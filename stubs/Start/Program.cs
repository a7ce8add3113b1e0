// Stand-in for AutoCAD's part in a typed command: opens a new drawing, loads the plug-in assembly,
// runs the method whose [CommandMethod] name is given, then prints what the current space holds.
// Usage: Start.exe PLUGIN.dll COMMAND
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Start
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var db = Application.DocumentManager.Add(null).Database;
            RunCommand(Assembly.LoadFrom(args[0]), args[1]);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                Console.WriteLine($"{space.Name} holds {space.Count()} object(s)");
                foreach (var id in space)
                    Console.WriteLine("  " + tr.GetObject(id, OpenMode.ForRead).GetType().Name);
            }
        }

        /// <summary>Creates the class of the command's method and calls it, as the host does.</summary>
        public static void RunCommand(Assembly plugin, string command)
        {
            var method = plugin.GetTypes().SelectMany(t => t.GetMethods())
                .Single(m => m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName
                    .Equals(command, StringComparison.OrdinalIgnoreCase) == true);
            method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
        }
    }
}

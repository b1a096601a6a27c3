// Stand-in for BepInEx's preloader, which no registry serves. It does only the host's part for
// a preloader patcher: load each DLL under <game>/BepInEx/patchers, find the public static class
// with a TargetDLLs property and a Patch method, call its Initialize() and read TargetDLLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BELROLIA.SouthsilArmorCompatibility.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- <game folder>");
                return 2;
            }

            string patchers = Path.Combine(Path.GetFullPath(args[0]), "BepInEx", "patchers");
            foreach (string path in Directory.GetFiles(patchers, "*.dll", SearchOption.AllDirectories))
            foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
            {
                PropertyInfo targetDlls = type.GetProperty("TargetDLLs");
                // A static class is abstract and sealed.
                if (!type.IsAbstract || !type.IsSealed || targetDlls == null || type.GetMethod("Patch") == null) continue;
                try
                {
                    type.GetMethod("Initialize")?.Invoke(null, null);
                }
                catch (TargetInvocationException error)
                {
                    Console.Error.WriteLine(type.FullName + ": " + error.InnerException.Message);
                    return 1;
                }
                var targets = (IEnumerable<string>)targetDlls.GetValue(null);
                Console.WriteLine(type.FullName + " names " + targets.Count() + " assemblies to patch.");
            }
            return 0;
        }
    }
}

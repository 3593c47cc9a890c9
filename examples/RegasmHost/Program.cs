using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

// Usage: RegasmHost [/codebase] [/unregister] <assembly> (the argument naming a file)
// Loads the assembly and, for each public COM-visible class (its ComVisible, else the assembly's, else true),
// calls the [ComRegisterFunction] (with /unregister the [ComUnregisterFunction]) method of the class or its
// nearest base class, with the class as argument.
var attribute = args.Contains("/unregister") ? typeof(ComUnregisterFunctionAttribute) : typeof(ComRegisterFunctionAttribute);
foreach (var type in Assembly.LoadFrom(args.First(File.Exists)).GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract && (t.GetCustomAttribute<ComVisibleAttribute>(false) ?? t.Assembly.GetCustomAttribute<ComVisibleAttribute>())?.Value != false))
    for (var t = type; t != null; t = t.BaseType)
    {
        var method = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly).FirstOrDefault(m => m.IsDefined(attribute));
        if (method == null)
            continue;
        method.Invoke(null, new object[] { type });
        Console.WriteLine(type.FullName + ": " + method.Name + " done");
        break;
    }

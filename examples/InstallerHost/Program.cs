using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

// Usage: InstallerHost <assembly> <Install|Commit|Rollback|Uninstall> [NAME=value ...]
// Runs each [RunInstaller(true)] installer of the assembly with the context parameters msiexec
// passes to an Installer custom action (assemblypath and the NAME=value pairs).
var path = Path.GetFullPath(args[0]);
Type[] types;
// Types whose dependencies can't load (WPF under Mono) are left out; the installers load.
try { types = Assembly.LoadFrom(path).GetTypes(); }
catch (ReflectionTypeLoadException e) { types = e.Types; }
foreach (var type in types)
{
    bool isInstaller;
    try { isInstaller = type != null && typeof(Installer).IsAssignableFrom(type) && type.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true; }
    catch (TypeLoadException) { continue; }
    if (!isInstaller)
        continue;
    var installer = (Installer)Activator.CreateInstance(type);
    installer.Context = new InstallContext();
    installer.Context.Parameters["assemblypath"] = path;
    for (int i = 2; i < args.Length; i++)
    {
        var pair = args[i].Split(new[] { '=' }, 2);
        installer.Context.Parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
    }
    var state = new Hashtable();
    switch (args[1])
    {
        case "Install": installer.Install(state); break;
        case "Commit": installer.Commit(state); break;
        case "Rollback": installer.Rollback(state); break;
        case "Uninstall": installer.Uninstall(state); break;
        default: throw new ArgumentException("unknown action " + args[1]);
    }
    Console.WriteLine(type.FullName + ": " + args[1] + " done");
}

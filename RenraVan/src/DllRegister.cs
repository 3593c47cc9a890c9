/*
 * Picked up by installer tools through RunInstaller(true): after the install commits, it starts
 * regasm.exe from the folder holding this assembly with /codebase under the "runas" verb, which
 * asks for elevation. On uninstall it starts the same tool with /unregister before the base
 * uninstall runs. Both paths come from this assembly's own location, so regasm.exe must ship
 * beside it.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace RenraVan
{
    [RunInstaller(true)]
    public class DllRegister : Installer
    {
        private const int WM_USER = 0x400;

        [DllImport("user32.dll", SetLastError = true)]
        [PreserveSig]
        static extern bool PostMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        public DllRegister() : base()
        {
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            try
            {
                // Registration starts only after base.Commit returns; an exception from
                // starting the process fails the commit.
                RegisterDll();
            }
            catch (Exception ) 
            {
                throw;
            }
        }

        public string GetRegasmFolder()
        {
            var info = new FileInfo(typeof(DllRegister).Assembly.Location);
            return Path.Combine(info.Directory.FullName, "Resources");
        }
        public string GetDllPath()
        {
            return typeof(DllRegister).Assembly.Location;
        }
        public void RegisterDll()
        {
            var targetFileName = typeof(DllRegister).Assembly.Location;
            var info = new FileInfo(targetFileName);
            var regasmPath = Path.Combine(info.Directory.FullName, "regasm.exe");

            var p = new Process();
            p.StartInfo.FileName = regasmPath;
            // The "runas" verb only takes effect with UseShellExecute set to true; Start returns
            // without waiting, so the commit can finish before registration does.
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.Verb = "runas";
            // Quoting keeps a path with spaces as one argument; /codebase records the file
            // location in the registry.
            p.StartInfo.Arguments = "/codebase \"" + targetFileName + "\"";
            p.Start();
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            var targetFileName = typeof(DllRegister).Assembly.Location;
            var info = new FileInfo(targetFileName);
            // The unregister process is started but not awaited before base.Uninstall runs.
            Process.Start(Path.Combine(info.Directory.FullName, "regasm.exe"), "/unregister \"" + targetFileName + "\"");
            base.Uninstall(savedState);
        }
    }
}

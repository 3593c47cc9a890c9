/*
 * An installer class, found through RunInstaller(true), that registers this assembly for COM with
 * a regasm.exe stored beside it. Commit lets the base class finish, then starts regasm with
 * /codebase under the runas verb, which asks for elevation. Uninstall starts regasm with
 * /unregister and then runs the base uninstall. Neither process is awaited, so an installer step
 * can end before regasm does. The components container is created in the constructor and released
 * in Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;

namespace SelleTor
{
    [RunInstaller(true)]
    public class DllRegister : Installer
    {
        #region Functions

        private IContainer components;

        public DllRegister()
        {
            InitializeComponent();
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] uint Msg, IntPtr wParam, IntPtr lParam);

        private const int WM_USER = 1024;


        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            // Registration starts only after the base commit is done. If regasm cannot be started,
            // for example because the user refuses elevation, the exception fails the commit.
            base.Commit(savedState);
            RegisterDll();

        }

        public String GetRegasmFolder()
        {
            var myAssemblyLocation = new FileInfo(typeof(DllRegister).Assembly.Location);
            return Path.Combine(myAssemblyLocation.Directory.FullName,"Resources");
        }

        public string GetDllPath()
        {
            return typeof(DllRegister).Assembly.Location;
        }

        public void RegisterDll()
        {
            try
            {
                var myAssemblyLocation = typeof(DllRegister).Assembly.Location;
                var myAssemblyLocationInfo = new FileInfo(myAssemblyLocation);
                // regasm.exe is looked for in this assembly's own folder, so it must be installed
                // there.
                String regasmPath = Path.Combine(myAssemblyLocationInfo.Directory.FullName, "regasm.exe");

                // The quotes keep a path that contains spaces as one argument. /codebase records
                // the file's location in the registry, so COM can load the assembly from where it
                // was installed.
                String arguments = "/codebase \"" + myAssemblyLocation + "\"";

                using (Process p = new Process())
                {
                    p.StartInfo.FileName = regasmPath;
                    p.StartInfo.Arguments = arguments;
                    // The runas verb takes effect only when UseShellExecute is true.
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.Verb = "runas";
                    // Disposing the Process object after Start releases only its handle. regasm
                    // keeps running and is not waited for.
                    p.Start();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }


        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            var myAssemblyLocation = typeof(DllRegister).Assembly.Location;
            var myAssemblyLocationInfo = new FileInfo(myAssemblyLocation);
            String regasmPath = Path.Combine(myAssemblyLocationInfo.Directory.FullName, "regasm.exe");
            String arguments = "/unregister \"" + myAssemblyLocation + "\"";
            // The unregister run is started but not awaited before base.Uninstall runs.
            Process.Start(regasmPath, arguments);
            base.Uninstall(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit Dispose, not from a finalizer, and
            // then the base installer releases its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
    }
}

// Stand-in for the Windows Script Host COM interop (IWshRuntimeLibrary), which cannot be referenced off Windows
// (on Windows the project takes the real one by a COM reference and leaves this file out):
// the members App.CreateShortcut and AppInstaller call. Save() writes the .lnk path as a text file holding
// "TargetPath=", "Arguments=" and "Description=" lines.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string Description { get; set; }
        void Save();
    }

    public interface IWshCollection
    {
        object Item(ref object index);
    }

    public interface IWshShell3
    {
        IWshCollection SpecialFolders { get; }
        object CreateShortcut(string pathLink);
    }

    public class WshShellClass : IWshShell3, IWshCollection
    {
        public IWshCollection SpecialFolders => this;

        // Only "AllUsersDesktop" is asked for; null where the system has none.
        public object Item(ref object index)
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            return path.Length > 0 ? path : null;
        }

        public object CreateShortcut(string pathLink) => new Shortcut(pathLink);

        class Shortcut : IWshShortcut
        {
            readonly string path;
            public Shortcut(string path) { this.path = path; }
            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
            public void Save() => File.WriteAllText(path, $"TargetPath={TargetPath}\nArguments={Arguments}\nDescription={Description}\n");
        }
    }

    public class WshShell : WshShellClass
    {
    }
}

/*
 * Custom installer actions run by the .msi package. Install creates a "Lorvevo Transfer" shortcut
 * in the Startup folder with the argument "STARTUP", and a desktop shortcut when DESKTOP_SHORTCUT
 * is non-empty. The desktop shortcut goes on the all-users desktop when ALLUSERS is non-empty and
 * on the current user's desktop otherwise. Uninstall ends running processes of that name and
 * removes the shortcuts. It then reads the sync folders from the local SQLite database, strips
 * hidden ".lorvevo" folders from them and deletes the local app-data folders. Rollback removes
 * only the shortcuts. Errors are shown in message boxes or swallowed, never rethrown, so they do
 * not stop the install or uninstall itself.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Lorvevo.Models.Database;
using SQLite;

namespace Lorvevo.Windows
{
    /// <summary>
    /// Implements a desktop shorcut .msi Installer class for a .NET application
    /// (C# version).
    /// 
    /// The installer also implements the rollback and unnstall procedures. When
    /// an unnstall is performed (for example, through the Control Panel) all the
    /// created shortcuts are deleted.
    /// 
    /// NOTE: both the command line properties 'DESKTOP_SHORTCUT' and 'ALLUSERS' 
    /// must be set to run the install custom actions.
    /// 
    /// 
    /// 
    /// An example of the command line syntax to install the application while
    /// creating a desktop shortcut:
    /// 
    /// msiexec /i <package.msi> /qn DESKTOP_SHORTCUT=1
    /// 
    /// </summary>
    // NOTE: You'll need to set the 'RunInstaller' attribute to true for all the
    // Installer inherited classes that need to be available for .msi deployment.
    [System.ComponentModel.RunInstaller(true)]
    public class AppInstaller : Installer
    {
        /// <summary>
        /// Key looked up in Context.Parameters; it must be present, and a non-empty value asks for
        /// a desktop shortcut.
        /// </summary>
        const string DESKTOP_SHORTCUT_PARAM = "DESKTOP_SHORTCUT";
        const string LAUNCH_APP = "LAUNCH_APP";
        /// <summary>
        /// Key that must also be present; a non-empty value chooses the all-users desktop.
        /// </summary>
        const string ALLUSERS_PARAM = "ALLUSERS";

        /// <summary>
        /// Caches filled on first read by ShortcutTarget and ShortcutDescription.
        /// </summary>
        private String _location = null;
        private String _description = null;
        private static int unicodeSize = IntPtr.Size * 2;

        [DllImport("kernel32.dll", SetLastError = true, ThrowOnUnmappableChar = true, BestFitMapping = false, CharSet = CharSet.Auto)]
        internal static extern IntPtr LoadLibrary(string lpLibFileName);

        [DllImport("user32.dll", SetLastError = true, ThrowOnUnmappableChar = true, BestFitMapping = false, CharSet = CharSet.Auto)]
        internal static extern int LoadString(IntPtr hInstance, uint wID, StringBuilder lpBuffer, int nBufferMax);

        /// <summary>
        /// Points the shortcuts at the file location of the assembly that contains this class.
        /// </summary>
        private String ShortcutTarget
        {
            get
            {
                if (this._location == null)
                    this._location = Assembly.GetExecutingAssembly().Location;

                return this._location;
            }
        }

        private String ShortcutName
        {
            get
            {
                return "Lorvevo Transfer";
            }
        }

        /// <summary>
        /// Without an AssemblyDescriptionAttribute, attributes[0] throws and the empty catch leaves
        /// the value null, so a missing or blank description becomes "Launch Lorvevo Transfer".
        /// </summary>
        private string ShortcutDescription
        {
            get
            {
                if (this._description == null)
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();

                    try
                    {
                        // Get the assembly description, if any
                        Object[] attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                        this._description = ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
                    }
                    catch
                    {
                    }

                    if (this._description == null || this._description.Trim() == String.Empty)
                        this._description = "Launch " + this.ShortcutName; // set to a default description
                }

                return this._description;
            }
        }

        public override void Install(IDictionary savedState)
        {
            base.Install(savedState);
            try
            {
                // Only the presence of each key is checked here; whether its value is empty is
                // decided below.
                if (!Context.Parameters.ContainsKey(AppInstaller.DESKTOP_SHORTCUT_PARAM))
                    throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", AppInstaller.DESKTOP_SHORTCUT_PARAM, this.GetType()));

                if (!Context.Parameters.ContainsKey(AppInstaller.ALLUSERS_PARAM))
                    throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", AppInstaller.ALLUSERS_PARAM, this.GetType()));

                // Any non-empty value, for example "1", counts as all users; an empty string means
                // the current user only.
                bool asAdmin = Context.Parameters[AppInstaller.ALLUSERS_PARAM] != string.Empty;

                if (Context.Parameters[AppInstaller.DESKTOP_SHORTCUT_PARAM] != string.Empty)
                {// Desktop shortcut
                    string desktopPath = null;

                    if (asAdmin)
                    {// All users desktop
                        try
                        {
                            // Asks Windows Script Host for the all-users desktop; any failure is
                            // swallowed and leaves desktopPath null, so the current-user fallback
                            // below applies.
                            var shell = new IWshRuntimeLibrary.WshShellClass();
                            object allUsers = "AllUsersDesktop";
                            desktopPath = ((IWshRuntimeLibrary.IWshShell3)shell).SpecialFolders.Item(ref allUsers).ToString();
                        }
                        catch { }
                    }

                    if (desktopPath == null)
                        desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); // Current user desktop (fallback)

                    CreateShortcut(desktopPath, this.ShortcutName,
                            this.ShortcutTarget, this.ShortcutDescription, null);
                }

                // Start up folders
                string startUpPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                // The Startup shortcut is always created, whatever DESKTOP_SHORTCUT says, and
                // always in the current user's Startup folder, launching the target with the
                // argument "STARTUP".
                CreateShortcut(startUpPath, this.ShortcutName,
                        this.ShortcutTarget, this.ShortcutDescription, "STARTUP");
            }
            catch (Exception ex)
            {
                // Shows the error, including a missing parameter, and does not rethrow, so the
                // installation continues.
                System.Windows.Forms.MessageBox.Show("Error: " + ex.ToString());
            }
        }


        // Overrides the Commit procedure.
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        // Overrides the Unnstall procedure to clean-up created shortcuts.
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // always delete the shortcuts, whatever is the type of setup
                Process[] processes = Process.GetProcessesByName("Lorvevo Transfer");
                foreach (Process p in processes)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }
                this.DeleteShortcuts();
                this.DeleteLorvevoFolders().Wait();
                this.DeleteLorvevoAppData();
            }
            catch (Exception)
            {
            }

            // Runs even when the cleanup threw, because the empty catch above swallows every
            // exception.
            base.Uninstall(savedState);
        }

        /// <summary>
        /// Opens the app database, creating the file if it is absent, and makes sure the SyncFolder
        /// table exists so the query finds a table even in a new file. Each LocalId is then treated
        /// as a local directory path, and paths that no longer exist are skipped.
        /// </summary>
        private async System.Threading.Tasks.Task DeleteLorvevoFolders()
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            localAppDataPath = Path.Combine(localAppDataPath, ".lorvevo", "lorvevo_transfer", "LorvevoSQLite.db3");

            var dbConnection = new SQLiteAsyncConnection(localAppDataPath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true);
            try {
                await dbConnection.CreateTablesAsync(CreateFlags.None, typeof(SyncFolder));

                var syncFolders = await dbConnection.Table<SyncFolder>().ToListAsync();
                if (syncFolders != null && syncFolders.Count > 0) {
                    foreach (var syncFolder in syncFolders) {
                        var directoryInfo = new DirectoryInfo(syncFolder.LocalId);
                        if (directoryInfo.Exists) {
                            DeleteAllLorvevoSubFolders(directoryInfo);
                        }
                    }
                }
            } finally {
                if (dbConnection != null) {
                    await dbConnection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Recursive: a subfolder named exactly ".lorvevo" (case-sensitive) that is also hidden is
        /// deleted with all its contents and not searched further; every other subfolder is
        /// searched. For example, root\A\.lorvevo is deleted if hidden, while a visible
        /// root\B\.lorvevo is searched like any other folder.
        /// </summary>
        private void DeleteAllLorvevoSubFolders(DirectoryInfo di)
        {
            foreach (DirectoryInfo subDir in di.GetDirectories()) {
                if (subDir.Name.Equals(".lorvevo") && subDir.Attributes.HasFlag(FileAttributes.Hidden)) {
                    subDir.Delete(true);
                } else {
                    DeleteAllLorvevoSubFolders(subDir);
                }
            }
        }

        /// <summary>
        /// Recursively deletes both ".lorvevo" and "lorvevo" under LocalApplicationData; the
        /// Exists checks make a missing folder a no-op.
        /// </summary>
        private void DeleteLorvevoAppData()
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var directoryInfo = new DirectoryInfo(Path.Combine(localAppDataPath, ".lorvevo"));

            if (directoryInfo.Exists) {
                directoryInfo.Delete(true);
            }

            directoryInfo = new DirectoryInfo(Path.Combine(localAppDataPath, "lorvevo"));

            if (directoryInfo.Exists) {
                directoryInfo.Delete(true);
            }
        }

        // Overrides the Rollback procedure to clean-up eventually created shortcuts.
        public override void Rollback(IDictionary savedState)
        {
            // Only shortcuts are undone; no data folders are touched on rollback.
            base.Rollback(savedState);

            this.DeleteShortcuts();
        }

        /// <summary>
        /// The shortcut file is folder\name.lnk; a null args leaves it without arguments, and a
        /// failure only shows an information box, so the caller goes on.
        /// </summary>
        private void CreateShortcut(string folder, string name, string target, string description, string args = null)
        {
            string shortcutPath = Path.Combine(folder, name + ".lnk");

            // The following code creates a shortcut with Windows Script Host
            // wrapper ([WshShell])
            try
            {
                var shell = new IWshRuntimeLibrary.WshShellClass();
                var shortcut = (IWshRuntimeLibrary.IWshShortcut)((IWshRuntimeLibrary.IWshShell3)shell).CreateShortcut(shortcutPath);

                shortcut.TargetPath = target;
                shortcut.Description = description;
                shortcut.Arguments = args;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("The shortcut \"{0}\" could not be created.\n\n{1}", shortcutPath, ex.ToString()),
                    "Create Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Tries the all-users desktop, the current-user desktop and the Startup folder, each in
        /// its own try, so a failure in one still lets the others be cleaned.
        /// </summary>
        private void DeleteShortcuts()
        {
            try
            {
                var shell = new IWshRuntimeLibrary.WshShellClass();
                object allUsers = "AllUsersDesktop";
                string desktopPath = ((IWshRuntimeLibrary.IWshShell3)shell).SpecialFolders.Item(ref allUsers).ToString();
                this.DeleteShortcut(desktopPath, this.ShortcutName);
            }
            catch
            {
            }

            // try to remove from the current user desktop, always
            try
            {
                this.DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), this.ShortcutName);
            }
            catch
            {
            }

            // Also tries from Start Up folders
            try
            {
                this.DeleteShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Startup), this.ShortcutName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the .lnk file is absent; a delete error is reported in a message box
        /// and not rethrown.
        /// </summary>
        private void DeleteShortcut(string folder, string name)
        {
            string filename = Path.Combine(folder, name + ".lnk");

            FileInfo fi = new FileInfo(filename);

            if (fi.Exists)
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(string.Format("The shortcut \"{0}\" could not be deleted.\n\n{1}", filename, ex.ToString()),
                        "Delete Shortcut", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
        }
    }
}

using Lorvevo.Database;
using SelleTor.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Lorvevo.Models.Database;
using SQLite;
using Microsoft.Win32;

namespace SelleTor
{
    /// <summary>
    /// This handler takes care of displaying the icon overlay if the file is in a lorvevo folder and prepared to be joomed
    /// </summary>
    [ComVisible(true)]
    public class LorvevoNoSync : LorvevoIconOverlayHandler
    {
        /// <summary>
        /// Defines the status of the file that will be considered using this handler
        /// </summary>
        protected override Lorvevo.Models.Database.FileToSyncStatus TargetStatus => Lorvevo.Models.Database.FileToSyncStatus.PreparedToBeJoomed;

        /// <summary>
        /// The icon overlay that will be displayed using this handler
        /// </summary>
        protected override Icon IconOverlay => Resources.FileNoSync;
    }

    /// <summary>
    /// This handler takes care of displaying the icon overlay if the file is in a lorvevo folder and successfully joomed 
    /// </summary>
    [ComVisible(true)]
    public class LorvevoOK : LorvevoIconOverlayHandler
    {
        /// <summary>
        /// Defines the status of the file that will be considered using this handler
        /// </summary>
        protected override Lorvevo.Models.Database.FileToSyncStatus TargetStatus => Lorvevo.Models.Database.FileToSyncStatus.SuccessfullyJoomed;

        /// <summary>
        /// The icon overlay that will be displayed using this handler
        /// </summary>
        protected override Icon IconOverlay => Resources.FileOK;
    }

    /// <summary>
    /// This handler takes care of displaying the icon overlay if the file is in a lorvevo folder and was failed to be joomed
    /// </summary>
    [ComVisible(true)]
    public class LorvevoKO : LorvevoIconOverlayHandler
    {
        /// <summary>
        /// Defines the status of the file that will be considered using this handler
        /// </summary>
        protected override Lorvevo.Models.Database.FileToSyncStatus TargetStatus => Lorvevo.Models.Database.FileToSyncStatus.FailedToBeJoomed;

        /// <summary>
        /// The icon overlay that will be displayed using this handler
        /// </summary>
        protected override Icon IconOverlay => Resources.FileKO;
    }

    /// <summary>
    /// This handler takes care of displaying the icon overlay if the file is in a lorvevo folder and is currently in a sellalor process (uploading)
    /// </summary>
    [ComVisible(true)]
    public class LorvevoTransferring : LorvevoIconOverlayHandler
    {
        /// <summary>
        /// Defines the status of the file that will be considered using this handler
        /// </summary>
        protected override Lorvevo.Models.Database.FileToSyncStatus TargetStatus => Lorvevo.Models.Database.FileToSyncStatus.CurrentlyJoomeing;

        /// <summary>
        /// The icon overlay that will be displayed using this handler
        /// </summary>
        protected override Icon IconOverlay => Resources.FileInProgress;
    }


    /// <summary>
    /// Base abstract class to create shell icon overlays.
    /// </summary>
    /// <remarks>
    /// To create an icon overlay, create a COM-visible class
    /// that inherits from <see cref="LorvevoIconOverlayHandler"/>
    /// and defines the overlay specifics.
    /// </remarks>
    [GuidAttribute("B8FA9E43-38E6-4654-8A13-FF905AD22CE5")]
    public abstract class LorvevoIconOverlayHandler : IShellIconOverlayIdentifier
    {
        /// <summary>
        /// Lock used to access the local DB in a thread safe way
        /// </summary>
        public static SemaphoreSlim lockerDB = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Flags used when opening the local DB
        /// </summary>
        protected const SQLiteOpenFlags Flags = SQLiteOpenFlags.ReadWrite |
                SQLiteOpenFlags.Create |
                SQLiteOpenFlags.SharedCache;

        /// <summary>
        /// The icon overlay that will be displayed using this handler
        /// </summary>
        protected abstract Icon IconOverlay { get; }

        /// <summary>
        /// The status of the file that will be considered using this handler
        /// </summary>
        protected abstract Lorvevo.Models.Database.FileToSyncStatus TargetStatus { get; }

        public static readonly List<string> ImageExtensions = new List<string>()
        {
            ".jpg",
            ".jpeg",
            ".png",
            ".gif",
            ".tiff",
            ".tif",
            ".pdf",
            ".psd", //adobe photoshop
            ".eps", //adobe postscript
            ".ai",  //adobe illustrator
            ".avi", //movie formats
            ".mpg",
            ".mpeg",
            ".m4v",
            ".wmv",
            ".mov",
            ".mp4",
            ".raw", //raw formats
            ".tif",
            ".raf",
            ".crw",
            ".cr2",
            ".k25",
            ".kdc",
            ".dcs",
            ".dcr",
            ".drf",
            ".mrw",
            ".nef",
            ".orf",
            ".dng",
            ".ptx",
            ".pef",
            ".arw",
            ".srf",
            ".sr2",
            ".x3f",
            ".erf",
            ".mes",
            ".mos",
            ".cap",
            ".iiq",
            ".r3d",
            ".fff",
            ".pxn",
            ".bay",
            ".rwl",
            ".rw2",
            ".3gp",
            ".mts",
            ".m2ts",
            ".flv",
            ".3fr",
            ".heic",
            ".cr3"
        };

        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.IsMemberOf(string,int)"/>
        /// </summary>
        /// <param name="path">Specifies the file or folder to check.</param>
        /// <param name="attributes">Specifies the attributes of the file or folder.  This attribute is not used.</param>
        /// <returns>S_OK if it belongs to this handler,
        /// S_FALSE if it doesn't, or an error code if it could not be determined.</returns>
        public int IsMemberOf(string path, uint attributes)
        {
            SQLiteAsyncConnection connection = null;
            SyncDatabase db = null;

            try
            {
                lockerDB.Wait();

                String dbPath = null;
                Boolean pathIsFolder = false;

                // check that the file is on disk and on a drive that could be synced (not remote or removable)
                DirectoryInfo dir = new DirectoryInfo(path);

                if (!dir.Exists)
                {
                    var dirpath = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dirpath))
                    {
                        dir = new DirectoryInfo(dirpath);
                    }
                }
                else
                {
                    pathIsFolder = true;
                }

                if (dir != null && dir.Exists)
                {
                    dbPath = GetSyncDatabasePath(dir);

                    if(!string.IsNullOrEmpty(dbPath))
                    {
                        // get the sync status of the file
                        connection = GetLorvevoDatabaseConnection();

                        if (!pathIsFolder)
                        {
                            LogMessage(dir.FullName, "File: " + path);

                            // check that it's an image
                            if(!ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                            {
                                LogMessage(dir.FullName, "0- File is not image!");
                                return -1;
                            }

                            //check that it's not hidden
                            FileInfo file = new FileInfo(path);
                            if(file.Attributes.HasFlag(FileAttributes.Hidden))
                            {
                                LogMessage(dir.FullName, "0- File is hidden!");
                                return -1;
                            }

                            // get the path without the filename
                            var user = GetLoggedUser(connection);

                            if (string.IsNullOrEmpty(user))
                            {
                                return -1;
                            }

                            var filePath = path.Split('\\').ToList();
                            var filename = filePath.Last();
                            var folderPath = String.Join("\\", filePath.Take((filePath.Count - 1)));

                            LogMessage(dir.FullName, "1- Folder Path: " + folderPath);
                            LogMessage(dir.FullName, "2- File name: " + filename);
                            LogMessage(dir.FullName, "3- DBPATH: " + dbPath);

                            // check for the icons status
                            db = new SyncDatabase(dbPath);
                            var fts = db.GetFileToSyncFromPath(folderPath, filename, user).Result;

                            if (fts == null)
                            {
                                LogMessage(dir.FullName, "FTS is NULL");
                            }
                            else
                            {
                                LogMessage(dir.FullName, "FTS status is: " + fts.Status);
                            }

                            if (fts != null && TargetStatus.HasFlag((Lorvevo.Models.Database.FileToSyncStatus)fts.Status))
                            {
                                return 0;
                            }
                        }
                        else // it's a folder
                        {
                            LogMessage(dir.FullName, "Folder: " + path);

                            // check that it's not hidden
                            DirectoryInfo folder = new DirectoryInfo(path);
                            if (folder.Attributes.HasFlag(FileAttributes.Hidden))
                            {
                                LogMessage(dir.FullName, "Folder is hidden!");
                                return -1;
                            }

                            var user = GetLoggedUser(connection);

                            if (string.IsNullOrEmpty(user))
                            {
                                return -1;
                            }

                            var filePath = path.Split('\\').ToList();

                            var folderName = filePath.Last();

                            // check for the icons status
                            db = new SyncDatabase(dbPath);
                            var fts = db.GetFolderToSyncFromPath(path, folderName, user).Result;

                            if (fts == null)
                            {
                                LogMessage(dir.FullName, "FTS is NULL");
                            }
                            else
                            {
                                LogMessage(dir.FullName, "FTS status is: " + fts.Status);
                            }

                            // check if icons should be displayed in that folder
                            if (fts != null && fts.Level == 0 && this.TargetStatus == Lorvevo.Models.Database.FileToSyncStatus.PreparedToBeJoomed)
                            {
                                var syncFolder = connection
                                    .Table<SyncFolder>()
                                    .FirstOrDefaultAsync(x => x.User.Equals(user) && x.LocalId.Equals(path))
                                    .Result;

                                if (syncFolder != null && syncFolder.SyncOn == false)
                                {
                                    return 0;
                                }
                            }

                            // check icon displaying depending on status
                            if (fts != null && this.TargetStatus.HasFlag((Lorvevo.Models.Database.FileToSyncStatus)fts.Status))
                            {
                                return 0;
                            }
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                LogMessage(path, "Exception: " + ex.ToString());
            }
            finally
            {
                connection?.CloseAsync().Wait();
                db?.CloseSync();
				lockerDB.Release();
            }

            return -1;
        }

        private SQLiteAsyncConnection GetLorvevoDatabaseConnection()
        {
            // Connect to the database
            var databaseFolder = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".lorvevo", "lorvevo_transfer");

            DirectoryInfo di = new DirectoryInfo(databaseFolder);
            if (!di.Exists)
            {
                di.Create();
            }

            return new SQLiteAsyncConnection(Path.Combine(databaseFolder, "LorvevoSQLite.db3"), Flags, true);
        }

        private string GetLoggedUser(SQLiteAsyncConnection connection)
        {
            try
            {
                // get the currently logged user
                var loggedUser = connection.Table<CurrentUser>().FirstOrDefaultAsync(x => x.Id == 1).Result;

                // if it is empty or null, we dont have permission to show the icon
                if (!string.IsNullOrEmpty(loggedUser?.UserEmail))
                {
                    var userPreferences = connection.Table<UserPreferences>().Where(u => u.UserEmail.Equals(loggedUser.UserEmail)).FirstOrDefaultAsync().Result;

                    if (userPreferences == null || !userPreferences.ShowIconStatus)
                    {
                        return "";
                    }
                }

                return loggedUser?.UserEmail ?? "";

            }
            catch (Exception)
            {
                return null;
            }
        }

        private void LogMessage(String path, String message)
        {
        }

        private string GetSyncDatabasePath(DirectoryInfo dir)
        {
            DirectoryInfo[] directories = dir.GetDirectories();

            if (directories != null && directories.Length > 0)
            {
                foreach(var directory in directories)
                {
                    if(directory.Name.Equals(".lorvevo"))
                    {
                        string dbpath = Path.Combine(directory.FullName, "lorvevo_transfer", "syncDB.db3");
                        if(File.Exists(dbpath))
                        {
                            return dbpath;
                        }
                    }
                }
            }

            if(dir.Parent != null )
            {
                return GetSyncDatabasePath(dir.Parent);
            }

            return null;
        }

        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.GetOverlayInfo(IntPtr,int,out int,out int)"/>
        /// </summary>
        /// <param name="iconFileBuffer">Address of a buffer supplied by Explorer; fill it in with the path of the file that contains the overlay icon.</param>
        /// <param name="iconFileBufferSize">The size of the buffer (allocated by Explorer).  Be careful not to write more than these number of characters into the buffer.</param>
        /// <param name="iconIndex">Set to the index of the overlay icon within the file.</param>
        /// <param name="flags">See <see cref="Shell32.ISIOI_ICONFLAGS"/>.</param>
        /// <returns>S_OK on success, another HRESULT code on failure.</returns>
        public int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags)
        {
            string iconPath = Path.Combine(Path.GetTempPath(), GetType().Name + ".ico");
            if(File.Exists(iconPath))
            {
                File.Delete(iconPath);
            }

            using (var fs = new FileStream(iconPath, FileMode.Create))
            {
                IconOverlay.Save(fs);
                fs.Flush(true);
            }

            var fname = Encoding.Unicode.GetBytes(iconPath);

            if (fname.Length + 2 < iconFileBufferSize) // +2 for unicode null (2 bytes of 0).
            {

                for (int i = 0; i < fname.Length; i++)
                    Marshal.WriteByte(iconFileBuffer, i, fname[i]);

                // Append the unicode null.
                Marshal.WriteByte(iconFileBuffer, fname.Length, 0);
                Marshal.WriteByte(iconFileBuffer, fname.Length + 1, 0);

            }

            iconIndex = 0;

            flags = 1u; // ISIOI_ICONFILE

            return 0; // Return S_OK.
        }


        /// <summary>
        /// Implements <see cref="Shell32.IShellIconOverlayIdentifier.GetPriority(out int)"/>
        /// </summary>
        /// <param name="priority">Priority of this handler; specifies this handler priority when there are multiple
        /// handlers registered for the same icon overlay.  The lower this number, the higher other handlers
        /// will prioritize.</param>
        /// <returns>S_OK to indicate priority is set, S_FALSE to set priority
        /// to the value the system specifies, or an error code on failure.</returns>
        public int GetPriority(out int priority)
        {
            priority = 0;
            return 0; // Return S_OK.
        }

        /// <summary>
        /// This function takes care of adding registry entries to make the shell aware of this extension.
        /// It is called during registration.
        /// </summary>
        /// <param name="t">The type being registered.</param>
        [ComRegisterFunction]
        public static void Register(Type t)
        {
            RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(
                // The '     ' (5 spaces) make this overlay be on top of other overlays.
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\     " + t.Name);

            registryKey.SetValue(string.Empty, t.GUID.ToString("B").ToUpper());
            registryKey.Close();

            // Notify shell of new overlay (SHCNE_ASSOCCHANGED).
            ShellInterop.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// This function releases resources upon unregistration.
        /// </summary>
        /// <param name="t">The type being registered.</param>
        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\     " + t.Name);

            // Notify shell of removed overlay (SHCNE_ASSOCCHANGED).
            ShellInterop.SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }
    }
}

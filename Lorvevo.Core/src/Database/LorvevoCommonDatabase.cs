using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lorvevo.Models.Database;
using SQLite;

namespace Lorvevo.Database
{
    /// <summary>
    /// Owns the one process-wide connection on DatabasePath, opened on first use, and the sync
    /// folder and preference rows that every app reads.
    /// </summary>
    public class LorvevoCommonDatabase
    {
        static readonly object gate = new object();
        static SQLiteAsyncConnection database;

        public static bool initialized;

        public static string DatabasePath { get; set; }

        public static SQLiteAsyncConnection Database
        {
            get
            {
                lock (gate)
                {
                    return database ?? (database = new SQLiteAsyncConnection(DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache, true));
                }
            }
        }

        static EventHandler initializedHandlers;

        /// <summary>
        /// Raised once the tables are ready; a handler added after that runs at once, so no
        /// caller waits for a signal that has already gone.
        /// </summary>
        public event EventHandler Initialized
        {
            add
            {
                bool ready;
                lock (gate)
                {
                    ready = initialized;
                    if (!ready)
                    {
                        initializedHandlers += value;
                    }
                }
                if (ready)
                {
                    value?.Invoke(this, EventArgs.Empty);
                }
            }
            remove
            {
                lock (gate)
                {
                    initializedHandlers -= value;
                }
            }
        }

        public bool IsFirstTime { get; }

        public LorvevoCommonDatabase(bool isFirstLaunchEver)
        {
            IsFirstTime = isFirstLaunchEver;
        }

        protected void SetInitialized()
        {
            EventHandler handlers;
            lock (gate)
            {
                initialized = true;
                handlers = initializedHandlers;
                initializedHandlers = null;
            }
            handlers?.Invoke(this, EventArgs.Empty);
        }

        public Task<List<SyncFolder>> GetSyncFolders(string user)
        {
            return Database.Table<SyncFolder>().Where(x => x.User == user).ToListAsync();
        }

        // A new folder (Id 0) is inserted and gets its Id, a known one is updated
        public Task SaveSyncFolder(SyncFolder syncFolder)
        {
            return syncFolder.Id == 0 ? Database.InsertAsync(syncFolder) : Database.UpdateAsync(syncFolder);
        }

        public Task DeleteSyncFolder(SyncFolder syncFolder)
        {
            return Database.DeleteAsync(syncFolder);
        }

        public Task SaveUserPreferences(UserPreferences prefs)
        {
            return Database.InsertOrReplaceAsync(prefs);
        }
    }
}

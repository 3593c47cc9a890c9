/*
 * Settings of one user, one row per e-mail.
 */
using System;
using SQLite;

namespace Lorvevo.Models.Database
{
    public class UserPreferences
    {
        public UserPreferences()
        {
        }

        /// <summary>
        /// Defaults for a new user; on a desktop the app starts with the session and shows the
        /// icon overlays.
        /// </summary>
        public UserPreferences(string userEmail, string separatorPath, bool desktop)
        {
            UserEmail = userEmail;
            DefaultDestination = separatorPath;
            LaunchStartup = desktop;
            ShowIconStatus = desktop;
        }

        [PrimaryKey]
        public string UserEmail { get; set; }
        public bool SyncModeOn { get; set; }
        public string DefaultDestination { get; set; }
        public string DefaultDownload { get; set; }
        public bool LaunchStartup { get; set; }
        public bool ShowIconStatus { get; set; }
        public bool RemovedLorvevoFolder { get; set; }
        public bool AvoidRepeatedFiles { get; set; }
        public DateTime LastDeletedFilesCheckDate { get; set; }

        public void SetSyncModeOn(bool on)
        {
            SyncModeOn = on;
        }
    }
}

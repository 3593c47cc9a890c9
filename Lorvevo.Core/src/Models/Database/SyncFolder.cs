/*
 * One watched local folder of a user. LocalId is the local absolute path and Destination the
 * remote folder path, its segments joined by "<-|#|->".
 */
using System.ComponentModel;
using SQLite;

namespace Lorvevo.Models.Database
{
    public class SyncFolder : INotifyPropertyChanged
    {
        private string _statusImageSource;

        public event PropertyChangedEventHandler PropertyChanged;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string LocalId { get; set; }
        public string Name { get; set; }
        public string Destination { get; set; }
        public int AlbumType { get; set; }
        public int Count { get; set; }
        public bool SyncOn { get; set; }
        public bool NewlyAdded { get; set; }
        public string User { get; set; }
        public bool SourceNotFound { get; set; }
        public bool WasOnBeforeMissing { get; set; }
        public bool ChangedDestination { get; set; }

        [Ignore]
        public string StatusImageSource
        {
            get => _statusImageSource;
            set { _statusImageSource = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusImageSource))); }
        }
    }
}

/*
 * One cell of the album picker: a folder, an album or an "add" button, with what the picker
 * shows of it.
 */
using System;
using System.ComponentModel;
using Lorvevo.Models.Rest;
namespace Lorvevo.Models
{
    public class AlbumColumn : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label { get; set; }

        public string Id { get; set; }

        public AccessRules AccessRules { get; set; }

        public string SortingKey { get; set; }

        public string SortingType { get; set; }

        public DateTime Date { get; set; }

        public string CoverUri { get; set; }

        public string SoundId { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
        }

        public bool IsFolder { get; set; }

        public bool IsAddButton { get; set; }

        public bool Shared { get; set; }

        /// <summary>
        /// Windows form: the three flags are selected, folder and add button.
        /// </summary>
        public AlbumColumn(string label, string id, string sortingKey, string sortingType, DateTime date, string coverUri, bool isSelected, bool isFolder, bool isAddButton, bool shared = false)
            : this(label, id, null, sortingKey, sortingType, date, coverUri, null, isSelected, isAddButton, shared)
        {
            IsFolder = isFolder;
        }

        /// <summary>
        /// Mac form: albums only, so there is no folder flag.
        /// </summary>
        public AlbumColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime date, string coverUri, string soundId, bool isSelected, bool isAddButton, bool shared)
        {
            Label = label;
            Id = id;
            AccessRules = accessRules;
            SortingKey = sortingKey;
            SortingType = sortingType;
            Date = date;
            CoverUri = coverUri;
            SoundId = soundId;
            IsSelected = isSelected;
            IsAddButton = isAddButton;
            Shared = shared;
        }
    }
}

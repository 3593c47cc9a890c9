/*
 * One queued upload or download. Status is a FileToTransferStatus. For a download FileName is
 * the full local path, for an upload the bare name inside LocalFolderPath. The [Ignore]d members
 * are list state of the transfer windows.
 */
using System;
using System.ComponentModel;
using SQLite;

namespace Lorvevo.Models.Database
{
    /// <summary>
    /// A stored row that also serves as a list item: changes to Status, BytesLoaded and
    /// ExpandedError notify the transfer windows bound to it.
    /// </summary>
    public class FileToTransfer : INotifyPropertyChanged
    {
        /// <summary>
        /// Int forms of the enum values, for direct comparison with the int Status column.
        /// </summary>
        public const int Waiting = (int)FileToTransferStatus.Waiting, Error = (int)FileToTransferStatus.Error, Finished = (int)FileToTransferStatus.Done;

        public event PropertyChangedEventHandler PropertyChanged;

        private int _status;
        private int _bytesLoaded;
        private bool _expandedError;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int TransferTaskId { get; set; }
        public int FileToSyncId { get; set; }
        public int FolderToSyncId { get; set; }
        public string User { get; set; }
        public string FileName { get; set; }
        public string LocalFolderPath { get; set; }
        public string RemoteFolderPath { get; set; }
        public string RemoteAlbumName { get; set; }
        public string RemoteFolderId { get; set; }
        public string RemoteAlbumId { get; set; }
        public string RemoteFileId { get; set; }
        public string Checksum { get; set; }
        public string DatabasePath { get; set; }
        public string DownloadUrl { get; set; }
        public string DownloadThumbUrl { get; set; }
        public string SpecificSessionID { get; set; }
        public string Endpoint { get; set; }
        public string UploadId { get; set; }
        public string MultipartUploadInfos { get; set; }
        public string ErrorMessage { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedDate { get; set; }

        /// <summary>
        /// Also raises SizeAndProgress, because that text changes when a file enters or leaves
        /// InProgress.
        /// </summary>
        public int Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(SizeAndProgress)); }
        }

        public int BytesLoaded
        {
            get => _bytesLoaded;
            // Also raises SizeAndProgress so the shown progress follows each update.
            set { _bytesLoaded = value; OnPropertyChanged(nameof(BytesLoaded)); OnPropertyChanged(nameof(SizeAndProgress)); }
        }

        /// <summary>
        /// A null part counts as empty. Path.Combine returns FileName alone when it is rooted, as a
        /// download's full path is.
        /// </summary>
        [Ignore]
        public string FullPath => System.IO.Path.Combine(LocalFolderPath ?? string.Empty, FileName ?? string.Empty);

        /// <summary>
        /// "1.2 MB / 3.4 MB" while the file is in progress, else its size.
        /// </summary>
        [Ignore]
        public string SizeAndProgress => Status == (int)FileToTransferStatus.InProgress ? $"{FormatSize(BytesLoaded)} / {FormatSize(FileSize)}" : FormatSize(FileSize);

        /// <summary>
        /// The [Ignore]d members are not columns and start at their defaults after each read.
        /// </summary>
        [Ignore]
        public string HeaderText { get; set; }
        [Ignore]
        public bool Expanded { get; set; }
        [Ignore]
        public object HeaderBackColor { get; set; }
        [Ignore]
        public bool ExpandedError
        {
            get => _expandedError;
            set { _expandedError = value; OnPropertyChanged(nameof(ExpandedError)); }
        }

        /// <summary>
        /// Public so code outside the class can also tell the windows of a change.
        /// </summary>
        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Example: 1,500 bytes is 1.46 KB, rounded up to "2 KB"; 0 gives "0 KB"; 3,500,000 bytes
        /// is 3.34 MB, shown as "3.3 MB" with the current culture's decimal separator.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024 * 1024)
            {
                return $"{Math.Ceiling(bytes / 1024.0)} KB";
            }
            return $"{bytes / (1024.0 * 1024.0):0.#} MB";
        }
    }
}

/*
 * One transfer task with its file counts, as the SQL of GetTransferGroups reads it (not a
 * table). The transfer windows bind the computed members and are told of changes through
 * OnPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace Lorvevo.Models.Database
{
    public class TransferGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int TaskId { get; set; }
        public bool AnalysisFinished { get; set; }
        public string TaskName { get; set; }
        public int Status { get; set; }
        public int TransferType { get; set; }
        public bool Auto { get; set; }
        public string FolderName { get; set; }
        public int TotalFiles { get; set; }
        public int FilesDone { get; set; }
        public double? CurrentTransferFileProgress { get; set; }

        public bool IsAnalysing => !AnalysisFinished;

        /// <summary>
        /// Number of the file being transferred, counted from 1.
        /// </summary>
        public int CurrentFileTransferring => Math.Min(FilesDone + 1, TotalFiles);

        /// <summary>
        /// 0 to 100: the files done plus the part of the current one.
        /// </summary>
        public int Progress => TotalFiles <= 0 ? 0 : (int)Math.Min(100, (FilesDone + (CurrentTransferFileProgress ?? 0)) * 100 / TotalFiles);

        public string Percentage => $"{Progress}%";

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

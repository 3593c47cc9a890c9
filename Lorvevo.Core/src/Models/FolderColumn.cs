/*
 * The Mac album picker's folder cell and the row of up to three of them.
 */
using System;
using System.Collections.Generic;
using Lorvevo.Models.Rest;
namespace Lorvevo.Models
{
    public class FolderColumn
    {
        public string Label { get; set; }

        public string Id { get; set; }

        public AccessRules AccessRules { get; set; }

        public string SortingKey { get; set; }

        public string SortingType { get; set; }

        public DateTime Date { get; set; }

        public string CoverUri { get; set; }

        public bool IsSelected { get; set; }

        public bool IsAddButton { get; set; }

        public FolderColumn(string label, string id, AccessRules accessRules, string sortingKey, string sortingType, DateTime date, string coverUri, bool isSelected, bool isAddButton = false)
        {
            Label = label;
            Id = id;
            AccessRules = accessRules;
            SortingKey = sortingKey;
            SortingType = sortingType;
            Date = date;
            CoverUri = coverUri;
            IsSelected = isSelected;
            IsAddButton = isAddButton;
        }
    }

    public class FolderRow
    {
        public List<FolderColumn> Columns { get; } = new List<FolderColumn>();

        public FolderColumn First => Columns.Count > 0 ? Columns[0] : null;
        public FolderColumn Second => Columns.Count > 1 ? Columns[1] : null;
        public FolderColumn Third => Columns.Count > 2 ? Columns[2] : null;
        public FolderColumn Fourth => Columns.Count > 3 ? Columns[3] : null;
    }
}

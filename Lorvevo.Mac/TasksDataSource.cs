/*
 * Supplies TaskRow items to a collection view, one row per TransferGroup. Each row it creates is
 * kept in createdTasks, so its events can be forwarded upward and later detached. SoftRefresh uses
 * the same list to push replaced group objects into existing rows by task id without rebuilding
 * them. SetData must run before the view asks for items, since GetItem indexes the list directly.
 */
using AppKit;
using Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac
{
    public class TasksDataSource : NSCollectionViewDataSource
    {
        private List<TransferGroup> _transferGroups;

        /// <summary>
        /// Every row GetItem has handed out; cleared only by UnHookEvents.
        /// </summary>
        private List<TaskRow> createdTasks = new List<TaskRow>();

        private UserPreferences _userPrefs;

        private bool _expanded;

        public event EventHandler<TransferGroup> ExpandedFolder;
        public event EventHandler<TransferGroup> ClosedFolder;

        public TasksDataSource(UserPreferences userPrefs)
        {
            _userPrefs = userPrefs;
        }

        public void UnHookEvents()
        {
            foreach (var item in createdTasks)
            {
                item.UnHookEvents();
                item.ClosedFolder -= View_ClosedFolder;
                item.ExpandedFolder -= View_ExpandedFolder;
            }
            createdTasks.Clear();
        }

        /// <summary>
        /// True only when exactly one group remains and it completed successfully.
        /// </summary>
        public bool ShowingLastCompletedTask()
        {
            return _transferGroups != null && _transferGroups.Count == 1 && _transferGroups[0].Status == (int)TransferTaskStatus.CompletedSuccess;
        }

        /// <summary>
        /// Only stores the list and flag. Rows already built see the change only through
        /// SoftRefresh; new rows see it through GetItem.
        /// </summary>
        public void SetData(List<TransferGroup> transferGroups, bool expanded)
        {
            _transferGroups = transferGroups;
            _expanded = expanded;
        }

        public List<TransferGroup> GetTasks()
        {
            return _transferGroups;
        }

        /// <summary>
        /// Matches each row to the new list by task id. Rows with no id, or with no match in the
        /// new list, keep their old group.
        /// </summary>
        public void SoftRefresh()
        {
            foreach (var item in createdTasks)
            {
                var taskId = item.GetTaskId();
                if (taskId > 0) {
                    var task = _transferGroups.FirstOrDefault(x => x.TaskId == taskId);
                    if (task != null) {
                        item.SoftRefresh(task, _expanded);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new row on every call. last marks the final index so that row omits its
        /// separator; for example, with 3 groups, item 2 is last.
        /// </summary>
        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            bool last = indexPath.Item == _transferGroups.Count - 1;
            var item = new TaskRow(_transferGroups[(int)indexPath.Item], _expanded, collectionView.Frame.Width, _userPrefs, last);

            item.ClosedFolder += View_ClosedFolder;
            item.ExpandedFolder += View_ExpandedFolder;
            createdTasks.Add(item);

            return item;
        }
        
        private void View_ExpandedFolder(object sender, TransferGroup e) {
            ExpandedFolder?.Invoke(sender, e);
        }

         private void View_ClosedFolder(object sender, TransferGroup e) {
            ClosedFolder?.Invoke(sender, e);
        }
        
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            return _transferGroups?.Count ?? 0;
        }
    }
}

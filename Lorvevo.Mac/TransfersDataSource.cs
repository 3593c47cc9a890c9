/*
 * Feeds a collection view of files to transfer, split into a waiting section and an error section,
 * each with a header. A section exists only when its list is non-empty, so section 0 is the
 * waiting list if it has files and the error list otherwise. The SHOW_WAITING_FILES and
 * SHOW_ERROR_FILES settings collapse a section to zero items while keeping its header. Header
 * toggles flip these settings and raise CollapsedExpandedHeader. Row and header events are
 * re-raised as this class's own events, and rows built by GetItem are kept so UnHookEvents can
 * detach them.
 */
using AppKit;
using Foundation;
using System;
using System.Collections.Generic;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac
{
    public class TransfersDataSource : NSCollectionViewDataSource
    {
        private string _headerCellId;

        public List<FileToTransfer> WaitingList { get; private set; }

        public List<FileToTransfer> ErrorList { get; private set; }

        private List<TransferRow> createdItems = new List<TransferRow>();

        private UserPreferences _userPrefs;

        /// <summary>
        /// Items from an earlier pass, supplied through CacheItems. GetItem copies the thumbnail
        /// from the cached row with the same file id, so a rebuilt row starts with the earlier
        /// thumbnail.
        /// </summary>
        private NSCollectionViewItem[] _itemsCache;

        public event EventHandler CollapsedExpandedHeader;
        public event EventHandler<FileToTransfer> ReloadedFile;
        public event EventHandler<FileToTransfer> ClosedFile;
        public event EventHandler<FileToTransfer> ErrorInfoTapped;
        public event EventHandler ReloadedErrorSection;
        public event EventHandler<int> ClosedSection;

        public TransfersDataSource(string headerCellId, UserPreferences userPrefs)
        {
            _headerCellId = headerCellId;
            _userPrefs = userPrefs;
        }

        public void UnHookEvents()
        {
            foreach (var item in createdItems)
            {
                item.UnHookEvents();
                item.Reloaded -= View_Reloaded;
                item.Closed -= View_Closed;
                item.ErrorInfoTapped -= View_ErrorInfoTapped;
            }
            createdItems.Clear();
        }

        public void CacheItems(NSCollectionViewItem[] itemsToCache)
        {
            _itemsCache = itemsToCache;
        }

        public void SetData(List<FileToTransfer> waitingList, List<FileToTransfer> errorList)
        {            
            WaitingList = waitingList;
            ErrorList = errorList;
        }

        /// <summary>
        /// Example: 3 waiting and 0 error files give 1 section; 0 and 2 give 1; 3 and 2 give 2;
        /// both empty give none.
        /// </summary>
        public override nint GetNumberOfSections(NSCollectionView collectionView)
        {
            nint numOfSections = (WaitingList?.Count ?? 0) > 0 ? 1 : 0;
            if ((ErrorList?.Count ?? 0) > 0)
            {
                numOfSections++;
            }
            return numOfSections;
        }

        /// <summary>
        /// Uses the same section mapping as GetItem: section 0 means the waiting list only when it
        /// has files, otherwise the error list.
        /// </summary>
        public FileToTransfer GetFtt(NSIndexPath indexPath)
        {
            return indexPath.Section == 0 && WaitingList.Count > 0 ? WaitingList[(int)indexPath.Item] : ErrorList[(int)indexPath.Item];
        }

        public override NSCollectionViewItem GetItem(NSCollectionView collectionView, NSIndexPath indexPath)
        {
            var ftt = indexPath.Section == 0 && WaitingList.Count > 0 ? WaitingList[(int)indexPath.Item] : ErrorList[(int)indexPath.Item];

            var item = new TransferRow(ftt, collectionView.Frame.Width);

            item.Reloaded += View_Reloaded;
            item.Closed += View_Closed;
            item.ErrorInfoTapped += View_ErrorInfoTapped;

            // Each cached item is treated as a TransferRow, and the first one with a matching file
            // id donates its thumbnail.
            if (_itemsCache != null && _itemsCache.Length > 0) {
                foreach (var cache in _itemsCache) {
                    var tr = (cache as TransferRow);
                    if (tr.FileToTransfer.Id == ftt.Id) {
                        item.SetImageFromCache(tr.Thumbnail);
                        break;
                    }
                }
            }

            createdItems.Add(item);

            return item;
        }

        /// <summary>
        /// Clears ExpandedError on every other error file before forwarding, so the tapped file is
        /// the only one that can remain expanded.
        /// </summary>
        void View_ErrorInfoTapped(object sender, FileToTransfer ftt)
        {
            foreach (var f in ErrorList)
            {
                if (f != ftt)
                {
                    f.ExpandedError = false;
                }
            }
            ErrorInfoTapped?.Invoke(sender, ftt);
        }

        void View_Closed(object sender, FileToTransfer ftt)
        {
            ClosedFile?.Invoke(sender, ftt);
        }

        void View_Reloaded(object sender, FileToTransfer ftt)
        {
            ReloadedFile?.Invoke(sender, ftt);
        }

        /// <summary>
        /// Header views come from MakeSupplementaryView and can be handed back already used. Every
        /// handler this class might have attached is therefore removed first; otherwise a reused
        /// header could fire both the waiting and error handlers, or fire one twice.
        /// </summary>
        public override NSView GetView(NSCollectionView collectionView, NSString kind, NSIndexPath indexPath)
        {
            var header = (TransfersHeaderView)collectionView.MakeSupplementaryView(kind, _headerCellId, indexPath);

            header.Collapsed -= WaitingHeader_CollapsedExpanded;
            header.Expanded -= WaitingHeader_CollapsedExpanded;
            header.Collapsed -= ErrorHeader_CollapsedExpanded;
            header.Expanded -= ErrorHeader_CollapsedExpanded;
            header.Closed -= WaitingHeader_Closed;
            header.Closed -= ErrorHeader_Closed;
            header.Reloaded -= ErrorHeader_Reloaded;

            // Waiting header: OK colour, a count of waiting files, and no reload button.
            if (indexPath.Section == 0 && (WaitingList?.Count ?? 0) > 0)
            {
                header.SetBackgroundColor(LorvevoColors.OkColor);
                header.SetText(string.Format("{0} [{1}]", Lorvevo.Desktop.Resources.DesktopStrings.transfer_window_files_in_progress, WaitingList?.Count ?? 0));
                header.SetCollapsed(!AppDelegate.AppSettings.Get<bool>("SHOW_WAITING_FILES", true));

                header.ShowReload(false);
                header.Collapsed += WaitingHeader_CollapsedExpanded;
                header.Expanded += WaitingHeader_CollapsedExpanded;
                header.Closed += WaitingHeader_Closed;
            }
            else
            {                                                    
                // Error header: error colour, a count of error files, and a reload button wired to
                // ReloadedErrorSection.
                header.SetBackgroundColor(LorvevoColors.ErrorColor);
                header.SetText(string.Format("{0} [{1}]", Lorvevo.Desktop.Resources.DesktopStrings.transfer_window_files_in_error, ErrorList?.Count ?? 0));
                header.SetCollapsed(!AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true));
                
                header.ShowReload(true);
                header.Collapsed += ErrorHeader_CollapsedExpanded;
                header.Expanded += ErrorHeader_CollapsedExpanded;
                header.Closed += ErrorHeader_Closed;
                header.Reloaded += ErrorHeader_Reloaded;
            }
            return header;
        }

        void ErrorHeader_Reloaded(object sender, EventArgs e)
        {
            ReloadedErrorSection?.Invoke(sender, null);
        }

        /// <summary>
        /// ClosedSection carries FileToTransfer.Error or FileToTransfer.Waiting, telling the
        /// subscriber which section's close was pressed.
        /// </summary>
        void ErrorHeader_Closed(object sender, EventArgs e)
        {
            ClosedSection?.Invoke(sender, FileToTransfer.Error);
        }

        void WaitingHeader_Closed(object sender, EventArgs e)
        {
            ClosedSection?.Invoke(sender, FileToTransfer.Waiting);
        }

        /// <summary>
        /// Flips the stored setting. The default of true means a section that was never toggled
        /// starts expanded, so the first toggle collapses it.
        /// </summary>
        void WaitingHeader_CollapsedExpanded(object sender, EventArgs e)
        {
            var exp = AppDelegate.AppSettings.Get<bool>("SHOW_WAITING_FILES", true);
            AppDelegate.AppSettings.Set<bool>("SHOW_WAITING_FILES", !exp);
            CollapsedExpandedHeader?.Invoke(this, null);
        }

        void ErrorHeader_CollapsedExpanded(object sender, EventArgs e)
        {
            var exp = AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true);
            AppDelegate.AppSettings.Set<bool>("SHOW_ERROR_FILES", !exp);
            CollapsedExpandedHeader?.Invoke(this, null);
        }

        /// <summary>
        /// Section 0 counts whichever list it maps to. For example, with no waiting files and
        /// SHOW_ERROR_FILES false, section 0 shows a header but no items. Section 1 exists only
        /// when both lists have files, so it is always the error list.
        /// </summary>
        public override nint GetNumberofItems(NSCollectionView collectionView, nint section)
        {
            if (section == 0)
            {
                if ((WaitingList?.Count ?? 0) == 0)
                    return AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true) ? ErrorList?.Count ?? 0 : 0;
                else
                    return AppDelegate.AppSettings.Get<bool>("SHOW_WAITING_FILES", true) ? WaitingList?.Count ?? 0 : 0;
            }
            else
            {
                return AppDelegate.AppSettings.Get<bool>("SHOW_ERROR_FILES", true) ? ErrorList?.Count ?? 0 : 0;
            }
        }
    }
}

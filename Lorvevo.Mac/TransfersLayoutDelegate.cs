using System;
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Models.Database;

namespace Lorvevo.Mac
{
    //custom delegate class for our CollectionView in the transfers' window
    public class TransfersLayoutDelegate : NSCollectionViewDelegateFlowLayout
    {
        /// <summary>
        /// Both lists must be set through SetData before the layout asks for sizes, or they are
        /// null.
        /// </summary>
        public List<FileToTransfer> WaitingList { get; private set; }
        public List<FileToTransfer> ErrorList { get; private set; }

        //height of the headers, static for all rows
        public override CGSize ReferenceSizeForHeader(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
        {
            return new CGSize(collectionView.Bounds.Width, 43);
        }

        //size of any rows
        public override CGSize SizeForItem(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, NSIndexPath indexPath)
        {
            // Section 0 is the waiting list only when it has items; otherwise every section reads
            // the error list, which must match how the data source numbers sections.
            FileToTransfer ftt = indexPath.Section == 0 && WaitingList.Count > 0 ? WaitingList[(int)indexPath.Item] : ErrorList[(int)indexPath.Item];
            if (ftt.ExpandedError)
            {
                // 159 = 56 + 103, the height TransferRow uses when the error is expanded.
                return new CGSize(collectionView.Bounds.Width, 159);
            }
            return new CGSize(collectionView.Bounds.Width, 56);
        }

        //removes any spacing between the rows, either width or height
        public override nfloat MinimumInteritemSpacingForSection(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
        {
            return 0;
        }

        public override nfloat MinimumLineSpacing(NSCollectionView collectionView, NSCollectionViewLayout collectionViewLayout, nint section)
        {
            return 0;
        }

        //set the data for the two sections, called on refresh in the controller
        public void SetData(List<FileToTransfer> waitingList, List<FileToTransfer> errorList)
        {
            this.WaitingList = waitingList;
            this.ErrorList = errorList;
        }
    }
}

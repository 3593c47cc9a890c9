/*
 * An empty collection view delegate that adds nothing to its base class.
 */
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac
{
    public class FoldersDelegate : NSCollectionViewDelegate
    {
        public FoldersDelegate()
        {
        }
    }
}

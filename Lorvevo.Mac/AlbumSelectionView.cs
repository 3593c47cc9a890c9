/*
 * Gives the view a white, layer-backed background whether it is created natively by handle or
 * unarchived through initWithCoder.
 */
using System;
using Foundation;
using AppKit;

namespace Lorvevo.Mac
{
	[Register("AlbumSelectionView")]
	public class AlbumSelectionView : NSView
	{
		public AlbumSelectionView(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export("initWithCoder:")]
		public AlbumSelectionView(NSCoder coder) : base(coder)
		{
			Initialize();
		}

		private void Initialize()
		{
			WantsLayer = true;
			Layer.BackgroundColor = NSColor.White.CGColor;
		}
	}
}

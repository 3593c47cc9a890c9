/*
 * Builds a collection-view section header with a read-only, borderless bold label and a one-point
 * gray line. Its caption is set later through SetText.
 */
using System;
using AppKit;
using CoreGraphics;

namespace Lorvevo.Mac
{
	public class AlbumFoldersHeaderView : NSView, INSCollectionViewElement
	{
		private NSTextField _lblText;

		public AlbumFoldersHeaderView() : base()
		{
			Init();
		}

		public AlbumFoldersHeaderView(CGRect frame) : base(frame)
		{
			Init();
		}

		public AlbumFoldersHeaderView(IntPtr handle) : base(handle)
		{
			Init();
		}

		private void Init()
		{
			_lblText = new NSTextField();
			_lblText.DrawsBackground = false;
			_lblText.Editable = false;
			_lblText.Selectable = false;
			_lblText.Bezeled = false;
			_lblText.Font = NSFont.FromFontName("BeVietnam-ExtraBold", 15);
			_lblText.TextColor = NSColor.Black;

			// Both widths are read from Frame when the view is constructed and are not updated if
			// the frame changes later.
			_lblText.Frame = new CGRect(0, 15, Frame.Width, 30);

			AddSubview(_lblText);

			NSTextField line = new NSTextField();
			line.DrawsBackground = true;
			line.StringValue = string.Empty;
			line.Editable = false;
			line.Selectable = false;
			line.Bezeled = false;
			line.BackgroundColor = LorvevoColors.GrayLineColor;

			// The line shares the label's y origin of 15, so in AppKit's default bottom-up
			// coordinates it runs along the label's lower edge.
			line.Frame = new CGRect(0, 15, Frame.Width, 1);
			AddSubview(line);
		}

		public void SetText(string text)
		{
			_lblText.StringValue = text;
		}
	}
}

/*
 * An NSButton showing a named image over a hidden highlight that appears while the pointer is
 * inside it. Init clears the native title and border, builds a highlight field whose corner radius
 * is half the bounds height (a pill or circle shape), insets an image view by an optional padding
 * and adds an enter/exit tracking area. SetImage and SetHighlightColor change the content after
 * construction.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews
{
    [Register("ImageButton")]
    public class ImageButton : NSButton
    {
        private NSTextField _lblHighlight;
        private NSImageView _imgView;

        public ImageButton()
        {
            Init();
        }

        public ImageButton(IntPtr handle) : base(handle)
        {
            Init();
        }

		[Export("initWithFrame:")]
		public ImageButton(CGRect frameRect) : base(frameRect)
		{
			Init();
		}

		/// <summary>
		/// Only this constructor passes a padding; the others use 0, so the image fills the whole
		/// button.
		/// </summary>
		public ImageButton(CGRect frameRect, int padding) : base(frameRect)
		{
			Init(padding);
		}

		private void Init(int padding = 0)
        {
			Title = string.Empty;
			Bordered = false;

			_lblHighlight = new NSTextField(this.Bounds);
			_lblHighlight.Editable = false;
			_lblHighlight.Selectable = false;
			_lblHighlight.Bordered = false;
			_lblHighlight.Bezeled = false;
			_lblHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
			_lblHighlight.WantsLayer = true;
			// Half the height rounds the short sides fully: a 30-point-tall button gets a radius
			// of 15.
			_lblHighlight.Layer.CornerRadius = this.Bounds.Height / 2;
			_lblHighlight.Hidden = true;
			this.AddSubview(_lblHighlight);

			// Padding insets all four sides: a 40x40 button with padding 8 gets a 24x24 image view
			// at (8, 8).
			_imgView = new NSImageView(new CGRect(padding, padding, this.Frame.Width - (padding * 2), this.Frame.Height - (padding * 2)));
			this.AddSubview(_imgView);

			var area = new NSTrackingArea(this.Bounds,
				NSTrackingAreaOptions.ActiveAlways | NSTrackingAreaOptions.MouseEnteredAndExited,
				this, null);
			this.AddTrackingArea(area);
		}

		public void SetHighlightColor(NSColor color)
        {
			if(_lblHighlight != null)
            {
				_lblHighlight.BackgroundColor = color;
            }
        }

        public void SetImage(string imageName)
        {
            // Looks the image up by name in the app's resources; the view keeps whatever Image
            // that lookup returns.
            _imgView.Image = NSImage.ImageNamed(imageName);
        }

        public override void MouseEntered(NSEvent theEvent)
        {
			base.MouseEntered(theEvent);

			_lblHighlight.Hidden = false;
		}

		public override void MouseExited(NSEvent theEvent)
		{
			base.MouseExited(theEvent);

			_lblHighlight.Hidden = true;
		}
	}
}

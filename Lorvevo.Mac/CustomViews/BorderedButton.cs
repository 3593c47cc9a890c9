/*
 * A rounded, outlined NSButton that draws its own caption and hover highlight instead of the
 * native title and bezel. Every constructor runs Init, which clears Title, turns off the native
 * border, stacks a hidden highlight field under a centred text field, adds a mouse enter/exit
 * tracking area and gives the button's own layer a 4-point rounded border. The mouse handlers show
 * and hide the highlight, and the Enabled setter recolours the border and caption together.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Lorvevo.Mac.CustomViews
{
	[Register("BorderedButton")]
	public class BorderedButton : NSButton
	{
		private NSTextField _lblHighlight;
		private NSTextField _lblText;

		public BorderedButton()
        {
			Init();
        }

		public BorderedButton(IntPtr handle) : base(handle)
        {
			Init();
        }

		[Export("initWithFrame:")]
		public BorderedButton(CGRect frameRect) : base(frameRect)
		{
			Init();
		}

		private void Init()
        {
			Title = string.Empty;
			Bordered = false;

			// Added before the caption so it draws beneath it; sized to Bounds once here, so it
			// does not follow later resizes.
			_lblHighlight = new NSTextField(this.Bounds);
			_lblHighlight.Editable = false;
			_lblHighlight.Selectable = false;
			_lblHighlight.Bordered = false;
            _lblHighlight.Bezeled = false;
			_lblHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
			_lblHighlight.WantsLayer = true;
			_lblHighlight.Layer.CornerRadius = 4;
			_lblHighlight.Hidden = true;
			this.AddSubview(_lblHighlight);

			// Geometry is read from Frame once, shifted by one point on y; CenterText reapplies
			// the same rectangle after the button is resized.
			_lblText = new NSTextField(new CGRect(0, 1, this.Frame.Width, this.Frame.Height));
            _lblText.Font = NSFont.FromFontName("BeVietnam-Regular", 11f);
			_lblText.TextColor = LorvevoColors.OkColor;
			_lblText.Editable = false;
			_lblText.Selectable = false;
			_lblText.Bordered = false;
			_lblText.Bezeled = false;
			_lblText.DrawsBackground = false;
			_lblText.Alignment = NSTextAlignment.Center;
			this.AddSubview(_lblText);

			// The tracking rectangle is also fixed at the construction-time bounds; ActiveAlways
			// delivers enter/exit events even when the app is not frontmost.
			var area = new NSTrackingArea(this.Bounds,
	                                     NSTrackingAreaOptions.ActiveAlways |
	                                     NSTrackingAreaOptions.MouseEnteredAndExited,
	                                     this, null);
			this.AddTrackingArea(area);

			this.WantsLayer = true;
			this.Layer.CornerRadius = 4;
			this.Layer.BorderColor = LorvevoColors.OkColor.CGColor;
			this.Layer.BorderWidth = 1f;
		}

		public CGSize FittingLabelSize => _lblText.FittingSize;

		public void CenterText()
        {
			// Same rectangle as in Init but from the current Frame, so callers that change the
			// size afterwards can realign the caption.
			_lblText.Frame = new CGRect(0, 1, this.Frame.Width, this.Frame.Height);
		}

		public void SetText(string text)
        {
			_lblText.StringValue = text;
		}

		public override bool Enabled
        {
			get => base.Enabled; 
			set
            {
				base.Enabled = value;

				// Border and caption always switch as a pair, so enabling or disabling never
				// leaves them in different colours.
				this.Layer.BorderColor = value ? LorvevoColors.OkColor.CGColor : LorvevoColors.DeactivatedTextColor.CGColor;
				_lblText.TextColor = value ? LorvevoColors.OkColor : LorvevoColors.DeactivatedTextColor;
            }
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

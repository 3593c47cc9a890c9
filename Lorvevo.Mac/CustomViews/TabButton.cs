/*
 * A tab header button whose Selected state drives an underline, a bold or regular caption and the
 * caption's vertical position, with a rounded hover highlight behind the text. Init creates the
 * three fields, but the underline and highlight get no frame there; Layout sizes both from the
 * caption's fitting width on every layout pass. Selected reads _lblText and _lblUnderline, so it
 * can only be set after a constructor has run Init.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;
using Lorvevo.Desktop.Resources;

namespace Lorvevo.Mac.CustomViews
{
	[Register("TabButton")]
	public class TabButton : NSButton
	{
		private bool _selected;

		private NSTextField _lblBackgroundHighlight;
        private NSTextField _lblUnderline;
        private NSTextField _lblText;

		public bool Selected
		{
			get { return _selected; }
			set
			{
				_selected = value;

				_lblUnderline.Hidden = !_selected;

				// Font and colour change together with the underline, so a selected tab is bold in
				// the accent colour and an unselected one is regular and dark.
				_lblText.Font = _selected ? NSFont.FromFontName("BeVietnam-Bold", 15f) : NSFont.FromFontName("BeVietnam-Regular", 15f);
                _lblText.TextColor = _selected ? LorvevoColors.OkColor : LorvevoColors.DarkTextColor;

				Utils.SetLineSpacing(_lblText, 2f, 17f, NSTextAlignment.Center);
                // A caption at least as wide as the field, which word-wraps, is placed at y = 7; a
                // narrower one at y = 17. The test runs after the font change because bold text
                // measures wider.
                _lblText.Frame = new CGRect(0, _lblText.FittingSize.Width >= _lblText.Frame.Width ? 7 : 17, _lblText.Frame.Width, _lblText.Frame.Height);
			}
		}

		public TabButton() 
		{
			Init();
		}

		public TabButton(IntPtr handle) : base (handle) 
		{
			Init();
		}

		[Export ("initWithFrame:")]
		public TabButton(CGRect frameRect) : base(frameRect)
		{
			Init();
		}
        
		private void Init()
		{
			Title = string.Empty;

			// Created with no frame; Layout gives it its size and position.
			_lblUnderline = new NSTextField();
            _lblUnderline.DrawsBackground = true;
			_lblUnderline.BackgroundColor = LorvevoColors.OkColor;
			_lblUnderline.Editable = false;
			_lblUnderline.Selectable = false;
            _lblUnderline.Bezeled = false;

            _lblBackgroundHighlight = new NSTextField();
            _lblBackgroundHighlight.DrawsBackground = true;
			_lblBackgroundHighlight.BackgroundColor = LorvevoColors.HighlightButtonColor;
			_lblBackgroundHighlight.Editable = false;
			_lblBackgroundHighlight.Selectable = false;
            _lblBackgroundHighlight.Bezeled = false;
			_lblBackgroundHighlight.WantsLayer = true;
			// A radius of 15 against the fixed 49-point height set in Layout gives rounded ends.
			_lblBackgroundHighlight.Layer.CornerRadius = 15;
			_lblBackgroundHighlight.Hidden = true;
			this.AddSubview(_lblBackgroundHighlight);

			// Added after the highlight so it draws above it; the caption is added last and sits
			// on top of both.
			this.AddSubview(_lblUnderline);

			_lblText = new NSTextField(new CGRect(0, 0, this.Frame.Width, this.Frame.Height));
			_lblText.Editable = false;
			_lblText.Selectable = false;
			_lblText.Bordered = false;
			_lblText.Bezeled = false;
            _lblText.DrawsBackground = false;
			_lblText.Alignment = NSTextAlignment.Center;
			_lblText.LineBreakMode = NSLineBreakMode.ByWordWrapping;
			this.AddSubview(_lblText);

			var area = new NSTrackingArea(this.Bounds,
	                                     NSTrackingAreaOptions.ActiveAlways |
	                                     NSTrackingAreaOptions.MouseEnteredAndExited ,
	                                     this, null);
			this.AddTrackingArea(area);
		}

		public void SetTitle(string value) 
		{
			_lblText.StringValue = value;
		}

		public override void MouseEntered(NSEvent theEvent)
		{
			base.MouseEntered(theEvent);

			_lblBackgroundHighlight.Hidden = false;
		}

		public override void MouseExited(NSEvent theEvent)
		{
			base.MouseExited(theEvent);

			_lblBackgroundHighlight.Hidden = true;
		}

		public override void Layout()
		{
			base.Layout();

			// The underline is 85% of the caption's fitting width, centred, 3 points tall at the
			// top edge of the non-flipped view. Example: a 200-wide tab with a 100-wide caption
			// gives width 85 at x = (200 - 85) / 2 = 57.5.
			_lblUnderline.Frame = new CGRect((this.Frame.Width - _lblText.FittingSize.Width * 0.85f) / 2, this.Frame.Height - 3, _lblText.FittingSize.Width * 0.85f, 3);
			// The highlight is the caption width plus 15, capped at the tab width, with x clamped
			// at 0 and a fixed height of 49 centred vertically. Example: a 120-wide tab with a
			// 110-wide caption gives width min(125, 120) = 120 and x = max(-2.5, 0) = 0.
			_lblBackgroundHighlight.Frame = new CGRect(Math.Max((this.Frame.Width - _lblText.FittingSize.Width - 15) / 2, 0), (this.Frame.Height - 49) / 2, Math.Min(_lblText.FittingSize.Width + 15, this.Frame.Width), 49);
		}
	}
}

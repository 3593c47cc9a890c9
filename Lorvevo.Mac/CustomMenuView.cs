/*
 * Draws a rounded highlight behind a menu row while the pointer is over it, and runs a callback
 * when a click is released. A tracking area set up in the constructor drives the enter and exit
 * handlers, which only toggle the hidden highlight field; mouse-up calls the delegate passed at
 * construction.
 */
using CoreGraphics;
using AppKit;
using System.Timers;

namespace Lorvevo.Mac
{
	public class CustomMenuView : NSView
    {
		public delegate void ContextMenuActionDelegate();

		NSTextField _lblHighlight;
		ContextMenuActionDelegate _clickDelegate;


		public CustomMenuView(CGRect frame, ContextMenuActionDelegate del) : base(frame)
		{
			_clickDelegate = del;
			// The tracking area covers the bounds as they are at construction time, so a later
			// resize leaves the hover region unchanged.
			var area = new NSTrackingArea(this.Bounds, NSTrackingAreaOptions.MouseEnteredAndExited
										| NSTrackingAreaOptions.ActiveAlways, this, null);
			this.AddTrackingArea(area);
			_lblHighlight = new NSTextField(new CGRect(8, 0, Bounds.Width -16, Bounds.Height));
			_lblHighlight.Editable = false;
			_lblHighlight.Selectable = false;
			_lblHighlight.Bordered = false;
			_lblHighlight.Bezeled = false;
            _lblHighlight.WantsLayer = true;
            _lblHighlight.Layer.CornerRadius = 5f;
            _lblHighlight.BackgroundColor = LorvevoColors.DarkerHighlightButtonColor;
			_lblHighlight.Hidden = true;
			AddSubview(_lblHighlight);
		}

		public override bool AcceptsFirstMouse(NSEvent theEvent)
		{
			return true;
		}

        public override void MouseEntered(NSEvent theEvent)
		{
			_lblHighlight.Hidden = false;
		}
		
		public override void MouseExited(NSEvent theEvent)
		{
			_lblHighlight.Hidden = true;
		}
		
		public override void MouseUp(NSEvent theEvent)
		{
            _clickDelegate?.Invoke();
		}
	}
}

using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Borderless button that keeps the title and image given in the storyboard and shows a round
/// highlight behind them while the pointer is over it.
/// </summary>
[Register("HoverButton")]
public class HoverButton : NSButton {
	public HoverButton() {
		Init();
	}

	public HoverButton(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public HoverButton(CGRect frameRect) : base(frameRect) {
		Init();
	}

	void Init() {
		Bordered = false;
		WantsLayer = true;
		Layer.CornerRadius = Bounds.Height / 2;

		var trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
		AddTrackingArea(trackingArea);
	}

	public override void MouseEntered(NSEvent theEvent) {
		base.MouseEntered(theEvent);
		Layer.BackgroundColor = LorvevoColors.HighlightButtonColor.CGColor;
	}

	public override void MouseExited(NSEvent theEvent) {
		// Also called with null to clear the highlight when a pushed screen covers the button.
		if (theEvent != null) {
			base.MouseExited(theEvent);
		}
		Layer.BackgroundColor = null;
	}
}

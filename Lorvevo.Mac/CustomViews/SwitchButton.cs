using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// On/off switch drawn as a rounded track with a white knob. A click flips On before the Activated
/// handlers of callers run; setting On from code raises no event.
/// </summary>
[Register("SwitchButton")]
public class SwitchButton : NSButton {
	private NSTextField _lblTrack;
	private NSTextField _lblKnob;
	private bool _on;

	public bool On {
		get => _on;
		set {
			_on = value;
			_lblTrack.BackgroundColor = _on ? LorvevoColors.OkColor : LorvevoColors.DeactivatedColor;
			NeedsLayout = true;
		}
	}

	public SwitchButton() {
		Init();
	}

	public SwitchButton(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public SwitchButton(CGRect frameRect) : base(frameRect) {
		Init();
	}

	void Init() {
		Title = string.Empty;
		Image = null;
		Bordered = false;

		_lblTrack = new NSTextField(Bounds) {
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = true,
			BackgroundColor = LorvevoColors.DeactivatedColor,
			WantsLayer = true
		};
		_lblTrack.Layer.CornerRadius = Bounds.Height / 2;
		AddSubview(_lblTrack);

		_lblKnob = new NSTextField(new CGRect(2, 2, Bounds.Height - 4, Bounds.Height - 4)) {
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = true,
			BackgroundColor = NSColor.White,
			WantsLayer = true
		};
		_lblKnob.Layer.CornerRadius = (Bounds.Height - 4) / 2;
		AddSubview(_lblKnob);

		// Added first, so it runs before the handlers that read On.
		Activated += SwitchButton_Activated;
	}

	void SwitchButton_Activated(object sender, EventArgs e) {
		On = !On;
	}

	public override void Layout() {
		base.Layout();

		// The knob sits at the right end when on and at the left end when off.
		var knobSize = Bounds.Height - 4;
		_lblTrack.Frame = Bounds;
		_lblKnob.Frame = new CGRect(_on ? Bounds.Width - knobSize - 2 : 2, 2, knobSize, knobSize);
	}
}

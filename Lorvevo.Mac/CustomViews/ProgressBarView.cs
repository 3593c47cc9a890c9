/*
 * Draws a horizontal progress bar from two filled labels. The track covers the initial bounds. The
 * progress label's width is set to the track width times the value divided by the maximum. SetMax
 * changes that divisor, which starts at 1000, and SetColors replaces both fill colors.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

[Register("ProgressBarView")]
public class ProgressBarView : NSView {
	private NSTextField _lblTrack;
	private NSTextField _lblProgress;
    private int _maxValue = 1000;

    public ProgressBarView() {
        Init();
    }

    public ProgressBarView(nint handle) : base(handle) {
        Init();
    }

    [Export("initWithFrame:")]
    public ProgressBarView(CGRect frameRect) : base(frameRect) {
		Init();
    }

	void Init() {
		_lblTrack = new NSTextField(Bounds) {
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            BackgroundColor = NSColor.White
        };
        AddSubview(_lblTrack);

		_lblProgress = new NSTextField(Bounds) {
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            BackgroundColor = LorvevoColors.DarkTextColor
        };
        AddSubview(_lblProgress);
    }

	public void SetColors(NSColor colorTrack, NSColor colorProgress) {
		_lblTrack.BackgroundColor = colorTrack;
		_lblProgress.BackgroundColor = colorProgress;
	}

	public void SetMax(int max) {
		_maxValue = max;
    }

	/// <summary>
	/// The float cast gives a fraction: a value of 250 with the default maximum of 1000 makes the
	/// bar a quarter of the track width. Only the width changes; X, Y and height are kept.
	/// </summary>
	public void SetProgress(int value) {
		var percent = (float)value / _maxValue;
		_lblProgress.Frame = new CGRect(_lblProgress.Frame.X, _lblProgress.Frame.Y, _lblTrack.Frame.Width * percent, _lblProgress.Frame.Height);
	}
}

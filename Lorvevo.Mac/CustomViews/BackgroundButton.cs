/*
 * Draws a borderless push button from three stacked subviews: a rounded, filled label that acts as
 * the background, a centered white text label, and a hidden spinner. The stored style picks the
 * background color, and the disabled state and the hover handlers paint over that color.
 * Re-enabling and mouse exit both go back through SetStyle, so the style color is restored.
 * IsLoading swaps the text for the spinner, and Layout fits all three subviews to the current
 * size.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

namespace Lorvevo.Mac.CustomViews;

[Register("BackgroundButton")]
public class BackgroundButton : NSButton {
	private NSTextField _lblText;
	private NSTextField _lblBackground;
	/// <summary>
	/// Kept so the style color can be applied again after a disabled or hover color has replaced
	/// it.
	/// </summary>
	private BackgroundButtonStyle _style;
	private bool _isLoading;
	private bool _isDisabled;
	private NSProgressIndicator _loadingView;

	public enum BackgroundButtonStyle {
		Primary,
		Secondary
	}
		
	public BackgroundButton() {
		Init();
    }

	public BackgroundButton(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public BackgroundButton(CGRect frameRect) : base(frameRect) {
		Init();
	}

	void Init(int padding = 0) {
		Title = string.Empty;
		Bordered = false;

		_lblBackground = new NSTextField {
			WantsLayer = true,
			BackgroundColor = LorvevoColors.OkColor,
			Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            DrawsBackground = true
		};
		// The layer exists because WantsLayer is set on this label just above.
		_lblBackground.Layer.CornerRadius = 4f;
        AddSubview(_lblBackground);

		_lblText = new NSTextField {
			Font = NSFont.FromFontName("BeVietnam-Regular", 15f),
			Alignment = NSTextAlignment.Center,
			TextColor = NSColor.White,
            Editable = false,
            Selectable = false,
            Bordered = false,
            Bezeled = false,
            DrawsBackground = false
		};
		AddSubview(_lblText);

		_loadingView = new NSProgressIndicator {
			Style = NSProgressIndicatorStyle.Spinning,
			Hidden = true
		};
		Utils.SetCustomColor(_loadingView, NSColor.White);
        AddSubview(_loadingView);

		// The rectangle comes from Bounds at construction and has no InVisibleRect option, so it
		// stays fixed if the button is resized later.
		var trackingArea = new NSTrackingArea(Bounds, NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways, this, null);
		AddTrackingArea(trackingArea);
    }

	public bool IsLoading {
        get => _isLoading;
        set {
			_isLoading = value;

			// The label is hidden exactly while the spinner is shown, so only one of the two is
			// visible at a time.
			_lblText.Hidden = _isLoading;
			_loadingView.Hidden = !_isLoading;

			if (_isLoading) {
				_loadingView.StartAnimation(this);
			} else {
				_loadingView.StopAnimation(this);
			}
		}
    }

	public bool IsDisabled {
		get => _isDisabled;
		set {
			_isDisabled = value;

			// Disabling sets the deactivated background but leaves _style unchanged, which is why
			// enabling again can call SetStyle to restore the Primary or Secondary color.
			_lblText.TextColor = _isDisabled ? LorvevoColors.DeactivatedTextColor : NSColor.White;
			if (_isDisabled) {
                _lblBackground.BackgroundColor = LorvevoColors.DeactivatedColor;
            }
			else {
				SetStyle(_style);
			}
		}
    }

	public void SetFont(NSFont font) {
		_lblText.Font = font;
	}

	public void SetText(string text) {
		_lblText.StringValue = text;
	}

	/// <summary>
	/// Stores the style even while disabled; the disabled background stays until re-enabled.
	/// </summary>
	public void SetStyle(BackgroundButtonStyle style) {
		_style = style;
		if (_isDisabled) {
			return;
		}
		switch (_style) {
			case BackgroundButtonStyle.Primary:
				_lblBackground.BackgroundColor = LorvevoColors.OkColor;
				break;
			case BackgroundButtonStyle.Secondary:
                _lblBackground.BackgroundColor = LorvevoColors.DarkTextColor;
                break;
		}
    }

	public override void Layout() {
		base.Layout();

		_lblBackground.Frame = Bounds;
		// Centers the text vertically by its fitting height and keeps its X position. For a
		// 40-point-high frame and a 20-point fitting height, the label sits at y = 10 and spans
		// the full width.
		_lblText.Frame = new CGRect(_lblText.Frame.X, (Frame.Height - _lblText.FittingSize.Height) / 2, Frame.Width, _lblText.FittingSize.Height);
		// The spinner is a fixed 30 by 30 square in the center, for example at (35, 5) in a 100 by
		// 40 button.
		_loadingView.Frame = new CGRect((Frame.Width - 30f) / 2, (Frame.Height - 30f) / 2, 30f, 30f);
	}

	public override void MouseEntered(NSEvent theEvent) {
		base.MouseEntered(theEvent);
		// No hover color is applied while disabled or loading, so those states keep their look.
		if (_isDisabled || _isLoading) {
            return;
        }
		switch (_style) {
			case BackgroundButtonStyle.Primary:
				_lblBackground.BackgroundColor = LorvevoColors.DarkOkColor;
				break;
			case BackgroundButtonStyle.Secondary:
                _lblBackground.BackgroundColor = NSColor.Black;
                break;
		}
    }

	public override void MouseExited(NSEvent theEvent) {
		// The base call is skipped for a null event. The style color is still restored unless the
		// button is disabled.
		if (theEvent != null) {
			base.MouseExited(theEvent);
		}
		if (_isDisabled) {
            return;
        }
		SetStyle(_style);
    }
}

/*
 * Stacks a read-only placeholder label and a secure text field in the same frame, inside a layer
 * with a 1-point gray border. Each edit hides the placeholder while text is present and passes the
 * change on through Changed. SetPlaceholder sets the label text and applies the same visibility
 * rule.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// InputTextBox for passwords: the same border, centred font and placeholder over a secure field.
/// </summary>
[Register("InputPasswordBox")]
public class InputPasswordBox : NSView {
	private NSTextField _lblPlaceholder;
	private NSSecureTextField _txtPassword;

	public string StringValue => _txtPassword?.StringValue;

	public event EventHandler<EventArgs> Changed;

	public InputPasswordBox() {
		Init();
	}

	public InputPasswordBox(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public InputPasswordBox(CGRect frameRect) : base(frameRect) {
		Init();
	}

	private void Init()
	{
		WantsLayer = true;
		Layer.BorderWidth = 1f;
		Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;

		// Starts hidden, so no placeholder shows until SetPlaceholder runs. It is added before the
		// secure field, so the field sits above it.
		_lblPlaceholder = new NSTextField() {
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false,
			Hidden = true,
			Font = NSFont.FromFontName("BeVietnam-Regular", 14f),
			Alignment = NSTextAlignment.Center,
			TextColor = LorvevoColors.PlaceholderTextColor,
			Frame = new CGRect (0, 7, Bounds.Width, 25)
		};
		AddSubview(_lblPlaceholder);

		_txtPassword = new NSSecureTextField() {
			Editable = true,
			Selectable = true,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false,
			Alignment = NSTextAlignment.Center,
			Font = NSFont.FromFontName("BeVietnam-Regular", 14f),
			TextColor = LorvevoColors.DarkTextColor,
			Frame = new CGRect (0, 7, Bounds.Width, 25)
		};
		_txtPassword.Changed += Text_Changed;
		_txtPassword.FocusRingType = NSFocusRingType.None;
		AddSubview(_txtPassword);
	}

	void Text_Changed(object sender, EventArgs e) {
		_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_txtPassword.StringValue);
		Changed?.Invoke(sender, e);
	}

	public void SetPlaceholder(string placeholderText) {
		_lblPlaceholder.StringValue = placeholderText;
		// Visibility is recomputed here, so a placeholder set after text was typed stays hidden.
		_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_txtPassword.StringValue);
	}
}

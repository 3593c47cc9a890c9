/*
 * Wraps an editable, centered text field in a bordered, layer-backed view. A gray placeholder
 * label on the same frame is shown only while the text is empty. Edits in the inner field update
 * the placeholder and are passed on through Changed. SetText and SetPlaceholder apply the same
 * visibility rule without raising Changed.
 */
using System;
using AppKit;
using Foundation;
using CoreGraphics;

namespace Lorvevo.Mac.CustomViews;

[Register("InputTextBox")]
public class InputTextBox : NSView {
	private NSTextField _lblPlaceholder;
	private NSTextField _lblText;

	/// <summary>
	/// Returns null and ignores writes until the inner field exists. Setting this does not update
	/// the placeholder, unlike SetText.
	/// </summary>
	public string StringValue {
        get => _lblText?.StringValue;
        set {
            if (_lblText != null) _lblText.StringValue = value;
        }
    }

    public event EventHandler<EventArgs> Changed;

	public InputTextBox() {
		Init();
	}

	public override void Layout() {
		base.Layout();
		// Takes focus on every layout pass, unless the field is already being edited.
		if (_lblText?.CurrentEditor == null) {
			Window?.MakeFirstResponder(_lblText);
		}
    }

    public InputTextBox(nint handle) : base(handle) {
		Init();
	}

	[Export("initWithFrame:")]
	public InputTextBox(CGRect frameRect) : base(frameRect) {
		Init();
	}

	private void Init()
	{
		WantsLayer = true;
		Layer.BorderWidth = 1f;
		Layer.BorderColor = LorvevoColors.GrayLineColor.CGColor;

        // Both labels take their width from Bounds at construction, and this class does not resize
        // them. The placeholder starts hidden until SetPlaceholder or a text change finds the
        // field empty.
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

		_lblText = new NSTextField() {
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
		// The field's Changed event comes from user edits, so SetText does not trigger it or the
		// outer Changed.
		_lblText.Changed += Text_Changed;
		_lblText.FocusRingType = NSFocusRingType.None;
        AddSubview(_lblText);
	}

	void Text_Changed(object sender, EventArgs e) {
		// The placeholder shows only for null or empty text; even a single space hides it.
		_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
        Changed?.Invoke(sender, e);
    }

	public void SetPlaceholder(string placeholderText) {
		_lblPlaceholder.StringValue = placeholderText;
		// The text is checked as well, so a placeholder set on a filled box stays hidden.
		_lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
    }

	public void SetText(string text) {
        _lblText.StringValue = text;
        _lblPlaceholder.Hidden = !string.IsNullOrEmpty(_lblText.StringValue);
    }
}

using System;
using AppKit;
using CoreGraphics;

namespace Lorvevo.Mac.CustomViews;

/// <summary>
/// Dimmed overlay with a white box in its middle, and the labels and buttons the popups put in it.
/// </summary>
public abstract class PopupOverlayView : NSView {
	protected NSView Box { get; }

	protected PopupOverlayView(CGRect frameRect, nfloat boxHeight) : base(frameRect) {
		WantsLayer = true;
		Layer.BackgroundColor = NSColor.FromDeviceRgba(0, 0, 0, 100).CGColor;

		Box = new NSView(new CGRect((Bounds.Width - 440) / 2, (Bounds.Height - boxHeight) / 2, 440, boxHeight)) {
			WantsLayer = true
		};
		Box.Layer.BackgroundColor = NSColor.White.CGColor;
		Box.Layer.CornerRadius = 4f;
		AddSubview(Box);
	}

	/// <summary>
	/// A centred read-only label; a wrapping one takes several lines.
	/// </summary>
	protected NSTextField AddLabel(CGRect frame, string fontName, float fontSize, bool wrap) {
		var label = new NSTextField(frame) {
			Font = NSFont.FromFontName(fontName, fontSize),
			TextColor = LorvevoColors.DarkTextColor,
			Alignment = NSTextAlignment.Center,
			Editable = false,
			Selectable = false,
			Bordered = false,
			Bezeled = false,
			DrawsBackground = false
		};
		if (wrap) {
			label.LineBreakMode = NSLineBreakMode.ByWordWrapping;
			label.UsesSingleLineMode = false;
		}
		Box.AddSubview(label);
		return label;
	}

	protected BackgroundButton AddButton(nfloat x, string text, BackgroundButton.BackgroundButtonStyle style, EventHandler activated) {
		var button = new BackgroundButton(new CGRect(x, 25, 170, 38));
		button.SetText(text);
		button.SetStyle(style);
		button.Activated += activated;
		Box.AddSubview(button);
		return button;
	}
}

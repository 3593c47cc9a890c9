/*
 * Shared helpers for the Mac app that classify local media by file extension, walk local folders
 * to build upload transfer records, read a version XML to decide whether a newer or mandatory
 * build exists, and restyle AppKit controls. The extension lists drive both IsFileVideo and the
 * folder scan. ProcessVersionXml writes its outcome to AppDelegate.AppSettings and may show the
 * forced-update prompt. CreateTransfersForFolder fills a caller-owned list recursively and joins
 * nested folder names with the same "<-|#|->" separator that ManualDownloadsViewController splits
 * on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Collections.Generic;
using Microsoft.Maui.Networking;
using AppKit;
using CoreImage;
using Foundation;
using Lorvevo.Desktop;
using Lorvevo.Mac.ViewControllers;
using Lorvevo.Models.Database;
using CommunityToolkit.Mvvm.Messaging;
using Lorvevo.Desktop.Messages;
using Lorvevo.Mac.Views;

namespace Lorvevo.Mac
{
	public static class Utils
	{
		public static readonly List<string> VideoExtensions = new List<string>()
		{
			".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".3gp", ".mts", ".m2ts", ".flv"
		};

		public static readonly List<string> RawExtensions = new List<string>()
		{
           			".raw", ".tif", ".raf", ".crw", ".cr2", ".k25", ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos", ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3fr", ".cr3"
		};

		/// <summary>
		/// Contains the video and raw extensions as well, so the folder scan in
		/// CreateTransfersForFolder picks up videos and raw files along with ordinary images;
		/// repeated entries do not change the Contains test.
		/// </summary>
		public static readonly List<string> ImageExtensions = new List<string>()
		{
			".jpg", ".jpeg", ".png", ".gif", ".tiff", ".tif", ".pdf", ".psd", ".eps", ".ai", ".avi", ".mpg", ".mpeg", ".m4v", ".wmv", ".mov", ".mp4", ".raw", ".tif", ".raf", ".crw", ".cr2", ".k25", ".kdc", ".dcs", ".dcr", ".drf", ".mrw", ".nef", ".orf", ".dng", ".ptx", ".pef", ".arw", ".srf", ".sr2", ".x3f", ".erf", ".mes", ".mos", ".cap", ".iiq", ".r3d", ".fff", ".pxn", ".bay", ".rwl", ".rw2", ".3gp", ".mts", ".m2ts", ".flv", ".3fr", ".heic", ".cr3"
		};

		public static string AppInstallerUrl => AppDelegate.RestClient.AppHostUrlPath + "Lorvevo.Mac.pkg";

		public static bool IsInternetAvailable()
		{
			return ConnectivityMac.NetworkAccess == NetworkAccess.Internet;
		}

		public static bool IsFileVideo(string path)
		{
			// GetExtension keeps the leading dot, so "clip.MOV" becomes ".mov" and matches the
			// list.
			var extension = Path.GetExtension(path).ToLower();
			return VideoExtensions.Contains(extension);
		}

		/// <summary>
		/// Compares the "build" attribute of a root &lt;version&gt; element with the current build
		/// number. If the XML has no such root, latestBuildNumeric stays 0 and ForceUpdate is saved
		/// as false.
		/// </summary>
		public static void ProcessVersionXml(string xmlLatest)
		{
			try
			{
				var isUpToDate = true;
				var isForceUpdate = false;

                var doc = new XmlDocument();
                doc.LoadXml(xmlLatest);

                // An unparsable current build counts as 0, so any positive published build then
                // counts as newer.
                if (!int.TryParse(VersionTrackingMac.CurrentBuild, out var currentBuildNumeric))
                {
                    currentBuildNumeric = default(int);
                }
				var latestBuildNumeric = default(int);
                var root = doc.DocumentElement.SelectSingleNode("/version");
                if (root != null)
                {
                    if (!int.TryParse(root.Attributes["build"].Value, out latestBuildNumeric))
                    {
                        // Returns before anything is saved, so both settings keep their previous
                        // values.
                        return;
                    }

                    // For example, current 120 and latest 125 gives false, so forceUpdate is read;
                    // latest 120 gives true.
                    isUpToDate = latestBuildNumeric <= currentBuildNumeric;

                    if (!isUpToDate)
                    {
                        // forceUpdate matters only when a newer build exists; a value that is not
                        // "true" or "false" counts as false.
                        if (!bool.TryParse(root.Attributes["forceUpdate"].Value, out var parsedForceUpdate))
                        {
                            parsedForceUpdate = false;
                        }
                        isForceUpdate = parsedForceUpdate;
                    }
                    else
                    {
                        isForceUpdate = false;
                    }
                }

                if (isForceUpdate)
				{
					AppDelegate.ShowForceUpdate();
				}

				// Every run that gets past the parse stores both values, even when the app is up
				// to date.
				AppDelegate.AppSettings.Set("VersionAvailable", latestBuildNumeric);
				AppDelegate.AppSettings.Set("ForceUpdate", isForceUpdate);
			}
			catch (Exception ex)
			{
				// A missing attribute or malformed XML ends up here and is only logged, so no
				// settings are written.
				AppDelegate.Analytics.LogException("Utils.ProcessVersionXml", ex);
			}
		}

		public static void SetCustomColor(this NSProgressIndicator progressIndicator, NSColor color)
		{
			// Converting to device RGB first lets the red, green and blue components be read for
			// any input color.
			var newColor = color.UsingColorSpace(NSColorSpace.DeviceRGB);
			var red = newColor.RedComponent;
			var green = newColor.GreenComponent;
			var blue = newColor.BlueComponent;

			// CIColorClamp with equal RGB values in its min and max vectors forces every pixel to
			// this color, while alpha is clamped only to the range 0 to 1, so the indicator keeps
			// its own transparency.
			var minComponents = new CIVector(red, green, blue, 0);
			var maxComponents = new CIVector(red, green, blue, 1);

			var filter = CIFilter.FromName("CIColorClamp");
			filter.SetDefaults();
			filter.SetValueForKey(minComponents, new NSString("inputMinComponents"));
			filter.SetValueForKey(maxComponents, new NSString("inputMaxComponents"));
			progressIndicator.ContentFilters = new[] { filter };
		}

		public static void SetLineSpacing(this NSTextField label, float spacing, float maxLineHeight, NSTextAlignment alignment = NSTextAlignment.Left)
		{
			var paragraphStyle = new NSMutableParagraphStyle();
			paragraphStyle.LineSpacing = spacing;
			paragraphStyle.MaximumLineHeight = maxLineHeight;
			paragraphStyle.Alignment = alignment;
			paragraphStyle.LineBreakMode = NSLineBreakMode.ByWordWrapping;

			// The whole string gets the style, color and font again so the rebuilt attributed
			// value keeps the label's look.
			var stringValue = new NSMutableAttributedString(label.AttributedStringValue);
			stringValue.AddAttribute(NSStringAttributeKey.ParagraphStyle, paragraphStyle, new NSRange(0, stringValue.Length));
			stringValue.AddAttribute(NSStringAttributeKey.ForegroundColor, label.TextColor, new NSRange(0, stringValue.Length));
			stringValue.AddAttribute(NSStringAttributeKey.Font, label.Font, new NSRange(0, stringValue.Length));

			label.AttributedStringValue = stringValue;
		}

		/// <summary>
		/// Adds one record per matching file directly in di, then recurses into each subdirectory.
		/// A directory that does not exist adds nothing. For root "Trips" with subfolder "Rome",
		/// the Rome files get RemoteFolderPath "Trips&lt;-|#|-&gt;Rome" and RemoteAlbumName "Rome".
		/// </summary>
		public static void CreateTransfersForFolder(DirectoryInfo di, string folderRelativePath, List<FileToTransfer> transfers)
		{
			if (di.Exists)
			{
				var files = di.GetFiles().Where(x => ImageExtensions.Contains(x.Extension.ToLowerInvariant()));

				foreach (var fileInfo in files)
				{
					// The -1 ids and null remote ids mark records that are not yet tied to a
					// database row or a remote album.
					var transfer = new FileToTransfer
					{
						FileToSyncId = -1,
						FolderToSyncId = -1,
						FileName = fileInfo.Name,
						LocalFolderPath = di.FullName,
						RemoteFolderPath = folderRelativePath,
						RemoteAlbumName = di.Name,
						RemoteAlbumId = null,
						RemoteFileId = null,
						DatabasePath = null,
						CreatedDate = DateTime.UtcNow
					};
					transfers.Add(transfer);
				}

				var subDirectories = di.GetDirectories();

				if (subDirectories != null && subDirectories.Count() > 0)
				{
					foreach (var subDirectory in subDirectories)
						CreateTransfersForFolder(subDirectory, folderRelativePath + "<-|#|->" + subDirectory.Name, transfers);
				}
			}
		}

    }
}

/*
 * Runs the RegasmHost executable by reflection on SelleTor.dll, first with /codebase and then with
 * /unregister. After each run it checks the overlay keys left in HKLM and the SHChangeNotify calls
 * that were recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using SelleTor;
using Xunit;

namespace Lorvevo.Shell.Tests;

public class RegasmHostTests
{
	/// <summary>
	/// Each handler's key is this path, which ends in five spaces, with the class name appended;
	/// its default value is the class GUID in braced uppercase form.
	/// </summary>
	const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\     ";
	static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

	// Runs the RegasmHost example on SelleTor.dll and returns what the SHChangeNotify stand-in recorded.
	static string Regasm(string option) => Stubs.Run("SHCHANGENOTIFY_LOG", () =>
		Assembly.LoadFrom(Path.Combine(Dir, "RegasmHost.exe")).EntryPoint.Invoke(null, new object[] { new[] { option, Path.Combine(Dir, "SelleTor.dll") } }));

	[Fact]
	public void RegasmRegistersTheOverlayHandlersAndUnregisterRemovesThem()
	{
		// A fresh random folder for Mono's registry, so keys from an earlier run cannot satisfy or
		// spoil the checks.
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
		var notified = string.Join("\n", Enumerable.Repeat("SHChangeNotify 0x08000000 0x0000", 4));
		Assert.Equal(notified, Regasm("/codebase"));
		foreach (var t in new[] { typeof(LorvevoOK), typeof(LorvevoKO), typeof(LorvevoNoSync), typeof(LorvevoTransferring) })
			Assert.Equal(t.GUID.ToString("B").ToUpper(), Registry.LocalMachine.OpenSubKey(Key + t.Name)?.GetValue(""));
		Assert.Equal(notified, Regasm("/unregister"));
		Assert.Null(Registry.LocalMachine.OpenSubKey(Key + nameof(LorvevoOK)));
	}
}

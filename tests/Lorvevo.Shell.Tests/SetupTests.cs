/*
 * Runs the Setup assembly's entry point under each culture and checks the one command line it
 * starts. That line is msiexec through cmd.exe, with French, Italian, German or Spanish
 * transforms, none for pt-BR, and restart-manager control disabled in every case.
 */
using System;
using System.Globalization;
using System.Reflection;
using Xunit;

namespace Lorvevo.Shell.Tests;

public class SetupTests
{
	// cmd.exe is the stand-in copied beside the tests, found first on PATH.
	static SetupTests() => Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));

	[Theory]
	[InlineData("fr-FR", " TRANSFORMS=fr_strings.mst;fr.mst")]
	[InlineData("it-IT", " TRANSFORMS=it_strings.mst;it.mst")]
	[InlineData("de-DE", " TRANSFORMS=de_strings.mst;de.mst")]
	[InlineData("es-ES", " TRANSFORMS=es_strings.mst;es.mst")]
	[InlineData("pt-BR", "")]
	public void StartsMsiexecWithTheLanguageTransforms(string culture, string transforms)
	{
		// The culture must be set before the entry point runs, because the transforms suffix
		// follows it.
		CultureInfo.CurrentCulture = new CultureInfo(culture);
		var line = Stubs.Run("CMD_LOG", () => Assembly.Load("Setup").EntryPoint.Invoke(null, new object[] { new string[0] }));
		Assert.Equal("cmd.exe /C msiexec /i Lorvevo.Windows.msi" + transforms + " MSIRESTARTMANAGERCONTROL=Disable", line);
	}
}

/*
 * Checks that DllRegister's Commit and Uninstall run regasm on RenraVan.dll, with /codebase and
 * /unregister respectively, by reading the command line regasm.exe logs to the REGASM_LOG file.
 */
using System.Collections;
using System.IO;
using RenraVan;
using Xunit;

namespace Lorvevo.Shell.Tests;

public class RenraVanTests
{
	/// <summary>
	/// Both expected commands use this path: the DLL in the test's base directory.
	/// </summary>
	static readonly string Dll = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "RenraVan.dll");

	[Fact]
	public void CommitRegistersTheDllWithRegasmCodebase() =>
		Assert.Equal("regasm.exe /codebase " + Dll, Stubs.Run("REGASM_LOG", () => new DllRegister().Commit(new Hashtable())));

	[Fact]
	public void UninstallUnregistersTheDllWithRegasm() =>
		Assert.Equal("regasm.exe /unregister " + Dll, Stubs.Run("REGASM_LOG", () => new DllRegister().Uninstall(new Hashtable())));
}

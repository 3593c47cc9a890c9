using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lorvevo.Services;

namespace Lorvevo.Tests;

/// <summary>Starts the built stand-in photo server on a free 127.0.0.1 port and points the REST client at it.</summary>
public sealed class StandInServer : IDisposable
{
	private readonly Process _process;
	public string Url { get; }

	public StandInServer()
	{
		// Port 0 lets the OS choose a free port. The listener is stopped before launch so the
		// server can bind that port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
		listener.Stop();
		var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
		var root = bin;
		while (!File.Exists(Path.Combine(root.FullName, "Lorvevo.sln"))) root = root.Parent;
		// Reuses the configuration and framework folder names from this test's own bin path.
		var dll = Path.Combine(root.FullName, "stubs", "LorvevoServer", "bin", bin.Parent.Name, bin.Name, "LorvevoServer.dll");
		var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}") { UseShellExecute = false };
		start.Environment["Logging__LogLevel__Default"] = "Warning";
		_process = Process.Start(start);
		using var http = new HttpClient();
		// Polls up to 100 times, 100 ms apart. Any HTTP response, even a 404, ends the wait; only
		// failures wrapped in AggregateException retry.
		for (var i = 0; i < 100; i++)
		{
			try
			{
				http.GetAsync(Url + "/tools/desktop/none").Wait();
				break;
			}
			catch (AggregateException) { Thread.Sleep(100); }
		}
		Environment.SetEnvironmentVariable(LorvevoRestClient.ApiUrlVariable, Url);
	}

	public void Dispose()
	{
		_process.Kill();
		_process.Dispose();
	}
}

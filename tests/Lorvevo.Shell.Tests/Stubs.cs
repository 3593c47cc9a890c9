using System;
using System.IO;
using System.Threading;

namespace Lorvevo.Shell.Tests;

static class Stubs
{
	// Points the stand-in's log (env var) at a new file, runs the action and waits for the line the
	// stand-in appends: the code under test starts it without waiting.
	public static string Run(string logVar, Action action)
	{
		var log = Path.GetTempFileName();
		Environment.SetEnvironmentVariable(logVar, log);
		action();
		for (int i = 0; i < 100 && new FileInfo(log).Length == 0; i++)
			Thread.Sleep(100);
		Thread.Sleep(100);
		return File.ReadAllText(log).Trim();
	}
}

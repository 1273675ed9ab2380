using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ompMonCount.Tests
{
	/// <summary>
	/// Runs the built program as a user does, against spooler data written for each test.
	/// </summary>
	public class ProgramTests
	{
		private const string TARGET = "LK-114_ManagerPort Monitor";

		// Two ports of the target monitor with three printers on them, and one printer elsewhere
		private const string SPOOLER =
			"port\tLK1:\t" + TARGET + "\n" +
			"port\tLK2:\t" + TARGET + "\n" +
			"port\tLPT1:\tLocal Port\n" +
			"printer\tA\tLK1:\n" +
			"printer\tB\tLK2:\n" +
			"printer\tC\tLK2:\n" +
			"printer\tD\tLPT1:\n";

		private static (string output, int exitCode) Run(string spooler, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ompMonCount.dll"));
			foreach (string arg in args)
			{
				psi.ArgumentList.Add(arg);
			}
			// Without spooler data the file named is never written, so the spooler can't be read
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			psi.Environment["WINSPOOL_DATA"] = path;
			if (spooler != null)
			{
				File.WriteAllText(path, spooler);
			}
			try
			{
				using (Process p = Process.Start(psi))
				{
					string output = p.StandardOutput.ReadToEnd();
					p.WaitForExit();
					return (output, p.ExitCode);
				}
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void CountsPrintersOnTheTargetMonitorsPorts()
		{
			Assert.Equal(("3\n", 3), Run(SPOOLER, "/VIEW"));
			Assert.Equal(("", 3), Run(SPOOLER));
		}

		[Fact]
		public void OnlyTheSingleViewSwitchPrints()
		{
			Assert.Equal(("3\n", 3), Run(SPOOLER, "/view"));
			Assert.Equal(("", 3), Run(SPOOLER, "/LIST"));
			Assert.Equal(("", 3), Run(SPOOLER, "/VIEW", "/VIEW"));
		}

		[Fact]
		public void MonitorNameIsMatchedWithCase()
		{
			Assert.Equal(("0\n", 0), Run(SPOOLER.Replace(TARGET, TARGET.ToUpper()), "/VIEW"));
		}

		[Fact]
		public void NoSpoolerGivesZero()
		{
			Assert.Equal(("0\n", 0), Run(null, "/VIEW"));
		}
	}
}

using System.Diagnostics;
using System.IO;
using Common;
using MovieStudio.Classes;
using Xunit;

namespace MovieStudio.Tests
{
	public class StartTests
	{
		// A failed graphics or sound check (App_AfterStartup) is an Error: MainWindow offers the
		// problem report and then closes the program.
		[Fact]
		public void StartupErrorClosesTheProgramAndOffersAReport()
		{
			var check = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Error, "caption", "message", "No sound card detected");

			Assert.True(check.ForceApplicationClose);
			Assert.True(check.CanSendProblemReport);
			Assert.False(check.IsIgnorable);
			Assert.Equal("No sound card detected", check.ErrorDescription);
		}

		// The Windows Media Player check is a Warning: the program goes on to the start screen.
		[Fact]
		public void StartupWarningLetsTheProgramStart()
		{
			var check = new StartupErrorCheck(StartupErrorCheck.StartupErrorType.Warning, "caption", "message", "No WMP found");

			Assert.False(check.ForceApplicationClose);
		}

		// "/exit" ends the running copies of the program by its file name (AshApplication.OnStartup):
		// a process whose name is only a prefix of that name is left running.
		[Fact]
		public void ExitEndsOnlyTheProcessWithTheProgramsName()
		{
			string exe = Path.Combine(Path.GetTempPath(), "mskillprobe");
			File.Copy("/bin/sleep", exe, true);
			Process.Start("chmod", "+x " + exe).WaitForExit();
			using (Process probe = Process.Start(exe, "30"))
			{
				try
				{
					Util.FindAndKillProcess("mskillprobes.exe");
					Assert.False(probe.WaitForExit(500));

					Util.FindAndKillProcess("mskillprobe.exe");
					Assert.True(probe.WaitForExit(5000));
				}
				finally
				{
					if (!probe.HasExited)
						probe.Kill();
				}
			}
		}
	}
}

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
	}
}

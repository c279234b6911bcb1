using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Common;
using Common.Logging.Classes;
using Common.Logging.Interfaces;
using Common.Wizard;
using Xunit;

namespace MovieStudio.Tests
{
	public class CommonTests
	{
		// Sets up a run folder under a fresh parent, as AshApplication.InitializeLogManager does,
		// logs one line per level through a Log and returns the text of the run's log file.
		private static string LogOneLinePerLevel(LogLevel level)
		{
			string parent = Path.Combine(Path.GetTempPath(), "commontests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(parent);
			LogfileManager.Instance.Initialize("CommonTests", "", level, parent);

			ILog log = LogfileManager.Instance.GetCurrentClassLogger();
			log.Debug("debug-line");
			log.Info("info-line");
			log.Warning("warning-line");
			log.Error("error-line");

			string file = Directory.GetFiles(Path.Combine(parent, "00000"), "applicationLog_*.txt").Single();
			using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		[Fact]
		public void LogWritesLinesAtAndAboveItsLevel()
		{
			string text = LogOneLinePerLevel(LogLevel.WARNING);

			Assert.Contains("warning-line", text);
			Assert.Contains("error-line", text);
			Assert.DoesNotContain("info-line", text);
			Assert.DoesNotContain("debug-line", text);
		}

		[Fact]
		public void TraceLevelLogsDebugLines()
		{
			string text = LogOneLinePerLevel(LogLevel.Trace);

			Assert.Contains("debug-line", text);
			Assert.Contains("info-line", text);
		}

		[Fact]
		public void LogFolderThatIsNotARunIdDoesNotStopInitialize()
		{
			string parent = Path.Combine(Path.GetTempPath(), "commontests_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(parent, "cache"));
			LogfileManager.Instance.Initialize("CommonTests", "", LogLevel.WARNING, parent);

			Assert.True(Directory.Exists(Path.Combine(parent, "00000")));
		}

		[Fact]
		public void ExceptionFromCompiledExpressionIsLogged()
		{
			Action thrower = Expression.Lambda<Action>(Expression.Throw(Expression.New(typeof(InvalidOperationException)))).Compile();
			Exception caught = Assert.ThrowsAny<InvalidOperationException>(thrower);

			Assert.Contains("System.InvalidOperationException", ExceptionLogger.getExceptionStringForLogging(caught));
		}

		private class Page
		{
			[PageButtonEnableOverride(PageButtonEnableOverride.PageButtonTypeEnum.ButtonNext)]
			[PageButtonEnableOverride(PageButtonEnableOverride.PageButtonTypeEnum.ButtonPrev)]
			public bool CanNavigate { get { return false; } }

			[PageButtonCaptionOverride(PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext)]
			public string NextCaption { get { return "Burn"; } }

			[PageButtonEnableOverride(PageButtonEnableOverride.PageButtonTypeEnum.ButtonAbort)]
			public bool AbortAllowed { set { } }
		}

		[Fact]
		public void ButtonEnableOverrideComesFromTheMarkedProperty()
		{
			bool b = true;
			Assert.True(AnnotationOverrideHandler.TryGetOverriageButtonEnabled(new Page(), PageButtonEnableOverride.PageButtonTypeEnum.ButtonPrev, ref b));
			Assert.False(b);

			b = true;
			Assert.False(AnnotationOverrideHandler.TryGetOverriageButtonEnabled(new Page(), PageButtonEnableOverride.PageButtonTypeEnum.ButtonHelp, ref b));
			Assert.True(b);
		}

		[Fact]
		public void ButtonEnableOverrideOnWriteOnlyPropertyThrows()
		{
			bool b = true;
			Assert.ThrowsAny<Exception>(() => AnnotationOverrideHandler.TryGetOverriageButtonEnabled(new Page(), PageButtonEnableOverride.PageButtonTypeEnum.ButtonAbort, ref b));
		}

		[Fact]
		public void ButtonCaptionOverrideIsEmptyWithoutMarkedProperty()
		{
			Assert.Equal("Burn", AnnotationOverrideHandler.TryGetOverrideButtonCaption(new Page(), PageButtonCaptionOverride.PageButtonTypeEnum.ButtonNext));
			Assert.Equal(string.Empty, AnnotationOverrideHandler.TryGetOverrideButtonCaption(new Page(), PageButtonCaptionOverride.PageButtonTypeEnum.ButtonPrev));
		}
	}
}

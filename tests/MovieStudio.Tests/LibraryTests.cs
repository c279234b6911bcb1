/*
 * Checks the library's theme, effect and overlay parser and its transfer objects. It covers
 * overlay listings, cancelling a listing that was started again, and which dragged items chain on
 * the timeline and which float. The parser reports to the listener from background workers, so the
 * facts wait on events or blocking takes, each limited to 20 s.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop.EffectXml;
using Xunit;

namespace MovieStudio.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void TextListGetsOneOverlayPerTypeAndSkipsUnknownPairs()
		{
			var listener = new ThemeTests.Listener();
			using (var parser = new ThemesEffectsOverlayParser())
			{
				parser.SetListener(listener);
				// The pt_unknown pair yields nothing. The overlay pair gives one entry per
				// OverlayType name, in declaration order, and no URI items.
				parser.addUriPair(null, null, ThemesEffectsOverlayParser.ParserType.pt_unknown);
				parser.addUriPair(null, null, ThemesEffectsOverlayParser.ParserType.pt_Overlays);
				parser.Start();

				Assert.True(listener.Completed.WaitOne(20000));
				Assert.Equal(Enum.GetNames(typeof(OverlayPreviewItem.OverlayType)), listener.Overlays.Select(t => t.ToString()));
				Assert.Empty(listener.Added);
			}
		}

		// Holds each listing at its first effect until that listing is cancelled.
		class HoldingListener : ThemeTests.Listener, IMixedThemeEffectOverlayParserListener
		{
			/// <summary>
			/// Each held worker is put here so the test thread can take it out with TryTake.
			/// </summary>
			public readonly BlockingCollection<BackgroundWorker> Held = new BlockingCollection<BackgroundWorker>();

			/// <summary>
			/// Listing the interface again makes the parser's calls reach this hiding method
			/// instead of the base one. It blocks the worker thread until cancellation or 20 s.
			/// </summary>
			public new void AddEffectXmlbasedItem(EffectXml xml, BackgroundWorker w)
			{
				Held.Add(w);
				SpinWait.SpinUntil(() => w.CancellationPending, 20000);
			}
		}

		// A tab's parser started again while its first listing runs: the first is cancelled and ends
		// after the second began; closing the tab must still cancel the second, or both fill the
		// list. (Off the test's synchronization context, so the workers report completion on the
		// thread pool.)
		[Fact]
		public async Task ListingStartedAgainStaysCancellableAfterTheFirstEnds()
		{
			await Task.Run(() =>
			{
				var listener = new HoldingListener();
				// Declared outside try so that finally can cancel the second worker, which would
				// otherwise stay in SpinUntil for up to 20 s.
				BackgroundWorker second = null;
				using (var parser = new ThemesEffectsOverlayParser())
				{
					try
					{
						parser.SetListener(listener);
						parser.addUriPair(Peru.Pathes.NativePathToUri(Path.Combine(Path.GetDirectoryName(typeof(LibraryTests).Assembly.Location), "Content", "Effects/")),
							new Peru.Uri(""), ThemesEffectsOverlayParser.ParserType.pt_Effects_Filter);
						parser.Start();
						Assert.True(listener.Held.TryTake(out BackgroundWorker first, 20000));
						var firstEnded = new ManualResetEvent(false);
						first.RunWorkerCompleted += (s, e) => firstEnded.Set();
						// Starting again must cancel the first worker, and that worker must end
						// before the second listing's worker is taken.
						parser.Start();
						Assert.True(firstEnded.WaitOne(20000));
						Assert.True(listener.Held.TryTake(out second, 20000));

						// Disposing the parser must also cancel the worker of the listing started
						// second.
						parser.Dispose();
						Assert.True(second.CancellationPending);
					}
					finally
					{
						second?.CancelAsync();
					}
				}
			});
		}

		[Fact]
		public void LibraryDragChainsVideoAndPicturesAndFloatsMusicAndTitles()
		{
			var uri = new Peru.Uri("file:///x/a.mp4");

			// Video and pictures chain on the timeline; audio and text overlays float.
			Assert.Equal(TransferObject.FilterChainedTransferredObject, new VideoItemTransferObject(this, uri, 10, 0, 10).FilterValue);
			Assert.Equal(TransferObject.FilterChainedTransferredObject, new PictureItemTransferObject(this, uri, 5).FilterValue);
			Assert.Equal(TransferObject.FilterFloatingTransferredObject, new AudioItemTransferObject(this, uri, 10).FilterValue);
			Assert.Equal(TransferObject.FilterFloatingTransferredObject,
				new OverlayItemTransferObject(this, OverlayPreviewItem.OverlayType.ot_BigWhiteText, "t", 5).FilterValue);
		}
	}
}

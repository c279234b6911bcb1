using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.ThemeXml;
using Xunit;

namespace MovieStudio.Tests
{
	public class LibraryTests
	{
		// Records what a library parser reports.
		private class Listener : IMixedThemeEffectOverlayParserListener
		{
			public readonly List<string> Added = new List<string>();
			public readonly List<OverlayPreviewItem.OverlayType> Overlays = new List<OverlayPreviewItem.OverlayType>();
			public int Cleared;
			public readonly ManualResetEvent Completed = new ManualResetEvent(false);

			public void ClearFileList() { Cleared++; }
			public bool GuessCanHandleFile(Peru.Uri uri) { return true; }
			public void AddUribasedItem(Peru.Uri newUri, BackgroundWorker w) { lock (Added) Added.Add(newUri.Filename); }
			public void AddEffectXmlbasedItem(EffectXml xml, BackgroundWorker w) { }
			public void AddThemeXmlbasedItem(ThemeXml xml, BackgroundWorker w) { }
			public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type) { Overlays.Add(type); }
			public void OnParserCompleted() { Completed.Set(); }
		}

		[Fact]
		public void TextListGetsOneOverlayPerTypeAndSkipsUnknownPairs()
		{
			var listener = new Listener();
			using (var parser = new ThemesEffectsOverlayParser())
			{
				parser.SetListener(listener);
				parser.addUriPair(null, null, ThemesEffectsOverlayParser.ParserType.pt_unknown);
				parser.addUriPair(null, null, ThemesEffectsOverlayParser.ParserType.pt_Overlays);
				parser.Start();

				Assert.True(listener.Completed.WaitOne(20000));
				Assert.Equal(Enum.GetNames(typeof(OverlayPreviewItem.OverlayType)), listener.Overlays.Select(t => t.ToString()));
				Assert.Empty(listener.Added);
			}
		}

		[Fact]
		public void LibraryDragChainsVideoAndPicturesAndFloatsMusicAndTitles()
		{
			var uri = new Peru.Uri("file:///x/a.mp4");

			Assert.Equal(TransferObject.FilterChainedTransferredObject, new VideoItemTransferObject(this, uri, 10, 0, 10).FilterValue);
			Assert.Equal(TransferObject.FilterChainedTransferredObject, new PictureItemTransferObject(this, uri, 5).FilterValue);
			Assert.Equal(TransferObject.FilterFloatingTransferredObject, new AudioItemTransferObject(this, uri, 10).FilterValue);
			Assert.Equal(TransferObject.FilterFloatingTransferredObject,
				new OverlayItemTransferObject(this, OverlayPreviewItem.OverlayType.ot_BigWhiteText, "t", 5).FilterValue);
		}
	}
}

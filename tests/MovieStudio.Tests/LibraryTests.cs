using System;
using System.Linq;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;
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

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Classes.TransferItems;
using MovieStudio.Controls;
using MovieStudio.Interop.EffectXml;
using MovieStudio.Interop.ThemeXml;
using Xunit;
using ParserType = MovieStudio.Classes.AccordionItems.ThemesEffectsOverlayParser.ParserType;
using ThemeType = MovieStudio.Interop.ThemeXml.ThemeItem.ThemeTypeEnum;

namespace MovieStudio.Tests
{
	/// <summary>
	/// Themes, transitions and effects as the library tabs and the theme wizard find them in the
	/// folders that the engine stand-in ships (Content/ beside it; the user's folders stay empty here).
	/// </summary>
	public class ThemeTests
	{
		// Records what a library parser reports.
		internal class Listener : IMixedThemeEffectOverlayParserListener
		{
			public readonly List<string> Added = new List<string>();
			public readonly List<EffectXml> Effects = new List<EffectXml>();
			public readonly List<OverlayPreviewItem.OverlayType> Overlays = new List<OverlayPreviewItem.OverlayType>();
			public readonly ManualResetEvent Completed = new ManualResetEvent(false);

			public void ClearFileList() { }
			public bool GuessCanHandleFile(Peru.Uri uri) { return true; }
			public void AddUribasedItem(Peru.Uri newUri, BackgroundWorker w) { lock (Added) Added.Add(newUri.Filename); }
			public void AddEffectXmlbasedItem(EffectXml xml, BackgroundWorker w) { lock (Effects) Effects.Add(xml); }
			public void AddThemeXmlbasedItem(ThemeXml xml, BackgroundWorker w) { }
			public void AddOverlaybasedItem(OverlayPreviewItem.OverlayType type) { Overlays.Add(type); }
			public void OnParserCompleted() { Completed.Set(); }
		}

		private static Peru.Uri Shipped(string sub)
		{
			return Peru.Pathes.NativePathToUri(Path.Combine(Path.GetDirectoryName(typeof(ThemeTests).Assembly.Location), "Content", sub));
		}

		// The pairs go in as the tabs add them: the shipped folder, then the user's (none here).
		private static Listener Parse(params Tuple<string, ParserType>[] pairs)
		{
			var listener = new Listener();
			using (var parser = new ThemesEffectsOverlayParser())
			{
				parser.SetListener(listener);
				foreach (var pair in pairs)
					parser.addUriPair(Shipped(pair.Item1), new Peru.Uri(""), pair.Item2);
				parser.Start();
				Assert.True(listener.Completed.WaitOne(20000));
			}
			return listener;
		}

		// The wizard's first page lists the themes of the themes folders (ThemeManager, which
		// ThemesEffectsOverlayParser asks); the selected theme gives the intro (begin) and credits
		// (end) backgrounds, and its music is looped under them. (A manager made here, not by
		// ThemeManager.Get: another test's ThemeManager.DeInit disposes those.)
		[Fact]
		public void ThemeWizardListsTheShippedThemeWithIntroCreditsAndMusic()
		{
			using (var themes = new ThemeManager(Shipped("Themes/").ToString(), ""))
			{
				ThemeXml theme = Assert.Single(themes);

				Assert.Equal("Sample", theme.LocalizedName);
				Assert.Equal("Themes.Sample", theme.TextID);
				Assert.Equal(Shipped("Themes/Sample/theme.xml"), theme.ThemeURI);
				Assert.Equal(new[] { ThemeType.tt_background, ThemeType.tt_background, ThemeType.tt_subtitle, ThemeType.tt_backgroundmusic },
					theme.Select(i => i.ThemeType).ToArray());
				Assert.Equal(ThemeItem.ThemePositionEnum.tp_begin, theme.GetThemeItem(0).ThemePosition);
				Assert.Equal(ThemeItem.ThemePositionEnum.tp_end, theme.GetThemeItem(1).ThemePosition);
				Assert.Equal(5, theme.GetThemeItem(0).DefaultDuration);

				ThemeItem music = theme.GetThemeItem(3);
				Assert.Equal(1, music.SoundLayerCount);
				Assert.True(Peru.System.FileExists(new Peru.Uri(music.ThemeItemURI, music.GetThemeSoundLayer(0).AudioSourceUri)));
			}
		}

		// The Transitions and Effects tabs list the effects folders; the Intros/Credits, Text, Audio,
		// Animations and Stickers tabs the theme items of the themes, animations and stickers folders.
		// A theme item added to the timeline keeps its theme file and index, from which a reopened
		// project reads it back.
		[Fact]
		public void LibraryTabsFindTheShippedKindsAndATimelineItemReadsItsThemeItemBack()
		{
			Listener found = Parse(Tuple.Create("Effects/", ParserType.pt_Effects_Transitions),
				Tuple.Create("Effects/", ParserType.pt_Effects_Filter));

			EffectXml transition = Assert.Single(found.Effects, e => e.GetEffectType == EffectXml.EffectType.et_transition);
			Assert.Equal("Crossfade", transition.GetDefaultText());
			Assert.Equal(Shipped("Effects/crossfade/effect.xml"), transition.GetEffectUri());
			Assert.True(Peru.System.FileExists(transition.GetIconURIForSize(96)));
			Assert.Equal(10, found.Effects.Count(e => e.GetEffectType == EffectXml.EffectType.et_filter));

			var items = new List<ThemeItem>();
			var managers = new[] { "Themes/", "Themes/Animations/", "Themes/Stickers/" }.Select(f => new ThemeManager(Shipped(f).ToString(), "")).ToList();
			foreach (ThemeManager themes in managers)
				items.AddRange(themes.SelectMany(t => t));
			foreach (ThemeType kind in new[] { ThemeType.tt_background, ThemeType.tt_subtitle, ThemeType.tt_backgroundmusic, ThemeType.tt_overlay, ThemeType.tt_sticker })
				Assert.Contains(items, i => i.ThemeType == kind);

			ThemeItem credits = items.Single(i => i.DefaultText == "Closing credits");
			var dropped = new ThemeItemTransferObject(this, credits);
			Assert.Equal(TransferObject.FilterChainedTransferredObject, dropped.FilterValue);
			Assert.Equal(8, dropped.pictureDuration);
			using (var reopened = new ThemeXml(credits.ThemeItemURI))
				Assert.Equal("Themes.Titles.Closing", reopened.GetThemeItem(int.Parse(credits.ThemeItemURI.Fragment)).TextID);
			managers.ForEach(m => m.Dispose());
		}

		// An effect dropped on the timeline gets the settings of its kind by its folder
		// (FilterEffectsProvider, as VideoEffectsItem asks it): every shipped filter is known.
		[Fact]
		public void EveryShippedFilterIsKnownWhenAddedToTheTimeline()
		{
			var provider = new FilterEffectsProvider(Shipped("Effects/"), new Peru.Uri(""));
			var kinds = new List<FilterEffects>();
			using (EffectManager manager = EffectManager.CreateInstance())
			{
				Assert.True(manager.ScanPathes(Shipped("Effects/"), new Peru.Uri("")));
				for (int i = 0; i < manager.GetFilterCount(); i++)
					kinds.Add(provider.ConvertUriToAllowedEffectFilterId(manager.GetFilter(i).GetEffectUriRelative(), EffectDestinationControl.EffectsTimeline));
			}

			Assert.Equal(Enum.GetValues(typeof(FilterEffects)).Cast<FilterEffects>().Where(k => k != FilterEffects.None).OrderBy(k => k), kinds.OrderBy(k => k));
			Assert.Equal("Sepia", provider.FilterEffectsToString(FilterEffects.Sepia));
		}
	}
}

using System;
using Adav2.Interop;
using Adav2.Interop.Types;
using MovieStudio.Adav;
using Xunit;

namespace MovieStudio.Tests
{
	public class WizardTests
	{
		// The drive library stand-in reaches no device, so the disc a burn would meet is put in
		// its drive here: this is the state the library reads from a real drive.
		private static Drive DriveWithDisc(bool bWritable, bool bErasable, bool bEmpty, MediumType type)
		{
			Disc disc = new Disc();
			typeof(Disc).GetProperty("IsWritable").SetValue(disc, bWritable);
			typeof(Disc).GetProperty("IsErasable").SetValue(disc, bErasable);
			typeof(Disc).GetProperty("IsEmpty").SetValue(disc, bEmpty);
			typeof(Disc).GetProperty("MediumType").SetValue(disc, type);
			Drive drive = new Drive(IntPtr.Zero);
			typeof(Drive).GetProperty("Disc").SetValue(drive, disc);
			return drive;
		}

		[Fact]
		public void EmptyWritableDiscOfTheProjectTypeIsBurnedWithoutErasing()
		{
			bool bErase;
			Assert.Equal(AdavHandler.DriveCheckErrors.None, AdavHandler.checkIsWritableDisc(DriveWithDisc(true, false, true, MediumType.DVD_PLUS_R), true, out bErase));
			Assert.False(bErase);
			Assert.Equal(AdavHandler.DriveCheckErrors.None, AdavHandler.checkIsWritableDisc(DriveWithDisc(true, false, true, MediumType.BD_R), false, out bErase));
			Assert.False(bErase);
		}

		[Fact]
		public void UsedDiscThatCanBeErasedMustBeErasedFirst()
		{
			bool bErase;
			// a closed rewritable disc: not writable as it is, but erasable
			Assert.Equal(AdavHandler.DriveCheckErrors.None, AdavHandler.checkIsWritableDisc(DriveWithDisc(false, true, false, MediumType.DVD_PLUS_RW), true, out bErase));
			Assert.True(bErase);
		}

		[Fact]
		public void UsedDiscThatCannotBeErasedIsRefused()
		{
			bool bErase;
			Assert.Equal(AdavHandler.DriveCheckErrors.NotWritable, AdavHandler.checkIsWritableDisc(DriveWithDisc(true, false, false, MediumType.DVD_MINUS_R), true, out bErase));
			Assert.Equal(AdavHandler.DriveCheckErrors.NotWritable, AdavHandler.checkIsWritableDisc(DriveWithDisc(false, false, true, MediumType.DVD_MINUS_R), true, out bErase));
			Assert.False(bErase);
		}

		[Fact]
		public void DiscOfTheOtherProjectTypeIsTheWrongMedium()
		{
			bool bErase;
			// the type is checked before the erase question, so a used disc of the wrong type is
			// never offered for erasing
			Assert.Equal(AdavHandler.DriveCheckErrors.WrongMediaType, AdavHandler.checkIsWritableDisc(DriveWithDisc(true, true, false, MediumType.BD_RE), true, out bErase));
			Assert.False(bErase);
			Assert.Equal(AdavHandler.DriveCheckErrors.WrongMediaType, AdavHandler.checkIsWritableDisc(DriveWithDisc(true, false, true, MediumType.DVD_PLUS_R), false, out bErase));
		}

		[Fact]
		public void DriveWithoutDiscReportsNoDisc()
		{
			bool bErase;
			Assert.Equal(AdavHandler.DriveCheckErrors.NoDisc, AdavHandler.checkIsWritableDisc(new Drive(IntPtr.Zero), true, out bErase));
			Assert.Equal(AdavHandler.DriveCheckErrors.NoDisc, AdavHandler.checkIsWritableDisc(null, false, out bErase));
		}
	}
}

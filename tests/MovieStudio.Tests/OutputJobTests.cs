using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MovieStudio.Interop.Profile;
using MovieStudio.Output.Classes;
using Xunit;

namespace MovieStudio.Tests
{
    /// <summary>
    /// The format page's profile list: OutputPageData selects a new wrapper of the format's first
    /// profile, and the list must find it among its own wrappers.
    /// </summary>
    public class OutputJobTests
    {
        [Fact]
        public void ProfileWrapperEqualsTheListWrapperOfTheSameProfileOnly()
        {
            string profiles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "Profiles", "profile.xml");
            using (var formats = new MediaFormats(Peru.Pathes.NativePathToUri(profiles)))
            {
                MediaFormat format = formats.First(f => f.MediaFormatSubType == MediaFormat.MediaFormatSubTypeEnum.msf_fileexport);
                var list = new List<GroupedProfileWrapper>();
                foreach (Profile profile in format)
                    list.Add(new GroupedProfileWrapper(profile, format.TranslatedText));
                var selected = new GroupedProfileWrapper(format.GetProfile(0), format.TranslatedText);

                Assert.True(list[0].Equals(list[0]));
                Assert.Equal(0, list.IndexOf(selected));
                Assert.False(list[1].Equals(selected));
            }
        }
    }
}

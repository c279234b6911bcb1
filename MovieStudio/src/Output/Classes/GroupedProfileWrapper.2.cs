using System;
using MovieStudio.Interop.Profile;

namespace MovieStudio.Output.Classes {
    /// <summary>
    /// Pairs a profile with the format name it is grouped under.
    /// </summary>
    public class GroupedProfileWrapper {

        private Profile m_profile;
        private string m_formatName;

        public GroupedProfileWrapper(Profile profile, string formatName) {
            m_profile = profile;
            m_formatName = formatName;
        }

        public Profile Profile {
            get { return m_profile; }
            set { m_profile = value; }
        }

        public string FormatName {
            get { return m_formatName; }
            set { m_formatName = value; }
        }

        /// <summary>
        /// We need to override the equals and hashcode for
        /// the CollectionViewSource to group the content properly
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj) {
            return m_profile.Equals(obj is GroupedProfileWrapper ? ((GroupedProfileWrapper)obj).m_profile : obj);
        }

        /// <summary>
        /// We need to override the equals and hashcode for
        /// the CollectionViewSource to group the content properly
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            return m_profile.GetHashCode();
        }
    }
}

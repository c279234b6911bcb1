/*
 * Wraps one native profile and exposes its type, its text and description (each with a text id),
 * its file extension, and its video and audio parts. Text values are read from native code on each
 * access and converted with Peru.String.getString. TranslatedText looks up a localized string
 * through AshLangManager when a text id exists. Two profiles are equal when both text id and type
 * match, and the hash code is built from the same pair and cached. IsEnabled is managed state only
 * and never reaches native code.
 */
using Ash_Lang2;
using Peru;
using System;
using System.Runtime.InteropServices;

namespace MovieStudio.Interop.Profile
{
    public class Profile : BaseObject
    {
        /// <summary>
        /// Values mirror the native enum by position, with pt_unknown as 0, because the native
        /// getter returns this enum directly.
        /// </summary>
        public enum ProfileTypeEnum
        {
            pt_unknown,
            pt_normal,
            pt_hd,
            pt_hd1080,
            pt_uhd
        }

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern ProfileTypeEnum moviestudio_amf2_profile_IProfile_getType(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getTextId(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getDescriptionTextId(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getDescriptionText(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getExtension(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getVideo(IntPtr pInstance);

        [DllImport("moviestudio_shared.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr moviestudio_amf2_profile_IProfile_getAudio(IntPtr pInstance);

        /// <summary>
        /// Each new wrapper starts enabled; the flag lives only in this object, so a second wrapper
        /// for the same native pointer has its own flag.
        /// </summary>
        internal Profile(IntPtr _instance)
            : base(_instance)
        {
            IsEnabled = true;
        }

        public ProfileTypeEnum ProfileType
        {
            get
            {
                return moviestudio_amf2_profile_IProfile_getType(instance);
            }
        }

        public string TextId
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IProfile_getTextId(instance));
            }
        }

        public string Text
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IProfile_getText(instance));
            }
        }

        public string TranslatedText
        {
            get
            {
                // An empty text id skips the language lookup entirely and gives back the raw Text.
                if (TextId.Length == 0)
                {
                    return Text;
                }

                return AshLangManager.GetLocalString(TextId, Text);
            }
        }

        public string DescriptionTextId
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IProfile_getDescriptionTextId(instance));
            }
        }

        public string DescriptionText
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IProfile_getDescriptionText(instance));
            }
        }

        /// <summary>
        /// Zero marks the hash as not yet computed; if the combined string's hash is itself 0, it
        /// is recomputed on each call with the same result.
        /// </summary>
        protected int nHashCode = 0;

        public override int GetHashCode()
        {
            if (nHashCode == 0)
            {
                // Uses the same two values as Equals; for example, TextId "abc" with pt_hd hashes
                // the string "abcpt_hd".
                string combined = TextId + ProfileType.ToString();
                nHashCode = combined.GetHashCode();
            }
            return nHashCode;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Exact type check, so an instance of a subclass never equals a Profile, even with
            // matching fields.
            if (obj.GetType() == typeof(Profile))
            {
                // String equality here is ordinal and case-sensitive, and the type is compared
                // only when the ids match.
                if (TextId.Equals(((Profile)obj).TextId))
                {
                    return ProfileType.Equals(((Profile)obj).ProfileType);
                }

                return false;
            }

            return false;
        }

        public Video Video
        {
            get
            {
                // A zero native pointer means no video part and maps to null; otherwise a new
                // wrapper is made on every read.
                IntPtr video = moviestudio_amf2_profile_IProfile_getVideo(instance);
                if (video == IntPtr.Zero)
                {
                    return null;
                }
                return new Video(video);
            }
        }

        public Audio Audio
        {
            get
            {
                IntPtr audio = moviestudio_amf2_profile_IProfile_getAudio(instance);
                if (audio == IntPtr.Zero)
                {
                    return null;
                }
                return new Audio(audio);
            }
        }

        public string Extension
        {
            get
            {
                return Peru.String.getString(moviestudio_amf2_profile_IProfile_getExtension(instance));
            }
        }

        public bool IsEnabled { get; set; }
    }
}

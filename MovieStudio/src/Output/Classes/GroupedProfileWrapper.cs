using System;

using System.Windows;


namespace MovieStudio.Output.Classes
{
  public class GroupedProfileWrapper
  {
    MovieStudio.Interop.Profile.Profile m_profile;
    string m_formatName;
   
    public GroupedProfileWrapper(MovieStudio.Interop.Profile.Profile profile, string formatName)
    {
      this.m_profile = profile;
      this.m_formatName = formatName;
    }

    public MovieStudio.Interop.Profile.Profile Profile
    {
      get
      {
        return this.m_profile;
      }
      set
      {
        this.m_profile = value;
      }
    }

    public string FormatName
    {
      get
      {
        return this.m_formatName;
      }
      set
      {
        this.m_formatName = value;
      }
    }

    /// <summary>
    /// Equality and hash come from the wrapped profile. Another wrapper is compared by its
    /// profile, any other obj is passed unchanged to the profile's Equals, and a null profile
    /// throws here.
    /// </summary>
    public override bool Equals(object obj)
    {
      return m_profile.Equals(obj is GroupedProfileWrapper ? ((GroupedProfileWrapper)obj).m_profile : obj);
    }
    public override int GetHashCode()
    {
      return m_profile.GetHashCode();
    }
  }
}

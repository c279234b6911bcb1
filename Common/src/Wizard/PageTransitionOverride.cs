using System;

namespace Common.Wizard
{
	/// <summary>
	/// Possible values to override the next and previous storyboard for transient pages
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class PageTransitionOverride : Attribute
	{
		/// <summary>
		/// The possible kind of storyboards one could override
		/// </summary>
		public enum TransitionTypeEnum
		{
			FadeInNextPage,
			FadeInPrevPage,
			FadeOutNextPage,
			FadeOutPrevPage
		}

		/// <summary>
		/// The overriden storyboard
		/// </summary>
		public TransitionTypeEnum TransitionType { get; set; }

		/// <summary>
		/// Create a new instance
		/// </summary>
		/// <param name="type">the overriden storyboard</param>
		public PageTransitionOverride(TransitionTypeEnum type)
		{
			TransitionType = type;
		}
	}

	/// <summary>
	/// Marks a property that supplies replacement text for the previous or next button.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited=true)]
	public class PageButtonCaptionOverride : Attribute
	{
		public enum PageButtonTypeEnum
		{
			ButtonPrev,
			ButtonNext
		}

		public PageButtonTypeEnum ButtonType { get; set; }

		public PageButtonCaptionOverride(PageButtonTypeEnum type)
		{
			ButtonType = type;
		}
	}
}

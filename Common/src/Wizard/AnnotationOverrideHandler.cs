/*
 * Looks up per-page overrides by reflection on any object. Each public method walks the object's
 * public properties and inspects their custom attributes, inherited ones included. For the first
 * attribute that matches the requested button or transition, it reads that property's current
 * value. Matching stops at the first hit in the order GetProperties returns, and reflection does
 * not guarantee that order, so two properties tagged for the same target give an unspecified
 * winner. The private getters throw when the matched property has no getter.
 */
using System;
using System.Reflection;
using System.Windows.Media.Animation;

namespace Common.Wizard
{
    public class AnnotationOverrideHandler
    {
        /// <summary>
        /// Uses as, so a value that is null or not a Storyboard comes back as null, which callers
        /// cannot tell apart from no override being found.
        /// </summary>
        private static Storyboard getStoryboardFromProperty(object obj, PropertyInfo info)
        {
            if (!info.CanRead)
                throw new Exception("property for Storyboard not readable: " + info.ToString());

            return info.GetValue(obj, null) as Storyboard;
        }

        /// <summary>
        /// Returns null when the value is null or not a string.
        /// </summary>
        private static string getStringFromProperty(object obj, PropertyInfo info)
        {
            if (!info.CanRead)
                throw new Exception("property for string is not readable: " + info.ToString());

            return info.GetValue(obj, null) as string;
        }

        /// <summary>
        /// The unboxing cast throws when the property value is null or not a bool; there is no
        /// fallback.
        /// </summary>
        private static bool getBoolFromProperty(object obj, PropertyInfo info)
        {
            if (!info.CanRead)
                throw new Exception("property for bool is not readable: " + info.ToString());

            return (bool)info.GetValue(obj, null);
        }

        /// <summary>
        /// bResult is written only when a matching property is found and true is returned; on false
        /// it keeps whatever the caller passed in. Example: a property tagged ButtonNext that holds
        /// false yields true with bResult set to false.
        /// </summary>
        public static bool TryGetOverriageButtonEnabled(object obj, PageButtonEnableOverride.PageButtonTypeEnum buttonType, ref bool bResult)
        {
            foreach (PropertyInfo info in obj.GetType().GetProperties())
            {
                object[] atts = info.GetCustomAttributes(true);
                foreach (var att in atts)
                {
                    if (att is PageButtonEnableOverride)
                    {
                        PageButtonEnableOverride attr = (PageButtonEnableOverride)att;
                        if (attr.ButtonType == buttonType)
                        {
                            bResult = getBoolFromProperty(obj, info);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns string.Empty when no property is tagged for buttonType, but null when a tagged
        /// property holds null or a non-string value, so callers that check only for empty will
        /// pass null on.
        /// </summary>
        public static string TryGetOverrideButtonCaption(object obj, PageButtonCaptionOverride.PageButtonTypeEnum buttonType)
        {
            foreach (PropertyInfo info in obj.GetType().GetProperties())
            {
                object[] atts = info.GetCustomAttributes(true);
                foreach (var att in atts)
                {
                    if (att is PageButtonCaptionOverride)
                    {
                        PageButtonCaptionOverride attr = (PageButtonCaptionOverride)att;
                        if (attr.ButtonType == buttonType)
                        {
                            return getStringFromProperty(obj, info);
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries to receive the Storyboard object for overridden page transitions. onEnter = true means that we are currently dealing with transitions for the page that is beeing entered,
        /// onEnter = false will find the overridden storyboard for page exit transitions. onNext defines the page transition direction.
        /// </summary>
        /// <param name="obj">The object to receive the check</param>
        /// <param name="onEnter">Specifies whether we search the Memory for the on enter transition (true) or on exit transition (false)</param>
        /// <param name="onNext">Specifies the page transition direction. true = forward</param>
        /// <returns>The Storyboard structure of the override or NULL if not found</returns>
        public static Storyboard TryGetOverrideStoryboard(object obj, bool onEnter, bool onNext)
        {
            foreach (PropertyInfo info in obj.GetType().GetProperties())
            {
                object[] atts = info.GetCustomAttributes(true);
                foreach (var att in atts)
                {
                    if (att is PageTransitionOverride)
                    {
                        PageTransitionOverride attr = (PageTransitionOverride)att;
                        // Each transition type matches one combination of the flags: FadeIn types
                        // need onEnter true, FadeOut types need it false, and Next versus Prev
                        // follows onNext. Example: leaving a page while going back (onEnter false,
                        // onNext false) selects FadeOutPrevPage. Any other combination reaches
                        // break, and the search continues.
                        switch (attr.TransitionType)
                        {
                            case PageTransitionOverride.TransitionTypeEnum.FadeInNextPage:
                                if ((onEnter == true) && (onNext == true))
                                {
                                    return getStoryboardFromProperty(obj, info);
                                }
                                break;
                            case PageTransitionOverride.TransitionTypeEnum.FadeInPrevPage:
                                if ((onEnter == true) && (onNext == false))
                                {
                                    return getStoryboardFromProperty(obj, info);
                                }
                                break;
                            case PageTransitionOverride.TransitionTypeEnum.FadeOutNextPage:
                                if ((onEnter == false) && (onNext == true))
                                {
                                    return getStoryboardFromProperty(obj, info);
                                }
                                break;
                            case PageTransitionOverride.TransitionTypeEnum.FadeOutPrevPage:
                                if ((onEnter == false) && (onNext == false))
                                {
                                    return getStoryboardFromProperty(obj, info);
                                }
                                break;
                        }
                    }
                }
            }
            // Null here means no matching attribute was found on any property.
            return null;
        }
    }
}

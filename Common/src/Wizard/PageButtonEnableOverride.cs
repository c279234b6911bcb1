/*
 * Marks a property as supplying the enabled state for one wizard navigation button;
 * AnnotationOverrideHandler reads the tagged property's bool value, and AllowMultiple lets one
 * property drive several buttons.
 */
using System;

namespace Common.Wizard
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple=true, Inherited=true)]
    public class PageButtonEnableOverride : Attribute
    {
        public enum PageButtonTypeEnum
        {
            ButtonHelp,
            ButtonPrev,
            ButtonNext,
            ButtonAbort
        }

        public PageButtonTypeEnum ButtonType
        {
            get;
            set;
        }

        public PageButtonEnableOverride(PageButtonTypeEnum type)
        {
            ButtonType = type;
        }
    }
}

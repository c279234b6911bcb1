/*
 * Timeline control for a video filter effect, holding effect item data and showing a caption
 * localized from the data's text id and default text. The effect-XML constructor maps the effect
 * URI to a filter id and attaches a matching effect object; the data constructor only refreshes
 * the texts of shader effects. Both raise a Caption change at the end, because the data context is
 * set before the data is filled.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace MovieStudio
{
    /// <summary>
    /// Interaction logic for VideoEffectsItem.xaml
    /// </summary>
    public partial class VideoEffectsItem : Controls.NotifyPropertyChangedUserControl, Interfaces.ITimelineVisualItem
    {
        /// <summary>
        /// Filled by the effect-XML constructor; the data constructor replaces it with the caller's
        /// object.
        /// </summary>
        private MovieStudio.Interop.ItemData.VideoEffectItemData m_data = new MovieStudio.Interop.ItemData.VideoEffectItemData();

        public VideoEffectsItem(double fDuration, Interop.EffectXml.EffectXml effectXml)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data.Duration = fDuration;
            m_data.TextId = effectXml.GetTextID();
            m_data.DefaultText = effectXml.GetDefaultText();

            // The relative effect URI is converted to a filter id allowed on the effects timeline,
            // and the enum value is stored as an int.
            MovieStudio.Controls.FilterEffects effect = MainWindow.Instance.GetEffectsProvider().ConvertUriToAllowedEffectFilterId(effectXml.GetEffectUriRelative(), Controls.EffectDestinationControl.EffectsTimeline);
            m_data.FilterEffectType = (int)effect;

            // Checked in order color correction, sharpen, simple shader; an effect matching none
            // of them keeps data without an effect object.
            if (Classes.utils.IsVideoColorCorrectionEffect(effect))
            {
                Interop.ItemData.VideoColorCorrectionEffect videoEffect = new Interop.ItemData.VideoColorCorrectionEffect();
                m_data.SetEffect(videoEffect);
            }
            else if (Classes.utils.IsVideoSharpenEffect(effect))
            {
                Interop.ItemData.VideoSharpenEffect shapeSharp = new Interop.ItemData.VideoSharpenEffect();
                // The sharpen effect starts with a sharpness of 0.3.
                shapeSharp.Sharpness = 0.3;
                m_data.SetEffect(shapeSharp);
            }
            else if (Classes.utils.IsSimpleShaderEffect(effect))
            {
                Interop.ItemData.SimpleShaderEffect shader = new Interop.ItemData.SimpleShaderEffect();
                // The shader keeps the relative effect URI, which the data constructor later uses
                // to look its texts up again.
                shader.URI = effectXml.GetEffectUriRelative();
                m_data.SetEffect(shader);
            }

            this.Height = Classes.GlobalDefines.timeline_filteritem_height;
            firePropertyChanged("Caption");
        }

        public VideoEffectsItem(MovieStudio.Interop.ItemData.VideoEffectItemData data)
        {
            InitializeComponent();

            this.DataContext = this;

            m_data = data;
            String sTextId = "";
            String sDefault = "";

            // Only shader effects have their text id and default text re-resolved from the shader
            // URI; other effects keep the texts already stored in the data.
            if (m_data.HasEffect)
            {
                Interop.ItemData.VideoEffect effect = m_data.GetEffect();
                if (null != effect)
                {
                    Interop.ItemData.SimpleShaderEffect shader = effect as Interop.ItemData.SimpleShaderEffect;
                    if (null != shader)
                    {
                        MainWindow.Instance.GeEffectsDetailProvider().GetTextIdAndDefault(shader.URI, out sTextId, out sDefault);

                        m_data.TextId = sTextId;
                        m_data.DefaultText = sDefault;
                    }
                }
            }

            this.Height = Classes.GlobalDefines.timeline_filteritem_height;
            // Raised after the data is assigned so the binding made when DataContext was set
            // rereads the caption.
            firePropertyChanged("Caption");
        }

        void m_data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            firePropertyChanged("Caption");
        }

        #region ITimelineVisualItem Members

        public string Caption
        {
            get
            {
                // The caption is rebuilt from the current text id and default text on every read,
                // and is empty when there is no data.
                if (null == m_data)
                    return "";
                return Ash_Lang2.AshLangManager.GetLocalString(m_data.TextId, m_data.DefaultText);
            }
        }

        #endregion

        public MovieStudio.Interop.ItemData.VideoEffectItemData Data
        {
            get
            {
                return m_data;
            }
        }
    }
}

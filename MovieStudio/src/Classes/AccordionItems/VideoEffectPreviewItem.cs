/*
 * Wraps one effect description as a preview list entry whose label, icon and search text come from
 * the effect itself. The label is localized from the effect's text ID and default text, and the
 * search text is a lower-case copy fixed at construction. Nothing loads in the background, so the
 * item never reports loading and CancelPendingThreads does nothing.
 */
using System;
using System.ComponentModel;

using System.Windows;

using Ash = Ash_Lang2;
using EfXml = MovieStudio.Interop.EffectXml;


using Common;

using Peru;
using Uri = Peru.Uri;

using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MovieStudio.Classes.AccordionItems
{
	public class VideoEffectPreviewItem : IEffectXmlBasedPreviewItem
	{
		protected Boolean m_bSelected;

		protected EfXml.EffectXml m_Effectxml;

		protected bool m_bIsItemVisible;

		protected String m_sLabelForSearch;

		#region Constructors

		public VideoEffectPreviewItem(EfXml.EffectXml effectxml)
		{
			m_bIsItemVisible = true;
			m_bSelected = false;

			m_Effectxml = effectxml;

			// Computed once, so a later change in the localized text updates Label but not what
			// the filter matches.
			m_sLabelForSearch = Ash.AshLangManager.GetLocalString(m_Effectxml.GetTextID(), m_Effectxml.GetDefaultText()).ToLower();
		}

		#endregion

		#region Properties and Overrides

		public bool Selected
		{
			get { return m_bSelected; }
			set
			{
				m_bSelected = value;
				if (PropertyChanged != null)
				{
					PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
					PropertyChanged(this, new PropertyChangedEventArgs("SelectedOpacity"));
				}
			}
		}

		/// <summary>
		/// Builds a new image for the size-96 icon URI on every read. Freezing makes it read-only
		/// and usable across threads, and null is returned when the effect gives no URI.
		/// </summary>
		public ImageSource Icon
		{
			get
			{
				Uri IconURI = m_Effectxml.GetIconURIForSize(96);
				if (IconURI != null)
				{
					// The library URI is converted through its string form because BitmapImage
					// takes a System.Uri.
					BitmapImage img = new BitmapImage(new System.Uri(IconURI.ToString()));
					if (img.CanFreeze == true)
					{
						img.Freeze();
					}
					return img;
				}

				return null;
			}
		}


		public string Label
		{
			get { return Ash.AshLangManager.GetLocalString(m_Effectxml.GetTextID(), m_Effectxml.GetDefaultText()); }
		}

		public string SubLabel
		{
			get { return ""; }
		}

		public double ImageWidth
		{
			get
			{
				return MainWindow.Instance.GetEffectListItemScaleValue();
			}
		}

		public double ImageHeight
		{
			get
			{
				// Height is always 1.2 times the width, and both follow the main window's effect
				// list scale.
				return MainWindow.Instance.GetEffectListItemScaleValue() * 1.2;
			}
		}

		public void RefreshSize()
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
				PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
			}
		}

		public void ReloadThumbnail()
		{ //not needed because image is static, use refresh size instead
			RefreshSize();
		}

		#endregion

		#region INotifyPropertyChanged Member

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region IEffectXmlBasedPreviewItem Member

		/// <summary>
		/// Explicit implementation, so the effect is reachable only through the interface.
		/// </summary>
		EfXml.EffectXml IEffectXmlBasedPreviewItem.Xml
		{
			get { return m_Effectxml; }
		}

		#endregion

		#region IPreviewItem Member

		public PreviewItemType getItemType
		{
			get { return PreviewItemType.pit_videoeffect; }
		}

		public void CancelPendingThreads() { }

		public bool IsLoading { get { return false; } }

		public bool DoDisplayItemActionContainer
		{
			get { return false; }
		}

		public void AddContextMenuEntry(MainCommands command)
		{
		}

		internal void firePropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// There is no type stage here; only the search caption decides, matched case-sensitively
		/// against the lower-case label, and an empty caption shows the item.
		/// </summary>
		public void UpdateFilter(PreviewItemFilter filter)
		{
			m_bIsItemVisible = true;

			if (filter.FilterCaption.Length > 0)
			{
				m_bIsItemVisible = m_sLabelForSearch.Contains(filter.FilterCaption);
			}

			firePropertyChanged("IsItemVisible");
		}

		public Visibility IsItemVisible
		{
			get
			{
				if (m_bIsItemVisible)
					return Visibility.Visible;

				return Visibility.Collapsed;
			}
		}
		#endregion
	}

}

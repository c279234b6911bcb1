/*
 * Presents a theme description as a selectable preview item for a bound list. It exposes the
 * theme's text id and localized name, a size scaled from the main window, and an image loaded from
 * theme.png in the theme's folder. PropertyChanged tells bindings when the selection changes or
 * when RefreshSize asks them to re-read the size.
 */
using System;
using System.ComponentModel;
using MovieStudio.Interop.ThemeXml;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.Classes.AccordionItems
{
	public class ThemeMainPreviewItem : IThemeXmlBasedPreviewItem
	{
		protected bool m_bSelected;

		protected ThemeXml m_ThemeMainXml;





		public ThemeMainPreviewItem(ThemeXml themeMainXml)
		{
			m_bSelected = false;
			m_ThemeMainXml = themeMainXml;
		}

		#region IPreviewItem Members

		/// <summary>
		/// Also raises SelectedOpacity, so anything bound to it re-evaluates when the selection
		/// changes.
		/// </summary>
		public bool Selected
		{
			get
			{
				return m_bSelected;
			}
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

		#endregion

		#region IListableItem Members



		public string ThemeTextId
		{
			get { return m_ThemeMainXml.TextID; }
		}

		public string Label
		{
			get { return m_ThemeMainXml.LocalizedName; }
		}

		public double ImageWidth
		{
			get { return MainWindow.Instance.GetEffectListItemScaleValue(); }
		}


		public double ImageHeight
		{
			// Height is 1.2 times the scale value: a scale of 100 gives 100 wide by 120 high.
			get { return MainWindow.Instance.GetEffectListItemScaleValue() * 1.2; }
		}


		/// <summary>
		/// The image is rebuilt on every read. It is null when theme.png is missing from the theme
		/// file's parent folder or when loading throws.
		/// </summary>
		public System.Windows.Media.ImageSource PreviewImage
		{
			get
			{
				Uri url = new Uri(m_ThemeMainXml.ThemeURI.ParentFolderURI, new Uri("theme.png"));

				System.Windows.Media.ImageSource img;

				if (Peru.System.FileExists(url))
				{
					try
					{
						img = utils.LoadImageWithFreeImage(url, true);
					}
					catch (Exception)
					{
						img = null;
					}
				}
				else
				{
					return null;
				}
				return img;
			}
		}


		/// <summary>
		/// Raising these makes bindings re-read ImageWidth and ImageHeight, which pull the current
		/// scale from MainWindow.
		/// </summary>
		public void RefreshSize()
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("ImageWidth"));
				PropertyChanged(this, new PropertyChangedEventArgs("ImageHeight"));
			}
		}

		/// <summary>
		/// Only re-raises the size properties. PreviewImage is not re-notified.
		/// </summary>
		public void ReloadThumbnail()
		{
			RefreshSize();

		}



		#endregion

		#region INotifyPropertyChanged Member

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region IThemeXmlBasedPreviewItem Members

		public Interop.ThemeXml.ThemeXml Xml
		{
			get { return m_ThemeMainXml; }
		}

		#endregion

		#region public methods

		/// <summary>
		/// Nothing loads asynchronously here, so there is nothing to cancel and IsLoading is always
		/// false.
		/// </summary>
		public void CancelPendingThreads()
		{
		}

		public bool IsLoading
		{
			get
			{
				return false;
			}
		}

		#endregion


	}
}

/*
 * Presents one item of a theme as a selectable preview item for a bound list. It exposes the
 * item's localized name, a size scaled from the main window, and an image. Audio items show a
 * fixed music-folder icon from the resources. Other items load a PNG named after the item URI's
 * fragment from the same folder. PropertyChanged tells bindings about selection changes and size
 * refreshes.
 */
using System;
using System.ComponentModel;
using MovieStudio.Interop.ThemeXml;
using Peru;
using Uri = Peru.Uri;

namespace MovieStudio.Classes.AccordionItems
{
	public class ThemeSubPreviewItem : IThemeItemBasedPreviewItem
	{
		protected bool m_bSelected;

		protected ThemeItem m_ThemeItem;


		public ThemeSubPreviewItem(ThemeItem themeItem)
		{
			m_bSelected = false;
			m_ThemeItem = themeItem;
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

		public bool IsMusicItem
		{
			get { return m_ThemeItem.ThemeType == ThemeItem.ThemeTypeEnum.Audio; }
		}


		/// <summary>
		/// For a non-audio item whose URI fragment is "intro", looks for intro.png in the item
		/// URI's parent folder. Returns null when that file is missing or fails to load. The image
		/// is rebuilt on every read.
		/// </summary>
		public System.Windows.Media.ImageSource PreviewImage
		{
			get
			{
				string szfilename;
				System.Windows.Media.ImageSource img;
				Uri u;

				if (m_ThemeItem.ThemeType != ThemeItem.ThemeTypeEnum.Audio)
				{
					szfilename = m_ThemeItem.ThemeItemURI.Fragment;

					u = new Uri(m_ThemeItem.ThemeItemURI.ParentFolderURI, new Uri(szfilename + ".png"));

					if (!Peru.System.FileExists(u))
					{
						return null;
					}

					try
					{
						img = utils.LoadImageWithFreeImage(u, true);
					}

					catch (Exception)
					{
						img = null;
					}

				}
				else
				{
					return utils.getImageSourceFromResourceFile("/Resources/folder_music.png", false);
				}

				return img;
			}
		}

		#endregion


		public string Label
		{
			get { return m_ThemeItem.LocalizedName; }
		}

		public double ImageWidth
		{
			get { return MainWindow.Instance.GetThemeSubListItemScaleValue(); }
		}


		public double ImageHeight
		{
			// Height is 1.2 times the scale value: a scale of 80 gives 80 wide by 96 high.
			get { return MainWindow.Instance.GetThemeSubListItemScaleValue() * 1.2; }
		}


		/// <summary>
		/// Raising these makes bindings re-read the size from MainWindow's current scale.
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

		#region INotifyPropertyChanged Member

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#region IThemeItemBasedPreviewItem Members

		public ThemeItem Item
		{
			get { return m_ThemeItem; }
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

using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Dialogs
{
    /// <summary>
    /// Lists the pictures of the media library; picking one gives the picture item that file and
    /// closes the popup with Result true. Escape or a click outside closes it with Result false.
    /// </summary>
    public class PictureChangePopup : NonTopMostPopup
    {
        private ItemData m_data;
        private ListBox m_pictureList;

        public PictureChangePopup(ItemData data, List<Peru.Uri> aValidPictureUris)
        {
            m_data = data;
            Result = false;
            StaysOpen = false;
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

            m_pictureList = new ListBox();
            m_pictureList.MaxHeight = 350;
            foreach (Peru.Uri uri in aValidPictureUris)
            {
                ListBoxItem entry = new ListBoxItem();
                entry.Content = uri.Filename;
                entry.Tag = uri;
                m_pictureList.Items.Add(entry);
            }
            m_pictureList.SelectionChanged += m_pictureList_SelectionChanged;
            m_pictureList.PreviewKeyDown += m_pictureList_PreviewKeyDown;
            Child = m_pictureList;
        }

        public ItemData Item
        {
            get { return m_data; }
        }

        public bool Result { get; set; }

        private void m_pictureList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem entry = m_pictureList.SelectedItem as ListBoxItem;
            PictureItemData pid = m_data as PictureItemData;
            if (entry == null || pid == null)
                return;

            pid.URI = (Peru.Uri)entry.Tag;
            Result = true;
            IsOpen = false;
        }

        private void m_pictureList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                IsOpen = false;
        }
    }
}

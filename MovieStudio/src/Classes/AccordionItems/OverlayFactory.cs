/*
 * Acts as a directory parser that reads no folder. Instead, CreateItems asks its listener to add
 * one overlay item per OverlayPreviewItem.OverlayType value. Folder calls are accepted but have no
 * effect, and the listener is kept only if it implements IMainDirParserListener.
 */
using System;
using MovieStudio.Interop;
using MovieStudio.Interop.ThemeXml;
using Peru;

namespace MovieStudio.Classes.AccordionItems
{
    public class OverlayFactory : IDirParser
    {
        private IMainDirParserListener m_ParserListener = null;

        private bool m_bDisposed = false;

        public OverlayFactory()
        {
        }

        ~OverlayFactory()
        {
            Dispose();
        }

        public void ParserInitInitial() { }

        public void SetListener(IDirParserListener listener)
        {
            // Any other listener type, or null, leaves the field null, and CreateItems then does
            // nothing.
            m_ParserListener = listener as IMainDirParserListener;
        }

        /// <summary>
        /// Always reports success, since there is no folder to switch to.
        /// </summary>
        public bool SetCurrentFolderUri(Peru.Uri folder)
        {
            return true;
        }

        public void CreateItems()
        {
            if (m_ParserListener == null)
            {
                return;
            }
            // Enum.GetValues returns the six values in ascending order, which here is declaration
            // order. The listener therefore gets small, midsize and big white text first, then the
            // same three in black.
            foreach (OverlayPreviewItem.OverlayType type in Enum.GetValues(typeof(OverlayPreviewItem.OverlayType)))
            {
                m_ParserListener.AddOverlaybasedItem(type);
            }

        }

        public Peru.Uri GetCurrentFolderUri()
        {
            return null;
        }


        /// <summary>
        /// Implement IDisposable.
        /// </summary>
        public virtual void Dispose()
        {
            DisposeInstance();
            System.GC.SuppressFinalize(this);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected void DisposeInstance()
        {
            if (!m_bDisposed)
            {
                // Set large fields to null.
                m_ParserListener = null;

            }
            m_bDisposed = true;
        }

    }
}

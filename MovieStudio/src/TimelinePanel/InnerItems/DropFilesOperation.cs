/*
 * Collects timeline items and dropped external file paths, then places them on the timeline
 * through two callbacks supplied by the caller. Execute posts the work to the UI dispatcher. When
 * external files are present, it runs as a long operation with endless progress. Otherwise it runs
 * inline and disposes itself. doExecute is wired as m_actionToRun in init. It first turns each
 * file path into an item through the create callback. It then sorts all items and hands each one
 * to the drop callback on the UI thread, counting successes and collecting distinct failure codes.
 * The offset and mouse position default to zero unless set before Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Windows.Threading;

using MovieStudio;
using MovieStudio.Classes;
using MovieStudio.Interfaces;


using Common.Logging.Interfaces;
using Common.Logging.Classes;
using System.Threading;
using System.Windows.Controls.Primitives;

namespace MovieStudio.TimelinePanel.InnerItems
{
    public class DropFilesOperation : LongOperation
    {
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();

        public bool IsInternalDragDrop { get; set; }
        public GapCreationMode GapMode { get; set; }
        public bool AreItemsJustAddedFromExtern { get; set; }
        public List<ITimelineItem> Items { get; protected set; }
        public List<ItemResults> ResultCodes { get; protected set; }
        public bool HasCodecError { get; protected set; }
        public bool HasDolbyError { get; protected set; }
        public bool AreItemsAdded { get; protected set; }
        public int NumDroppedItems { get; protected set; }
        
        /// <summary>
        /// Passed unchanged to every drop callback call, together with m_MouseDropPosition.
        /// </summary>
        double m_fStartTimeDropOffset;
        List<String> m_aDroppedExternalFiles;
        Point m_MouseDropPosition;
        

        public bool HasDroppedExternalFiles
        {
            get { return m_aDroppedExternalFiles != null && m_aDroppedExternalFiles.Count > 0; }
        }

        /// <summary>
        /// ir_ok counts toward NumDroppedItems; any other returned code is recorded once in
        /// ResultCodes.
        /// </summary>
        public delegate ItemResults DoDropItemCallback(DropFilesOperation dropOperation, ITimelineItem item, double fStartTimeDropOffset, Point MouseDropPosition);
        /// <summary>
        /// A null return marks the file as unusable and sets HasCodecError.
        /// </summary>
        public delegate ITimelineItem CreateItemFromUriCallback(Peru.Uri uri);

        DoDropItemCallback m_OnDoDropFunction;
        CreateItemFromUriCallback m_OnCreateItemFromUriFunction;

        public DropFilesOperation(DoDropItemCallback doDropCallback, CreateItemFromUriCallback doCreateItemFromUriCallback) :
            base(false, null, ApartmentState.STA, ThreadPriority.Normal)
        {
            // init also sets m_actionToRun to doExecute, which is how the base operation ends up
            // running the drop.
            init();
            m_OnDoDropFunction = doDropCallback;
            m_OnCreateItemFromUriFunction = doCreateItemFromUriCallback;
        }

        void init()
        {
            Items = new List<ITimelineItem>();
            m_aDroppedExternalFiles = null;
            m_fStartTimeDropOffset = 0;
            IsInternalDragDrop = false;
            GapMode = GapCreationMode.GapCreationMode_MakeNoGap;
            AreItemsAdded = false;
            ResultCodes = new List<ItemResults>();
            HasCodecError = false;
            HasDolbyError = false;
            AreItemsJustAddedFromExtern = false;
            m_actionToRun = doExecute;
            NumDroppedItems = 0;
            m_MouseDropPosition = new Point(0, 0);
        }


        protected override void doDispose()
        {
            ClearDataAndReferences();
            base.doDispose();
        }

        public void ClearDataAndReferences()
		{
            // After disposal this returns at once, so repeated calls do nothing.
            if( m_bIsDisposed ) return;

            if( Items != null ) Items.Clear();
			Items = null;

			if( m_aDroppedExternalFiles != null ) m_aDroppedExternalFiles.Clear();
			m_aDroppedExternalFiles = null;

			if( ResultCodes != null ) ResultCodes.Clear();
			ResultCodes = null;

            // With the callbacks released, a later doExecute returns immediately because of its
            // null check.
            m_OnDoDropFunction = null;
            m_OnCreateItemFromUriFunction = null;
		}

		                
        public void Execute()
        {
            if (Application.Current == null)
            {
                log.Warning("Could not start DropFilesOperation, because App.Current is null.");
                return;
            }
            
            // BeginInvoke returns at once, and the lambda runs later on the UI thread. In the
            // inline branch an exception is logged and swallowed, and Dispose is then skipped.
            Application.Current.Dispatcher.BeginInvoke(new Action<DropFilesOperation>(
                (DropFilesOperation _op) =>
                {
                    if (_op.HasDroppedExternalFiles)
                    {
                        MainWindow.Instance.RunLongOperationWithEndlessProgress(_op);
                    }
                    else
                    {
                        try
                        {
                            _op.run();
                            _op.Dispose();
                        }
                        catch(Exception ex)
                        {
                            log.Exception(ex);
                        }
                    }
                }), this);
            
        }

        public void doExecute(ManualResetEvent abortSignal)
        {
            // Both callbacks are required; if either is missing, nothing is created or dropped.
            if( m_OnDoDropFunction == null || m_OnCreateItemFromUriFunction == null) return;

            // Add external Files as new Items to the internal Item List
            if( m_aDroppedExternalFiles != null && m_aDroppedExternalFiles.Count > 0 )
            {
              // External drops always switch the gap mode to moving existing items.
              GapMode = GapCreationMode.GapCreationMode_MoveItems;
              bool isItemFiltered = false;
              foreach( String sFileName in m_aDroppedExternalFiles )
              {                
                    isItemFiltered = false;
                    Peru.Uri uri = Peru.Pathes.NativePathToUri(sFileName);
                                        
                    // A file that fails the Dolby trial check is still created and added, but it
                    // raises HasDolbyError.
                    if (!MovieStudio.Classes.utils.checkUriForDolbyInTrial(uri))
                        isItemFiltered = true;

                    if (Application.Current == null)
                    {
                        log.Warning("Could not create timeline item, because App.Current is null.");
                        HasCodecError = true;
                    }
                    else
                    {
                        ITimelineItem item = m_OnCreateItemFromUriFunction.Invoke(uri);
                        if (item != null)
                        {
                            // New items start at zero; their final placement is left to the drop
                            // callback, which receives the offset and mouse position.
                            item.Data.StartTime = 0;
                            AddItem(item, true);
                            if (isItemFiltered)
                                HasDolbyError = true;
                        }
                            
                        else
                            HasCodecError = true;
                    }

              }
            }

            // Now add them using the callback function
            if ( Items != null && Items.Count > 0 )
            {
              // Items are sorted with TimelineUtils.DescItemTimeComparer, so the drop callback
              // sees them in that comparer's order.
              if(Items.Count > 1) Items.Sort(new Comparison<ITimelineItem>(TimelineUtils.DescItemTimeComparer));
              ItemResults code = ItemResults.ir_ok;
              foreach( ITimelineItem item in Items )
              {
                    if (Application.Current == null)
                    {
                        log.Warning("Could not drop timeline item, because App.Current is null.");
                        // Without an application every item fails; ir_not_supported is recorded
                        // only once, however many items there are.
                        if (!ResultCodes.Contains(ItemResults.ir_not_supported))
                            ResultCodes.Add(ItemResults.ir_not_supported);
                    }
                    else
                    {
                        // Invoke blocks this worker thread until the callback returns on the UI
                        // thread, so drops happen one at a time in sorted order.
                        code = (ItemResults)Application.Current.Dispatcher.Invoke(
                          new Func<DropFilesOperation, ITimelineItem, double, Point, ItemResults>(
                          (DropFilesOperation _op, ITimelineItem _item, double _fDropOffset, Point _mouseDropPosition) =>
                          { return m_OnDoDropFunction(_op, _item, _fDropOffset, _mouseDropPosition); }
                          ), this, item, m_fStartTimeDropOffset, m_MouseDropPosition);
                        // For example, results ok, ok, ir_not_supported, ir_not_supported give
                        // NumDroppedItems 2 and a single ResultCodes entry.
                        if( code == ItemResults.ir_ok) { NumDroppedItems++; }
                        else
                        {
                            if( !ResultCodes.Contains(code) ) ResultCodes.Add(code);
                        }
                    }
              }
            }

        }

        public void SetMouseDropPosition(Point point)
        {
            m_MouseDropPosition = point;
        }

        public void SetStartTimeDropOffset(double fStartTimeDropOffset)
        {
            m_fStartTimeDropOffset = fStartTimeDropOffset;
        }

        public void AddItems(IEnumerable<ITimelineItem> items, bool bFromExtern)
        {
          Items.AddRange(items);
          // The flag reflects only the most recent call; an earlier true is overwritten by a later
          // false.
          AreItemsAdded = bFromExtern;
        }

        public void AddItem(ITimelineItem item, bool bFromExtern)
        {
            if (item == null) return;
            Items.Add(item);
            AreItemsAdded = bFromExtern;
        }

        public bool IsUniqueIdInItemList(Int64 nUniqueId)
        {
            // The search starts at index 0, and a non-negative index means the id was found.
            return TimelineUtils.FindItemIndexByUniqueId(nUniqueId, Items, 0) >= 0;
        }

        public void AddExternalDropFileList( System.Collections.Specialized.StringCollection aFiles )
        {
            // Each call appends to the list, so paths from several calls accumulate and duplicates
            // are kept.
            if( m_aDroppedExternalFiles == null ) m_aDroppedExternalFiles = new List<string>();
            foreach( String sFile in aFiles )
            {
                m_aDroppedExternalFiles.Add(sFile);
            }
        }

    }

}

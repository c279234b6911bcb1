using MovieStudio.Classes;
using MovieStudio.Interfaces;
using Peru;
using Common.Logging.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using Common.Logging.Classes;


namespace MovieStudio.TimelinePanel.InnerItems
{
    /// <summary>
    /// Long Operation to try to drop items into timeline panel.
    /// </summary>
    public class DropFilesOperation : LongOperation
    {
        /// <summary>
        /// Callback for final drop function.
        /// </summary>
        public delegate ItemResults DoDropItemCallback(DropFilesOperation dropOperation, ITimelineItem item, double fStartTimeDropOffset);

        /// <summary>
        /// Callback to create some ITimelineItem from a given Uri.
        /// </summary>
        public delegate ITimelineItem CreateItemFromUriCallback(Peru.Uri uri);


        /// <summary>
        /// prepare for final drop
        /// </summary>
        /// <param name="doDropCallback"></param>
        /// <param name="doCreateItemFromUriCallback"></param>
        public DropFilesOperation(DoDropItemCallback doDropCallback, CreateItemFromUriCallback doCreateItemFromUriCallback)
            : base(false, null, ApartmentState.STA, ThreadPriority.Normal)
        {
            //configure this operation
            init();
            // init runs before the callbacks are stored, so it cannot reset them.
            m_OnDoDropFunction = doDropCallback;
            m_OnCreateItemFromUriFunction = doCreateItemFromUriCallback;
        }



        /// <summary>
        /// method to init some variables
        /// </summary>
        private void init()
        {
            //configure default values
            Items = new List<ITimelineItem>();
            // Null means no external files were dropped; HasDroppedExternalFiles tests for both
            // null and an empty list.
            m_aDroppedExternalFiles = null;
            m_fStartTimeDropOffset = 0.0;
            IsInternalDragDrop = false;
            GapMode = GapCreationMode.GapCreationMode_MakeNoGap;
            // ResultCodes and Items are created here, so they are non-null until
            // ClearDataAndReferences sets them to null.
            AreItemsAdded = false;
            ResultCodes = new List<ItemResults>();
            HasCodecError = false;
            HasDolbyError = false;
            AreItemsJustAddedFromExtern = false;

            //set required runnable action
            m_actionToRun = new Action<ManualResetEvent>(doExecute);

            //zerofy count of dropped items
            NumDroppedItems = 0;
        }



        /// <summary>
        /// Gets and Sets a List of ITimelineItems to be dropped or added to our
        /// TimelinePanel.
        /// </summary>
        public List<ITimelineItem> Items { get; protected set; }


        /// <summary>
        /// Gets and Sets a flag which declares if we are just dropping
        /// the items from external or if the items are just internal drag and dropped.
        /// </summary>
        public bool IsInternalDragDrop { get; set; }


        /// <summary>
        /// Gets and Sets the GapMode which defines what will happen with the surrounding
        /// items.
        /// </summary>
        public GapCreationMode GapMode { get; set; }


        /// <summary>
        /// Gets and Sets a flag which indicates if the items are just added from extern.
        /// </summary>
        public bool AreItemsJustAddedFromExtern { get; set; }

        
        /// <summary>
        /// Gets and Sets a collector of Result Codes from each tried ItemDrop which
        /// has failed to create the items. There may be multiple results which 
        /// indicate the faulty drops.
        /// </summary>
        public List<ItemResults> ResultCodes { get; protected set; }


        /// <summary>
        /// Gets and Sets a flag which indicates if there was an error creating an item.
        /// </summary>
        public bool HasCodecError { get; protected set; }


        /// <summary>
        /// Indicates items with dolby in trial, which can't be added or dropped
        /// </summary>
        public bool HasDolbyError { get; protected set; }


        /// <summary>
        /// Indicates if the items are dropped over from extern or added from extern
        /// </summary>
        public bool AreItemsAdded { get; protected set; }


        /// <summary>
        /// Gets the count of dropped items.
        /// </summary>
        public int NumDroppedItems { get; protected set; }


        /// <summary>
        /// indicates if this operation's list of dropped file is ready to be processed
        /// to create items.
        /// </summary>
        public bool HasDroppedExternalFiles
        {
            get
            {
                return ((null != m_aDroppedExternalFiles) && (0 < m_aDroppedExternalFiles.Count));
            }
        }


        /// <summary>
        /// Frees all data and references on dispose.
        /// </summary>
        protected override void doDispose()
        {
            // The data is released before the base dispose runs, because ClearDataAndReferences
            // returns early once disposed.
            ClearDataAndReferences();
            base.doDispose();
        }


        /// <summary>
        /// Disable the items data and frees all used memory.
        /// </summary>
        public void ClearDataAndReferences()
        {
            //check disposed status
            if (m_bIsDisposed)
                return;

            //free stuff
            if (null != Items)
                Items.Clear();

            // After this, AddItem, AddItems and IsUniqueIdInItemList will fail on the null list,
            // so the operation must not be reused.
            Items = null;

            if (null != m_aDroppedExternalFiles)
                m_aDroppedExternalFiles.Clear();

            m_aDroppedExternalFiles = null;

            if (null != ResultCodes)
                ResultCodes.Clear();

            ResultCodes = null;

            //free delegates
            m_OnDoDropFunction = null;
            // Dropping the callbacks makes a later doExecute return at its first check.
            m_OnCreateItemFromUriFunction = null;  
        }


        /// <summary>
        /// Starts the drop operation.
        /// </summary>
        public void Execute()
        {
            // Without an application object no dispatcher exists, so the operation is not started.
            if (null == System.Windows.Application.Current)
            {
                log.Warning("Could not start DropFilesOperation, because App.Current is null.");
                return;
            }

            //start execution correctly dependent
            //on potentially endless duration
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action<DropFilesOperation>((_op) =>
            {
                // External files need decoding and may take long, so they run as a long operation
                // with endless progress; internal drops run directly on the dispatcher.
                if (_op.HasDroppedExternalFiles)
                {
                    //we have external files which should be processed in a endless operation
                    MainWindow.Instance.RunLongOperationWithEndlessProgress(_op);
                }
                else
                {
                    //only execute in this thread
                    _op.run();

                    //dispose self due to nobody else is taking care of it
                    _op.Dispose();
                }
            }), this);   // <--- these are the parameters
        }


        /// <summary>
        /// Executes the Drop operation, either from internal files or from
        /// the external drag and drop dragList.
        /// </summary>
        public void doExecute(ManualResetEvent abortSignal)
        {
            // Both callbacks are needed, so without either one nothing is created or dropped.
            if ((null == m_OnDoDropFunction) || (null == m_OnCreateItemFromUriFunction))
                return;     //we should not continue without the called functions
            
            //create items from external files
            if ((null != m_aDroppedExternalFiles) && (0 < m_aDroppedExternalFiles.Count))
            {
                //configure other values
                GapMode = GapCreationMode.GapCreationMode_MoveItems;
                // External files are laid out one after another from 0; for example files of 5 and
                // 3 seconds start at 0 and 5.
                double fPosition = 0.0;
                bool bWillHaveDolbyTrialError = false;

                //loop through file list and create items
                foreach (string path in m_aDroppedExternalFiles)
                {
                    //convert containing path
                    Peru.Uri uri = Pathes.NativePathToUri(path);

                    //check for dolby
                    bWillHaveDolbyTrialError = false;
                    // The dolby flag is only applied if the item is created afterwards, so a file
                    // that fails both ways counts only as a codec error.
                    if (!utils.checkUriForDolbyInTrial(uri))
                    {
                        //add item to dolby error error list
                        bWillHaveDolbyTrialError = true;
                    }
                    
                    //try to create the corresponding item
                    if (null == System.Windows.Application.Current)
                    {
                        log.Warning("Could not create timeline item, because App.Current is null.");
                        // Without the application the item cannot be created, so the file is
                        // counted as a codec error.
                        HasCodecError = true;
                    }
                    else
                    {
                        //try to create item
                        ITimelineItem item = m_OnCreateItemFromUriFunction(uri);
                        if (null != item)       //we have created something which can be added
                        {
                            //append to dummy arranged list
                            item.Data.StartTime = fPosition;
                            // Only created items advance the position, so a failed file leaves no
                            // gap.
                            fPosition += item.Data.Duration;

                            AddItem(item, true);

                            //add new dolby trial error?
                            if (bWillHaveDolbyTrialError)
                                HasDolbyError = true;
                        }
                        else    //error codec
                        {
                            //collect the failed files
                            HasCodecError = true;
                        }
                    }
                }
            }

            //now drop the items we have added
            if ((null != Items) && (0 < Items.Count))
            {
                //sort item by time in desc order
                if (1 < Items.Count)
                {
                    // Items are dropped latest first, so that inserting one item does not shift
                    // the start times of items still waiting to be dropped.
                    Items.Sort(TimelineUtils.DescItemTimeComparer);
                }

                //try to drop the items
                ItemResults result = ItemResults.ir_ok;
                // The wrapper is built once and then reused for every item.
                Func<DropFilesOperation, ITimelineItem, double, ItemResults> _onFuction = null;
                foreach (ITimelineItem item in Items)
                {
                    if (null == System.Windows.Application.Current)
                    {
                        log.Warning("Could not drop timeline item, because App.Current is null.");
                        // Each result code is kept only once, so ResultCodes lists the kinds of
                        // failure and not their counts.
                        if (false == ResultCodes.Contains(ItemResults.ir_not_supported))
                            ResultCodes.Add(ItemResults.ir_not_supported);
                    }
                    else
                    {
                        // Dropping touches the UI, so every drop is sent synchronously to the UI
                        // dispatcher from the worker thread.
                        System.Windows.Threading.Dispatcher _disp = System.Windows.Application.Current.Dispatcher;
                        if (null == _onFuction)
                            _onFuction = new Func<DropFilesOperation, ITimelineItem, double, ItemResults>(
                            (_op, _item, _fDropOffset) =>
                            {
                                return m_OnDoDropFunction(_op, _item, _fDropOffset);
                            });

                        //run our function in our dispatcher (for UI access)
                        result = (ItemResults)(_disp.Invoke(_onFuction, this, item, m_fStartTimeDropOffset));
                        // Only successful drops are counted; failures go to ResultCodes.
                        if (ItemResults.ir_ok == result)
                            NumDroppedItems += 1;
                        else
                        {
                            //remember problems during drop
                            if (false == ResultCodes.Contains(result))
                                ResultCodes.Add(result);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Sets the start time drop offset from a specific user drop on empty area of timeline panel.
        /// </summary>
        /// <param name="fStartTimeDropOffset"></param>
        public void SetStartTimeDropOffset(double fStartTimeDropOffset)
        {
            m_fStartTimeDropOffset = fStartTimeDropOffset;
        }

        
        /// <summary>
        /// Adds additional items to this Operation. These items will impact the below mentioned
        /// attributes.
        /// </summary>
        /// <param name="items">list of items to be added</param>
        /// <param name="bFromExtern">are these item dropped over from extern (via drag and drop) or are they just added internally?</param>
        public void AddItems(IEnumerable<ITimelineItem> items, bool bFromExtern)
        {
            Items.AddRange(items);
            // Each call overwrites AreItemsAdded, so the last call decides the value for all
            // items.
            AreItemsAdded = bFromExtern;
        }


        /// <summary>
        /// Adds an aditional item to this operation. This item will impact the below mentioned
        /// attributes.
        /// </summary>
        /// <param name="item">item to be added</param>
        /// <param name="bFromExtern">is this item dropped over from extern (via drag and drop) or is it just added internally?</param>
        public void AddItem(ITimelineItem item, bool bFromExtern)
        {
            // Null items are skipped quietly and are not counted as failures.
            if (null == item)
                return;

            Items.Add(item);
            AreItemsAdded = bFromExtern;
        }


        /// <summary>
        /// Checks if given unique id is already in our item list, i.e. well be added to the panel.
        /// </summary>
        /// <param name="nUniqueId"></param>
        /// <returns></returns>
        public bool IsUniqueIdInItemList(long nUniqueId)
        {
            // A negative index means the id was not found.
            return (TimelineUtils.FindItemIndexByUniqueId(nUniqueId, Items) >= 0);
        }


        /// <summary>
        /// Adds files to our drop list.
        /// </summary>
        public void AddExternalDropFileList(StringCollection aFiles)
        {
            // The list is created on first use and later calls append to it, so duplicate paths
            // are kept and become separate items.
            if (null == m_aDroppedExternalFiles)
                m_aDroppedExternalFiles = new List<string>();

            foreach (string path in aFiles)
            {
                m_aDroppedExternalFiles.Add(path);
            }
        }


        /// <summary>
        /// holds the external dropped filenames which should be added as individual items
        /// </summary>
        private List<string> m_aDroppedExternalFiles;

        /// <summary>
        /// holds the current start time drop offset for internal optimizations
        /// </summary>
        private double m_fStartTimeDropOffset;

        /// <summary>
        /// current callback for final items drop
        /// </summary>
        private DoDropItemCallback m_OnDoDropFunction;

        /// <summary>
        /// current callback to create item from uri
        /// </summary>
        private CreateItemFromUriCallback m_OnCreateItemFromUriFunction;


        /// <summary>
        /// logger
        /// </summary>
        private static readonly ILog log = LogfileManager.Instance.GetCurrentClassLogger();
    }
}

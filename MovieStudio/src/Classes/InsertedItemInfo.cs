/*
 * Records, for an inserted item, its unique ID, whether it was added from outside, and how a gap
 * should be made. The gap is given either as a bare GapCreationMode or as a TimeGap that carries
 * its own mode.
 */
using MovieStudio.Classes.AccordionItems;
using MovieStudio.Controls;
using MovieStudio.Interop.ItemData;

namespace MovieStudio.Classes
{
    public class InsertedItemInfo
    {
        public InsertedItemInfo(long nUniqueId, GapCreationMode nGapMode, bool bIsJustAddFromExtern)
        {
            UniqueId = nUniqueId;
            GapMode = nGapMode;
            JustAddedFromExtern = bIsJustAddFromExtern;
            GapToCreate = null;
        }

        /// <summary>
        /// Takes the gap mode from the TimeGap; a null gap means GapCreationMode_MakeNoGap.
        /// </summary>
        public InsertedItemInfo(long nUniqueId, TimeGap gapToCreate, bool bIsJustAddFromExtern)
        {
            UniqueId = nUniqueId;
            JustAddedFromExtern = bIsJustAddFromExtern;
            GapToCreate = gapToCreate;
            if (gapToCreate == null)
            {
                GapMode = GapCreationMode.GapCreationMode_MakeNoGap;
                return;
            }
            GapMode = gapToCreate.GapMode;
        }

        public long UniqueId
        {
            get;
            protected set;
        }

        public GapCreationMode GapMode
        {
            get;
            protected set;
        }

        /// <summary>
        /// The only property with a public setter. Assigning it later does not update GapMode,
        /// which keeps the value the constructor set.
        /// </summary>
        public TimeGap GapToCreate
        {
            get;
            set;
        }

        public bool JustAddedFromExtern
        {
            get;
            protected set;
        }
    }
}

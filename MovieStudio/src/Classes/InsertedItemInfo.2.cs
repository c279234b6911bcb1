/*
 * Describes one inserted item: its unique id, whether it was just added from outside, and how a
 * gap should be made for it, given either as a mode alone or as a TimeGap whose mode is copied.
 * The gap can be replaced after construction through a public setter, while the other values are
 * fixed once built.
 */
namespace MovieStudio.Classes
{
    public class InsertedItemInfo
    {
        public long UniqueId { get; protected set; }
        public GapCreationMode GapMode { get; protected set; }
        /// <summary>
        /// The only property with a public setter; changing it later does not update GapMode.
        /// </summary>
        public TimeGap GapToCreate { get; set; }

        public bool JustAddedFromExtern { get; protected set; }


        public InsertedItemInfo(long nUniqueId, GapCreationMode nGapMode, bool bIsJustAddFromExtern)
        {
            UniqueId = nUniqueId;
            GapMode = nGapMode;
            JustAddedFromExtern = bIsJustAddFromExtern;
            // The mode-only constructor leaves the gap empty, so GapMode is the only gap
            // information it holds.
            GapToCreate = null;
        }

        public InsertedItemInfo(long nUniqueId, TimeGap gapToCreate, bool bIsJustAddFromExtern)
        {
            UniqueId = nUniqueId;
            JustAddedFromExtern = bIsJustAddFromExtern;
            GapToCreate = gapToCreate;
            // A null gap gives GapCreationMode_MakeNoGap; otherwise the mode is taken from the
            // gap, so GapMode and GapToCreate agree after construction.
            GapMode = gapToCreate == null ? GapCreationMode.GapCreationMode_MakeNoGap : gapToCreate.GapMode;
        }
    }
}

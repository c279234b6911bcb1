namespace MovieStudio.TimelinePanel
{
    /// <summary>
    /// Header of one sub-track: the min/max buttons of BaseHeaderItem.
    /// </summary>
    public partial class TrackHeaderItem : BaseHeaderItem
    {
        public TrackHeaderItem(int nTrackIndex, int nTrackUniqueId, Interfaces.TrackType type, Interfaces.ITrackButtonListener buttonListener)
            : base(nTrackIndex, nTrackUniqueId, type, buttonListener)
        {
            InitializeComponent();
        }
    }
}

using System.Collections.Generic;
using System.Windows;

namespace MovieStudio.Interfaces
{
    /// <summary>
    /// Organize reports old positions, overlay offsets and resize flags through the out lists.
    /// GetTotalDuration returns the resulting duration.
    /// </summary>
    public interface IItemOrganizer
    {
        /// <summary>
        /// Organizes the Itemlist of iData items
        /// </summary>
        void Organize(List<MovieStudio.Interop.ItemData.ItemData> data, out List<Vector> OldPositions, out List<double> OverlayOffsets, out List<bool> ResizeItem);
        // return new Duration
        double GetTotalDuration();
    }
}

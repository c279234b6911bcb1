/*
 * Declares a settable 64-bit reference id for item data.
 */
using System;
using Peru;

namespace MovieStudio.Interop.ItemData
{
    public interface IReferenceItemData
    {
        Int64 ReferenceId { get; set; }
    }
}

/*
 * Contract for item data exposing a settable 64-bit reference identifier.
 */
using System;

namespace MovieStudio.Interop.ItemData
{
    public interface IReferenceItemData
    {
        Int64 ReferenceId { get; set; }
    }
}

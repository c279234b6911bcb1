/*
 * Describes a command aimed at one timeline item: the item, the MainCommands value and a time on
 * the item. TimeOnItem and Error stay publicly writable, with Error starting as false, so a
 * handler can change them after the event is raised.
 */
using MovieStudio.Classes;
using MovieStudio.Interop.ItemData;
using System;

namespace MovieStudio.TimelinePanel.Events
{
    public class ItemActionEventArgs : EventArgs
    {
        public ItemActionEventArgs(ItemData item, MainCommands command, double fTimeOnItem)
        {
            Item = item;
            Command = command;
            TimeOnItem = fTimeOnItem;
            Error = false;
        }

        public ItemData Item { get; protected set; }
        public MainCommands Command { get; protected set; }
        public double TimeOnItem { get; set; }
        public bool Error { get; set; }
    }
}

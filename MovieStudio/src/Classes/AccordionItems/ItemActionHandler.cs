namespace MovieStudio.Classes.AccordionItems
{
   using MovieStudio.Classes.TransferItems;

   /// <summary>
   /// Pairs the item's TransferObject with the command chosen for it.
   /// </summary>
   public delegate void ItemActionHandler (TransferObject ddo, MainCommands command);

   public delegate void ItemSelectionChangedHandler (TransferObject ddo, bool bSelected);
}

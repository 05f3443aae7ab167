/*
 * Drag or clipboard data holding opportunity rows, each with its opportunity and originating user.
 */
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.DragDrop
{
  [System.Serializable]
  public class OpportunityDragItem : DragItem
  {
    public OpportunityDragItem(string module, NewEventArgs<ServerCluster.Opportunity.Opportunity>[] items) : base(module, items) { }
  }
}

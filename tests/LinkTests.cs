/*
 * Drives the opportunity form through Ui to check two things: that Copy puts the selected
 * opportunity rows on the clipboard, and that a paste, a drop or a link action creates item
 * relations from the given items to the opportunity of the target row. The results are read back
 * from the in-memory server. Each test runs in its own Ui.Run session and first chooses Acme Corp,
 * so the lists hold its opportunities. A drop off the rows, or a link to an opportunity the server
 * no longer has, must leave no relation.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.DragItems;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Note.Action.DragItems;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Language;
using PELDEBEX.Client.Opportunity.ListPanel;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using Task = PELDEBEX.ServerCluster.Task.Task;
using Xunit;

namespace PELDEBEX.Client.Tests
{
  /// <summary>Copy and paste, and items linked to an opportunity by a drop, a paste or an action.</summary>
  public class LinkTests
  {
    /// <summary>
    /// Keeps only relations whose left side is an opportunity, so links to entities are dropped;
    /// ids come out in the order the relations were stored.
    /// </summary>
    private static Guid[] LinkedTo(ItemType type, Guid itemId)
    {
      return ServerProvider.Server.ItemRelationDB.ListAll(type, itemId).Where(r => r.LeftType == EntityType.Opportunity).Select(r => r.LeftId).ToArray();
    }

    [Fact]
    public void CopyPutsTheRowsOnTheClipboardAndPasteOnARowLinksWhatTheClipboardHolds()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Select(form.OpportunityList, "Acme ERP rollout", "Acme website");
        Ui.Command(form.OpportunityList, "Copy").PerformClick();
        // The clipboard holds an OpportunityDragItem whose items are NewEventArgs wrapping each
        // selected opportunity, in selection order.
        var copied = (OpportunityDragItem)Clipboard.GetDataObject().GetData(typeof(OpportunityDragItem));
        Assert.Equal(new[] { "Acme ERP rollout", "Acme website" },
                     copied.Items.Cast<NewEventArgs<ServerCluster.Opportunity.Opportunity>>().Select(a => a.Item.Name));

        // The copied rows are replaced on the clipboard by a note drag item, so the paste that
        // follows has to link this note rather than add opportunity rows.
        var note = new NewNoteEventArgs(Guid.NewGuid(), Ui.Alice);
        var data = new DataObject();
        data.SetData(typeof(NoteDragItem), new NoteDragItem("Note.Module", new[] { note }));
        Clipboard.SetDataObject(data, true);
        Ui.Select(form.OpportunityList, "Acme website");
        Ui.Command(form.OpportunityList, "Paste").PerformClick();
        // 806 is the id of the Acme website row, the only row selected when Paste is clicked.
        Assert.Equal(new[] { Ui.Id(806) }, LinkedTo(ItemType.Note, note.ItemId));
      });
    }

    [Fact]
    public void DropsAndLinkActionsLinkTheirItemsToTheOpportunity()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        NewEmailEventArgs[] emails = { new NewEmailEventArgs(Guid.NewGuid(), Ui.Alice), new NewEmailEventArgs(Guid.NewGuid(), Ui.Alice) };
        // Both emails of one drag item are linked, and the drop reports Link as its effect.
        Assert.Equal(DragDropEffects.Link, Ui.Drop(form.OpportunityList, new EmailDragItem("Email.Module", emails), "Acme website"));
        var appointment = new NewCalendarEventArgs(Guid.NewGuid(), Ui.Alice);
        // The appointment is dropped on the sales list, so sales rows take links too.
        Ui.Drop(form.SalesList, appointment, "Acme support contract");
        var task = new NewEventArgs<Task>(new Task { Id = Guid.NewGuid(), OwnerId = Ui.Alice }, Ui.Alice);
        var opportunity = ServerProvider.Server.OpportunityDB.Read(Ui.Id(801));
        // The task is linked by performing the TaskLink action directly, with a server copy of
        // opportunity 801 as the target.
        Actions.PerformAction("Opportunity.Module.ListPanel", "TaskLink", form,
                              new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<Task>>(opportunity, LinkedItemType.None, new[] { task }, LinkedItemType.Task));

        // The expected ids follow the order of the concatenation: each email to Acme website (806,
        // twice), the appointment to Acme support contract (802), and the task to 801.
        Assert.Equal(new[] { Ui.Id(806), Ui.Id(806), Ui.Id(802), Ui.Id(801) },
                     emails.SelectMany(e => LinkedTo(ItemType.Email, e.ItemId)).Concat(LinkedTo(ItemType.Calendar, appointment.ItemId))
                           .Concat(LinkedTo(ItemType.Task, task.ItemId)));
      });
    }

    [Fact]
    public void ADropOffTheRowsDoesNothingAndAFailingLinkShowsAWarning()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        var email = new NewEmailEventArgs(Guid.NewGuid(), Ui.Alice);
        // A null target stands for a drop that misses every row, and no relation may come of it.
        Ui.Drop(form.OpportunityList, new EmailDragItem("Email.Module", new[] { email }), null);
        Assert.Empty(ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Email, email.ItemId));

        // Once 806 is deleted, its row stays on screen, but ItemRelationDB.Create finds no
        // opportunity behind it and throws, and the form shows that failure in an error box.
        ServerProvider.Server.OpportunityDB.Delete(Ui.Id(806));
        string caption = null;
        // The handler is set before the drop that opens the box and records its caption.
        Ui.Answer<PELDEBEXMessageBox>(box => { caption = box.Text; Ui.Press(box, DialogResult.OK); });
        Ui.Drop(form.OpportunityList, new EmailDragItem("Email.Module", new[] { email }), "Acme website");
        Assert.Equal(LanguageService.GetString("Common.Error"), caption);
        // Create throws before it adds anything, so the email stays unlinked.
        Assert.Empty(ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Email, email.ItemId));
      });
    }

    [Fact]
    public void TheOtherVersionsPanelLinksAnEmailDroppedOnARow()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        using (var window = new Form { Width = 1200, Height = 400 })
        {
          // A second list panel in its own window, loaded by the LoadOpp action with the tree's
          // current request; Settle lets the load finish before the drop.
          var panel = new ctrlOpportunityList { Dock = DockStyle.Fill };
          window.Controls.Add(panel);
          window.Show();
          Actions.PerformAction("Opportunity.Module.ListPanel", "Opportunity.ListPanel.SupportedKeys.LoadOpp", form, form.Tree.SelectedNode.Tag as EventArgs);
          Ui.Settle();
          var email = new NewEmailEventArgs(Guid.NewGuid(), Ui.Alice);
          Assert.Equal(DragDropEffects.Link, Ui.Drop(panel, new EmailDragItem("Email.Module", new[] { email }), "Acme website"));
          Assert.Equal(new[] { Ui.Id(806) }, LinkedTo(ItemType.Email, email.ItemId));
        }
      });
    }
  }
}

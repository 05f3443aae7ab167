/*
 * Sends Created and Updated item events through Actions on the business module, as the editor
 * sends them, after first changing the in-memory server, and checks how OpportunityList and
 * SalesList react. A new opportunity is added only when the event comes from Alice and the item is
 * linked to the chosen entity. An update moves an opportunity that reaches a won or lost stage
 * into the sales list and redraws an open one where it stands. A batch update refreshes the sales
 * list. Panels whose request names no entity take no event at all.
 */
using System;
using System.Linq;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.Client.Opportunity.ListPanel;
using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.Client.Tests
{
  using Opportunity = ServerCluster.Opportunity.Opportunity;

  /// <summary>Item events, performed as the editor module performs them, reach both lists.</summary>
  public class LiveUpdateTests
  {
    /// <summary>
    /// A plain object passed as the sender of every event.
    /// </summary>
    private static readonly object Editor = new object();

    /// <summary>Saves the opportunity, linked to the entity, on the server as the editor does.</summary>
    private static Opportunity Save(string name, int stage, int entity, EntityType type)
    {
      // Each number given to Ui.Id picks a record of the test data, as 806 picks Acme website;
      // every new opportunity uses type 601 and currency 701.
      var opportunity = new Opportunity { Id = Guid.NewGuid(), Name = name, OwnerId = Ui.Alice, StageId = Ui.Id(stage), TypeId = Ui.Id(601), CurrencyId = Ui.Id(701) };
      ServerProvider.Server.OpportunityDB.Save(opportunity);
      // The relation is added straight to the list, skipping ItemRelationDB.Create with its
      // opportunity check and its removal of duplicates.
      ServerProvider.Server.Data.ItemRelations.Add(new ItemRelation { LeftType = type, LeftId = Ui.Id(entity), RightType = ItemType.Opportunity, RightId = opportunity.Id });
      return opportunity;
    }

    private static void Tell(StandardKeys key, EventArgs e)
    {
      Actions.PerformAction<Opportunity, StandardKeys>(ActionModule.Business, key, Editor, e);
      // Settle after each event, so the lists have finished handling it before the next event or
      // assertion.
      Ui.Settle();
    }

    private static Opportunity Moved(int id, int stage)
    {
      // Read returns a copy, so the new stage reaches the server only through the Save that
      // follows, which also stamps a new Timestamp.
      Opportunity opportunity = ServerProvider.Server.OpportunityDB.Read(Ui.Id(id));
      opportunity.StageId = Ui.Id(stage);
      ServerProvider.Server.OpportunityDB.Save(opportunity);
      return opportunity;
    }

    [Fact]
    public void AnOpportunityCreatedForTheEntityIsAddedWithItsLinksToTheListOfItsStage()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        // Stage 502 is open, so the new item joins the opportunity list only; its LinkedTo shows
        // just John Smith, the one relation added.
        Tell(StandardKeys.Created, new NewEventArgs<Opportunity>(Save("John's upgrade", 502, 301, EntityType.Contact), Ui.Alice));

        Assert.Equal("John Smith", Ui.Row(form.OpportunityList, "John's upgrade").Cells["LinkedTo"].Value);
        Assert.DoesNotContain("John's upgrade", Ui.Names(form.SalesList));
      });
    }

    [Fact]
    public void AnotherUsersEventOrAnItemOfAnotherEntityIsIgnored()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        // The first event comes from user 102, not Alice; the second is linked to contact 302, not
        // to John. Both are dropped, and the list keeps its three rows.
        Tell(StandardKeys.Created, new NewEventArgs<Opportunity>(Save("Bob's idea", 502, 301, EntityType.Contact), Ui.Id(102)));
        Tell(StandardKeys.Created, new NewEventArgs<Opportunity>(Save("Mary's idea", 502, 302, EntityType.Contact), Ui.Alice));

        Assert.Equal(new[] { "Acme website", "John's hosting", "John's training" }, Ui.Names(form.OpportunityList));
      });
    }

    [Fact]
    public void AnUpdateMovesAWonOpportunityToTheSalesAndRedrawsAnOpenOne()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        // 809 (John's hosting) moves to 504, a won stage, and leaves for the sales list; 803
        // (John's training) moves to 503 and stays open, now showing Negotiation.
        Tell(StandardKeys.Updated, new NewEventArgs<Opportunity>(Moved(809, 504), Ui.Alice));
        Tell(StandardKeys.Updated, new NewEventArgs<Opportunity>(Moved(803, 503), Ui.Alice));

        Assert.DoesNotContain("John's hosting", Ui.Names(form.OpportunityList));
        Assert.Equal("Closed Won", Ui.Row(form.SalesList, "John's hosting").Cells["StageName"].Value);
        Assert.Equal("Negotiation", Ui.Row(form.OpportunityList, "John's training").Cells["Stage"].Value);
      });
    }

    [Fact]
    public void ABatchUpdateBringingALostSaleOfTheEntityRefreshesTheSalesList()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        // 801 (Acme ERP rollout) moves to 505, a lost stage, and arrives wrapped as a one-item
        // batch in ItemUpdatedEventArgs.
        var batch = new[] { new NewEventArgs<Opportunity>(Moved(801, 505), Ui.Alice) };
        Tell(StandardKeys.Updated, new ItemUpdatedEventArgs<NewEventArgs<Opportunity>>(batch));

        Assert.Contains("Acme ERP rollout", Ui.Names(form.SalesList));
        Assert.DoesNotContain("Acme ERP rollout", Ui.Names(form.OpportunityList));
      });
    }

    [Fact]
    public void TheOtherVersionsPanelsIgnoreItemEventsWhileTheirRequestNamesNoEntity()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        var request = (MultiEntityArgs)form.Tree.SelectedNode.Tag;
        // The same parent as the loaded request, but with no entities.
        var none = new MultiEntityArgs(new EntityItem[0], request.ParentEntity, request.ParentRelation);
        using (var opportunities = new ctrlOpportunityList())
        using (var sales = new ctrlSalesList())
        {
          // Both panels are created without being shown and are loaded with the empty request; the
          // events that follow would qualify for Acme Corp, yet both panels must stay empty.
          Actions.PerformAction("Opportunity.Module.ListPanel", "Opportunity.ListPanel.SupportedKeys.LoadOpp", form, none);
          Actions.PerformAction("Lead.Module.ListPanel", "Opportunity.ListPanel.SupportedKeys.LoadLead", form, none);
          Tell(StandardKeys.Created, new NewEventArgs<Opportunity>(Save("Acme audit", 504, 201, EntityType.Company), Ui.Alice));
          Tell(StandardKeys.Updated, new ItemUpdatedEventArgs<NewEventArgs<Opportunity>>(new[] { new NewEventArgs<Opportunity>(Moved(801, 505), Ui.Alice) }));

          Assert.Empty(Ui.Names(opportunities));
          Assert.Empty(Ui.Names(sales));
        }
      });
    }
  }
}

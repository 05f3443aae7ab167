/*
 * Checks which opportunities fill the two lists when an entity is chosen in the tree, with open
 * ones in OpportunityList and won or lost ones in SalesList, and reads cell values by column name.
 * A company's lists also take in its contacts' opportunities, each only once even when it is
 * linked to both the company and a contact. A project limits its contacts' lists unless it shares
 * its items. The last test shows that a request equal to the loaded one does not reload from the
 * server, while a real change of choice does.
 */
using System.Linq;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using Xunit;

namespace PELDEBEX.Client.Tests
{
  /// <summary>Choosing an entity lists its open opportunities and its won and lost sales.</summary>
  public class ListTests
  {
    [Fact]
    public void ChoosingACompanyListsItsAndItsContactsOpenOpportunitiesOnce()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");

        // Acme website is linked to both Acme Corp and John Smith, as its LinkedTo cell shows, yet
        // it is listed only once.
        Assert.Equal(new[] { "Acme ERP rollout", "Acme website", "John's hosting", "John's training", "Mary's licence upgrade" },
                     Ui.Names(form.OpportunityList));
        var row = Ui.Row(form.OpportunityList, "Acme website");
        // RelatedTo lists the assignees and joins their names with ';' and no space.
        Assert.Equal(new object[] { "Proposal", "New Business", "EUR", 32000f, "Alice Morgan", "Alice Morgan;Carol Diaz", "Acme Corp;John Smith" },
                     new[] { "Stage", "Type", "CurrencyType", "SaleAmount", "Assigner", "RelatedTo", "LinkedTo" }.Select(c => row.Cells[c].Value));
      });
    }

    [Fact]
    public void ChoosingACompanyListsItsAndItsContactsWonAndLostSalesOnce()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");

        Assert.Equal(new[] { "Acme support contract", "Mary's hardware deal" }, Ui.Names(form.SalesList));
        var row = Ui.Row(form.SalesList, "Acme support contract");
        // The sales list joins LinkedTo names with "; ", unlike the opportunity list's ';'.
        Assert.Equal(new object[] { "Closed Won", "Existing Business", "USD", "Alice Morgan", "Acme Corp; John Smith" },
                     new[] { "StageName", "TypeName", "CurrencyName", "Owner", "LinkedTo" }.Select(c => row.Cells[c].Value));
      });
    }

    [Fact]
    public void ChoosingAContactListsOnlyItsOwnOpportunitiesByStage()
    {
      Ui.Run(form =>
      {
        // With a contact chosen under its company, the company's other opportunities drop out of
        // both lists.
        Ui.Choose(form, "Acme Corp", "Mary Jones");

        Assert.Equal(new[] { "Mary's licence upgrade" }, Ui.Names(form.OpportunityList));
        Assert.Equal(new[] { "Mary's hardware deal" }, Ui.Names(form.SalesList));
      });
    }

    [Fact]
    public void AProjectScopesTheListsOfItsContactsUnlessItSharesItsItems()
    {
      Ui.Run(form =>
      {
        // Website Relaunch does not share its items, so John's list keeps only what is also linked
        // to that project; Trade Fair 2027 shares them, so Peter's list is not limited to it.
        Ui.Choose(form, "Website Relaunch", "John Smith");
        Assert.Equal(new[] { "John's training" }, Ui.Names(form.OpportunityList));

        Ui.Choose(form, "Trade Fair 2027", "Peter Brown");
        Assert.Equal(new[] { "Peter's fair booth", "Peter's renewal" }, Ui.Names(form.OpportunityList));
      });
    }

    [Fact]
    public void TheSameRequestAgainDoesNotReload()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        // The server loses 801 and 802 without any event, so only a reload can take them off the
        // lists.
        ServerProvider.Server.OpportunityDB.Delete(Ui.Id(801));
        ServerProvider.Server.OpportunityDB.Delete(Ui.Id(802));

        var request = (MultiEntityArgs)form.Tree.SelectedNode.Tag;
        // A new args object with the same values, so the check rests on equality of the requests
        // rather than on identity.
        var again = new MultiEntityArgs(request.Entities, request.ParentEntity, request.ParentRelation);
        Actions.PerformAction("Opportunity.Module.ListPanel", "RefreshOpportunity", form, again);
        Actions.PerformAction("Lead.Module.ListPanel", ActionModule.Updated, form, again);
        Ui.Settle();
        // Both rows are still there, which shows that neither refresh action reloaded.
        Assert.Contains("Acme ERP rollout", Ui.Names(form.OpportunityList));
        Assert.Contains("Acme support contract", Ui.Names(form.SalesList));

        // Choosing another company and then coming back makes a different request, so this load
        // shows the deletions.
        Ui.Choose(form, "Globex Ltd");
        Ui.Choose(form, "Acme Corp");
        Assert.DoesNotContain("Acme ERP rollout", Ui.Names(form.OpportunityList));
        Assert.DoesNotContain("Acme support contract", Ui.Names(form.SalesList));
      });
    }
  }
}

/*
 * Exercises the toolbar commands of the two list panels through Ui: the level menus, the preview
 * box, Remove with its confirm box, and Assign with the user chooser. A level choice is stored in
 * the ItemList settings and survives a second Ui.Run on the same config file. Message boxes and
 * the chooser are answered by handlers set before the click that opens them. Results are checked
 * both in the rows and on the in-memory server.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.Client.Tests
{
  /// <summary>The level menus, the preview, Remove and Assign on the panels' toolbars.</summary>
  public class ToolbarTests
  {
    [Fact]
    public void SelfInTheSalesLevelMenuKeepsTheOwnSalesAndStaysAfterARestart()
    {
      // A fresh temporary config path, passed to both runs, so the second run starts from what the
      // first one saved.
      string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Level(form.SalesList, "Self").PerformClick();
        Ui.Settle();

        // Self keeps only Alice's sales, so Mary's hardware deal drops out of Acme Corp's list.
        Assert.Equal(new[] { "Acme support contract" }, Ui.Names(form.SalesList));
        // The menu's caption and icon follow the chosen level.
        Assert.Equal(new object[] { "Self", ControlIconList.Self }, new object[] { Ui.LevelMenu(form.SalesList).Text, Ui.LevelMenu(form.SalesList).ImageIndex });
      }, config);
      Ui.Run(form =>
      {
        Ui.Choose(form, "Globex Ltd");

        Assert.Empty(Ui.Names(form.SalesList));
        // After the restart, Self is still checked and All users is not, so the level was read
        // back from the config file.
        Assert.True(Ui.Level(form.SalesList, "Self").Checked);
        Assert.False(Ui.Level(form.SalesList, "All users").Checked);
      }, config);
    }

    [Fact]
    public void AContactLevelIsKeptForContactsAndItsMenuShownForThemOnly()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        // The level is chosen while a contact is shown; the menu is then hidden once the company
        // is chosen.
        Ui.Level(form.OpportunityList, "Any level or non-system").PerformClick();
        Ui.Choose(form, "Acme Corp");
        Assert.False(Ui.LevelMenu(form.OpportunityList).Visible);

        // A different contact shows the same level, so the level is kept per entity type rather
        // than per entity.
        Ui.Choose(form, "Globex Ltd", "Peter Brown");
        Assert.True(Ui.LevelMenu(form.OpportunityList).Visible);
        Assert.Equal("Any level or non-system", Ui.LevelMenu(form.OpportunityList).Text);
        Assert.True(Ui.Level(form.OpportunityList, "Any level or non-system").Checked);
        // FileName is set to its own value before the stored levels are read back.
        ItemList.FileName = ItemList.FileName;
        // Choosing the level on the opportunity list also sets the Task list's contact level,
        // while the company level stays AnyLevel.
        Assert.Equal(new[] { EntityLevel.AnyLevelOrNonSys, EntityLevel.AnyLevelOrNonSys, EntityLevel.AnyLevel },
                     new[] { ItemList.Opportunity.GetEntityLevel(EntityType.Contact), ItemList.Task.GetEntityLevel(EntityType.Contact),
                             ItemList.Opportunity.GetEntityLevel(EntityType.Company) });
      });
    }

    [Fact]
    public void PreviewShowsTheFocusedItemAndIsSaved()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Select(form.OpportunityList, "Acme website");
        // The panel holds exactly one TextBox, and that is the preview.
        TextBox preview = Ui.Descendants(form.OpportunityList).OfType<TextBox>().Single();

        Ui.Command(form.OpportunityList, "Preview").PerformClick();
        Assert.True(preview.Visible);
        Assert.Contains("Name: Acme website", preview.Text);
        Assert.Contains("Stage: Proposal", preview.Text);

        // The second click hides the preview again, and ShowPreview is stored as false.
        Ui.Command(form.OpportunityList, "Preview").PerformClick();
        Assert.False(preview.Visible);
        ItemList.FileName = ItemList.FileName;
        Assert.False(ItemList.Opportunity.ShowPreview);
      });
    }

    [Fact]
    public void RemoveAnsweredYesDeletesAnOpportunityLinkedOnlyHere()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        Ui.Select(form.OpportunityList, "John's hosting");
        string question = null;
        Ui.Answer<PELDEBEXMessageBox>(box => { question = box.Message; Ui.Press(box, DialogResult.Yes); });
        // John's hosting (809) is linked only to John, so a Yes deletes it from the server and
        // Read returns null.
        Ui.Command(form.OpportunityList, "Remove").PerformClick();

        Assert.Equal(LanguageService.GetString("Opportunity.ConfirmRemoveMessage"), question);
        Assert.DoesNotContain("John's hosting", Ui.Names(form.OpportunityList));
        Assert.Null(ServerProvider.Server.OpportunityDB.Read(Ui.Id(809)));
      });
    }

    [Fact]
    public void RemoveOnlyUnlinksAnOpportunityLinkedElsewhere()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        // John's training (803) is also linked to a project, so Remove only takes away John's link
        // and leaves the project link behind.
        Ui.Select(form.OpportunityList, "John's training");
        Ui.Answer<PELDEBEXMessageBox>(box => Ui.Press(box, DialogResult.Yes));
        Ui.Command(form.OpportunityList, "Remove").PerformClick();

        Assert.DoesNotContain("John's training", Ui.Names(form.OpportunityList));
        Assert.Equal(new[] { EntityType.Project }, ServerProvider.Server.OpportunityDB.Read(Ui.Id(803)).LinkedTo.Select(e => e.EntityType).ToArray());
      });
    }

    [Fact]
    public void RemoveAnsweredWithEnterOrRefusedLeavesEverything()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp", "John Smith");
        Ui.Select(form.OpportunityList, "John's hosting");
        // The accept button, as Enter presses it, does not confirm, so the row stays.
        Ui.Answer<PELDEBEXMessageBox>(box => ((Button)box.AcceptButton).PerformClick());
        Ui.Command(form.OpportunityList, "Remove").PerformClick();
        Assert.Contains("John's hosting", Ui.Names(form.OpportunityList));

        Ui.Choose(form, "Acme Corp", "Mary Jones");
        Ui.Select(form.OpportunityList, "Mary's licence upgrade");
        string refusal = null;
        // Mary's licence upgrade belongs to another user, so Remove is refused with
        // NoPermissionToRemove instead of asking.
        Ui.Answer<PELDEBEXMessageBox>(box => { refusal = box.Message; Ui.Press(box, DialogResult.OK); });
        Ui.Command(form.OpportunityList, "Remove").PerformClick();
        Assert.Equal(LanguageService.GetString("Common.NoPermissionToRemove"), refusal);
        Assert.Contains("Mary's licence upgrade", Ui.Names(form.OpportunityList));

        // Neither Remove changed a link: 809 and 804 each keep their single one.
        Assert.Equal(2, new[] { 809, 804 }.Count(id => ServerProvider.Server.OpportunityDB.Read(Ui.Id(id)).LinkedTo.Count == 1));
      });
    }

    [Fact]
    public void RemovingASaleUnlinksItAndDeletesItWhenNoLinkIsLeft()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Select(form.SalesList, "Acme support contract");
        Ui.Answer<PELDEBEXMessageBox>(box => Ui.Press(box, DialogResult.Yes));
        // Acme support contract (802) is linked to Acme Corp and John Smith, so removing it under
        // the company only unlinks the company, and the server keeps it.
        Ui.Command(form.SalesList, "Remove").PerformClick();
        Assert.DoesNotContain("Acme support contract", Ui.Names(form.SalesList));
        Assert.NotNull(ServerProvider.Server.OpportunityDB.Read(Ui.Id(802)));

        Ui.Choose(form, "Acme Corp", "John Smith");
        Ui.Select(form.SalesList, "Acme support contract");
        Ui.Answer<PELDEBEXMessageBox>(box => Ui.Press(box, DialogResult.Yes));
        // John's link was the last one, so this Remove deletes 802; it was John's only sale, which
        // leaves his list empty.
        Ui.Command(form.SalesList, "Remove").PerformClick();
        Assert.Empty(Ui.Names(form.SalesList));
        Assert.Null(ServerProvider.Server.OpportunityDB.Read(Ui.Id(802)));
      });
    }

    [Fact]
    public void AssignSavesTheCheckedUsersOfEverySelectedOpportunity()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Select(form.OpportunityList, "Acme ERP rollout", "Acme website");
        string[] preset = null;
        Ui.Answer<FrmChooseUser>(dialog =>
        {
          CheckedListBox users = Ui.Descendants(dialog).OfType<CheckedListBox>().Single();
          preset = users.CheckedItems.Cast<string>().ToArray();
          users.SetItemChecked(users.Items.IndexOf("Carol Diaz"), true);
          // The chooser opens with Bob Chen checked, and Carol Diaz is added before OK.
          Ui.Press(dialog, DialogResult.OK);
        });
        Ui.Command(form.OpportunityList, "Assign").PerformClick();

        Assert.Equal(new[] { "Bob Chen" }, preset);
        Assert.Equal("Bob Chen;Carol Diaz", Ui.Row(form.OpportunityList, "Acme website").Cells["RelatedTo"].Value);
        // Acme website (806) had Alice and Carol as assignees; it now holds exactly the checked
        // set, Bob (102) and Carol (103).
        Assert.Equal(new[] { Ui.Id(102), Ui.Id(103) }, ServerProvider.Server.OpportunityDB.GetAssignees(Ui.Id(806)));
      });
    }

    [Fact]
    public void AssignIsRefusedWhenAnotherUsersOpportunityIsSelected()
    {
      Ui.Run(form =>
      {
        Ui.Choose(form, "Acme Corp");
        Ui.Select(form.OpportunityList, "Acme website", "Mary's licence upgrade");
        string refusal = null;
        Ui.Answer<PELDEBEXMessageBox>(box => { refusal = box.Message; Ui.Press(box, DialogResult.OK); });
        // The selection includes another user's opportunity, so Assign is refused with AssignCheck
        // before any chooser opens.
        Ui.Command(form.OpportunityList, "Assign").PerformClick();

        Assert.Equal(LanguageService.GetString("OpportunityList.AssignCheck"), refusal);
        // The refusal changes nothing: 806 keeps Alice and 103.
        Assert.Equal(new[] { Ui.Alice, Ui.Id(103) }, ServerProvider.Server.OpportunityDB.GetAssignees(Ui.Id(806)));
      });
    }
  }
}

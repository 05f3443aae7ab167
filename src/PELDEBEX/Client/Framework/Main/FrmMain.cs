/*
 * Builds the main window: the entity tree on the left and, on the right, the opportunity list
 * above the sales list. Choosing a tree node sends that node's entity arguments to both lists
 * through the action bus, each under the module and key that list registers.
 */
using System.Drawing;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.Background;
using PELDEBEX.Client.Framework.Main.BusinessPanel;
using PELDEBEX.Client.Language;
using PELDEBEX.Client.Opportunity.ListPanel;

namespace PELDEBEX.Client.Framework.Main
{
  /// <summary>The main window: the entity tree, and the opportunity and sales lists of the chosen entity.</summary>
  public class FrmMain : Form
  {
    public FrmMain()
    {
      Text = LanguageService.GetString("Main.Caption");
      Size = new Size(1200, 760);
      // Starts the background manager first, so its row-request handler is registered before any
      // list exists.
      BackgroundManager.Start();
      Tree = new CtrlEntityTree { Dock = DockStyle.Fill };
      OpportunityList = new CtrlOpportunityList { Dock = DockStyle.Fill };
      SalesList = new CtrlSalesList { Dock = DockStyle.Fill };
      var lists = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
      lists.Panel1.Controls.Add(OpportunityList);
      lists.Panel2.Controls.Add(SalesList);
      var main = new SplitContainer { Dock = DockStyle.Fill };
      main.Panel1.Controls.Add(Tree);
      main.Panel2.Controls.Add(lists);
      Controls.Add(main);
      main.SplitterDistance = 260;
      // Each list takes a choice under the key it registers for it.
      Tree.EntitiesSelected += (s, e) =>
      {
        // A module and key with no registered handler make PerformAction do nothing and return
        // null.
        Actions.PerformAction("Opportunity.Module.ListPanel", "RefreshOpportunity", this, e);
        Actions.PerformAction("Lead.Module.ListPanel", ActionModule.Updated, this, e);
      };
      // Filled last, once the selection handler is attached and the lists exist to take its
      // choices.
      Tree.LoadEntities();
    }

    public CtrlEntityTree Tree { get; private set; }
    public CtrlOpportunityList OpportunityList { get; private set; }
    public CtrlSalesList SalesList { get; private set; }
  }
}

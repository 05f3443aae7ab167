/*
 * Fills a tree view from the shared caches. Each company and each project, in name order, becomes
 * a root node, and the contacts the server relates to it become its children. Contacts under no
 * company or project follow as roots. Each node's tag holds the entity, its parent and the
 * relation, and selecting a node raises EntitiesSelected with that tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Main.BusinessPanel.EventArgs;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Main.BusinessPanel
{
  /// <summary>
  /// The main window's tree of entities: companies with their contacts, projects with theirs, and
  /// the contacts in neither, all under the login user.
  /// </summary>
  public class CtrlEntityTree : TreeView
  {
    public event EventHandler<MultiEntityArgs> EntitiesSelected;

    public void LoadEntities()
    {
      Nodes.Clear();
      EntityItem user = Shared.UserDB.UserFromUserId(Global.Global.LoginUserId);
      // Ids of contacts already placed under a company or project, so they are not repeated at the
      // root; a contact under two parents still shows under both.
      var placed = new HashSet<Guid>();
      foreach (EntityType type in new[] { EntityType.Company, EntityType.Project })
      {
        // Companies hold contacts by the company-contact relation and projects by LinkedTo, while
        // root nodes take the login user as parent with relation In.
        EntityRelationType relation = type == EntityType.Company ? EntityRelationType.Company_Contact : EntityRelationType.LinkedTo;
        foreach (EntityItem parent in Shared.CommonDB.Items(type))
        {
          TreeNode node = Add(Nodes, parent, user, EntityRelationType.In);
          foreach (Guid id in Shared.EntityRelationDB.ListAllIds(type, parent.Id, EntityType.Contact, relation))
          {
            placed.Add(id);
            Add(node.Nodes, Shared.CommonDB.GetEntityItem(new EntityBase(EntityType.Contact, id)), parent, relation);
          }
        }
      }
      foreach (EntityItem contact in Shared.CommonDB.Items(EntityType.Contact).Where(c => !placed.Contains(c.Id)))
        Add(Nodes, contact, user, EntityRelationType.In);
      ExpandAll();
    }

    protected override void OnAfterSelect(TreeViewEventArgs e)
    {
      base.OnAfterSelect(e);
      if (EntitiesSelected != null)
        EntitiesSelected(this, (MultiEntityArgs)e.Node.Tag);
    }

    private static TreeNode Add(TreeNodeCollection nodes, EntityItem entity, EntityItem parent, EntityRelationType relation)
    {
      TreeNode node = nodes.Add(entity.Name);
      node.Tag = new MultiEntityArgs(new[] { entity }, parent, relation);
      return node;
    }
  }
}

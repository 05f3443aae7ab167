/*
 * A user picker dialog built from name and id pairs, with the names listed in the given order. A
 * row's index in the checked list is also its index in m_choices, and both SetSelectedUsers and
 * GetSelectedUsers rely on this to map rows to ids. A caller builds the dialog, can check some
 * users in advance, shows it, and reads the checked ids back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Language;

namespace PELDEBEX.Library.FormLibrary
{
  /// <summary>A dialog to check users in a list of them.</summary>
  public class FrmChooseUser : Form
  {
    private readonly Tuple<string, Guid>[] m_choices;
    private readonly CheckedListBox m_users = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };

    /// <param name="users">The name and id of each user to show.</param>
    public FrmChooseUser(Tuple<string, Guid>[] users)
    {
      m_choices = users;
      Text = LanguageService.GetString("Common.ChooseUsers");
      StartPosition = FormStartPosition.CenterParent;
      MinimizeBox = MaximizeBox = ShowInTaskbar = false;
      m_users.Items.AddRange(users.Select(user => user.Item1).ToArray());
      var ok = new Button { Text = DialogResult.OK.ToString(), DialogResult = DialogResult.OK };
      var cancel = new Button { Text = DialogResult.Cancel.ToString(), DialogResult = DialogResult.Cancel };
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
      // With right-to-left flow the first control added sits at the right, so Cancel ends up to
      // the right of OK.
      buttons.Controls.AddRange(new Control[] { cancel, ok });
      Controls.Add(m_users);
      Controls.Add(buttons);
      AcceptButton = ok;
      CancelButton = cancel;
    }

    public void SetSelectedUsers(IEnumerable<Guid> userIds)
    {
      // Checks each row whose id is in userIds and unchecks all the others; ids not among the
      // choices are skipped.
      for (int index = 0; index < m_choices.Length; index++)
        m_users.SetItemChecked(index, userIds.Contains(m_choices[index].Item2));
    }

    public List<Guid> GetSelectedUsers()
    {
      // Ids come back in list order: with choices A, B, C and C then A checked, the result is A's
      // id, then C's.
      return m_users.CheckedIndices.Cast<int>().Select(index => m_choices[index].Item2).ToList();
    }
  }
}

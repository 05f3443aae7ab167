/*
 * Shows the program's own modal message box. Every Show overload leads to the private constructor.
 * The constructor puts the icon and the message in the first row of a two-column table and the
 * answer buttons under the message, then chooses the accept and cancel buttons. The box is
 * disposed once ShowDialog returns its answer. OKCancel, YesNo and YesNoCancel get their own
 * buttons, and any other button set shows a single OK.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary
{
  /// <summary>The program's message box: the icon, the message and a button per answer.</summary>
  public class PELDEBEXMessageBox : Form
  {
    private PELDEBEXMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                               MessageBoxDefaultButton defaultButton)
    {
      Text = caption;
      Message = text;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MinimizeBox = MaximizeBox = ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      AutoSize = true;
      AutoSizeMode = AutoSizeMode.GrowAndShrink;
      var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
      // Hand, Stop, Asterisk and Exclamation have the same values as these four, so they match
      // too; None and any other value give null, which leaves the picture box empty.
      Icon image = icon == MessageBoxIcon.Information ? SystemIcons.Information
                 : icon == MessageBoxIcon.Warning ? SystemIcons.Warning
                 : icon == MessageBoxIcon.Error ? SystemIcons.Error
                 : icon == MessageBoxIcon.Question ? SystemIcons.Question : null;
      layout.Controls.Add(new PictureBox { Image = image == null ? null : image.ToBitmap(), SizeMode = PictureBoxSizeMode.AutoSize });
      layout.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(8) });
      var answers = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
      // Each button's text is the enum name, such as OK, Yes, No or Cancel, not a text from
      // LanguageService.
      foreach (DialogResult answer in Answers(buttons))
        answers.Controls.Add(new Button { Text = answer.ToString(), DialogResult = answer });
      // Goes in column 1, row 1, under the message, because the icon and the label fill row 0 in
      // the order they were added.
      layout.Controls.Add(answers, 1, 1);
      Controls.Add(layout);
      var choices = answers.Controls.Cast<Button>().ToList();
      // MessageBoxDefaultButton values are 0, 0x100 and 0x200, so shifting right by 8 gives button
      // index 0, 1 or 2: Button2 with YesNo makes No the accept button. A default beyond the
      // buttons shown, such as Button3 with OK, throws.
      AcceptButton = choices[(int)defaultButton >> 8];
      // Esc gives Cancel where that button exists; otherwise it gives the last button, so with
      // YesNo, Esc answers No, and with OK alone it answers OK.
      CancelButton = choices.FirstOrDefault(b => b.DialogResult == DialogResult.Cancel) ?? choices.Last();
      ActiveControl = (Control)AcceptButton;
    }

    public string Message { get; private set; }

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                                    MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
      using (var box = new PELDEBEXMessageBox(text, caption, buttons, icon, defaultButton))
        return box.ShowDialog(owner);
    }

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                                    MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
      return Show(null, text, caption, buttons, icon, defaultButton);
    }

    /// <summary>
    /// A plain notice with a single OK button and no icon.
    /// </summary>
    public static DialogResult Show(string text, string caption)
    {
      return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
    }

    private static DialogResult[] Answers(MessageBoxButtons buttons)
    {
      switch (buttons)
      {
        case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
        case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
        case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
        default: return new[] { DialogResult.OK };
      }
    }
  }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Main;
using PELDEBEX.ServerCluster.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.Client.Tests
{
  /// <summary>Runs a test on a UI thread of its own, in the main window as the start builds it, on fresh data.</summary>
  internal static class Ui
  {
    public static readonly Guid Alice = Id(101);

    public static Guid Id(int number)
    {
      return new Guid("00000000-0000-0000-0000-" + number.ToString("D12"));
    }

    // One UI thread serves every test: the Windows Forms context of a thread stays with it.
    private static readonly BlockingCollection<Action> s_tests = new BlockingCollection<Action>();

    static Ui()
    {
      var thread = new Thread(() =>
      {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        foreach (Action test in s_tests.GetConsumingEnumerable())
          test();
      }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
    }

    public static void Run(Action<FrmMain> test, string configFile = null)
    {
      Exception failure = null;
      var done = new ManualResetEventSlim();
      s_tests.Add(() =>
      {
        try
        {
          ServerProvider.Server = Server.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerData.xml"));
          ItemList.FileName = configFile ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
          Global.Global.LoginUserId = Alice;
          using (var form = new FrmMain())
          {
            Global.Global.FrmMain = form;
            form.Show();
            test(form);
          }
        }
        catch (Exception ex)
        {
          failure = ex;
        }
        done.Set();
      });
      done.Wait();
      if (failure != null)
        ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Lets the window handle what is queued, background loads included.</summary>
    public static void Settle()
    {
      DateTime end = DateTime.Now.AddMilliseconds(400);
      while (DateTime.Now < end)
      {
        Application.DoEvents();
        Thread.Sleep(5);
      }
    }

    /// <summary>Chooses the tree node at the path of names, as a click does.</summary>
    public static void Choose(FrmMain form, params string[] path)
    {
      TreeNodeCollection nodes = form.Tree.Nodes;
      TreeNode node = null;
      foreach (string name in path)
      {
        node = nodes.Cast<TreeNode>().Single(n => n.Text == name);
        nodes = node.Nodes;
      }
      form.Tree.SelectedNode = node;
      Settle();
    }

    public static DataGridView Grid(Control panel)
    {
      return Descendants(panel).OfType<DataGridView>().Single();
    }

    public static string[] Names(Control panel)
    {
      return Grid(panel).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Name"].Value).OrderBy(n => n).ToArray();
    }

    public static DataGridViewRow Row(Control panel, string name)
    {
      return Grid(panel).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Name"].Value == name);
    }

    /// <summary>Selects the rows of those names, the first focused.</summary>
    public static void Select(Control panel, params string[] names)
    {
      DataGridView grid = Grid(panel);
      grid.CurrentCell = Row(panel, names[0]).Cells["Name"];
      grid.ClearSelection();
      foreach (string name in names)
        Row(panel, name).Selected = true;
      Application.DoEvents();
    }

    /// <summary>Drags the data over the row of that name (below the rows for null) and drops it there.</summary>
    public static DragDropEffects Drop(Control panel, object data, string name)
    {
      DataGridView grid = Grid(panel);
      Rectangle cell = name == null ? new Rectangle(0, grid.Height - 4, 8, 2)
                                    : grid.GetCellDisplayRectangle(grid.Columns["Name"].Index, Row(panel, name).Index, false);
      Point point = grid.PointToScreen(new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
      var drag = new DragEventArgs(new DataObject(data), 0, point.X, point.Y, DragDropEffects.All, DragDropEffects.None);
      foreach (string step in new[] { "OnDragOver", "OnDragDrop" })
        typeof(Control).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { drag });
      return drag.Effect;
    }

    /// <summary>A toolbar command of the panel, by its text.</summary>
    public static ToolStripItem Command(Control panel, string text)
    {
      return Descendants(panel).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(i => i.Text == text);
    }

    /// <summary>An entry of the panel's level menu, by its text.</summary>
    public static ToolStripMenuItem Level(Control panel, string text)
    {
      return LevelMenu(panel).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
    }

    /// <summary>The level menu of the panel.</summary>
    public static ToolStripDropDownButton LevelMenu(Control panel)
    {
      return Descendants(panel).OfType<ToolStrip>().Single().Items.OfType<ToolStripDropDownButton>().Single();
    }

    /// <summary>Answers the next dialog of the type to open, while the test waits on it.</summary>
    public static void Answer<TForm>(Action<TForm> answer) where TForm : Form
    {
      var timer = new System.Windows.Forms.Timer { Interval = 50 };
      timer.Tick += (s, e) =>
      {
        TForm dialog = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
        if (dialog == null)
          return;
        timer.Dispose();
        answer(dialog);
      };
      timer.Start();
    }

    /// <summary>Gives the dialog the answer, as a click on that button does.</summary>
    public static void Press(Form dialog, DialogResult answer)
    {
      Descendants(dialog).OfType<Button>().Single(b => b.DialogResult == answer).PerformClick();
    }

    public static IEnumerable<Control> Descendants(Control control)
    {
      return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }
  }
}

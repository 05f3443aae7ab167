/*
 * Process-wide state: the login user's id and the main form, both set in Program.Main.
 */
using System;
using System.Windows.Forms;

namespace PELDEBEX.Client.Global
{
  public static class Global
  {
    public static Guid LoginUserId { get; set; }

    public static Form FrmMain { get; set; }
  }
}

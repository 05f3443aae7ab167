using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Main;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client
{
  public static class Program
  {
    [STAThread]
    public static void Main()
    {
      Application.EnableVisualStyles();
      ServerProvider.Server = Server.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServerData"]));
      // Sign-in is not part of this program: the login user is the one the LoginUser setting names.
      Global.Global.LoginUserId = Shared.UserDB.ReadAll().Single(user => user.Name == ConfigurationManager.AppSettings["LoginUser"]).Id;
      Application.Run(Global.Global.FrmMain = new FrmMain());
    }
  }
}

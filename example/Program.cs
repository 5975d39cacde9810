// Plays Media Center's part: loads the add-in, launches it, and feeds it the alerts on the command line as the CCU does.
using System;
using System.Linq;
using System.Threading;
using CCU_UIMgr;
using MediaCenter.AddIn;
using Microsoft.MediaCenter.AddIn;

static class Program
{
    static void Main(string[] args)
    {
        Alerts alerts = new Alerts();
        AddInHost host = new AddInHost();
        if (args.Contains("-fullscreen"))
        {
            host.CurrentExperience = new MediaExperience { IsFullScreen = true };
        }
        ((IAddInModule)alerts).Initialize(null, null);
        new Thread(() => ((IAddInEntryPoint)alerts).Launch(host)) { IsBackground = true }.Start();
        while (alerts.Handle == IntPtr.Zero)
        {
            Thread.Sleep(50);
        }
        foreach (string alert in args.Where(a => a != "-fullscreen"))
        {
            AlertSender.Send(alerts.Handle, alert);
            Thread.Sleep(1000);
        }
        ((IAddInModule)alerts).Uninitialize();
        alerts.Dispose();
    }
}

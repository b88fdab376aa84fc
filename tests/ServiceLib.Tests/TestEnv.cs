using System.Net;
using System.Net.Sockets;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using ServiceLib.Common;
using ServiceLib.Manager;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>Gives each test an empty config folder and reloads the shared state from it.</summary>
public static class TestEnv
{
    public static void Fresh()
    {
        // No UI thread here: what the views would see on it happens at once.
        RxSchedulers.MainThreadScheduler = Sequencer.Immediate;
        // A save still running from the test before may write into the folder while it goes.
        for (var i = 0; ; i++)
        {
            try
            {
                Directory.Delete(Utils.GetConfigPath(), true);
                break;
            }
            catch (IOException) when (i < 20)
            {
                Thread.Sleep(50);
            }
        }
        AppManager.Instance.InitApp();
    }

    /// <summary>
    /// A free port for Config.InItem.LocalPort whose next port, where the core's control API listens, is
    /// free too: a port just freed may sit right below one in use.
    /// </summary>
    public static int FreeLocalPort()
    {
        while (true)
        {
            var port = Utils.GetFreePort();
            try
            {
                var next = new TcpListener(IPAddress.Loopback, port + 1);
                next.Start();
                next.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }
}

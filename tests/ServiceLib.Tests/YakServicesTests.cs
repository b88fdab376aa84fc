/*
 * Drives the Yak helpers with real resources: a loopback TCP listener for pings, in-memory profile
 * items for separators and byte sizes, the static link inbox with its Arrived event, and the Linux
 * autostart folder. Tests touching shared settings first call TestEnv.Fresh, and process-wide
 * changes such as event handlers and environment variables are undone in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Yak;

namespace ServiceLib.Tests;

/// <summary>The Yak helpers that need no service: pings, the server list's rules, deep links, autostart.</summary>
public class YakServicesTests
{
    [Fact]
    public async Task PingAnswersOnlyForAServerThatAcceptsAndIsNotReportedDown()
    {
        TestEnv.Fresh();
        // Port 0 lets the OS pick a free port, read back from LocalEndpoint, so the test never
        // collides with a port already in use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var live = new ProfileItemModel { Remarks = "🇩🇪 Германия", Address = "127.0.0.1", Port = port };
        var none = new YakPay.ServerStatus();

        Assert.True(await YakSub.PingAsync(live, none) > 0);
        // The listener still accepts, so only the offline report for its address can make this
        // ping return -1.
        Assert.Equal(-1, await YakSub.PingAsync(live, new YakPay.ServerStatus { Offline = ["127.0.0.1"] }));
        listener.Stop();
        // After Stop the port refuses connections, so this -1 comes from the failed connect alone.
        Assert.Equal(-1, await YakSub.PingAsync(live, none));
    }

    [Fact]
    public void SeparatorsAreLinesWithoutAServerAndBytesReadInRussian()
    {
        Assert.True(YakSub.IsSeparator(new ProfileItemModel { Remarks = "── Мобильный ──", Address = "0.0.0.0", Port = 1 }));
        Assert.True(YakSub.IsSeparator(new ProfileItemModel { Remarks = "──", Address = "", Port = 443 }));
        Assert.False(YakSub.IsSeparator(new ProfileItemModel { Remarks = "Авто", ConfigType = EConfigType.PolicyGroup }));
        Assert.False(YakSub.IsSeparator(new ProfileItemModel { Remarks = "DE", Address = "de.example", Port = 443 }));
        Assert.Equal("512 Б", YakSub.FormatBytes(512));
        // 1536 × 1024 × 1024 bytes is 1.5 GiB, expected with a comma decimal separator and the
        // Russian unit.
        Assert.Equal("1,5 ГБ", YakSub.FormatBytes(1536L * 1024 * 1024));
    }

    [Fact]
    public void DeepLinkKeepsOnlyAServiceSubscriptionAndIsTakenOnce()
    {
        TestEnv.Fresh();
        YakSettings.Instance.SubUrl = "http://127.0.0.1:1/sub/";
        var arrived = 0;
        Action count = () => arrived++;
        YakLinks.Arrived += count;
        try
        {
            // Port 2 differs from the SubUrl port 1, so the link is dropped, nothing is stored and
            // Arrived does not fire.
            YakLinks.Receive("http://127.0.0.1:2/sub/abcdefgh");
            Assert.Null(YakLinks.TakeSubscription());

            // The spaces around the link must be trimmed before it matches SubUrl, as the exact
            // string in the next assertion shows.
            YakLinks.Receive(" http://127.0.0.1:1/sub/abcdefgh ");

            Assert.Equal(1, arrived);
            Assert.Equal("http://127.0.0.1:1/sub/abcdefgh", YakLinks.TakeSubscription());
            // The first take consumed the link, so a second take returns null.
            Assert.Null(YakLinks.TakeSubscription());
        }
        finally
        {
            YakLinks.Arrived -= count;
        }
    }

    [Fact]
    public async Task AutostartEntryFollowsTheSetting()
    {
        // Only the Linux autostart entry is checked; other systems return early and the test
        // passes.
        if (!OperatingSystem.IsLinux())
        {
            return;
        }
        TestEnv.Fresh();
        var home = Directory.CreateTempSubdirectory().FullName;
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A temporary XDG_CONFIG_HOME keeps the test out of the real user's autostart folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            var config = AppManager.Instance.Config;
            config.GuiItem.AutoRun = true;
            await AutoStartupHandler.UpdateTask(config);
            var entry = Assert.Single(Directory.GetFiles(Path.Combine(home, "autostart"), "*.desktop"));
            Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", File.ReadAllText(entry));

            config.GuiItem.AutoRun = false;
            await AutoStartupHandler.UpdateTask(config);
            Assert.False(File.Exists(entry));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            Directory.Delete(home, true);
        }
    }
}

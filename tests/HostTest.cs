using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LIDAR;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

// The plug-in keeps static state (settings, registered upgrades, Harmony patches): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the example's host (loader, game, level) for a test and tears it down after.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "lidar-test-" + Guid.NewGuid().ToString("N"));

    protected HostTest()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(ConfigFolder);
        PhotonNetwork.InRoom = false;
        PhotonNetwork.SentEvents.Clear();
        UnityInput.Current.held.Clear();
        Upgrades.PlayerUpgrades.Clear();
        ItemUpgradePlayerGrabStrength.grabStrengthLevel = 0;
        AccessTools.Field(typeof(LidarShopUpgrades), "_syncedToStatsManager").SetValue(null, false);
        AccessTools.Field(typeof(LidarShopUpgrades), "_inspectedFirstBox").SetValue(null, false);
        AccessTools.Property(typeof(LidarShopUpgrades), "IsRegistered").SetValue(null, false);
    }

    protected void Start(string cfg = null)
    {
        if (cfg != null)
            File.WriteAllText(Path.Combine(ConfigFolder, Plugin.Guid + ".cfg"), cfg);
        Host.Start(ConfigFolder);
    }

    public void Dispose()
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Engine.Reset();
        Directory.Delete(ConfigFolder, true);
    }

    protected static LidarController Lidar => LidarController.Instance;

    /// <summary>Runs the example's commands, one a line.</summary>
    protected static void Run(string commands)
    {
        foreach (string line in commands.Split('\n'))
            Assert.DoesNotContain("commands:", Host.Run(line));
    }

    protected static LidarPoint[] Buffer() => Host.Points();

    /// <summary>The scan dots: written slots of the ring, before the held object's 64 tail slots.</summary>
    protected const int RingSlots = 150000 - 64;

    protected static LidarPoint[] Dots() => Buffer().Take(RingSlots).Where(p => p.Color.a > 0f).ToArray();

    protected static float BarWidth() => Status.BarFill()?.rect.width ?? -1f;

    protected static int Markers() => Status.Markers();

    protected static T Field<T>(string name) => (T)AccessTools.Field(typeof(LidarController), name).GetValue(Lidar);
    protected static void SetField(string name, object value) => AccessTools.Field(typeof(LidarController), name).SetValue(Lidar, value);

    /// <summary>A scan from another player: a cone with no spread is one direction, forward along +z.</summary>
    protected static void Remote(Vector3 origin, float rays, float distance, bool burst = false, float spread = 0f) =>
        Host.Remote(origin, rays, distance, 7f, burst, spread);
}

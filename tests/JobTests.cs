/*
 * Runs each player-facing job of the plugin end to end on the shared test host, driving it through
 * `Start`, which takes optional config file text, and `Run`, which takes newline-separated script
 * commands such as `level on`, `press F` and `hold V 60`. Each test then checks results through
 * helpers that read the dots, the energy bar width, private fields, the network's sent events and
 * the camera. A test starts with `Start` and then adds `Run` steps. Later checks in a test depend
 * on the state that earlier steps in the same test left behind.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LIDAR;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

/// <summary>One test for each job, run from the example's host as a player would.</summary>
public class JobTests : HostTest
{
    [Fact]
    public void LoaderStartsThePlugin()
    {
        // With no config text, the plugin's defaults apply, so only the stream key has a binding
        // and the other two keys stay unbound.
        Start();

        Assert.NotNull(Lidar);
        Assert.Equal(KeyCode.V, LidarConfig.StreamKey.Value);
        Assert.All(new[] { LidarConfig.ToggleBlackoutKey, LidarConfig.PreviewUpgradesKey }, k => Assert.Equal(KeyCode.None, k.Value));
        Assert.True(File.Exists(Path.Combine(ConfigFolder, "lidar.scanner.cfg")));
        Assert.Equal("LidarPoints", Plugin.PointsShader.name);
        // The shop hook is checked by asking Harmony which prefixes are attached to
        // `ShopManager.ShopInitialize` and matching their owner against the plugin's Guid.
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ShopManager), "ShopInitialize"));
        Assert.Contains(patches.Prefixes, p => p.owner == Plugin.Guid);
    }

    [Fact]
    public void SettingsAreReadFromTheFileAndClamped()
    {
        // The config asks for 5000 burst rays, but the scanner holds 600, so out-of-range settings
        // are clamped when they are read. `BaseRange` sets the distance directly when no upgrade
        // has been bought.
        Start("[Scanner]\nBaseRange = 20\nBurstRayCount = 5000\n[Keybinds]\nBurstScanKey = G\n");

        Assert.Equal(20f, Lidar.Upgrades.MaxDistance);
        Assert.Equal(600, Lidar.Upgrades.BurstRayCount);
        // The burst is fired with the rebound key G, not F, which shows that keybinds are also
        // read from the file.
        Run("level on\npress G");
        Assert.NotEmpty(Dots());
    }

    [Fact]
    public void LevelIsBlackedOutAndRestoredOnLeaving()
    {
        Start();
        Camera cam = Host.Camera;
        Run("level on");

        Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);
        Assert.Equal(Color.black, cam.backgroundColor);
        Assert.Equal(RenderingPath.Forward, cam.renderingPath);
        Assert.Same(Plugin.BlackoutShader, cam.replacementShader);
        Assert.Equal("RenderType", cam.replacementTag);
        Assert.False(RenderSettings.fog);
        Assert.False(Host.Carpet.enabled);

        // Putting the skybox and fog back by hand and then advancing one frame shows that the
        // blackout is applied again every frame, not just once on entry.
        cam.clearFlags = CameraClearFlags.Skybox;
        RenderSettings.fog = true;
        Run("frames 1");
        Assert.Equal(CameraClearFlags.SolidColor, cam.clearFlags);
        Assert.False(RenderSettings.fog);

        // When the level ends, every setting returns to what the camera and render settings had
        // before the blackout, including the carpet renderer.
        Run("level off");
        Assert.Equal(CameraClearFlags.Skybox, cam.clearFlags);
        Assert.Equal(new Color(0.19f, 0.3f, 0.47f, 0f), cam.backgroundColor);
        Assert.Equal(RenderingPath.UsePlayerSettings, cam.renderingPath);
        Assert.Null(cam.replacementShader);
        Assert.True(RenderSettings.fog);
        Assert.True(Host.Carpet.enabled);
    }

    [Fact]
    public void StreamScanCastsAColouredConeAndDrainsEnergy()
    {
        Start();
        // At 60 frames a second, 300 rays a second comes to 5 a frame, so 60 frames give 300 dots
        // plus the 6 cast on key down, 306 in all.
        Run("buy color\nlevel on\nhold V 60");

        LidarPoint[] dots = Dots();
        // Primed with 6 rays on key down, then 300 a second for 60 frames.
        Assert.Equal(6 + 60 * 5, dots.Length);
        Vector3 eye = Host.Camera.transform.position;
        // Every dot must lie within 13 degrees of straight ahead: the cosine of the angle between
        // forward and the direction to the dot must be above cos 13°.
        Assert.All(dots, d => Assert.True(Vector3.Dot((d.Position - eye).normalized, Vector3.forward) > Mathf.Cos(13f * Mathf.Deg2Rad)));
        // With the colour module bought, some dots must take the valuable colour and some must
        // not.
        Assert.Contains(dots, d => d.Color == LidarConfig.ValuableColor.Value);
        Assert.Contains(dots, d => d.Color != LidarConfig.ValuableColor.Value);
        // 35 energy of 100 spent in a second.
        Assert.Equal(188f * 0.65f, BarWidth(), 0.5f);
        Assert.Contains(Lidar.GetComponent<AudioSource>().plays, p => p.clip.name == "LIDAR_Tick");
    }

    [Fact]
    public void BurstScanCastsASphereWithCostAndCooldown()
    {
        Start();
        // One burst with default settings must land between 150 and 260 dots, and they must spread
        // behind, ahead and above the eye, which makes it a sphere and not a cone.
        Run("level on\npress F");

        LidarPoint[] dots = Dots();
        Assert.InRange(dots.Length, 150, 260);
        Assert.Contains(dots, d => d.Position.z < -1f);
        Assert.Contains(dots, d => d.Position.z > 1f);
        Assert.Contains(dots, d => d.Position.y > 2.9f);
        // The burst costs 45 of the 100 energy, which leaves the full 188 bar width at 55%.
        Assert.Equal(188f * 0.55f, BarWidth(), 0.5f);

        // After 60 frames a second press is still inside the cooldown and adds nothing. After 80
        // more frames, 140 in all, the cooldown has ended and the press fires.
        Run("frames 60\npress F");
        Assert.Equal(dots.Length, Dots().Length);
        Run("frames 80\npress F");
        Assert.True(Dots().Length > dots.Length);
    }

    [Fact]
    public void EmptyEnergyOverheatsWithSoundsAtTheSetVolume()
    {
        // The configured volume of 0.5 scales every sound, which gives 0.5 × 0.65 for the overheat
        // clip and 0.5 × 0.32 for the tick below.
        Start("[Audio]\nVolume = 0.5\n");
        Run("level on");
        // 0.55 energy is less than one stream frame costs (35 a second spread over 60 frames is
        // about 0.58), so one frame of holding empties the bar and overheats.
        SetField("_energy", 0.55f);
        Run("hold V 1");

        GUI.Draw fill = Status.BarFill().Value;
        Assert.Equal(0f, fill.rect.width);
        // While overheated, the bar's green channel is dimmed to 45% of the configured bar colour.
        Assert.Equal(LidarConfig.StaminaBarColor.Value.g * 0.45f, fill.color.g, 0.001f);
        var plays = Lidar.GetComponent<AudioSource>().plays;
        Assert.Contains(plays, p => p.clip.name == "LIDAR_Overheat" && Mathf.Abs(p.volume - 0.5f * 0.65f) < 1e-4f);
        Assert.Contains(plays, p => p.clip.name == "LIDAR_Tick" && Mathf.Abs(p.volume - 0.5f * 0.32f) < 1e-4f);

        int dots = Dots().Length;
        // Holding the key for a full second while overheated adds no dots. After 200 idle frames
        // the recharge has cleared the overheat and scanning works again.
        Run("hold V 60");
        Assert.Equal(dots, Dots().Length);
        Run("frames 200\nhold V 1");
        Assert.True(Dots().Length > dots);
    }

    [Fact]
    public void ClearKeyRemovesAllDots()
    {
        Start();
        Run("level on\npress F");
        Assert.NotEmpty(Dots());

        Run("press Backspace");
        Assert.Empty(Dots());
    }

    [Fact]
    public void ScansAreSentToTheRoomAndReplayedFromOthers()
    {
        Start();
        // Once in a room, a burst sends exactly one event with code 173 over the reliable channel.
        // Its 12 floats carry 260 and 13, the burst ray bound and the default range, and a last
        // flag of 1 that the stream's unreliable events set to 0.
        Run("room on\nlevel on\npress F");

        var burst = Assert.Single(PhotonNetwork.SentEvents);
        Assert.Equal(173, burst.code);
        Assert.True(burst.options.Reliability);
        var data = (float[])burst.content;
        Assert.Equal(12, data.Length);
        Assert.Equal(new[] { 260f, 13f, 1f }, new[] { data[8], data[9], data[11] });

        Run("hold V 30");
        Assert.Contains(PhotonNetwork.SentEvents, e => !e.options.Reliability && ((float[])e.content)[11] == 0f);

        // The sender's seed makes another player's burst land on the same spots here.
        var sent = Dots().Take(data.Length).ToArray();
        // Clearing the dots and replaying the captured payload as if another player had sent it
        // must put the first 12 dots back on the same positions, because the payload's seed fixes
        // the ray directions.
        Run("press Backspace");
        PhotonNetwork.ReceiveFromOther(173, data);
        Assert.Equal(Dots().Take(sent.Length).Select(p => p.Position), sent.Select(p => p.Position));

        // Outside a level, a remote burst adds no dots.
        Run("level off\nremote burst 0 1.6 0 100 10 7");
        Assert.Empty(Dots());
    }

    [Fact]
    public void HeldObjectCarriesDotsUntilLetGo()
    {
        Start();
        Run("level on\ngrab valuable vase\nframes 1");

        Transform vase = PhysGrabber.instance.grabbedPhysGrabObject.transform;
        // Slots from `RingSlots` onward hold the held object's dots. Only the slots with alpha
        // above zero are in use, and there must be 8 to 28 of them, all within 0.6 m of the vase.
        LidarPoint[] held = Buffer().Skip(RingSlots).Where(p => p.Color.a > 0f).ToArray();
        Assert.InRange(held.Length, 8, 28);
        Assert.All(held, p => Assert.True(Vector3.Distance(p.Position, vase.position) < 0.6f));

        // After the player turns 90 degrees, the vase has moved to x > 3, and the held dots must
        // have moved with it.
        Run("turn 90 0\nframes 1");
        Assert.True(vase.position.x > 3f);
        Assert.All(Buffer().Skip(RingSlots).Where(p => p.Color.a > 0f), p => Assert.True(Vector3.Distance(p.Position, vase.position) < 0.6f));

        // Letting go clears the whole tail: every slot's alpha goes back to zero.
        Run("grab none\nframes 1");
        Assert.All(Buffer().Skip(RingSlots), p => Assert.Equal(0f, p.Color.a));
    }

    [Fact]
    public void HeldCartShowsItsHaul()
    {
        Start();
        Run("level on\ngrab cart\nframes 1");
        // The cart's haul is drawn with a dollar sign and thousands separators. A negative haul of
        // -5 is drawn as "$0".
        Assert.Contains(GUI.draws, d => d.text == "$12,345");

        Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)[0].haulCurrent = -5;
        Run("frames 1");
        Assert.Contains(GUI.draws, d => d.text == "$0");

        // After letting go, no GUI draw carries text, so the haul label is gone.
        Run("grab none\nframes 1");
        Assert.DoesNotContain(GUI.draws, d => d.text != null);
    }

    [Fact]
    public void IdleExtractionButtonIsHighlightedAndMarked()
    {
        Start();
        Run("level on\nframes 30");

        // The highlight is a camera command buffer named "LIDAROverlay". It must hold a single
        // draw for the button while the extraction point is idle, and be emptied once the point
        // turns Active.
        var overlay = Host.Camera.commandBuffers.Single(b => b.buffer.name == "LIDAROverlay").buffer;
        Assert.Equal("DrawRenderer Extraction Button", Assert.Single(overlay.commands).text);
        Assert.Equal(1, Markers());

        Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0].currentState = ExtractionPoint.State.Active;
        Run("frames 1");
        Assert.Empty(overlay.commands);
        Assert.Equal(0, Markers());
    }

    [Fact]
    public void FiveUpgradesAreRegisteredPricedAndSyncedToTheStats()
    {
        Start();
        var items = StatsManager.instance.itemDictionary;

        string[] names = { "Range", "Stamina", "Color", "Duration", "Wide Beam" };
        // All five upgrades are in the stats' purchase table with zero bought, keyed by "Item
        // Upgrade LIDAR " plus the short name.
        Assert.All(names, n => Assert.Equal(0, StatsManager.instance.itemsUpgradesPurchased["Item Upgrade LIDAR " + n]));
        Item range = items["Item Upgrade LIDAR Range"];
        Assert.Equal(new[] { 3400f, 4250f }, new[] { range.value.valueMin, range.value.valueMax });
        Item color = items["Item Upgrade LIDAR Color"];
        // The colour module is a one-off: at most one owned, one in the shop and one bought.
        Assert.Equal((1, 1, true, 1), (color.maxAmount, color.maxAmountInShop, color.maxPurchase, color.maxPurchaseAmount));

        Run("shop");
        // After the shop runs, all five LIDAR upgrades must be in its pool of potential upgrades.
        Assert.Equal(5, ShopManager.instance.potentialItemUpgrades.Count(i => i.name.Contains("LIDAR")));
    }

    [Fact]
    public void UpgradeBoxesShowTheirOwnNamesAndTints()
    {
        Start();
        Run("shop");

        foreach (GameObject box in Host.ShopBoxes.Where(b => b.GetComponent<LidarUpgradeItemHandler>() != null))
        {
            var handler = box.GetComponent<LidarUpgradeItemHandler>();
            ItemAttributes attrs = box.GetComponent<ItemAttributes>();
            attrs.ShowingInfo();
            Assert.Equal(handler.displayName, ItemInfoUI.instance.shownText);
            // Even when the info UI is handed the template's "Strength Upgrade" text, a LIDAR box
            // still shows its own display name.
            ItemInfoUI.instance.ItemInfoText(attrs, "Strength Upgrade");
            Assert.Equal(handler.displayName, ItemInfoUI.instance.shownText);
            Assert.Equal(handler.boxTint, box.GetComponent<MeshRenderer>().material.color);
        }
        // The single box without a handler is the unchanged template, and it keeps the template's
        // name.
        GameObject template = Host.ShopBoxes.Single(b => b.GetComponent<LidarUpgradeItemHandler>() == null);
        template.GetComponent<ItemAttributes>().ShowingInfo();
        Assert.Equal("Strength Upgrade", ItemInfoUI.instance.shownText);
    }

    [Fact]
    public void UsedUpgradesRaiseLevelsAndChangeTheScanner()
    {
        Start();
        // Two range levels take the 13 m default to 20 m. One level each gives 125 energy, the
        // colour module, a 17 s point lifetime and 295 burst rays.
        Run("buy range\nbuy range\nbuy stamina\nbuy color\nbuy duration\nbuy wide beam");

        Assert.Equal(2, Upgrades.PlayerUpgrades["LIDAR Range"].Levels[PlayerAvatar.instance]);
        LidarUpgrades u = Lidar.Upgrades;
        Assert.Equal(20f, u.MaxDistance);
        Assert.Equal(125f, u.MaxEnergy);
        Assert.True(u.ColorModule);
        Assert.Equal(17f, u.PointLifetime);
        Assert.Equal(295, u.BurstRayCount);
        // The template's own upgrade does not come along with the clones.
        Assert.Equal(0, ItemUpgradePlayerGrabStrength.grabStrengthLevel);
    }

    [Fact]
    public void DestroyingThePluginRestoresTheCameraAndReleasesItsBuffers()
    {
        // Outside a level the blackout was never on: the game's fog stays as it was.
        Start();
        Object.Destroy(Lidar.gameObject);
        Assert.True(RenderSettings.fog);

        Start();
        Run("level on");
        ComputeBuffer points = Host.PointsBuffer();

        Object.Destroy(Lidar.gameObject);

        Camera cam = Host.Camera;
        Assert.Equal(CameraClearFlags.Skybox, cam.clearFlags);
        Assert.Null(cam.replacementShader);
        Assert.True(RenderSettings.fog);
        Assert.True(Host.Carpet.enabled);
        // Destroying the plugin mid-level must undo the blackout, remove its command buffers from
        // the camera and release its points buffer.
        Assert.Empty(cam.commandBuffers);
        Assert.True(points.released);
        // The remote scan runs after the plugin has been destroyed and must complete without
        // throwing.
        Remote(Vector3.up, 10, 10);
    }
}

// What the plug-in shows, read back from what the stand-ins recorded: the points buffer, the GUI
// draws, the camera, the carpet, the sounds, the shop, the upgrade levels and the room.
using System.Linq;
using LIDAR;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

public static class Status
{
    /// <summary>
    /// Sections always appear in this order, each ending in its own newline. Dots reads the points
    /// buffer, so the plug-in's buffer must exist.
    /// </summary>
    public static string Text() =>
        $"frame {Host.Frame}, time {Time.time:F2} s, level {(SemiFunc.RunIsLevel() ? "on" : "off")}\n" +
        Dots() + Hud() + CameraState() + $"carpet: {(Host.Carpet.enabled ? "shown" : "hidden")}\n" + Sounds() + Scanner() + Shop() + Room();

    public static string Dots()
    {
        LidarPoint[] points = Host.Points();
        float lifetime = LidarController.Instance.Upgrades.PointLifetime;
        // A point counts as alive while its alpha is above zero and its age is under the lifetime.
        // With a lifetime of 10 s, a point spawned at 3 s is counted at 12.9 s but not at 13 s.
        var alive = points.Where(p => p.Color.a > 0f && Time.time - p.SpawnTime < lifetime).ToList();
        if (alive.Count == 0)
            return "dots: 0\n";
        // Colour groups are listed largest first, as in "wall 120, enemy 8".
        string colours = string.Join(", ", alive.GroupBy(p => ColourName(p.Color)).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}"));
        var distances = alive.Select(p => Vector3.Distance(Host.Camera.transform.position, p.Position)).ToList();
        return $"dots: {alive.Count} ({colours}), nearest {distances.Min():F2} m, farthest {distances.Max():F2} m\n";
    }

    /// <summary>
    /// Colours are compared exactly against the configured ones. Any other colour counts as "wall"
    /// when the colour module is on and "mono" otherwise.
    /// </summary>
    private static string ColourName(Color c) =>
        c == LidarConfig.EnemyColor.Value ? "enemy" :
        c == LidarConfig.TeammateColor.Value ? "teammate" :
        c == LidarConfig.ValuableColor.Value ? "valuable" :
        c == LidarConfig.InteractiveColor.Value ? "interactive" :
        LidarController.Instance.Upgrades.ColorModule ? "wall" : "mono";

    /// <summary>The energy bar's fill: the 8 px high texture, when the bar is shown.</summary>
    public static GUI.Draw? BarFill() => GUI.draws.Where(d => d.text == null && d.rect.height == 8f).Cast<GUI.Draw?>().FirstOrDefault();

    /// <summary>Extraction markers: frames of four orange textures each.</summary>
    public static int Markers() => GUI.draws.Count(d => d.text == null && d.color.r == 1f && d.color.g == 0.56f) / 4;

    public static string Hud()
    {
        GUI.Draw? fill = BarFill();
        // The fill width is printed out of 188 px. The bar is marked overheated when its green is
        // below the green of the configured bar colour.
        string bar = fill == null ? "hidden" : $"{fill.Value.rect.width:F0}/188 px" +
            (fill.Value.color.g < LidarConfig.StaminaBarColor.Value.g ? " (overheated)" : "");
        // The cart text is the last label drawn; with no labels, the default Draw has null text,
        // which gives "none".
        string cart = GUI.draws.LastOrDefault(d => d.text != null).text ?? "none";
        // Markers counts textures with red exactly 1 and green exactly 0.56 and divides by four,
        // rounding down, so 9 such draws give 2.
        return $"hud: energy bar {bar}, cart {cart}, extraction markers {Markers()}\n";
    }

    public static string CameraState()
    {
        Camera cam = Host.Camera;
        // Each command buffer is listed by name with the text of its commands, and buffers are
        // separated by " | ".
        string buffers = string.Join(" | ", cam.commandBuffers.Select(b => $"{b.buffer.name}: {string.Join("; ", b.buffer.commands.Select(c => c.text))}"));
        return $"camera: clear {cam.clearFlags}, background {cam.backgroundColor}, path {cam.renderingPath}, " +
               $"replacement {cam.replacementShader?.name ?? "none"} {cam.replacementTag}, fog {RenderSettings.fog}, buffers [{buffers}]\n";
    }

    private static string Sounds()
    {
        var plays = LidarController.Instance.GetComponent<AudioSource>().plays;
        // Plays are grouped by clip name, and the volume shown is that of the clip's last play.
        string text = string.Join(", ", plays.GroupBy(p => p.clip.name).Select(g => $"{g.Key} x{g.Count()} at volume {g.Last().volume:F3}"));
        return $"sounds: {(text.Length == 0 ? "none" : text)}\n";
    }

    private static string Scanner()
    {
        LidarUpgrades u = LidarController.Instance.Upgrades;
        // Each registered upgrade's level for the local player, or 0 when the player has no entry
        // yet.
        string levels = string.Join(", ", Upgrades.PlayerUpgrades.Values.Select(x => $"{x.UpgradeId} {(x.Levels.TryGetValue(PlayerAvatar.instance, out int l) ? l : 0)}"));
        return $"scanner: range {u.MaxDistance:F1} m, max energy {u.MaxEnergy:F0}, colour {(u.ColorModule ? "on" : "off")}, lifetime {u.PointLifetime:F0} s, " +
               $"spread {u.SpreadAngle:F1} deg, stream {u.StreamRaysPerSecond:F0}/s, burst {u.BurstRayCount} rays, cooldown {u.BurstCooldown:F2} s\n" +
               $"upgrade levels: {levels}, grab strength {ItemUpgradePlayerGrabStrength.grabStrengthLevel}\n";
    }

    private static string Shop()
    {
        StatsManager stats = StatsManager.instance;
        // Counts the item keys containing "LIDAR", then gives the sizes of three purchase
        // dictionaries.
        string text = $"stats: {stats.itemDictionary.Count} items in the dictionary ({stats.itemDictionary.Keys.Count(k => k.Contains("LIDAR"))} L.I.D.A.R.), " +
                      $"purchase counters {stats.itemsPurchased.Count}/{stats.itemsPurchasedTotal.Count}/{stats.itemsUpgradesPurchased.Count}\n";
        // Destroyed boxes are skipped by the null test.
        foreach (GameObject box in Host.ShopBoxes.Where(b => b != null))
        {
            ItemAttributes attrs = box.GetComponent<ItemAttributes>();
            // ShowingInfo fills ItemInfoUI's shown text, which is read straight away for this box.
            attrs.ShowingInfo();
            text += $"shop: {attrs.item.name} shows \"{ItemInfoUI.instance.shownText}\", price {attrs.item.value.valueMin:F0}-{attrs.item.value.valueMax:F0}, " +
                    $"box tint {box.GetComponent<MeshRenderer>().material.color}\n";
        }
        return text;
    }

    private static string Room()
    {
        var sent = PhotonNetwork.SentEvents;
        string last = "";
        // Only the most recent event is decoded, and only when its content is a float array. Index
        // 8 is the ray count, and index 11 above 0.5 means a burst, matching the payload
        // Host.Remote builds.
        if (sent.Count > 0 && sent[^1].content is float[] data)
            last = $"; last: code {sent[^1].code}, {data.Length} floats, {(data[11] > 0.5f ? "burst" : "cone")} of {data[8]} rays";
        return $"room: {(PhotonNetwork.InRoom ? "in room" : "offline")}, sent {sent.Count(e => e.options.Reliability)} reliable, " +
               $"{sent.Count(e => !e.options.Reliability)} unreliable{last}\n";
    }
}

/*
 * Checks the rules that the scanner's jobs rely on, directly against its formulas and private
 * fields. These cover upgrade floors and caps, energy clamps and thresholds, ring buffer wrapping,
 * clamping of incoming scans, dot colour priority, surface offsets, hiding of flat renderers, the
 * sight and range of the extraction marker, choosing the shop template and rewriting item names.
 * Most tests prepare a state with `SetField`, run a few frames or fire a `Remote` scan with an
 * origin, ray count and range, and then read fields or dots. Related cases are chained inside one
 * test, so each step depends on the state the step before it left.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using LIDAR;
using Photon.Pun;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on, related cases together.</summary>
public class RuleTests : HostTest
{
    [Fact]
    public void UpgradeFormulasHaveTheirFloorsAndCaps()
    {
        // With a base lifetime of 8 s, the fade lasts 2.8 s. One lifetime level raises it to
        // exactly 3.5 s.
        Start("[Scanner]\nBasePointLifetime = 8\n");
        var u = new LidarUpgrades();
        Assert.Equal(2.8f, u.FadeDuration, 0.001f);
        u.LifetimeLevel = 1;
        Assert.Equal(3.5f, u.FadeDuration);

        // At stamina level 4, the recharge delay is down to 0.25 s, and level 10 keeps it there,
        // so 0.25 is a floor. The burst cooldown is compared at 0.5 s.
        u.StaminaLevel = 4;
        Assert.Equal(0.25f, u.RechargeDelay, 0.001f);
        u.StaminaLevel = 10;
        Assert.Equal(0.25f, u.RechargeDelay);
        Assert.Equal(0.5f, u.BurstCooldown);
    }

    [Fact]
    public void ApplyUpgradeLevelClampsLevelsAndEnergy()
    {
        Start();
        // Raising stamina to level 1 lifts the maximum to 125 and adds the same 25 to the current
        // energy, so 90 becomes 115.
        SetField("_energy", 90f);
        Lidar.ApplyUpgradeLevel("LIDAR Stamina", 1);
        Assert.Equal(115f, Field<float>("_energy"));
        // At level 2 the maximum is 150, so 140 + 25 is capped at 150.
        SetField("_energy", 140f);
        Lidar.ApplyUpgradeLevel("LIDAR Stamina", 2);
        Assert.Equal(150f, Field<float>("_energy"));

        // Going back to level 0 shrinks the maximum to 100 and clamps the energy down to it. A
        // negative level is stored as 0.
        Lidar.ApplyUpgradeLevel("LIDAR Stamina", 0);
        Assert.Equal(100f, Field<float>("_energy"));
        Lidar.ApplyUpgradeLevel("LIDAR Range", -3);
        Assert.Equal(0, Lidar.Upgrades.RangeLevel);

        // An unknown upgrade name changes no level, but the energy is still clamped to the current
        // maximum of 100, and the range stays at 13.
        SetField("_energy", 500f);
        Lidar.ApplyUpgradeLevel("LIDAR Unknown", 5);
        Assert.Equal(100f, Field<float>("_energy"));
        Assert.Equal(13f, Lidar.Upgrades.MaxDistance);
    }

    [Fact]
    public void EnergyThresholdsGateScansAndRecharge()
    {
        Start();
        Run("level on");
        // 0.5 energy is too little for one stream frame, and a burst needs at least 45, so 44.9
        // fails and 45 fires.
        SetField("_energy", 0.5f);
        Run("hold V 1");
        Assert.Empty(Dots());
        SetField("_energy", 44.9f);
        Run("press F");
        Assert.Empty(Dots());
        SetField("_energy", 45f);
        Run("press F");
        Assert.NotEmpty(Dots());

        // Overheat clears only once recharge reaches a quarter of the maximum.
        SetField("_overheated", true);
        SetField("_rechargeDelayTimer", 0f);
        // The overheat clears at a quarter of the 100 maximum, 25. From 24.5 it is still
        // overheated after one frame of recharge and clears on the next.
        SetField("_energy", 24.5f);
        Run("frames 1");
        Assert.True(Field<bool>("_overheated"));
        Run("frames 1");
        Assert.False(Field<bool>("_overheated"));

        // Recharge waits 0.85 s after the last spend.
        SetField("_energy", 50f);
        // At 60 frames a second, the 0.85 s delay is 51 frames. After the key frame and 50 more,
        // one further frame still shows no gain, and within two more the energy rises.
        Run("hold V 1\nframes 50");
        float spent = Field<float>("_energy");
        Run("frames 1");
        Assert.Equal(spent, Field<float>("_energy"));
        Run("frames 2");
        Assert.True(Field<float>("_energy") > spent);
    }

    [Fact]
    public void RingWrapsBeforeTheHeldObjectsTail()
    {
        Start();
        Run("level on");
        // Starting 10 slots before the end, 30 dots fill the last 10 ring slots and the first 20,
        // and leave the write index at 20. The held-object slots past `RingSlots` are never
        // written.
        SetField("_writeIndex", RingSlots - 10);
        Remote(new Vector3(0f, 1.6f, 0f), 30, 13);

        LidarPoint[] buffer = Buffer();
        Assert.All(buffer.Skip(RingSlots - 10).Take(10).Concat(buffer.Take(20)), p => Assert.True(p.Color.a > 0f));
        Assert.All(buffer.Skip(RingSlots), p => Assert.Equal(0f, p.Color.a));
        Assert.Equal(20, Field<int>("_writeIndex"));

        // Exactly filling the ring up to its end wraps the index to 0, not to `RingSlots`.
        SetField("_writeIndex", RingSlots - 30);
        Remote(new Vector3(0f, 1.6f, 0f), 30, 13);
        Assert.Equal(0, Field<int>("_writeIndex"));
    }

    [Fact]
    public void IncomingScansAreClampedAndBadPayloadsIgnored()
    {
        Start();
        Run("level on");
        // A remote request for 5000 rays is clamped to 650, and a request for 0 rays still casts
        // one.
        Remote(new Vector3(5f, 1.6f, 0f), 5000, 13);
        Assert.Equal(650, Dots().Length);
        Run("press Backspace");
        Remote(new Vector3(5f, 1.6f, 0f), 0, 13);
        Assert.Single(Dots());

        // 45 m at most, 2 m at least: the south wall's outer face is at z = -12.1, and rays start 0.35 m out.
        Run("press Backspace");
        // The 100 m range is capped at 45 m. Starting at -57.15, the ray falls short of -12.1 by
        // 0.05 m. From -55 it reaches.
        Remote(new Vector3(0f, 1.6f, -57.5f), 1, 100);
        Assert.Empty(Dots());
        Remote(new Vector3(0f, 1.6f, -55f), 1, 100);
        // A 1 m range is raised to 2 m. The ray from -13.25 would stop at -12.25 without that
        // floor and reach the wall only because of it.
        Remote(new Vector3(0f, 1.6f, -13.6f), 1, 1);
        Assert.Equal(2, Dots().Length);

        Run("press Backspace");
        // Payloads are ignored if they hold 11 floats, hold ints instead of floats, or arrive
        // under another event code.
        PhotonNetwork.ReceiveFromOther(173, new float[11]);
        PhotonNetwork.ReceiveFromOther(173, new int[12]);
        PhotonNetwork.ReceiveFromOther(172, new[] { 0f, 1.6f, 0f, 0f, 0f, 0f, 1f, 0f, 5f, 13f, 7f, 0f });
        Assert.Empty(Dots());
    }

    /// <summary>
    /// Clears all dots, fires one remote ray with the default 13 m range from the given origin, and
    /// returns the colour of the single dot it lands.
    /// </summary>
    private static Color ColourAt(Vector3 origin)
    {
        Run("press Backspace");
        Remote(origin, 1, 13);
        return Assert.Single(Dots()).Color;
    }

    [Fact]
    public void DotColoursFollowTheirPriority()
    {
        Start();
        Run("level on");
        var eye = new Vector3(0f, 1.5f, 0f);
        var wall = new Vector3(5f, 1.6f, 0f);
        // Without the colour module: the base colour, dimmed with distance (11.55 m of 13).
        Color mono = LidarConfig.BaseMonoColor.Value;
        // The hit lies 11.55 m from the ray start, 11.9 minus the 0.35 m start offset. Brightness
        // falls linearly from 1 at 0 m to 0.42 at the full 13 m.
        float dim = Mathf.Lerp(1f, 0.42f, 11.55f / 13f);
        Color wallMono = ColourAt(wall);
        Assert.Equal(mono.r * dim, wallMono.r, 0.002f);
        Assert.Equal(mono.a, wallMono.a);

        Run("buy color");
        Assert.Equal(LidarConfig.ValuableColor.Value, ColourAt(eye));
        // Adding components to the vase step by step shows their priority: an enemy wins over a
        // teammate, a teammate over a valuable, and with all three removed the vase takes the
        // interactive colour.
        GameObject vase = Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)[0].gameObject;
        vase.AddComponent<PlayerAvatar>();
        Assert.Equal(LidarConfig.TeammateColor.Value, ColourAt(eye));
        vase.AddComponent<Enemy>();
        Assert.Equal(LidarConfig.EnemyColor.Value, ColourAt(eye));
        foreach (System.Type t in new[] { typeof(Enemy), typeof(PlayerAvatar), typeof(ValuableObject) })
            Object.Destroy(vase.GetComponent(t));
        Assert.Equal(LidarConfig.InteractiveColor.Value, ColourAt(eye));
        // Plain walls shade from the near colour to the far colour by the same 11.55/13 fraction.
        // The colours are compared as strings, which rounds them.
        Assert.Equal(Color.Lerp(LidarConfig.WallNearColor.Value, LidarConfig.WallFarColor.Value, 11.55f / 13f).ToString(), ColourAt(wall).ToString());
    }

    [Fact]
    public void DotsSitInFrontOfSurfacesByKind()
    {
        Start();
        Run("level on");
        Remote(new Vector3(5f, 1.6f, 0f), 1, 13);
        Remote(new Vector3(4f, 1f, 0f), 1, 13);
        Remote(new Vector3(0f, 1.5f, 0f), 1, 13);

        float[] z = Dots().Select(p => p.Position.z).ToArray();
        // Each dot is pulled back toward the ray by an offset that depends on the kind of surface
        // hit: 0.008 for the wall at 11.9, 0.075 for the hit at 11.75 and 0.028 for the vase at
        // 3.7.
        Assert.Equal(new[] { 11.9f - 0.008f, 11.75f - 0.075f, 3.7f - 0.028f }, z, new Near());
    }

    /// <summary>
    /// Compares floats within 1e-4. The hash is constant so that every value lands in one bucket
    /// and `Equals` alone decides.
    /// </summary>
    private sealed class Near : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => Mathf.Abs(a - b) < 1e-4f;
        public int GetHashCode(float v) => 0;
    }

    [Fact]
    public void ColliderlessFlatRenderersAreHiddenByTheirRules()
    {
        Start();
        MeshRenderer Flat(string name, Vector3 size, GameObject parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent?.transform, false);
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.meshSize = size;
            return mr;
        }
        // Only the rug is hidden: it has no collider of its own or on a parent, is not under a
        // valuable, and is 0.1 high. The otherwise identical rug at 0.2 high stays visible.
        MeshRenderer rug = Flat("Old Rug", new Vector3(0.3f, 0.1f, 0.3f));
        MeshRenderer tallRug = Flat("Old Rug", new Vector3(0.3f, 0.2f, 0.3f));
        MeshRenderer withCollider = Flat("Plate", new Vector3(1f, 0.01f, 1f));
        withCollider.gameObject.AddComponent<BoxCollider>();
        var table = new GameObject("Table");
        table.AddComponent<BoxCollider>();
        MeshRenderer onTable = Flat("Cloth", new Vector3(1f, 0.01f, 1f), table);
        MeshRenderer onValuable = Flat("Plate", new Vector3(1f, 0.01f, 1f), Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)[0].gameObject);

        Run("level on");
        Assert.False(rug.enabled);
        Assert.True(tallRug.enabled && withCollider.enabled && onTable.enabled && onValuable.enabled);
        // Leaving the level turns the hidden renderer back on.
        Run("level off");
        Assert.True(rug.enabled);
    }

    [Fact]
    public void ExtractionMarkerNeedsSightAndRange()
    {
        Start();
        Run("level on\nframes 30");
        Assert.Equal(1, Markers());

        var blocker = new GameObject("Crate");
        // The crate sits between the eye and the button and blocks the line of sight, which hides
        // the marker.
        blocker.transform.position = new Vector3(-1.25f, 1.45f, 2.5f);
        blocker.AddComponent<BoxCollider>();
        Run("frames 1");
        Assert.Equal(0, Markers());
        Object.Destroy(blocker);

        // After the crate is destroyed, moving the button to z = 11.5 puts it out of range, which
        // hides the marker too.
        Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)[0].transform.position = new Vector3(-2.5f, 0f, 11.5f);
        Run("frames 1");
        Assert.Equal(0, Markers());
    }

    [Fact]
    public void TemplateComesFromTheDictionaryWhenResourcesLackIt()
    {
        Start();
        var items = StatsManager.instance.itemDictionary;
        Item grab = items["Item Upgrade Player Grab Strength"];
        GameObject prefab = grab.prefab.Prefab;
        // `Resources` now holds only the grab strength prefab, under a new path, so the template
        // has to be found through the item dictionary.
        foreach (string key in Resources.assets.Keys.ToList())
            Resources.assets.Remove(key);
        Resources.assets["network/grab"] = prefab;
        grab.prefab.resourcePath = "network/grab";
        // The template's price has its minimum above its maximum, which tests the price floor and
        // ordering.
        grab.value.valueMin = 1f;
        grab.value.valueMax = 0.5f;
        // Another upgrade comes first in the dictionary, but the grab strength template is preferred.
        Item health = Object.Instantiate(grab);
        health.value = ScriptableObject.CreateInstance<Value>();
        health.value.valueMin = 100f;
        health.value.valueMax = 200f;
        StatsManager.instance.itemDictionary = new Dictionary<string, Item> { ["Item Upgrade Player Health"] = health, [grab.name] = grab };
        // Both static flags are reset so that `Init` can run again as if the plugin had just
        // loaded.
        AccessTools.Field(typeof(LidarShopUpgrades), "_syncedToStatsManager").SetValue(null, false);
        AccessTools.Property(typeof(LidarShopUpgrades), "IsRegistered").SetValue(null, false);

        LidarShopUpgrades.Init(new ManualLogSource("test"), new Harmony(Plugin.Guid));
        // `Init` adds nothing yet. The upgrades are registered one frame later.
        Assert.Equal(2, StatsManager.instance.itemDictionary.Count);

        Run("frames 1");
        Item range = StatsManager.instance.itemDictionary["Item Upgrade LIDAR Range"];
        // The price never drops below 1, and the maximum never below the minimum.
        Assert.Equal(new[] { 1f, 1f }, new[] { range.value.valueMin, range.value.valueMax });
    }

    /// <summary>
    /// Adds text fields that look like paths, keys and a guid, to check that renaming leaves them
    /// alone.
    /// </summary>
    private class NamedItem : Item
    {
        public string prefabPath = "grab/path";
        public string resourceKey = "Grab key";
        public string guid = "grab-guid";
        public string description = "Grab things";
        public string note = "plain";
        public string itemAssetName = "old";
        public string promptName = null;
    }

    [Fact]
    public void NameOverwritingSparesPathsKeysAndGuids()
    {
        var go = new GameObject("box");
        go.SetActive(false);
        ItemAttributes attrs = go.AddComponent<ItemAttributes>();
        var item = new NamedItem { itemName = "Strength Upgrade" };
        attrs.item = item;

        LidarShopUpgrades.ApplyDisplayNameToAttributes(attrs, "Asset", "Shown");

        // The name, prompt and description all become the shown name, and the asset name becomes
        // the asset string. Path, key, guid and the unrelated note keep their values.
        Assert.Equal(("Shown", "Shown", "Shown", "Asset"), (item.itemName, item.promptName, item.description, item.itemAssetName));
        Assert.Equal(("grab/path", "Grab key", "grab-guid", "plain"), (item.prefabPath, item.resourceKey, item.guid, item.note));
        Assert.Equal("Asset", attrs.itemAssetName);
        Object.Destroy(go);
    }
}

/*
 * Declares the LIDAR scanner's tunable settings as static BepInEx config entries and binds them
 * all in one pass. Bind registers each entry under a section and key in the given config file, so
 * a value already saved there takes the place of the default. Other code then reads the current
 * setting through each entry's Value. The fields hold no entries until Bind has run, so Bind must
 * be called once before any of them is read.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace LIDAR;

public static class LidarConfig
{
    /// <summary>
    /// The null! initialisers only satisfy nullable checks; each field stays null until Bind
    /// assigns it, so reading Value earlier throws a NullReferenceException.
    /// </summary>
    public static ConfigEntry<KeyCode> StreamKey = null!;
    public static ConfigEntry<KeyCode> BurstKey = null!;
    public static ConfigEntry<KeyCode> ToggleBlackoutKey = null!;
    public static ConfigEntry<KeyCode> PreviewUpgradesKey = null!;
    public static ConfigEntry<KeyCode> ClearPointsKey = null!;
    public static ConfigEntry<float> GrabbedPointRadius = null!;
    public static ConfigEntry<bool> HideColliderlessCarpets = null!;
    public static ConfigEntry<float> BaseRange = null!;
    public static ConfigEntry<float> PointLifetime = null!;
    public static ConfigEntry<float> PointSize = null!;
    public static ConfigEntry<float> BaseSpreadAngle = null!;
    public static ConfigEntry<float> StreamRaysPerSecond = null!;
    public static ConfigEntry<int> BurstRayCount = null!;
    public static ConfigEntry<float> MaxEnergy = null!;
    public static ConfigEntry<float> StreamEnergyCost = null!;
    public static ConfigEntry<float> BurstEnergyCost = null!;
    public static ConfigEntry<float> RechargeRate = null!;
    public static ConfigEntry<float> BurstCooldown = null!;
    public static ConfigEntry<bool> GrabbedObjectPoints = null!;
    public static ConfigEntry<int> GrabbedPointCount = null!;
    public static ConfigEntry<float> HudOffsetY = null!;
    public static ConfigEntry<bool> EnableAudio = null!;
    public static ConfigEntry<float> AudioVolume = null!;
    public static ConfigEntry<Color> BaseMonoColor = null!;
    public static ConfigEntry<Color> WallNearColor = null!;
    public static ConfigEntry<Color> WallFarColor = null!;
    public static ConfigEntry<Color> EnemyColor = null!;
    public static ConfigEntry<Color> TeammateColor = null!;
    public static ConfigEntry<Color> ValuableColor = null!;
    public static ConfigEntry<Color> InteractiveColor = null!;
    public static ConfigEntry<Color> StaminaBarColor = null!;

    /// <summary>
    /// These fields are the shop-related settings: one switch for the upgrade boxes, five price
    /// multipliers and two HUD display toggles.
    /// </summary>
    public static ConfigEntry<bool> EnableShopUpgrades = null!;
    public static ConfigEntry<float> RangePriceMult = null!;
    public static ConfigEntry<float> StaminaPriceMult = null!;
    public static ConfigEntry<float> ColorPriceMult = null!;
    public static ConfigEntry<float> LifetimePriceMult = null!;
    public static ConfigEntry<float> BeamWidthPriceMult = null!;
    public static ConfigEntry<bool> HighlightExtractionButton = null!;
    public static ConfigEntry<bool> ShowCartHaulDisplay = null!;

    public static void Bind(ConfigFile cfg)
    {
        StreamKey = cfg.Bind("Keybinds", "StreamScanKey", KeyCode.V, "Hold to emit LIDAR beam.");
        BurstKey = cfg.Bind("Keybinds", "BurstScanKey", KeyCode.F, "Press for 360-degree LIDAR pulse.");
        ClearPointsKey = cfg.Bind("Keybinds", "ClearPointsKey", KeyCode.Backspace, "Clear all active points.");
        // KeyCode.None defaults leave blackout toggling and the upgrade preview without a key
        // until the user assigns one.
        ToggleBlackoutKey = cfg.Bind("Keybinds", "ToggleBlackoutKey", KeyCode.None, "Toggle the blackout.");
        PreviewUpgradesKey = cfg.Bind("Keybinds", "PreviewUpgradesKey", KeyCode.None, "Preview the L.I.D.A.R. upgrades.");

        // The key strings, not the field names, identify settings in the saved file, and several
        // differ, such as StaminaPriceMult stored as BatteryPriceMultiplier. Renaming a key string
        // orphans values users have already saved.
        EnableShopUpgrades = cfg.Bind("ShopUpgrades", "EnableShopUpgrades", true, "Add the 5 L.I.D.A.R. upgrade boxes to the in-game shop.");
        // AcceptableValueRange bounds each multiplier to 0.2 to 5, and BepInEx clamps out-of-range
        // values into that range.
        RangePriceMult = cfg.Bind("ShopUpgrades", "RangePriceMultiplier", 0.85f, new ConfigDescription("Price multiplier for L.I.D.A.R. Range relative to vanilla Grab Strength.", new AcceptableValueRange<float>(0.2f, 5f)));
        StaminaPriceMult = cfg.Bind("ShopUpgrades", "BatteryPriceMultiplier", 0.90f, new ConfigDescription("Price multiplier for L.I.D.A.R. Battery.", new AcceptableValueRange<float>(0.2f, 5f)));
        ColorPriceMult = cfg.Bind("ShopUpgrades", "ChromaPriceMultiplier", 1.50f, new ConfigDescription("Price multiplier for L.I.D.A.R. Chroma (color mode).", new AcceptableValueRange<float>(0.2f, 5f)));
        LifetimePriceMult = cfg.Bind("ShopUpgrades", "PersistencePriceMultiplier", 0.85f, new ConfigDescription("Price multiplier for L.I.D.A.R. Persistence.", new AcceptableValueRange<float>(0.2f, 5f)));
        BeamWidthPriceMult = cfg.Bind("ShopUpgrades", "WideBeamPriceMultiplier", 0.95f, new ConfigDescription("Price multiplier for L.I.D.A.R. Wide Beam.", new AcceptableValueRange<float>(0.2f, 5f)));

        // BaseRange is the level-zero range; LidarUpgrades.MaxDistance adds 3.5 m per range level,
        // so the default 13 m becomes 20 m at level 2.
        BaseRange = cfg.Bind("Scanner", "BaseRange", 13f, new ConfigDescription("Base LIDAR scan range in meters.", new AcceptableValueRange<float>(4f, 40f)));
        PointLifetime = cfg.Bind("Scanner", "BasePointLifetime", 12f, new ConfigDescription("Base point lifetime in seconds.", new AcceptableValueRange<float>(2f, 60f)));
        PointSize = cfg.Bind("Scanner", "PointSize", 0.024f, new ConfigDescription("Visual size of each LIDAR dot.", new AcceptableValueRange<float>(0.008f, 0.06f)));
        BaseSpreadAngle = cfg.Bind("Scanner", "BaseSpreadAngle", 12f, new ConfigDescription("Base beam cone spread angle.", new AcceptableValueRange<float>(3f, 45f)));
        StreamRaysPerSecond = cfg.Bind("Scanner", "StreamRaysPerSecond", 300f, new ConfigDescription("Dots per second during stream scan.", new AcceptableValueRange<float>(50f, 1500f)));
        // Only the base count is bounded to 40 to 600. LidarUpgrades adds 35 per beam-width level
        // on top of it, so a base of 600 at level 2 yields 670.
        BurstRayCount = cfg.Bind("Scanner", "BurstRayCount", 260, new ConfigDescription("Dots emitted per 360-degree burst.", new AcceptableValueRange<int>(40, 600)));
        // At the described rates, a full default bar of 100 sustains a stream for about 2.9 s at
        // 35 per second or pays for two 45-point bursts.
        MaxEnergy = cfg.Bind("Stamina", "BaseMaxEnergy", 100f, new ConfigDescription("Base LIDAR energy capacity.", new AcceptableValueRange<float>(30f, 300f)));
        StreamEnergyCost = cfg.Bind("Stamina", "StreamEnergyCostPerSec", 35f, new ConfigDescription("Energy drained per second while scanning.", new AcceptableValueRange<float>(5f, 100f)));
        BurstEnergyCost = cfg.Bind("Stamina", "BurstEnergyCost", 45f, new ConfigDescription("Energy cost per burst pulse.", new AcceptableValueRange<float>(10f, 100f)));
        RechargeRate = cfg.Bind("Stamina", "BaseRechargeRate", 16f, new ConfigDescription("Base energy recharge per second.", new AcceptableValueRange<float>(4f, 80f)));
        // LidarUpgrades shortens this by 0.35 s per stamina level with a 0.5 s floor, so a base as
        // low as 0.2 still yields 0.5 s even at level zero.
        BurstCooldown = cfg.Bind("Stamina", "BaseBurstCooldown", 2.2f, new ConfigDescription("Base cooldown between bursts in seconds.", new AcceptableValueRange<float>(0.2f, 10f)));

        GrabbedObjectPoints = cfg.Bind("GrabbedObject", "EnableGrabbedHighlight", true, "Keep moving LIDAR dots attached to the object you are currently holding.");
        GrabbedPointCount = cfg.Bind("GrabbedObject", "GrabbedPointCount", 28, new ConfigDescription("Number of moving dots around the grab point.", new AcceptableValueRange<int>(8, 64)));
        GrabbedPointRadius = cfg.Bind("GrabbedObject", "GrabbedPointRadius", 0.22f, new ConfigDescription("Radius of the dot cluster around the grab point (meters).", new AcceptableValueRange<float>(0.06f, 0.8f)));

        HideColliderlessCarpets = cfg.Bind("VisualFixes", "HideColliderlessCarpets", true, "Hide flat collider-less carpets during blackout so floor dots are not occluded.");
        HudOffsetY = cfg.Bind("HUD", "StaminaBarOffsetY", 125f, new ConfigDescription("Height of the stamina bar from the bottom of the screen in pixels.", new AcceptableValueRange<float>(40f, 400f)));
        EnableAudio = cfg.Bind("Audio", "EnableSounds", true, "Enable procedural LIDAR scan and pulse sounds.");
        AudioVolume = cfg.Bind("Audio", "Volume", 0.45f, new ConfigDescription("LIDAR sound volume.", new AcceptableValueRange<float>(0f, 1f)));

        // These two toggles join StaminaBarOffsetY in the HUD section even though they are bound
        // later, because entries are grouped by section name, not by call order.
        HighlightExtractionButton = cfg.Bind("HUD", "HighlightExtractionButton", true, "Glow and mark the Extraction Point activation button and screen when in line of sight.");
        ShowCartHaulDisplay = cfg.Bind("HUD", "ShowCartHaulDisplay", true, "Keep the C.A.R.T. haul money screen readable in darkness when looking at it.");

        // Color entries carry no range limit, so any RGBA value in the file is used as is; every
        // default is opaque except StaminaBarColor, whose alpha is 0.95.
        BaseMonoColor = cfg.Bind("Colors", "BaseMonoColor", new Color(0.92f, 0.96f, 1f, 1f), "Base dot color before unlocking color module.");
        WallNearColor = cfg.Bind("Colors", "WallNearColor", new Color(0.18f, 0.38f, 0.88f, 1f), "Geometry color up close (color module).");
        WallFarColor = cfg.Bind("Colors", "WallFarColor", new Color(0.06f, 0.14f, 0.45f, 1f), "Geometry color at max range (color module).");
        EnemyColor = cfg.Bind("Colors", "EnemyColor", new Color(1f, 0.14f, 0.14f, 1f), "Enemy dot color.");
        TeammateColor = cfg.Bind("Colors", "TeammateColor", new Color(1f, 0.92f, 0.15f, 1f), "Teammate dot color (yellow).");
        ValuableColor = cfg.Bind("Colors", "ValuableColor", new Color(1f, 0.52f, 0.08f, 1f), "Valuable loot dot color (orange).");
        InteractiveColor = cfg.Bind("Colors", "InteractiveColor", new Color(0.18f, 0.92f, 0.38f, 1f), "Interactive objects dot color (doors, crates, cart).");
        StaminaBarColor = cfg.Bind("Colors", "StaminaBarColor", new Color(1f, 0.52f, 0.08f, 0.95f), "HUD stamina bar fill color (orange).");
    }
}

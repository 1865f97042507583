/*
 * Holds the purchased LIDAR upgrade levels and combines them with the base config values into
 * effective scanner stats, recomputed on every read.
 */
using UnityEngine;

namespace LIDAR;

public class LidarUpgrades
{
    public int RangeLevel;
    public int StaminaLevel;
    public bool ColorModule;
    public int LifetimeLevel;
    public int BeamWidthLevel;

    public float MaxDistance => LidarConfig.BaseRange.Value + RangeLevel * 3.5f;
    public float PointLifetime => LidarConfig.PointLifetime.Value + LifetimeLevel * 5f;
    public float FadeDuration => Mathf.Min(3.5f, PointLifetime * 0.35f);
    public float MaxEnergy => LidarConfig.MaxEnergy.Value + StaminaLevel * 25f;
    public float RechargeRate => LidarConfig.RechargeRate.Value + StaminaLevel * 6f;
    /// <summary>
    /// Each stamina level shortens the delay by 0.15 s down to a 0.25 s floor: level 2 gives 0.55
    /// s, and level 4 reaches 0.25 s.
    /// </summary>
    public float RechargeDelay => Mathf.Max(0.25f, 0.85f - StaminaLevel * 0.15f);
    public float BurstCooldown => Mathf.Max(0.5f, LidarConfig.BurstCooldown.Value - StaminaLevel * 0.35f);
    public float SpreadAngle => LidarConfig.BaseSpreadAngle.Value + BeamWidthLevel * 4.5f;
    public float StreamRaysPerSecond => LidarConfig.StreamRaysPerSecond.Value + BeamWidthLevel * 70f;
    public int BurstRayCount => LidarConfig.BurstRayCount.Value + BeamWidthLevel * 35;
}

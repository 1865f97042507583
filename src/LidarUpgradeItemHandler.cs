using HarmonyLib;
using UnityEngine;

namespace LIDAR;

/// <summary>
/// Sits on each cloned upgrade prefab: which upgrade it is, its names and its box tint.
/// </summary>
public class LidarUpgradeItemHandler : MonoBehaviour
{
    public string upgradeId;
    public string assetName;
    public string displayName;
    public Color boxTint;

    /// <summary>
    /// Adds REPOLib's item-upgrade component when REPOLib is loaded, so using the item raises the
    /// player's level of this upgrade.
    /// </summary>
    public void AttachRepoLibComponentIfAvailable()
    {
        System.Type type = AccessTools.TypeByName("REPOLib.Objects.REPOLibItemUpgrade");
        if (type == null)
            return;
        Component component = gameObject.AddComponent(type);
        AccessTools.Field(type, "upgradeId")?.SetValue(component, upgradeId);
    }

    private void Start()
    {
        // Runs on each spawned box, never on the prefab, which stays inactive.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            renderer.material.color = boxTint;
        LidarShopUpgrades.InspectSpawnedBoxOnce(gameObject, GetComponent<ItemAttributes>());
    }
}

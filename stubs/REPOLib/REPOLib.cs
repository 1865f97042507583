// Stand-in for the REPOLib mod library: registering items, network prefabs and upgrades, and the
// item-upgrade component that raises the local player's level of an upgrade when its item is used.
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        /// <summary>Puts the prefab where the game's prefab references resolve it.</summary>
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            Resources.assets[prefabId] = prefab;
            return new PrefabRef { prefabName = prefab.name, resourcePath = prefabId };
        }
    }

    public static class Items
    {
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes) =>
            NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.gameObject.name, itemAttributes.gameObject);
    }

    public class PlayerUpgrade
    {
        public readonly string UpgradeId;
        public readonly Item Item;
        /// <summary>
        /// Stored but never invoked in this stub; REPOLib calls it with a player's current level of
        /// the upgrade when a level starts.
        /// </summary>
        public readonly Action<PlayerAvatar, int> StartAction;
        public readonly Action<PlayerAvatar, int> UpgradeAction;
        public readonly Dictionary<PlayerAvatar, int> Levels = new Dictionary<PlayerAvatar, int>();

        public PlayerUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction)
        {
            UpgradeId = upgradeId;
            Item = item;
            StartAction = startAction;
            UpgradeAction = upgradeAction;
        }

        public int AddLevel(PlayerAvatar player)
        {
            Levels.TryGetValue(player, out int level);
            Levels[player] = ++level;
            UpgradeAction?.Invoke(player, level);
            return level;
        }
    }

    public static class Upgrades
    {
        public static readonly Dictionary<string, PlayerUpgrade> PlayerUpgrades = new Dictionary<string, PlayerUpgrade>();

        public static PlayerUpgrade RegisterUpgrade(string upgradeId, Item item, Action<PlayerAvatar, int> startAction, Action<PlayerAvatar, int> upgradeAction) =>
            PlayerUpgrades[upgradeId] = new PlayerUpgrade(upgradeId, item, startAction, upgradeAction);
    }
}

namespace REPOLib.Objects
{
    public class REPOLibItemUpgrade : MonoBehaviour
    {
        public string upgradeId;

        private void Start() => GetComponent<ItemUpgrade>().upgradeEvent.AddListener(Upgrade);

        private void Upgrade()
        {
            if (Upgrades.PlayerUpgrades.TryGetValue(upgradeId, out PlayerUpgrade upgrade))
                upgrade.AddLevel(PlayerAvatar.instance);
        }
    }
}

// Stand-in for the game that loads the plug-in: its run, player, grabbing, cart, extraction,
// enemies, valuables, items, stats and shop, with the members the plug-in calls. The host's part
// builds a level from these. Methods that the plug-in patches with Harmony are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    /// <summary>Whether a level (not the lobby, shop or menu) is running; set by the host's part.</summary>
    public bool levelIsRunning;

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, tracker, mine }

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelIsRunning;
}

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player; other avatars are teammates.</summary>
    public static PlayerAvatar instance;
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Transform physGrabPoint;

    private void Awake() => instance = this;
}

public class PhysGrabObject : MonoBehaviour { }

public class PhysGrabCart : MonoBehaviour
{
    public int haulCurrent;
}

public class ValuableObject : MonoBehaviour { }

public class Enemy : MonoBehaviour { }

public class EnemyParent : MonoBehaviour { }

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Success, Surplus, Warning, Complete }

    public State currentState;
    public GameObject extractionButton;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    public Dictionary<string, int> itemsPurchasedTotal = new Dictionary<string, int>();
    public Dictionary<string, int> itemsUpgradesPurchased = new Dictionary<string, int>();

    private void Awake() => instance = this;
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>();
    public List<Item> potentialItemUpgrades = new List<Item>();

    private void Awake() => instance = this;

    /// <summary>Fills the lists of items the shop may offer from the item dictionary.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopInitialize()
    {
        potentialItems.Clear();
        potentialItemUpgrades.Clear();
        foreach (Item item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.disabled)
                continue;
            if (item.itemType == SemiFunc.itemType.item_upgrade)
                potentialItemUpgrades.Add(item);
            else
                potentialItems.Add(item);
        }
    }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    /// <summary>The name shown for this item, taken from its Item when it wakes.</summary>
    public string itemName;
    public string itemAssetName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        itemName = item.itemName;
        itemAssetName = item.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>Called while the player looks at the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowingInfo() => ItemInfoUI.instance.ItemInfoText(this, itemName);
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    /// <summary>The text on screen.</summary>
    public string shownText;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(ItemAttributes itemAttributes, string message) => shownText = message;
}

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public int maxAmount;
    public int maxAmountInShop;
    public bool maxPurchase;
    public int maxPurchaseAmount;
    public Value value;
    public PrefabRef prefab;
    public bool disabled;
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>A prefab by its resource path, resolved through the game's resources.</summary>
public class PrefabRef
{
    public string prefabName;
    public string resourcePath;

    public bool IsValid() => !string.IsNullOrEmpty(resourcePath);
    public GameObject Prefab => Resources.Load<GameObject>(resourcePath);
}

public class ItemUpgrade : MonoBehaviour
{
    public UnityEvent upgradeEvent = new UnityEvent();

    /// <summary>The player uses the upgrade item.</summary>
    public void PlayerUpgrade() => upgradeEvent.Invoke();
}

/// <summary>The template's own upgrade: it raises the player's grab strength.</summary>
public class ItemUpgradePlayerGrabStrength : MonoBehaviour
{
    public static int grabStrengthLevel;

    private void Start() => GetComponent<ItemUpgrade>().upgradeEvent.AddListener(() => grabStrengthLevel++);
}

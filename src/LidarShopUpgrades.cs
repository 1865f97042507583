/*
 * Turns one vanilla upgrade item into five purchasable L.I.D.A.R. upgrades and keeps their shown
 * names matching their display names. Init installs Harmony hooks on ShopManager.ShopInitialize,
 * on ItemAttributes Awake/Start/ShowingInfo and on the name-bearing ItemInfoUI methods, then tries
 * to find a template upgrade in Resources. If none is found, registration waits for
 * TryRegisterFromStatsManager, which the ShopInitialize prefix calls once the item dictionary is
 * filled. RegisterAllWithTemplate clones the template's Item and prefab once per UpgradeDef and
 * registers each clone with REPOLib. Each success is recorded in RegisteredItems and
 * AssetNameToDisplayName, which the name patches and the StatsManager sync read. Level changes
 * reach LidarController only for the local player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;

namespace LIDAR
{
    /// <summary>
    /// Adds L.I.D.A.R. upgrades to the in-game item purchase station via REPOLib.
    ///
    /// Shop boxes show the item's name fields, so those are overwritten to match
    /// <see cref="UpgradeDef.DisplayName"/>.
    ///
    /// The price lives on the Item asset's <c>value</c> Value (valueMin..valueMax). Each upgrade uses its own Value
    /// asset scaled from the template's price. The tint is part of each upgrade prefab.
    /// Registration happens at <c>Init</c> and again from StatsManager once the item dictionary exists;
    /// the items are also written into StatsManager.itemDictionary so the vanilla shop can pick them up.
    /// </summary>
    public static class LidarShopUpgrades
    {
        /// <summary>
        /// These ids are used as the REPOLib upgrade ids, are stored in each prefab's
        /// handler.upgradeId, and are passed back to LidarController.ApplyUpgradeLevel when a level
        /// changes.
        /// </summary>
        public const string RangeId = "LIDAR Range";
        public const string StaminaId = "LIDAR Stamina";
        public const string ColorId = "LIDAR Color";
        public const string LifetimeId = "LIDAR Duration";
        public const string BeamWidthId = "LIDAR Wide Beam";

        /// <summary>
        /// Holds only items that passed every step of RegisterSingleUpgrade. It is cleared and
        /// refilled on each RegisterAllWithTemplate call and is read by the StatsManager sync and
        /// by the shop postfix count.
        /// </summary>
        private static readonly List<Item> RegisteredItems = new List<Item>();
        /// <summary>assetName → display name lookup used by <see cref="TryGetDisplayName"/>.</summary>
        private static readonly Dictionary<string, string> AssetNameToDisplayName =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stays null until Init runs; most log calls go through ?. so they are skipped rather than
        /// throwing when the logger is missing.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// An inactive, DontDestroyOnLoad parent for the cloned prefabs, so they outlive scene
        /// loads. A new holder is created on every RegisterAllWithTemplate call.
        /// </summary>
        private static GameObject _prefabHolder;
        // Fields used to find the object the local player is holding.
        private static readonly FieldInfo GrabberObjField = FindGrabberObjField();
        /// <summary>
        /// May be null. In that case the held check skips the "is grabbing" test and relies only on
        /// the object field being non-null.
        /// </summary>
        private static readonly FieldInfo GrabberBoolField = AccessTools.Field(typeof(PhysGrabber), "grabbed");

        /// <summary>
        /// Tries the two known field names first, then the first instance field typed
        /// PhysGrabObject. Reflection does not promise any order for GetFields, so with several
        /// such fields the pick is not fixed.
        /// </summary>
        private static FieldInfo FindGrabberObjField()
        {
            Type t = typeof(PhysGrabber);
            FieldInfo f = AccessTools.Field(t, "grabbedPhysGrabObject") ?? AccessTools.Field(t, "grabbedObject");
            if (f != null)
                return f;
            foreach (FieldInfo candidate in t.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (candidate.FieldType == typeof(PhysGrabObject))
                    return candidate;
            }
            return null;
        }
        /// <summary>
        /// Set after the first sync inside TryRegisterFromStatsManager; the ShopInitialize prefix
        /// still calls EnsureRegisteredItemsInStatsManager on every shop load regardless.
        /// </summary>
        private static bool _syncedToStatsManager;
        /// <summary>
        /// Static and never reset, so InspectSpawnedBoxOnce logs at most one box per game session.
        /// </summary>
        private static bool _inspectedFirstBox;

        /// <summary>Whether any L.I.D.A.R. upgrade has been registered yet (StatsManager side).</summary>
        public static bool IsRegistered { get; private set; }

        /// <summary>
        /// The logger is stored before the config check, so later log calls work even when upgrades
        /// are disabled. When the template is found here, IsRegistered becomes true and the
        /// StatsManager path only syncs the dictionary later.
        /// </summary>
        public static void Init(ManualLogSource logger, Harmony harmony)
        {
            _log = logger;

            // With the option off, nothing is patched and nothing is registered;
            // TryRegisterFromStatsManager checks the same flag, so later calls do nothing either.
            if (!LidarConfig.EnableShopUpgrades.Value)
                return;

            PatchShopManager(harmony);
            PatchItemAttributes(harmony);
            PatchItemInfoUIs(harmony);

            // Attempt 1: vanilla upgrades already loaded as resources
            var template = FindTemplateFromResources();
            // Both halves are needed, because the Item is cloned for data and the prefab for the
            // spawned object. Every search failure returns (null, null).
            if (template.Item != null && template.Prefab != null)
            {
                RegisterAllWithTemplate(template.Item, template.Prefab, "Resources/Awake");
                return;
            }

            // Fallback: wait for StatsManager
            _log.LogWarning("L.I.D.A.R.: Template upgrade not found in Resources during Awake, will register once StatsManager loads.");
        }

        private static void PatchShopManager(Harmony harmony)
        {
            // If ShopInitialize cannot be found, no shop hook is installed. Deferred registration
            // then happens only if something else calls TryRegisterFromStatsManager.
            MethodInfo target = AccessTools.Method(typeof(ShopManager), "ShopInitialize");
            if (target != null)
            {
                harmony.Patch(
                    original: target,
                    prefix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnShopInitializePrefix)),
                    postfix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnShopInitializePostfix)));
            }
        }

        /// <summary>
        /// Overwrites every string field that looks like a name (itemName, promptName, displayName,
        /// etc.) on ItemAttributes and its Item when our upgrade items wake, start or show their info.
        /// </summary>
        private static void PatchItemAttributes(Harmony harmony)
        {
            // One handler serves as the Awake and Start postfix and the ShowingInfo prefix. It
            // only touches attributes that TryGetDisplayName recognises, so vanilla items pass
            // through unchanged. Any method that is not found is skipped.
            MethodInfo awake = AccessTools.Method(typeof(ItemAttributes), "Awake");
            if (awake != null)
            {
                harmony.Patch(
                    original: awake,
                    postfix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnItemAttributesInitPostfix)));
            }

            MethodInfo start = AccessTools.Method(typeof(ItemAttributes), "Start");
            if (start != null)
            {
                harmony.Patch(
                    original: start,
                    postfix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnItemAttributesInitPostfix)));
            }

            // Installed as a prefix so the names are rewritten before ShowingInfo reads them.
            MethodInfo showingInfo = AccessTools.Method(typeof(ItemAttributes), "ShowingInfo");
            if (showingInfo != null)
            {
                harmony.Patch(
                    original: showingInfo,
                    prefix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnItemAttributesInitPostfix)));
            }
        }

        /// <summary>
        /// Prefixes every ItemInfoUI / ItemInfoExtraUI method that takes an ItemAttributes, or takes a string and
        /// has "Text", "Info" or "Name" in its name, so the shown item name is replaced with the display name.
        /// </summary>
        private static void PatchItemInfoUIs(Harmony harmony)
        {
            // Types are looked up by name, and a type that is not present is skipped without
            // error.
            string[] uiTypeNames = { "ItemInfoUI", "ItemInfoExtraUI" };
            int patched = 0;
            foreach (string typeName in uiTypeNames)
            {
                Type t = AccessTools.TypeByName(typeName);
                if (t == null) continue;
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Skips property accessors, operators and event accessors, which IsSpecialName
                    // marks.
                    if (m.IsSpecialName) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    bool hasStringParam = false;
                    bool hasItemAttributes = false;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType == typeof(string)) hasStringParam = true;
                        if (ps[i].ParameterType == typeof(ItemAttributes)) hasItemAttributes = true;
                    }
                    // Example: Show(ItemAttributes a) is patched, and SetText(string s) is patched
                    // through "Text". Update() and Tick(string s) are not patched, because Update
                    // has no parameters and "Tick" has no keyword.
                    if (!hasItemAttributes && !(hasStringParam && (
                            m.Name.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.Name.IndexOf("Info", StringComparison.OrdinalIgnoreCase) >= 0
                            || m.Name.IndexOf("Name", StringComparison.OrdinalIgnoreCase) >= 0)))
                        continue;
                    // A failed Patch is swallowed, so patched counts only the hooks that were
                    // actually installed.
                    try
                    {
                        harmony.Patch(
                            original: m,
                            prefix: new HarmonyMethod(typeof(LidarShopUpgrades), nameof(OnItemInfoUIPrefix)));
                        patched++;
                    }
                    catch
                    {
                        // Some methods can't be patched (generics, abstract) — skip silently
                    }
                }
            }
            _log?.LogInfo($"L.I.D.A.R.: Patched {patched} ItemInfo UI method(s) for custom upgrade names.");
        }

        /// <summary>
        /// Runs right before any patched ItemInfoUI / ItemInfoExtraUI method. Applies the display name to the
        /// ItemAttributes argument, and replaces string arguments that still hold the template's name
        /// ("Strength Upgrade" etc.) or are name/text parameters with our customized name.
        /// </summary>
        private static void OnItemInfoUIPrefix(MethodBase __originalMethod, object[] __args)
        {
            // Parameterless methods give an empty argument array, so there is nothing to inspect
            // or rewrite.
            if (__args == null || __args.Length == 0) return;
            string customName = null;
            // 1) ItemAttributes argument (ShowingInfo, Start, etc.)
            for (int i = 0; i < __args.Length; i++)
            {
                // The first recognised ItemAttributes argument wins. Its fields and its item's
                // fields are rewritten too, so the original method and later readers see the
                // display name.
                if (__args[i] is ItemAttributes attrs && TryGetDisplayName(attrs, out string dn))
                {
                    ApplyDisplayNameToAttributes(attrs, attrs.item?.name ?? "", dn);
                    customName = dn;
                    break;
                }
            }
            // 2) Fallback: when no ItemAttributes argument was passed and the held object is one
            //    of our upgrade items, take its name from the grabbed PhysGrabObject.
            bool fromHeld = customName == null && !Array.Exists(__args, a => a is ItemAttributes);
            if (fromHeld)
                customName = GetCurrentlyHeldLidarDisplayName();
            if (customName == null) return;

            // Override any string argument that currently looks like the asset name or the
            // vanilla "Strength Upgrade" base.
            ParameterInfo[] ps = __originalMethod.GetParameters();
            for (int i = 0; i < __args.Length && i < ps.Length; i++)
            {
                if (ps[i].ParameterType != typeof(string)) continue;
                string current = __args[i] as string;
                string paramName = ps[i].Name ?? "";
                // These well-known UI text parameter names mean "the item name" when the name came
                // from an ItemAttributes argument:
                bool looksLikeItemNameParam = paramName.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0
                    || paramName.IndexOf("message", StringComparison.OrdinalIgnoreCase) >= 0
                    || paramName.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0
                    || paramName.IndexOf("info", StringComparison.OrdinalIgnoreCase) >= 0;
                // Checks the argument's value for one of three fixed markers, case-insensitively.
                // For example, "Strength Upgrade" matches through "strength".
                bool hasAssetName = !string.IsNullOrEmpty(current)
                    && (current.IndexOf("strength", StringComparison.OrdinalIgnoreCase) >= 0
                        || current.IndexOf("grab", StringComparison.OrdinalIgnoreCase) >= 0
                        || current.IndexOf("сил", StringComparison.OrdinalIgnoreCase) >= 0);
                // A string argument is replaced when it holds a template marker, or when its
                // parameter name contains name/message/text/info, it is non-empty and the name
                // did not come from the held object. Null or empty strings are never replaced.
                if (hasAssetName || (!fromHeld && looksLikeItemNameParam && !string.IsNullOrEmpty(current)))
                {
                    __args[i] = customName;
                }
            }
        }

        private static string GetCurrentlyHeldLidarDisplayName()
        {
            // There is no grabber in menus or before the player spawns; either that or an
            // unresolved field gives null.
            PhysGrabber grabber = PhysGrabber.instance;
            if (grabber == null || GrabberObjField == null) return null;
            // The method only bails out when the flag field exists and reads false. A missing flag
            // field lets the object field decide.
            if (GrabberBoolField != null && GrabberBoolField.GetValue(grabber) is bool grabbed && !grabbed)
                return null;
            var obj = GrabberObjField.GetValue(grabber) as PhysGrabObject;
            if (obj == null) return null;

            // Uses the same order as TryGetDisplayName: first the handler's stored name, then the
            // asset-name lookup through the item.
            if (obj.TryGetComponent(out LidarUpgradeItemHandler handler) && !string.IsNullOrEmpty(handler.displayName))
                return handler.displayName;
            if (obj.TryGetComponent(out ItemAttributes attrs) && TryGetDisplayName(attrs, out string dn))
                return dn;
            return null;
        }

        /// <summary>
        /// Resolves the display name from the attached LidarUpgradeItemHandler, or else from the item's asset name.
        /// </summary>
        public static bool TryGetDisplayName(ItemAttributes attrs, out string displayName)
        {
            // attrs is dereferenced and must be non-null. The handler name wins. The fallback
            // lookup by item asset name ignores case because of the dictionary's comparer. On
            // failure, displayName is set to an empty string.
            if (attrs.TryGetComponent(out LidarUpgradeItemHandler handler)
                && !string.IsNullOrEmpty(handler.displayName))
            {
                displayName = handler.displayName;
                return true;
            }

            if (attrs.item != null && AssetNameToDisplayName.TryGetValue(attrs.item.name, out string byName))
            {
                displayName = byName;
                return true;
            }

            displayName = string.Empty;
            return false;
        }

        /// <summary>
        /// Shared by the Awake/Start postfixes and the ShowingInfo prefix. Unity can hand a
        /// destroyed object here, which the == null check also catches.
        /// </summary>
        private static void OnItemAttributesInitPostfix(ItemAttributes __instance)
        {
            if (__instance == null) return;

            if (TryGetDisplayName(__instance, out string customName))
            {
                // A handler's non-empty assetName overrides the item's name, so itemAssetName is
                // written from the registered asset name.
                string assetName = __instance.item != null ? __instance.item.name : "";
                if (__instance.TryGetComponent(out LidarUpgradeItemHandler h) && !string.IsNullOrEmpty(h.assetName))
                    assetName = h.assetName;
                ApplyDisplayNameToAttributes(__instance, assetName, customName);
            }
        }

        /// <summary>
        /// Runs before ShopInitialize's body. The first call after StatsManager is filled may
        /// register the upgrades here, and each shop load re-adds any of our entries that are
        /// missing from the dictionary.
        /// </summary>
        private static void OnShopInitializePrefix()
        {
            TryRegisterFromStatsManager();

            // Ensure StatsManager.itemDictionary also has our items before ShopInitialize snapshots it
            EnsureRegisteredItemsInStatsManager();
        }

        private static void OnShopInitializePostfix(ShopManager __instance)
        {
            // Diagnostic only; this postfix counts and logs and changes no state.
            if (_log == null || StatsManager.instance?.itemDictionary == null)
                return;

            // Verify our items actually made it into the shop list (catches cases where ShopManager's
            // field naming changed and we wouldn't know)
            int inDict = 0;
            foreach (var item in RegisteredItems)
                if (StatsManager.instance.itemDictionary.ContainsKey(item.name))
                    inDict++;

            int inShop = 0;
            // Counts our items inside every IList instance field whose name contains "potential".
            // An item listed twice, or in two such lists, is counted each time.
            foreach (var field in typeof(ShopManager).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.GetValue(__instance) is System.Collections.IList list
                    && field.Name.IndexOf("potential", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    foreach (var entry in list)
                        if (entry is Item itm && RegisteredItems.Contains(itm))
                            inShop++;
                }
            }

            _log.LogInfo($"L.I.D.A.R. [Shop]: {inDict}/{RegisteredItems.Count} in itemDictionary, {inShop} queued in ShopManager potential lists.");
        }

        /// <summary>
        /// Registers the upgrades once StatsManager's item dictionary exists, if not done yet, and syncs them
        /// into that dictionary once.
        /// </summary>
        public static void TryRegisterFromStatsManager()
        {
            if (!LidarConfig.EnableShopUpgrades.Value)
                return;

            // An empty or missing dictionary means the game has not loaded items yet. Returning
            // leaves state unchanged, so a later call can retry.
            if (StatsManager.instance == null || StatsManager.instance.itemDictionary == null || StatsManager.instance.itemDictionary.Count == 0)
                return;

            // If no template is found, IsRegistered stays false and the next call searches again.
            // Once registered, the template is never searched for again.
            if (!IsRegistered)
            {
                var template = FindTemplateFromDictionary(StatsManager.instance.itemDictionary);
                if (template.Item != null && template.Prefab != null)
                    RegisterAllWithTemplate(template.Item, template.Prefab, "StatsManager");
            }

            // Runs after a fresh registration and also when Init registered early, since Init
            // never touches StatsManager.
            if (IsRegistered && !_syncedToStatsManager)
            {
                EnsureRegisteredItemsInStatsManager();
                _syncedToStatsManager = true;
            }
        }

        /// <summary>
        /// Ensures our upgrades are loaded into StatsManager.itemDictionary. Needed for the vanilla shop to accept our items.
        /// </summary>
        private static void EnsureRegisteredItemsInStatsManager()
        {
            var sm = StatsManager.instance;
            // With nothing registered there is nothing to add, so an unregistered mod leaves
            // StatsManager untouched.
            if (sm == null || sm.itemDictionary == null || RegisteredItems.Count == 0)
                return;

            int added = 0;
            foreach (var item in RegisteredItems)
            {
                // Existing keys are not overwritten, so an entry already present under our asset
                // name keeps its value. Only new keys count toward "added".
                if (!sm.itemDictionary.ContainsKey(item.name))
                {
                    sm.itemDictionary[item.name] = item;
                    added++;
                }
                // The counter keys are ensured even when the item was already in the dictionary,
                // so purchase counts can be indexed by our names.
                EnsureKeyInIntDictionary(sm, "itemsPurchased", item.name);
                EnsureKeyInIntDictionary(sm, "itemsPurchasedTotal", item.name);
                EnsureKeyInIntDictionary(sm, "itemsUpgradesPurchased", item.name);
            }

            if (added > 0)
                _log?.LogInfo($"L.I.D.A.R.: Synced {added} upgrade(s) directly into StatsManager.itemDictionary.");
        }

        private static void EnsureKeyInIntDictionary(StatsManager sm, string fieldName, string key)
        {
            // The field is looked up by reflection on every call. A missing field, or a value that
            // is not an IDictionary, is skipped. An existing count is kept, and a new key starts
            // at 0.
            FieldInfo f = AccessTools.Field(typeof(StatsManager), fieldName);
            if (f?.GetValue(sm) is System.Collections.IDictionary dict && !dict.Contains(key))
                dict[key] = 0;
        }

        /// <summary>
        /// The search runs three passes in order: fixed resource paths, then any upgrade-like
        /// prefab under "items", then any Item asset anywhere that has a usable prefab reference.
        /// </summary>
        private static (Item Item, GameObject Prefab) FindTemplateFromResources()
        {
            string[] preferred =
            {
                "items/Item Upgrade Player Grab Strength",
                "items/Item Upgrade Player Energy",
                "items/Item Upgrade Player Health",
                "items/Item Upgrade Player Sprint Speed",
            };

            foreach (string path in preferred)
            {
                GameObject go = Resources.Load<GameObject>(path);
                if (go != null && go.TryGetComponent(out ItemAttributes attrs) && attrs.item != null)
                    return (attrs.item, go);
            }

            foreach (GameObject go in Resources.LoadAll<GameObject>("items"))
            {
                if (go == null || !go.TryGetComponent(out ItemAttributes attrs) || attrs.item == null)
                    continue;
                // Either test is enough: upgrade item type, or "Upgrade" anywhere in the asset
                // name regardless of case.
                if (attrs.item.itemType == SemiFunc.itemType.item_upgrade
                    || attrs.item.name.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                    return (attrs.item, go);
            }

            foreach (Item item in Resources.LoadAll<Item>(""))
            {
                if (item == null) continue;
                if (item.itemType == SemiFunc.itemType.item_upgrade
                    || item.name.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    GameObject prefab = GetPrefabSafe(item);
                    if (prefab != null)
                        return (item, prefab);
                }
            }

            return (null, null);
        }

        private static (Item Item, GameObject Prefab) FindTemplateFromDictionary(Dictionary<string, Item> dict)
        {
            // The Grab Strength key is preferred. Otherwise the first upgrade-like entry with a
            // usable prefab is taken, in the dictionary's enumeration order.
            if (dict.TryGetValue("Item Upgrade Player Grab Strength", out Item preferred))
            {
                GameObject p = GetPrefabSafe(preferred);
                if (p != null)
                    return (preferred, p);
            }

            foreach (var kvp in dict)
            {
                if (kvp.Value == null) continue;
                if (kvp.Value.itemType == SemiFunc.itemType.item_upgrade
                    || kvp.Key.StartsWith("Item Upgrade", StringComparison.OrdinalIgnoreCase))
                {
                    GameObject p = GetPrefabSafe(kvp.Value);
                    if (p != null)
                        return (kvp.Value, p);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// A null, invalid or throwing prefab reference gives null, so the template searches just
        /// move on to the next candidate.
        /// </summary>
        private static GameObject GetPrefabSafe(Item item)
        {
            try
            {
                if (item.prefab == null || !item.prefab.IsValid())
                    return null;
                return item.prefab.Prefab;
            }
            catch
            {
                return null;
            }
        }

        private static void RegisterAllWithTemplate(Item templateItem, GameObject templatePrefab, string source)
        {
            // A fresh holder is created each call, and the earlier holder is not destroyed here.
            _prefabHolder = new GameObject("LIDAR_UpgradePrefabs");
            _prefabHolder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_prefabHolder);

            // Argument order is: id, asset name, display name, config price multiplier, maxAmount,
            // maxInShop, limitTotalPurchases, maxPurchases, box tint. Color is the only one capped
            // at a single total purchase.
            var defs = new[]
            {
                new UpgradeDef(RangeId, "Item Upgrade LIDAR Range", "L.I.D.A.R. Range",
                    LidarConfig.RangePriceMult.Value, 5, 2, false, 0, new Color(0.25f, 0.85f, 1f, 1f)),
                new UpgradeDef(StaminaId, "Item Upgrade LIDAR Stamina", "L.I.D.A.R. Stamina",
                    LidarConfig.StaminaPriceMult.Value, 5, 2, false, 0, new Color(1f, 0.58f, 0.14f, 1f)),
                new UpgradeDef(ColorId, "Item Upgrade LIDAR Color", "L.I.D.A.R. Color",
                    LidarConfig.ColorPriceMult.Value, 1, 1, true, 1, new Color(0.95f, 0.28f, 0.88f, 1f)),
                new UpgradeDef(LifetimeId, "Item Upgrade LIDAR Duration", "L.I.D.A.R. Duration",
                    LidarConfig.LifetimePriceMult.Value, 5, 2, false, 0, new Color(0.32f, 0.48f, 1f, 1f)),
                new UpgradeDef(BeamWidthId, "Item Upgrade LIDAR Wide Beam", "L.I.D.A.R. Wide Beam",
                    LidarConfig.BeamWidthPriceMult.Value, 5, 2, false, 0, new Color(0.24f, 0.94f, 0.45f, 1f)),
            };

            // The lists are cleared before refilling, so a second registration replaces rather
            // than duplicates the entries that name lookups and the sync read.
            RegisteredItems.Clear();
            AssetNameToDisplayName.Clear();
            int done = 0;
            foreach (UpgradeDef def in defs)
            {
                if (RegisterSingleUpgrade(templateItem, templatePrefab, def))
                    done++;
            }

            // Set even when no upgrades succeeded, so TryRegisterFromStatsManager will not search
            // for a template again.
            IsRegistered = true;
            // A null template Value makes both range values format as empty text.
            _log?.LogInfo($"L.I.D.A.R.: Registered {done}/{defs.Length} shop upgrades via {source} (template: '{templateItem.name}', base value: {templateItem.value?.valueMin:F1}-{templateItem.value?.valueMax:F1}).");
        }

        private static bool RegisterSingleUpgrade(Item templateItem, GameObject templatePrefab, UpgradeDef def)
        {
            // Because the clone is parented to the inactive holder, it stays inactive in the
            // hierarchy even after SetActive(true), so its components do not wake here.
            GameObject prefab = UnityEngine.Object.Instantiate(templatePrefab, _prefabHolder.transform, worldPositionStays: false);
            prefab.name = def.AssetName;
            // Sets activeSelf so that objects later spawned from this prefab, outside the holder,
            // start active.
            prefab.SetActive(true);

            foreach (MonoBehaviour comp in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (comp == null) continue;

                Type t = comp.GetType();
                // Removes every component whose type name begins with "ItemUpgrade" except the
                // base ItemUpgrade itself. Components with "Localize" in their type name are
                // removed too. DestroyImmediate makes the removal take effect before the next loop
                // enumerates the components.
                if (t != typeof(ItemUpgrade) && t.Name.StartsWith("ItemUpgrade", StringComparison.Ordinal))
                {
                    UnityEngine.Object.DestroyImmediate(comp);
                    continue;
                }

                if (t.Name.IndexOf("Localize", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.DestroyImmediate(comp);
            }

            // Replacing the event drops every listener the template had wired up, so using the
            // clone does not invoke them.
            foreach (ItemUpgrade upgrade in prefab.GetComponentsInChildren<ItemUpgrade>(true))
            {
                if (upgrade != null)
                    upgrade.upgradeEvent = new UnityEvent();
            }

            ItemAttributes attrs = prefab.GetComponent<ItemAttributes>();
            if (attrs == null)
            {
                _log?.LogError($"L.I.D.A.R.: Cloned prefab for '{def.Id}' has no ItemAttributes.");
                UnityEngine.Object.Destroy(prefab);
                return false;
            }

            // Copies the template's serialized fields. The name is reset right after, so the
            // copy's default name is not kept.
            Item newItem = UnityEngine.Object.Instantiate(templateItem);
            newItem.name = def.AssetName;
            newItem.itemName = def.DisplayName;
            newItem.itemType = SemiFunc.itemType.item_upgrade;

            newItem.maxAmount = def.MaxAmount;
            newItem.maxAmountInShop = def.MaxInShop;
            newItem.maxPurchase = def.LimitTotalPurchases;
            newItem.maxPurchaseAmount = def.MaxPurchases;
            // Called before the REPOLib registration so the clone does not carry the template's
            // prefab reference into it.
            ResetItemPrefabRef(newItem);

            // Written only when a bool field with that name exists, so the clone is not left
            // disabled if the template was.
            FieldInfo disabledField = AccessTools.Field(typeof(Item), "disabled");
            if (disabledField != null && disabledField.FieldType == typeof(bool))
                disabledField.SetValue(newItem, false);

            // Own Value asset per upgrade, scaled from the template's price.
            if (templateItem.value != null)
            {
                Value valueAsset = ScriptableObject.CreateInstance<Value>();
                valueAsset.name = def.AssetName + "_Value";
                // Example: template min 2000, max 3000 with multiplier 1.5 gives 3000 to 4500. A
                // multiplier of 0 gives 1 to 1, because min is floored at 1 and max never drops
                // below min.
                valueAsset.valueMin = Mathf.Max(1f, templateItem.value.valueMin * def.PriceMultiplier);
                valueAsset.valueMax = Mathf.Max(valueAsset.valueMin, templateItem.value.valueMax * def.PriceMultiplier);
                newItem.value = valueAsset;
            }

            // Points the cloned prefab at the cloned Item, so the prefab and the shop entry share
            // one Item asset.
            attrs.item = newItem;
            ApplyDisplayNameToAttributes(attrs, def.AssetName, def.DisplayName);

            // The handler carries the upgrade id, names and box tint for this prefab.
            var handler = prefab.AddComponent<LidarUpgradeItemHandler>();
            handler.upgradeId = def.Id;
            handler.assetName = def.AssetName;
            handler.displayName = def.DisplayName;
            handler.boxTint = def.BoxTint;
            handler.AttachRepoLibComponentIfAvailable();

            // A null result means REPOLib declined. The clone is destroyed, and the upgrade is
            // left out of RegisteredItems and the name map.
            PrefabRef prefabRef = Items.RegisterItem(attrs);
            if (prefabRef == null)
            {
                _log?.LogError($"L.I.D.A.R.: REPOLib refused to register item '{def.AssetName}'.");
                UnityEngine.Object.Destroy(prefab);
                return false;
            }

            // If REPOLib handed back a different prefab than our clone, register the clone
            // under a unique id so newItem.prefab points at this upgrade's own prefab.
            GameObject assigned = null;
            // If the Prefab getter throws, assigned stays null, which differs from the clone and
            // sends the code down the unique-id path.
            try { assigned = prefabRef.Prefab; } catch { }
            if (assigned != prefab)
            {
                // The id is built from the asset name plus a suffix, e.g. "Items/Item Upgrade
                // LIDAR Range_LIDAR". If no fitting overload exists this returns null; exceptions
                // from the invoked method are not caught here.
                object freshRef = ForceRegisterUniqueNetworkPrefab("Items/" + def.AssetName + "_LIDAR", prefab);
                if (freshRef != null)
                {
                    // Set by reflection because the fresh reference is typed only as object.
                    AccessTools.Field(typeof(Item), "prefab")?.SetValue(newItem, freshRef);
                }
                else
                {
                    // Fallback: keep REPOLib's reference
                    newItem.prefab = prefabRef;
                }
            }
            else
            {
                newItem.prefab = prefabRef;
            }

            // The same callback serves both REPOLib hooks passed here. def is captured per loop
            // call, so each upgrade reports its own id.
            Action<PlayerAvatar, int> onLevel = (avatar, level) => OnUpgradeLevelChanged(def.Id, avatar, level);
            var regResult = Upgrades.RegisterUpgrade(def.Id, newItem, onLevel, onLevel);
            // Returning false here keeps the item out of RegisteredItems and the name map, so the
            // StatsManager sync and the name lookup by asset skip it.
            if (regResult == null)
            {
                _log?.LogError($"L.I.D.A.R.: REPOLib refused to register upgrade '{def.Id}'.");
                return false;
            }

            // Recorded only after every step succeeded, so the name map and RegisteredItems always
            // list the same upgrades.
            AssetNameToDisplayName[def.AssetName] = def.DisplayName;
            RegisteredItems.Add(newItem);
            return true;
        }

        private static void OnUpgradeLevelChanged(string upgradeId, PlayerAvatar avatar, int level)
        {
            // Levels reported for other players' avatars are ignored; only the local avatar
            // changes the local controller.
            if (avatar != null && avatar == PlayerAvatar.instance)
                LidarController.Instance?.ApplyUpgradeLevel(upgradeId, level);
        }

        /// <summary>Replaces Item.prefab with an emptied instance so the clone no longer references the template's prefab.</summary>
        private static void ResetItemPrefabRef(Item item)
        {
            // The field is looked up by name, so if Item has no "prefab" field nothing is changed.
            FieldInfo f = AccessTools.Field(typeof(Item), "prefab");
            if (f == null) return;
            try
            {
                // A struct type yields its default. A class type needs a parameterless
                // constructor, otherwise this throws and falls through to null. String fields
                // become empty, reference fields null, and value-type fields keep their defaults.
                object zero = Activator.CreateInstance(f.FieldType);
                if (zero != null)
                {
                    // Clear all string path fields so nothing points at the template object
                    foreach (FieldInfo fld in f.FieldType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (fld.FieldType == typeof(string))
                            fld.SetValue(zero, string.Empty);
                        else if (!fld.FieldType.IsValueType)
                            fld.SetValue(zero, null);
                    }
                    f.SetValue(item, zero);
                    return;
                }
            }
            catch { }
            // Reached when CreateInstance throws or returns null; the clone is then left with no
            // prefab reference at all.
            f.SetValue(item, null);
        }

        /// <summary>
        /// Side-loads a prefab into REPOLib NetworkPrefabs using a unique prefab id, returning the new
        /// PrefabRef. Tries the (string, GameObject) overload first; falls back to a single-arg overload
        /// if the REPOLib version doesn't expose that shape.
        /// </summary>
        private static object ForceRegisterUniqueNetworkPrefab(string prefabId, GameObject prefab)
        {
            // The (string, GameObject) overload is tried first, then the single-GameObject
            // overload; the result is whatever that method returns.
            MethodInfo m = AccessTools.Method(typeof(NetworkPrefabs), "RegisterNetworkPrefab",
                new[] { typeof(string), typeof(GameObject) });
            if (m != null)
            {
                return m.Invoke(null, new object[] { prefabId, prefab });
            }
            MethodInfo m2 = AccessTools.Method(typeof(NetworkPrefabs), "RegisterNetworkPrefab",
                new[] { typeof(GameObject) });
            if (m2 != null)
            {
                return m2.Invoke(null, new object[] { prefab });
            }
            return null;
        }

        /// <summary>
        /// The attributes object is written first, then its Item, so both the spawned box and the
        /// shared Item asset carry the display name.
        /// </summary>
        public static void ApplyDisplayNameToAttributes(ItemAttributes attrs, string assetName, string displayName)
        {
            OverwriteNameFields(attrs, assetName, displayName);

            if (attrs.item != null)
            {
                // Set directly as well as by the scan below, so itemName changes even on a type
                // where the field scan would not reach it.
                attrs.item.itemName = displayName;
                OverwriteNameFields(attrs.item, assetName, displayName);
            }
        }

        /// <summary>
        /// Walks every instance string field on target and overwrites the name fields (itemName / promptName /
        /// displayName) and any value that still holds the template's name with <paramref name="displayName"/>.
        /// Leaves path, prefab, key and guid fields alone; itemAssetName gets the asset name.
        /// </summary>
        private static void OverwriteNameFields(object target, string assetName, string displayName)
        {
            // Every instance string field of the runtime type is considered, including private
            // ones; non-string fields are skipped next.
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.FieldType != typeof(string)) continue;

                string fieldName = field.Name;
                // itemAssetName keeps the asset name so things look up by asset
                if (fieldName.Equals("itemAssetName", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(assetName))
                        field.SetValue(target, assetName);
                    continue;
                }

                // Skip any prefab/path/key-like fields (those are not display names)
                if (fieldName.IndexOf("path", StringComparison.OrdinalIgnoreCase) >= 0
                    || fieldName.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0
                    || fieldName.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                    || fieldName.IndexOf("guid", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Name fields, and strings still holding the template's name, get the display name
                bool isNameField = fieldName.Equals("itemName", StringComparison.OrdinalIgnoreCase)
                    || fieldName.Equals("promptName", StringComparison.OrdinalIgnoreCase)
                    || fieldName.Equals("displayName", StringComparison.OrdinalIgnoreCase);

                string existing = field.GetValue(target) as string;
                // Any remaining string field whose value contains "strength" or "grab" is replaced
                // wholesale. A description mentioning "grab" therefore becomes the display name
                // too.
                bool looksLikeAssetName = !string.IsNullOrEmpty(existing)
                    && (existing.IndexOf("strength", StringComparison.OrdinalIgnoreCase) >= 0
                        || existing.IndexOf("grab", StringComparison.OrdinalIgnoreCase) >= 0);

                if (isNameField || looksLikeAssetName)
                    field.SetValue(target, displayName);
            }
        }

        /// <summary>
        /// The flag is set before any work, so even a failure partway through still prevents a
        /// second dump. Nothing happens until Init has set the logger.
        /// </summary>
        public static void InspectSpawnedBoxOnce(GameObject box, ItemAttributes attrs)
        {
            if (_inspectedFirstBox || _log == null) return;
            _inspectedFirstBox = true;

            var parts = new List<string>();
            if (attrs != null)
            {
                CollectFieldSummary("Attrs", attrs, parts);
            }
            if (attrs?.item != null)
            {
                CollectFieldSummary("Item", attrs.item, parts);
            }
            foreach (Component c in box.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string cname = c.GetType().Name;
                if (cname.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0
                    || cname.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Reads a public "text" property by reflection when the component has one;
                    // otherwise an empty string is logged.
                    string t = c.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance)?.GetValue(c)?.ToString() ?? "";
                    parts.Add($"Comp({c.gameObject.name}:{cname}='{t}')");
                }
            }
            _log.LogInfo("L.I.D.A.R. [InspectBox]: " + string.Join(" | ", parts));
        }

        private static void CollectFieldSummary(string prefix, object obj, List<string> parts)
        {
            foreach (FieldInfo f in obj.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                string ftype = f.FieldType.Name;
                // Logs string fields and any field whose type name mentions localisation, with the
                // value formatted through string interpolation.
                if (f.FieldType == typeof(string) || ftype.IndexOf("Localiz", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    object v = f.GetValue(obj);
                    parts.Add($"{prefix}.{f.Name}({ftype})='{v}'");
                }
            }
        }

        /// <summary>
        /// One entry per upgrade. Its limits are copied onto the cloned Item, its names and tint go
        /// to the handler, and PriceMultiplier scales the template's Value range.
        /// </summary>
        private readonly struct UpgradeDef
        {
            public readonly string Id;
            public readonly string AssetName;
            public readonly string DisplayName;
            public readonly float PriceMultiplier;
            public readonly int MaxAmount;
            public readonly int MaxInShop;
            public readonly bool LimitTotalPurchases;
            public readonly int MaxPurchases;
            public readonly Color BoxTint;

            public UpgradeDef(string id, string assetName, string displayName, float priceMultiplier, int maxAmount, int maxInShop, bool limitTotalPurchases, int maxPurchases, Color boxTint)
            {
                Id = id;
                AssetName = assetName;
                DisplayName = displayName;
                PriceMultiplier = priceMultiplier;
                MaxAmount = maxAmount;
                MaxInShop = maxInShop;
                LimitTotalPurchases = limitTotalPurchases;
                MaxPurchases = maxPurchases;
                BoxTint = boxTint;
            }
        }
    }
}

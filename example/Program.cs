// The host's part: loads the plug-in as the loader does, builds a small level from the stand-ins
// and runs frames on commands read from stdin, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using LIDAR;
using Photon.Pun;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Key under which the template prefab is stored in Resources.assets, and also the resourcePath
    /// of its item's PrefabRef, so that the reference resolves to this prefab.
    /// </summary>
    public const string TemplatePath = "items/Item Upgrade Player Grab Strength";
    /// <summary>
    /// Returned by Run for an unknown command, a known one with the wrong number of words, or a
    /// number or key name that does not parse.
    /// </summary>
    public const string Usage = "commands: level on|off, hold KEY FRAMES, press KEY, frames N, turn YAW PITCH, grab NAME|none, " +
                                "room on|off, remote burst|cone X Y Z RAYS DIST SEED, shop, buy NAME, status, quit";

    /// <summary>
    /// Set by BuildLevel to the camera on the player; Grab parents held objects to it and Status
    /// measures dot distances from it.
    /// </summary>
    public static Camera Camera;
    public static MeshRenderer Carpet;
    public static GameObject[] ShopBoxes = new GameObject[0];
    /// <summary>
    /// Counts the frames run through Frames since Start reset it; Status prints it.
    /// </summary>
    public static int Frame;

    /// <summary>
    /// The config folder is the first argument, or a "config" folder beside the executable.
    /// Commands are read until end of input or a line that is "quit" once trimmed, and blank lines
    /// and lines beginning with '#' are skipped.
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config"));
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            if (line.Trim().Length > 0 && !line.StartsWith("#"))
                Console.Write(Run(line));
        }
        // The game closes: the plug-in's object is destroyed first.
        ComputeBuffer buffer = PointsBuffer();
        UnityEngine.Object.Destroy(LidarController.Instance.gameObject);
        Console.Write($"quit: points buffer released {buffer?.released}\n{Status.CameraState()}");
    }

    /// <summary>The game's managers and resources, then the plug-in, then the level.</summary>
    public static void Start(string configFolder)
    {
        // Engine.Reset comes first so that a second Start begins from an empty scene, with the
        // frame count back at zero.
        Engine.Reset();
        Frame = 0;
        // Layers 8 and 9 get names so that NameToLayer in BuildLevel can find the hinge layer for
        // the door.
        LayerMask.names[8] = "PhysGrabObject";
        LayerMask.names[9] = "PhysGrabObjectHinge";
        RenderSettings.fog = true;
        // The managers exist before the plug-in is added, and AddTemplateUpgradeItem needs
        // StatsManager.instance to register its item.
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Stats Manager").AddComponent<StatsManager>();
        new GameObject("Shop Manager").AddComponent<ShopManager>();
        new GameObject("Item Info UI").AddComponent<ItemInfoUI>();
        AddTemplateUpgradeItem();

        // Paths.ConfigPath is set before the plug-in's component is added, and the level is built
        // only after that.
        Paths.ConfigPath = configFolder;
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        BuildLevel();
        // One frame runs so that the scene has ticked once before the first command is read.
        Frames(1);
    }

    private static void AddTemplateUpgradeItem()
    {
        // The prefab stays inactive so that its components do not run; Spawn makes active copies
        // of it.
        var prefab = new GameObject("Item Upgrade Player Grab Strength");
        prefab.SetActive(false);
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = prefab.name;
        item.itemName = "Strength Upgrade";
        item.itemType = SemiFunc.itemType.item_upgrade;
        item.value = ScriptableObject.CreateInstance<Value>();
        // Price range 4000 to 5000, which Status prints as the price of this item's shop box.
        item.value.valueMin = 4000f;
        item.value.valueMax = 5000f;
        item.prefab = new PrefabRef { prefabName = prefab.name, resourcePath = TemplatePath };
        prefab.AddComponent<ItemAttributes>().item = item;
        prefab.AddComponent<ItemUpgrade>();
        prefab.AddComponent<ItemUpgradePlayerGrabStrength>();
        prefab.AddComponent<PhysGrabObject>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        // The prefab is stored in two places. Its resource path is where its PrefabRef looks it
        // up. The stats manager's item dictionary holds it under the item's name, which is what
        // Buy searches.
        Resources.assets[TemplatePath] = prefab;
        StatsManager.instance.itemDictionary[item.name] = item;
    }

    private static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        var go = new GameObject(name);
        // Passing false keeps local values, so the position given is relative to the parent, or to
        // the world when the parent is null.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static void BuildLevel()
    {
        // PlayerAvatar.instance points at this player; the teammate further down is a second
        // PlayerAvatar that never becomes the instance.
        var player = new GameObject("Player");
        PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
        player.AddComponent<PhysGrabber>();
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        cam.transform.SetParent(player.transform, false);
        // Eye height is 1.6 m above the player's origin, which stays at the world origin.
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        Camera = cam.AddComponent<Camera>();

        // A closed 24 by 24 m room: the floor's top face is at y = 0 (centre -0.1, height 0.2),
        // the ceiling's underside at y = 3, and the walls' centres at ±12 on x and z.
        Box("Floor", new Vector3(0f, -0.1f, 0f), new Vector3(24f, 0.2f, 24f));
        Box("Ceiling", new Vector3(0f, 3.1f, 0f), new Vector3(24f, 0.2f, 24f));
        Box("Wall North", new Vector3(0f, 1.5f, 12f), new Vector3(24f, 3f, 0.2f));
        Box("Wall South", new Vector3(0f, 1.5f, -12f), new Vector3(24f, 3f, 0.2f));
        Box("Wall East", new Vector3(12f, 1.5f, 0f), new Vector3(0.2f, 3f, 24f));
        Box("Wall West", new Vector3(-12f, 1.5f, 0f), new Vector3(0.2f, 3f, 24f));

        // The vase hangs 1.5 m up and 4 m along +z, straight ahead of the camera at its default
        // rotation.
        GameObject vase = Box("Valuable Vase", new Vector3(0f, 1.5f, 4f), new Vector3(0.6f, 0.6f, 0.6f));
        vase.AddComponent<ValuableObject>();
        vase.AddComponent<PhysGrabObject>();
        vase.AddComponent<Rigidbody>();

        var enemy = new GameObject("Enemy");
        enemy.transform.position = new Vector3(-3f, 0f, 6f);
        enemy.AddComponent<EnemyParent>();
        // The body is a child of the enemy root, so its local (0, 0.9, 0) puts it at (-3, 0.9, 6)
        // in the world.
        Box("Enemy Body", new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.8f), enemy.transform).AddComponent<Enemy>();

        Box("Teammate", new Vector3(3f, 0.9f, 6f), new Vector3(0.6f, 1.8f, 0.6f)).AddComponent<PlayerAvatar>();

        // With a thickness of 0.1 around z = 11.8, the door's back face is at 11.85. That is just
        // in front of the north wall's inner face at 11.9 (12 minus half of 0.2).
        GameObject door = Box("Door", new Vector3(4f, 1f, 11.8f), new Vector3(1f, 2f, 0.1f));
        door.layer = LayerMask.NameToLayer("PhysGrabObjectHinge");
        door.AddComponent<PhysGrabObject>();
        door.AddComponent<Rigidbody>();
        door.AddComponent<Joint>();

        GameObject cart = Box("Cart", new Vector3(2f, 0.4f, 2.5f), new Vector3(1f, 0.8f, 1.4f));
        cart.AddComponent<PhysGrabObject>();
        cart.AddComponent<Rigidbody>();
        cart.AddComponent<PhysGrabCart>().haulCurrent = 12345;

        var extraction = new GameObject("Extraction Point");
        extraction.transform.position = new Vector3(-2.5f, 0f, 5f);
        ExtractionPoint point = extraction.AddComponent<ExtractionPoint>();
        // The button is a child of the extraction point, so it sits at (-2.5, 1.3, 5) in the
        // world; its renderer's mesh size matches its collider.
        GameObject button = Box("Extraction Button", new Vector3(0f, 1.3f, 0f), new Vector3(0.2f, 0.2f, 0.1f), extraction.transform);
        button.AddComponent<MeshRenderer>().meshSize = new Vector3(0.2f, 0.2f, 0.1f);
        point.extractionButton = button;

        // The carpet has a renderer but no collider; Status reports only whether it is enabled.
        var carpet = new GameObject("Carpet");
        carpet.transform.position = new Vector3(0f, 0.01f, 3f);
        Carpet = carpet.AddComponent<MeshRenderer>();
        Carpet.meshSize = new Vector3(2f, 0.01f, 3f);
    }

    public static void Frames(int count)
    {
        // Each frame advances time by a fixed 1/60 s. pressedThisFrame is emptied after every
        // frame, so a press counts for one frame only, while held keys stay until Hold removes
        // them.
        for (int i = 0; i < count; i++)
        {
            Engine.RunFrame(1f / 60f);
            UnityInput.Current.pressedThisFrame.Clear();
            Frame++;
        }
    }

    /// <summary>Holds a key for the given frames; it counts as pressed on the first.</summary>
    public static void Hold(KeyCode key, int frames)
    {
        // With frames = 0 no frame runs and the key stays in pressedThisFrame, so it counts as
        // pressed, though no longer held, in the next frame that does run.
        UnityInput.Current.held.Add(key);
        UnityInput.Current.pressedThisFrame.Add(key);
        Frames(frames);
        UnityInput.Current.held.Remove(key);
    }

    /// <summary>The points buffer, found through the material that the camera's draw command uses.</summary>
    public static ComputeBuffer PointsBuffer() => Camera.commandBuffers.Select(c => c.buffer)
        .SelectMany(b => b.commands).Select(c => c.material).FirstOrDefault(m => m != null && m.properties.ContainsKey("_PointsBuffer"))
        ?.properties["_PointsBuffer"] as ComputeBuffer;

    /// <summary>Every slot of the points buffer, read back.</summary>
    public static LidarPoint[] Points()
    {
        // The buffer must already be attached to the camera. The array has one entry per buffer
        // slot, whether or not the slot holds a live point.
        ComputeBuffer buffer = PointsBuffer();
        var points = new LidarPoint[buffer.count];
        buffer.GetData(points);
        return points;
    }

    public static string Run(string line)
    {
        // Words are split on spaces with empty ones dropped, so extra spacing does not matter. The
        // command word is matched case-insensitively, but "on", "off", "burst" and "cone" only in
        // lower case.
        string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // A case whose guard fails falls out of the switch to the usage text, as does a parse
            // error caught below.
            switch (a[0].ToLowerInvariant())
            {
                case "level" when a.Length == 2 && (a[1] == "on" || a[1] == "off"):
                    RunManager.instance.levelIsRunning = a[1] == "on";
                    Frames(1);
                    return $"level {a[1]}\n";
                case "hold" when a.Length == 3:
                    Hold(Key(a[1]), int.Parse(a[2]));
                    return "";
                case "press" when a.Length == 2:
                    Hold(Key(a[1]), 1);
                    return "";
                case "frames" when a.Length == 2:
                    Frames(int.Parse(a[1]));
                    return "";
                case "turn" when a.Length == 3:
                    // The rotation is absolute and in world degrees. Euler takes pitch as x and
                    // yaw as y, so "turn 90 0" faces +x and "turn 0 90" looks straight down.
                    Camera.transform.rotation = Quaternion.Euler(Number(a[2]), Number(a[1]), 0f);
                    return "";
                case "grab" when a.Length >= 2:
                    // Names may contain spaces, so all remaining words are joined back together.
                    return Grab(string.Join(" ", a.Skip(1)));
                case "room" when a.Length == 2 && (a[1] == "on" || a[1] == "off"):
                    PhotonNetwork.InRoom = a[1] == "on";
                    return "";
                case "remote" when a.Length == 8 && (a[1] == "burst" || a[1] == "cone"):
                    // The eight words are the kind, the origin's x, y and z, the ray count, the
                    // distance and the seed; the spread is always 12.
                    Remote(new Vector3(Number(a[2]), Number(a[3]), Number(a[4])), Number(a[5]), Number(a[6]), Number(a[7]), a[1] == "burst", 12f);
                    return "";
                case "shop" when a.Length == 1:
                    return OpenShop();
                case "buy" when a.Length >= 2:
                    return Buy(string.Join(" ", a.Skip(1)));
                case "status" when a.Length == 1:
                    return Status.Text();
            }
        }
        catch (FormatException) { }
        catch (ArgumentException) { }
        return Usage + "\n";
    }

    /// <summary>A scan event from another player, aimed forward along +z, as the plug-in sends it.</summary>
    public static void Remote(Vector3 origin, float rays, float distance, float seed, bool burst, float spread) =>
        PhotonNetwork.ReceiveFromOther(173, new[] { origin.x, origin.y, origin.z, 0f, 0f, 0f, 1f, spread, rays, distance, seed, burst ? 1f : 0f });

    /// <summary>
    /// Key names match case-insensitively, so "space" and "Space" both give KeyCode.Space.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
    /// <summary>
    /// Uses the invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>A held object moves with the view, so it is carried by the camera.</summary>
    private static string Grab(string name)
    {
        // The previously held object is unparented first, keeping its world position, so it stays
        // where it was when released.
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber.grabbedPhysGrabObject != null)
            grabber.grabbedPhysGrabObject.transform.SetParent(null, true);
        // The first object whose name matches case-insensitively is taken; "none" or an unknown
        // name leaves nothing grabbed.
        PhysGrabObject target = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None)
            .FirstOrDefault(o => string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase));
        grabber.grabbed = target != null;
        grabber.grabbedPhysGrabObject = target;
        if (target == null)
            return name == "none" ? "" : $"nothing to grab named {name}\n";
        // worldPositionStays fixes the object's current offset from the camera, which it then
        // keeps through every turn.
        target.transform.SetParent(Camera.transform, true);
        return $"holding {target.name}\n";
    }

    /// <summary>The shop fills its lists and spawns a box for each upgrade, out of the level's way.</summary>
    private static string OpenShop()
    {
        // Boxes from an earlier "shop" are destroyed first, so repeated commands do not pile them
        // up.
        foreach (GameObject box in ShopBoxes)
            UnityEngine.Object.Destroy(box);
        ShopManager.instance.ShopInitialize();
        // Box i is placed at x = 2i, y = -50, far below the floor; for example, the third upgrade
        // sits at (4, -50, 0).
        ShopBoxes = ShopManager.instance.potentialItemUpgrades.Select((item, i) => Spawn(item, new Vector3(i * 2f, -50f, 0f))).ToArray();
        Frames(1);
        return $"shop opened: {ShopBoxes.Length} upgrade boxes\n";
    }

    /// <summary>The game's prefabs are kept inactive here so that they do not run; a spawned copy is active.</summary>
    private static GameObject Spawn(Item item, Vector3 position)
    {
        GameObject box = UnityEngine.Object.Instantiate(item.prefab.Prefab);
        box.transform.position = position;
        box.SetActive(true);
        return box;
    }

    /// <summary>Buys the first item whose name holds the words, spawns its box and uses it.</summary>
    private static string Buy(string words)
    {
        // The search follows the dictionary's order and takes the first key containing the words
        // case-insensitively, so "strength" matches "Item Upgrade Player Grab Strength".
        string key = StatsManager.instance.itemDictionary.Keys.FirstOrDefault(k => k.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0);
        if (key == null)
            return $"no item named {words}\n";
        // A missing counter reads as 0, so the first purchase sets it to 1.
        StatsManager.instance.itemsPurchased.TryGetValue(key, out int bought);
        StatsManager.instance.itemsPurchased[key] = bought + 1;
        GameObject box = Spawn(StatsManager.instance.itemDictionary[key], new Vector3(0f, -60f, 0f));
        // A frame runs before the upgrade is used because REPOLibItemUpgrade subscribes to
        // upgradeEvent only in its Start.
        Frames(1);
        box.GetComponent<ItemUpgrade>().PlayerUpgrade();
        // The box is destroyed once used, so a purchase leaves nothing behind in the scene.
        UnityEngine.Object.Destroy(box);
        return $"bought and used {key}\n";
    }
}

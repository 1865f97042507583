using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LIDAR;

[BepInPlugin(Guid, "L.I.D.A.R.", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lidar.scanner";
    /// <summary>Asset bundle shipped beside the DLL, holding the compiled Shaders/.</summary>
    public const string ShaderBundleName = "lidar_shaders";

    public static Shader PointsShader;
    public static Shader BlackoutShader;

    private void Awake()
    {
        LidarConfig.Bind(Config);

        // The bundle is built by the Unity editor; the file shipped in this repository is a placeholder.
        string bundlePath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), ShaderBundleName);
        AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
        if (bundle == null)
        {
            Logger.LogError($"L.I.D.A.R.: Shader bundle not found at {bundlePath}.");
            return;
        }
        PointsShader = bundle.LoadAsset<Shader>("LidarPoints");
        BlackoutShader = bundle.LoadAsset<Shader>("LidarBlackout");

        var harmony = new Harmony(Guid);
        LidarShopUpgrades.Init(Logger, harmony);

        var controllerObject = new GameObject("LIDAR_Controller");
        DontDestroyOnLoad(controllerObject);
        controllerObject.AddComponent<LidarController>();
    }
}

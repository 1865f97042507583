/*
 * Turns the main camera's view black while a level is running and draws what the player can see as
 * a point cloud of lidar hits kept in one GPU buffer. Update reads the stream and burst keys,
 * spends and recharges energy, and casts seeded rays; hits are appended to a ring in the buffer,
 * and a Photon event carries the origin, direction, ray count and seed so other clients cast the
 * same kind of scan locally. The last 64 buffer slots are refreshed each frame with points fixed
 * to the held object. LateUpdate keeps the camera blacked out and rebuilds an overlay that
 * highlights idle extraction buttons. OnGUI draws the energy bar, the button markers and the held
 * cart's haul value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace LIDAR;

public class LidarController : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points to this instance.
    /// </summary>
    public static LidarController Instance { get; private set; }

    /// <summary>
    /// Upgrade levels that set range, energy, lifetime, beam width and the color module;
    /// ApplyUpgradeLevel writes to it and the scan code reads from it.
    /// </summary>
    public readonly LidarUpgrades Upgrades = new LidarUpgrades();

    /// <summary>
    /// Size of the GPU point buffer and the number of instances drawn each frame, whether or not a
    /// slot has been written.
    /// </summary>
    private const int MaxPoints               = 150000;
    /// <summary>
    /// Number of slots at the end of the buffer reserved for points on the held object; it also
    /// caps how many stream rays are cast in one frame.
    /// </summary>
    private const int MaxGrabbedSlots         = 64;
    /// <summary>
    /// World scan points wrap in slots 0 to 149935, so they can never overwrite the 64 held-object
    /// slots that start at this index.
    /// </summary>
    private const int WorldPointLimit         = MaxPoints - MaxGrabbedSlots;
    private const CameraEvent RenderEvent     = CameraEvent.BeforeImageEffectsOpaque;
    private const CameraEvent OverlayEvent    = CameraEvent.AfterForwardAlpha;
    private const byte LidarScanEventCode     = 173;
    private const float NetSyncInterval       = 0.12f;
    /// <summary>
    /// Distances that hit points are pushed out along the surface normal: plain geometry, grabbable
    /// or jointed objects, and doors, which get the largest.
    /// </summary>
    private const float WallSurfaceOffset     = 0.008f;
    private const float InteractiveSurfaceOffset = 0.028f;
    private const float DoorSurfaceOffset     = 0.075f;

    /// <summary>
    /// Starting mask with bit 2 cleared; InitScanLayerMask replaces it in Start with a mask built
    /// from layer names.
    /// </summary>
    private int _scanLayerMask = ~(1 << 2);
    /// <summary>
    /// Index of the "PhysGrabObjectHinge" layer, or -1 if the layer does not exist, in which case
    /// no hit counts as a hinge by layer.
    /// </summary>
    private int _hingeLayer = -1;

    private ComputeBuffer _pointsBuffer;
    private Material _pointsMaterial;
    private CommandBuffer _cmd;
    private Texture2D _uiPixel;
    private AudioSource _audioSource;
    private AudioClip _tickClip;
    private AudioClip _burstClip;
    private AudioClip _overheatClip;
    private float _tickSoundTimer;
    private Camera _attachedCam;
    /// <summary>
    /// Camera settings recorded when a camera is attached, so turning the blackout off can put them
    /// back.
    /// </summary>
    private CameraClearFlags _origClearFlags;
    private Color _origBgColor;
    private RenderingPath _origRenderingPath;
    private bool _origFogEnabled;
    private bool _blackoutEnabled;
    private bool _wasInLevel;
    /// <summary>
    /// Next slot of the world-point ring that UploadBatch writes, always below WorldPointLimit.
    /// </summary>
    private int _writeIndex;
    private float _energy;
    private bool _overheated;
    private bool _isActivelyScanning;
    private float _hudAlpha;
    private float _rechargeDelayTimer;
    private float _burstCooldownTimer;
    /// <summary>
    /// Fractional stream rays carried between frames; whole rays are cast and the rest is kept.
    /// </summary>
    private float _scanAccumulator;
    private float _netSyncTimer;
    /// <summary>
    /// Stream rays cast locally since the last network send; they are sent together every
    /// NetSyncInterval seconds or when streaming stops.
    /// </summary>
    private int _netPendingConeRays;
    /// <summary>
    /// Reflected fields of PhysGrabber, looked up once by name in InitGrabberReflection; any of
    /// them can be null, and each reader checks for that.
    /// </summary>
    private FieldInfo _grabbedBoolField;
    private FieldInfo _grabbedObjField;
    private FieldInfo _grabPointTransformField;
    private FieldInfo _localGrabPosField;
    /// <summary>
    /// Object whose surface samples fill _grabbedLocalPoints; a change here causes the samples to
    /// be taken again.
    /// </summary>
    private PhysGrabObject _currentGrabbedObj;
    private PhysGrabCart _heldCart;
    private float _reapplyTimer;
    /// <summary>
    /// Number of timed reapply passes still to run after entering a level; LateUpdate runs one per
    /// second.
    /// </summary>
    private int _reapplyStepsLeft;
    private float _worldCacheTimer;

    /// <summary>
    /// Hit points from one scan call, collected by CastAndCollect and sent to the GPU in one
    /// UploadBatch.
    /// </summary>
    private readonly List<LidarPoint> _frameBatch = new List<LidarPoint>(512);
    private readonly System.Random _seedGen = new System.Random();
    /// <summary>
    /// Sample points on the held object in that object's local space, so they follow it as it moves
    /// and turns.
    /// </summary>
    private readonly List<Vector3> _grabbedLocalPoints = new List<Vector3>(MaxGrabbedSlots);
    private readonly LidarPoint[] _grabbedWorldUpload = new LidarPoint[MaxGrabbedSlots];
    /// <summary>
    /// All-default array written over the held-object slots to blank them.
    /// </summary>
    private readonly LidarPoint[] _emptyGrabbedUpload = new LidarPoint[MaxGrabbedSlots];
    /// <summary>
    /// Renderers that HideColliderlessCarpets turned off; RestoreHiddenCarpets turns them back on
    /// and empties the list.
    /// </summary>
    private readonly List<MeshRenderer> _hiddenCarpetRenderers = new List<MeshRenderer>();

    /// <summary>
    /// Button renderers and a marker anchor found for one extraction point, rebuilt by
    /// RefreshExtractionButtonCache.
    /// </summary>
    private sealed class ExtractionVisualCache
    {
        public ExtractionPoint Point;
        public Transform ButtonAnchor;
        public readonly List<MeshRenderer> ButtonRenderers = new List<MeshRenderer>();
    }

    /// <summary>
    /// Field read by reflection whose ToString value must contain "Idle" for a point's button to be
    /// highlighted; if it is missing, the state reads as empty and nothing is highlighted.
    /// </summary>
    private static readonly FieldInfo ExtractionStateField = AccessTools.Field(typeof(ExtractionPoint), "currentState");
    private readonly List<ExtractionVisualCache> _extractionCaches = new List<ExtractionVisualCache>();
    private Material _buttonHighlightMat;
    private CommandBuffer _overlayCmd;

    /// <summary>
    /// Returns the first int or float field named in the candidate list, in that order; if none
    /// matches, the first int or float field whose name contains "haul" in any case; otherwise
    /// null.
    /// </summary>
    private static FieldInfo FindCartHaulField()
    {
        string[] candidates = { "haulCurrent", "haul", "currentHaul", "haulPrevious" };
        foreach (string name in candidates)
        {
            FieldInfo field = AccessTools.Field(typeof(PhysGrabCart), name);
            if (field != null && (field.FieldType == typeof(int) || field.FieldType == typeof(float)))
                return field;
        }
        FieldInfo[] all = typeof(PhysGrabCart).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (FieldInfo f in all)
        {
            if ((f.FieldType == typeof(int) || f.FieldType == typeof(float))
                && f.Name.IndexOf("haul", StringComparison.OrdinalIgnoreCase) >= 0)
                return f;
        }
        return null;
    }

    /// <summary>
    /// Returns the first field whose name contains "inCart", or whose type name contains "InCart",
    /// ignoring case; null if there is none.
    /// </summary>
    private static FieldInfo FindCartInCartField()
    {
        FieldInfo[] all = typeof(PhysGrabCart).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        foreach (FieldInfo f in all)
        {
            if (f.Name.IndexOf("inCart", StringComparison.OrdinalIgnoreCase) >= 0
                || f.FieldType.Name.IndexOf("InCart", StringComparison.OrdinalIgnoreCase) >= 0)
                return f;
        }
        return null;
    }

    /// <summary>
    /// Both lookups run once, when the class is first used, and are shared by all instances.
    /// </summary>
    private static readonly FieldInfo CartHaulField = FindCartHaulField();
    private static readonly FieldInfo CartInCartField = FindCartInCartField();

    private void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Registering in OnEnable and removing in OnDisable keeps OnEvent receiving Photon events only
    /// while the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDisable()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    private void Start()
    {
        // Starts with a full charge at the current upgrade level.
        _energy = Upgrades.MaxEnergy;

        _pointsBuffer = new ComputeBuffer(MaxPoints, Marshal.SizeOf<LidarPoint>());
        // Every slot is zero-filled up front, so slots never written hold default points.
        _pointsBuffer.SetData(new LidarPoint[MaxPoints]);

        _pointsMaterial = new Material(Plugin.PointsShader);
        _pointsMaterial.SetBuffer("_PointsBuffer", _pointsBuffer);
        _pointsMaterial.SetFloat("_PointSize", LidarConfig.PointSize.Value);

        _cmd = new CommandBuffer { name = "LIDARRender" };
        // Draws 6 vertices, two triangles, per instance for all 150000 instances; the shader reads
        // each instance's point from _PointsBuffer.
        _cmd.DrawProcedural(Matrix4x4.identity, _pointsMaterial, 0, MeshTopology.Triangles, 6, MaxPoints);

        // Overlay buffer starts empty; RebuildOverlayCommandBuffer fills it in LateUpdate and both
        // buffers are attached to the camera in EnsureCameraAttached.
        _overlayCmd = new CommandBuffer { name = "LIDAROverlay" };
        InitHighlightMaterial();

        // One white pixel, stretched and tinted through GUI.color for every HUD rectangle.
        _uiPixel = new Texture2D(1, 1);
        _uiPixel.SetPixel(0, 0, Color.white);
        _uiPixel.Apply();

        InitAudio();
        InitGrabberReflection();
        InitScanLayerMask();
    }

    /// <summary>
    /// Builds the button highlight material from the first built-in shader found; if none is found
    /// the material stays null and the highlight overlay is skipped.
    /// </summary>
    private void InitHighlightMaterial()
    {
        Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null)
            return;

        _buttonHighlightMat = new Material(shader)
        {
            hideFlags = HideFlags.HideAndDontSave
        };
        // Each setting is applied only if the shader has that property: alpha blending, no
        // culling, no depth writes, and a LessEqual depth test so the highlight draws over the
        // button's own surface.
        if (_buttonHighlightMat.HasProperty("_SrcBlend"))
            _buttonHighlightMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (_buttonHighlightMat.HasProperty("_DstBlend"))
            _buttonHighlightMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (_buttonHighlightMat.HasProperty("_Cull"))
            _buttonHighlightMat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        if (_buttonHighlightMat.HasProperty("_ZWrite"))
            _buttonHighlightMat.SetInt("_ZWrite", 0);
        if (_buttonHighlightMat.HasProperty("_ZTest"))
            _buttonHighlightMat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
    }

    /// <summary>
    /// Maps an upgrade name to a level; negative levels become 0 and unknown names change only the
    /// final clamp.
    /// </summary>
    public void ApplyUpgradeLevel(string upgradeId, int level)
    {
        int safeLevel = Mathf.Max(0, level);
        switch (upgradeId)
        {
            case "LIDAR Range":
                Upgrades.RangeLevel = safeLevel;
                break;
            case "LIDAR Stamina":
                Upgrades.StaminaLevel = safeLevel;
                // Any level above 0 adds 25 energy, capped at the new maximum; for example 90 of a
                // 100 maximum becomes 100, not 115.
                if (safeLevel > 0)
                    _energy = Mathf.Min(_energy + 25f, Upgrades.MaxEnergy);
                break;
            case "LIDAR Color":
                Upgrades.ColorModule = safeLevel > 0;
                break;
            case "LIDAR Duration":
                Upgrades.LifetimeLevel = safeLevel;
                break;
            case "LIDAR Wide Beam":
                Upgrades.BeamWidthLevel = safeLevel;
                break;
        }
        // Keeps energy inside 0 to MaxEnergy even if the maximum has gone down.
        _energy = Mathf.Clamp(_energy, 0f, Upgrades.MaxEnergy);
    }

    /// <summary>
    /// Starts with all 32 bits set and clears the bit of each named layer whose lowercase name is
    /// on the exact-match list or contains one of the listed substrings; unnamed layers stay in the
    /// mask.
    /// </summary>
    private void InitScanLayerMask()
    {
        int mask = -1;
        _hingeLayer = LayerMask.NameToLayer("PhysGrabObjectHinge");

        for (int i = 0; i < 32; i++)
        {
            string name = LayerMask.LayerToName(i);
            if (string.IsNullOrEmpty(name))
                continue;

            string lower = name.ToLowerInvariant();
            bool exclude =
                lower == "ignore raycast" ||
                lower == "ui" ||
                lower == "water" ||
                lower == "transparentfx" ||
                lower == "map" ||
                lower == "nav" ||
                lower == "pit" ||
                lower == "light" ||
                lower == "lights" ||
                lower == "dirtfindermap" ||
                lower == "collisioncheck" ||
                lower == "physgrabavoider" ||
                lower == "lightseparate" ||
                lower == "playervisualslocal" ||
                lower == "mirrorreflection" ||
                lower == "localplayer" ||
                lower.Contains("only") ||
                lower.Contains("trigger") ||
                lower.Contains("volume") ||
                lower.Contains("minimap") ||
                lower.Contains("navmesh") ||
                lower.Contains("camera") ||
                lower.Contains("postprocess") ||
                lower.Contains("vision") ||
                lower.Contains("occlud") ||
                lower.Contains("audio") ||
                lower.Contains("blocker") ||
                lower.Contains("barrier") ||
                lower.Contains("invisible") ||
                lower.Contains("nocoll");

            // For example, a layer named "PlayerOnlyCollision" is dropped because it contains
            // "only".
            if (exclude)
                mask &= ~(1 << i);
        }

        _scanLayerMask = mask;
    }

    private void InitAudio()
    {
        _audioSource = gameObject.AddComponent<AudioSource>();
        // A spatialBlend of 0 plays the sounds as 2D, at the same volume wherever the listener is.
        _audioSource.spatialBlend = 0;
        _audioSource.playOnAwake = false;

        _tickClip = CreateTickClip();
        _burstClip = CreateBurstClip();
        _overheatClip = CreateOverheatClip();
    }

    /// <summary>
    /// Resolves grabber fields by name; if neither name for the held-object field exists, the first
    /// field of type PhysGrabObject is used instead.
    /// </summary>
    private void InitGrabberReflection()
    {
        Type grabberType = typeof(PhysGrabber);
        _grabbedBoolField = AccessTools.Field(grabberType, "grabbed");
        _grabbedObjField = AccessTools.Field(grabberType, "grabbedPhysGrabObject") ?? AccessTools.Field(grabberType, "grabbedObject");
        _grabPointTransformField = AccessTools.Field(grabberType, "physGrabPoint");
        _localGrabPosField = AccessTools.Field(grabberType, "localGrabPosition");

        if (_grabbedObjField == null)
        {
            foreach (FieldInfo field in grabberType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (field.FieldType == typeof(PhysGrabObject))
                {
                    _grabbedObjField = field;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs once per frame: camera and level state first, then shader parameters, then scanning,
    /// held object and HUD only while the blackout is on.
    /// </summary>
    private void Update()
    {
        LidarShopUpgrades.TryRegisterFromStatsManager();
        EnsureCameraAttached();
        // Without a main camera nothing can be drawn, so all other work waits.
        if (_attachedCam == null)
            return;

        UpdateLevelState();
        _pointsMaterial.SetFloat("_CurrentTime", Time.time);
        _pointsMaterial.SetFloat("_PointLifetime", Upgrades.PointLifetime);
        _pointsMaterial.SetFloat("_FadeDuration", Upgrades.FadeDuration);
        _pointsMaterial.SetFloat("_PointSize", LidarConfig.PointSize.Value);

        if (UnityInput.Current.GetKeyDown(LidarConfig.ClearPointsKey.Value))
            ClearPoints();

        // Outside the blackout, scan and HUD state are reset and held-object points are blanked,
        // so nothing stale shows when a level starts.
        if (!_blackoutEnabled)
        {
            _isActivelyScanning = false;
            _hudAlpha = 0f;
            _heldCart = null;
            ClearGrabbedPoints();
            _overlayCmd.Clear();
            return;
        }

        UpdateTimersAndScanning();
        UpdateGrabbedObjectAndCart();
        UpdateHudVisibility();

        // Extraction buttons are looked up again every 1.5 seconds to pick up points that appear
        // or change during the level.
        _worldCacheTimer -= Time.deltaTime;
        if (_worldCacheTimer <= 0f)
        {
            RefreshExtractionButtonCache();
            _worldCacheTimer = 1.5f;
        }
    }

    /// <summary>
    /// Runs after other scripts' Update, so any camera or fog changes they made this frame are
    /// overwritten before rendering.
    /// </summary>
    private void LateUpdate()
    {
        EnsureCameraAttached();
        if (!_blackoutEnabled || _attachedCam == null)
            return;

        // If any blackout setting on the camera or fog has been changed since the last frame, all
        // of them are set again.
        if (_attachedCam.renderingPath != RenderingPath.Forward ||
            _attachedCam.clearFlags != CameraClearFlags.SolidColor ||
            _attachedCam.backgroundColor != Color.black ||
            RenderSettings.fog)
        {
            ReapplyBlackoutClean();
        }

        // After a level starts, three extra passes run at about 0.35, 1.35 and 2.35 seconds to
        // also hide carpets and refresh buttons in scene content that loads late.
        if (_reapplyStepsLeft > 0)
        {
            _reapplyTimer -= Time.deltaTime;
            if (_reapplyTimer <= 0f)
            {
                ReapplyBlackoutClean();
                HideColliderlessCarpets();
                RefreshExtractionButtonCache();
                _reapplyStepsLeft--;
                _reapplyTimer = 1.0f;
            }
        }

        RebuildOverlayCommandBuffer();
    }

    /// <summary>
    /// Rebuilds the list of extraction points and their button renderers from the current scene;
    /// points with no button found still get an entry, with no renderers and a null anchor.
    /// </summary>
    private void RefreshExtractionButtonCache()
    {
        _extractionCaches.Clear();
        ExtractionPoint[] points = FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None);
        foreach (ExtractionPoint point in points)
        {
            if (point == null)
                continue;

            ExtractionVisualCache cache = new ExtractionVisualCache { Point = point };

            // Prefer the named switch/button child on ExtractionPoint.
            foreach (FieldInfo field in typeof(ExtractionPoint).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.Name.IndexOf("button", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                object val = field.GetValue(point);
                Transform bt = val as Transform ?? (val as GameObject)?.transform ?? (val as Component)?.transform;
                if (bt == null)
                    continue;

                if (cache.ButtonAnchor == null)
                    cache.ButtonAnchor = bt;
                foreach (MeshRenderer mr in bt.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (mr == null || IsScreenMesh(mr, point.transform))
                        continue;
                    if (!cache.ButtonRenderers.Contains(mr))
                        cache.ButtonRenderers.Add(mr);
                }
            }

            // Also collect small switch/button meshes found by name.
            foreach (MeshRenderer mr in point.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null || IsScreenMesh(mr, point.transform))
                    continue;

                Transform t = mr.transform;
                bool isSwitchLike =
                    HasAnyKeywordUp(t, point.transform, "button", "press", "switch", "activate");

                if (!isSwitchLike)
                    continue;

                if (mr.bounds.size.magnitude >= 1.5f)
                    continue;

                if (!cache.ButtonRenderers.Contains(mr))
                    cache.ButtonRenderers.Add(mr);
                if (cache.ButtonAnchor == null)
                    cache.ButtonAnchor = t;
            }

            _extractionCaches.Add(cache);
        }
    }

    /// <summary>
    /// True when the renderer or one of its two nearest ancestors below stopAt has a display-like
    /// name, so screens and text under a button are not highlighted.
    /// </summary>
    private static bool IsScreenMesh(MeshRenderer mr, Transform stopAt)
    {
        return HasAnyKeywordUp(mr.transform, stopAt,
            "screen", "display", "text", "led", "monitor", "canvas");
    }

    /// <summary>
    /// Checks t and at most two parents, stopping early at stopAt, whose own name is never checked;
    /// for example button &gt; Frame &gt; Mesh matches "button" from Mesh in three steps.
    /// </summary>
    private static bool HasAnyKeywordUp(Transform t, Transform stopAt, params string[] keywords)
    {
        Transform cur = t;
        for (int depth = 0; depth < 3 && cur != null && cur != stopAt; depth++)
        {
            string n = cur.name;
            for (int i = 0; i < keywords.Length; i++)
            {
                if (n.IndexOf(keywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            cur = cur.parent;
        }
        return false;
    }

    /// <summary>
    /// Returns the state's name, or an empty string when the field is missing or holds null.
    /// </summary>
    private static string GetExtractionStateName(ExtractionPoint ep)
    {
        if (ExtractionStateField == null)
            return "";
        object raw = ExtractionStateField.GetValue(ep);
        return raw?.ToString() ?? "";
    }

    /// <summary>
    /// Refilled every frame: clears the overlay, then queues each enabled, active button renderer
    /// of every active, idle extraction point with the pulsing highlight material.
    /// </summary>
    private void RebuildOverlayCommandBuffer()
    {
        _overlayCmd.Clear();

        if (!LidarConfig.HighlightExtractionButton.Value || _buttonHighlightMat == null)
            return;

        // Alpha swings between 0.62 and 0.95 and repeats about every 0.87 seconds.
        float pulse = 0.62f + 0.33f * Mathf.Abs(Mathf.Sin(Time.time * 3.6f));
        _buttonHighlightMat.color = new Color(1f, 0.56f, 0.10f, pulse);

        for (int c = 0; c < _extractionCaches.Count; c++)
        {
            ExtractionVisualCache cache = _extractionCaches[c];
            if (cache.Point == null)
                continue;
            if (!cache.Point.gameObject.activeInHierarchy)
                continue;
            string state = GetExtractionStateName(cache.Point);
            if (state.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            for (int i = 0; i < cache.ButtonRenderers.Count; i++)
            {
                MeshRenderer mr = cache.ButtonRenderers[i];
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy)
                    continue;
                _overlayCmd.DrawRenderer(mr, _buttonHighlightMat);
            }
        }
    }

    /// <summary>
    /// Returns true if nothing on the scan layers lies between camPos and the target, or if the
    /// first thing hit belongs to allowedRoot's hierarchy.
    /// </summary>
    private bool HasLineOfSight(Vector3 camPos, Vector3 targetPos, Transform allowedRoot)
    {
        Vector3 to = targetPos - camPos;
        float dist = to.magnitude;
        // Targets within 0.25 units always count as visible.
        if (dist < 0.25f)
            return true;

        // The ray stops 0.14 units short of the target so the surface the target sits on is not
        // counted as a blocker.
        if (!Physics.Raycast(camPos, to / dist, out RaycastHit hit, dist - 0.14f, _scanLayerMask, QueryTriggerInteraction.Ignore))
            return true;

        Transform ht = hit.collider.transform;
        return ht == allowedRoot || ht.IsChildOf(allowedRoot);
    }

    /// <summary>
    /// Returns the haul as text such as "$12,345", trying the cart's own field, then a field on its
    /// inCart object, then the text of the first TextMeshPro-like child; returns null if all three
    /// fail.
    /// </summary>
    private static string GetCartHaulText(PhysGrabCart cart)
    {
        // 1) Cart.haulCurrent / Cart.haul first
        if (CartHaulField != null)
        {
            object raw = CartHaulField.GetValue(cart);
            if (raw != null)
            {
                // Convert.ToInt32 rounds float values to the nearest whole number, and negative
                // values are shown as 0.
                int value = Mathf.Max(0, Convert.ToInt32(raw));
                return $"${value:N0}";
            }
        }

        // 2) Cart's inCart.haulCurrent
        if (CartInCartField != null)
        {
            object inCart = CartInCartField.GetValue(cart);
            if (inCart != null)
            {
                // Looked up on each call because the inCart object's type is only known at run
                // time.
                FieldInfo inner = AccessTools.Field(inCart.GetType(), "haulCurrent")
                                 ?? AccessTools.Field(inCart.GetType(), "haul");
                if (inner != null)
                {
                    object raw = inner.GetValue(inCart);
                    if (raw != null)
                    {
                        int value = Mathf.Max(0, Convert.ToInt32(raw));
                        return $"${value:N0}";
                    }
                }
            }
        }

        // 3) TextMeshPro fallback (in-world price labels)
        Component[] comps = cart.GetComponentsInChildren<Component>(true);
        foreach (Component c in comps)
        {
            if (c == null || c.GetType().Name.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            PropertyInfo textProp = c.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
            string value = textProp?.GetValue(c) as string;
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return null;
    }

    /// <summary>
    /// The bar stays shown while scanning, overheated, in burst cooldown or more than 0.5 below
    /// full; it fades in over about 0.08 seconds and out over about 0.29 seconds.
    /// </summary>
    private void UpdateHudVisibility()
    {
        bool showHud = _isActivelyScanning || _overheated || _burstCooldownTimer > 0.01f || (_energy < Upgrades.MaxEnergy - 0.5f);
        float targetAlpha = showHud ? 1f : 0f;
        float fadeSpeed = showHud ? 12f : 3.5f;
        _hudAlpha = Mathf.MoveTowards(_hudAlpha, targetAlpha, Time.deltaTime * fadeSpeed);
    }

    /// <summary>
    /// Resets points, energy and timers on every change into or out of a level, then turns the
    /// blackout on or off to match.
    /// </summary>
    private void UpdateLevelState()
    {
        bool inLevel = RunManager.instance != null && SemiFunc.RunIsLevel();
        if (inLevel != _wasInLevel)
        {
            _wasInLevel = inLevel;
            ClearPoints();
            _energy = Upgrades.MaxEnergy;
            _overheated = false;
            _burstCooldownTimer = 0f;
            _netPendingConeRays = 0;
            _hudAlpha = 0f;
            _heldCart = null;

            if (inLevel)
            {
                // Schedules the three delayed reapply passes that LateUpdate runs, the first after
                // 0.35 seconds.
                _reapplyStepsLeft = 3;
                _reapplyTimer = 0.35f;
                _worldCacheTimer = 0.25f;
            }
            else
            {
                _reapplyStepsLeft = 0;
                _extractionCaches.Clear();
                _overlayCmd.Clear();
                RestoreHiddenCarpets();
            }
        }

        if (inLevel != _blackoutEnabled)
            ToggleBlackout(inLevel);
    }

    /// <summary>
    /// Switches the camera to forward rendering with a black solid clear and the blackout
    /// replacement shader on matching RenderType tags, and turns fog off; the replacement shader is
    /// reset first so it is set freshly.
    /// </summary>
    private void ReapplyBlackoutClean()
    {
        if (_attachedCam == null)
            return;
        _attachedCam.ResetReplacementShader();
        _attachedCam.renderingPath = RenderingPath.Forward;
        _attachedCam.clearFlags = CameraClearFlags.SolidColor;
        _attachedCam.backgroundColor = Color.black;
        _attachedCam.SetReplacementShader(Plugin.BlackoutShader, "RenderType");
        RenderSettings.fog = false;
    }

    /// <summary>
    /// Runs the stream and burst inputs against the energy budget and casts the resulting rays;
    /// recharge only runs on frames where neither input spent energy.
    /// </summary>
    private void UpdateTimersAndScanning()
    {
        float dt = Time.deltaTime;

        if (_burstCooldownTimer > 0f)
            _burstCooldownTimer = Mathf.Max(0f, _burstCooldownTimer - dt);
        if (_tickSoundTimer > 0f)
            _tickSoundTimer -= dt;

        bool consumingEnergyThisFrame = false;
        _isActivelyScanning = false;
        Transform camTransform = _attachedCam.transform;
        KeyCode streamKey = LidarConfig.StreamKey.Value;
        KeyCode burstKey = LidarConfig.BurstKey.Value;

        // Streaming needs more than 0.5 energy and no overheat, and costs StreamEnergyCost per
        // second.
        if (!_overheated && UnityInput.Current.GetKey(streamKey) && _energy > 0.5f)
        {
            consumingEnergyThisFrame = true;
            _isActivelyScanning = true;
            ConsumeEnergy(LidarConfig.StreamEnergyCost.Value * dt);

            // Prime the scan immediately on key down.
            if (UnityInput.Current.GetKeyDown(streamKey))
                _scanAccumulator = 6f;

            if (_tickSoundTimer <= 0f)
            {
                PlaySound(_tickClip, 0.32f, UnityEngine.Random.Range(0.92f, 1.12f));
                _tickSoundTimer = 0.055f;
            }

            // For example, 6 stored plus a frame's 0.4 gives 6.4: six rays are cast and 0.4
            // carries over; at most 64 rays are cast per frame.
            _scanAccumulator += Upgrades.StreamRaysPerSecond * dt;
            int rays = Mathf.FloorToInt(_scanAccumulator);
            if (rays > 0)
            {
                _scanAccumulator -= rays;
                rays = Mathf.Min(rays, MaxGrabbedSlots);
                int seed = _seedGen.Next(1, 1000000);

                ExecuteConeScan(camTransform.position, camTransform.rotation, Upgrades.SpreadAngle, rays,
                    Upgrades.MaxDistance, seed);
                _netPendingConeRays += rays;
            }

            // Cone rays are sent in groups with the latest camera pose and a fresh seed, so remote
            // clients get the same number of rays in the same cone, not the same hits.
            _netSyncTimer += dt;
            if (_netSyncTimer >= NetSyncInterval && _netPendingConeRays > 0)
            {
                SendNetworkScan(camTransform.position, camTransform.rotation, Upgrades.SpreadAngle, _netPendingConeRays,
                    Upgrades.MaxDistance, false);
                _netPendingConeRays = 0;
                _netSyncTimer = 0f;
            }
        }
        else
        {
            // On release, any rays not yet sent are sent at once so remote clients get the end of
            // the stream.
            if (_netPendingConeRays > 0)
            {
                SendNetworkScan(camTransform.position, camTransform.rotation, Upgrades.SpreadAngle, _netPendingConeRays,
                    Upgrades.MaxDistance, false);
                _netPendingConeRays = 0;
            }
            _netSyncTimer = 0f;
            _scanAccumulator = 0f;
        }

        float burstCost = LidarConfig.BurstEnergyCost.Value;
        // A burst needs the cooldown at zero, a fresh key press, no overheat and at least its full
        // cost in energy.
        if (!_overheated && _burstCooldownTimer <= 0f && UnityInput.Current.GetKeyDown(burstKey) && _energy >= burstCost)
        {
            consumingEnergyThisFrame = true;
            _isActivelyScanning = true;
            ConsumeEnergy(burstCost);
            _burstCooldownTimer = Upgrades.BurstCooldown;

            PlaySound(_burstClip, 0.85f, 1f);

            int seed = _seedGen.Next(1, 1000000);
            // The same seed is used locally and in the reliable event, so every client casts the
            // same burst directions from the same origin.
            ExecuteBurstScan(camTransform.position, Upgrades.BurstRayCount, Upgrades.MaxDistance, seed);
            SendNetworkScan(camTransform.position, Quaternion.identity, 0f, Upgrades.BurstRayCount,
                Upgrades.MaxDistance, true, seed);
        }

        if (!consumingEnergyThisFrame)
        {
            if (_rechargeDelayTimer > 0f)
            {
                _rechargeDelayTimer -= dt;
            }
            else
            {
                // Overheat clears once energy is back to a quarter of the maximum, for example 25
                // of 100.
                _energy = Mathf.Min(Upgrades.MaxEnergy, _energy + (Upgrades.RechargeRate * dt));
                if (_overheated && _energy >= (Upgrades.MaxEnergy * 0.25f))
                    _overheated = false;
            }
        }
    }

    /// <summary>
    /// Finds the held cart for the haul display and keeps the held-object slots up to date,
    /// resampling only when a different object is grabbed.
    /// </summary>
    private void UpdateGrabbedObjectAndCart()
    {
        PhysGrabObject grabbedObj = GetCurrentlyGrabbedObject();
        _heldCart = (grabbedObj != null) ? grabbedObj.GetComponent<PhysGrabCart>()
                   ?? grabbedObj.GetComponentInParent<PhysGrabCart>()
                   ?? grabbedObj.GetComponentInChildren<PhysGrabCart>()
                   : null;

        if (!LidarConfig.GrabbedObjectPoints.Value || grabbedObj == null)
        {
            ClearGrabbedPoints();
            return;
        }

        if (grabbedObj != _currentGrabbedObj)
        {
            _currentGrabbedObj = grabbedObj;
            SampleLocalPointsOnObject(grabbedObj);
        }

        int n = _grabbedLocalPoints.Count;
        if (n == 0)
            return;

        Transform objT = grabbedObj.transform;
        Color color = GetHeldObjectColor(grabbedObj);
        float t = Time.time;

        // All 64 slots are rewritten each frame with the current time as SpawnTime, so held points
        // stay fresh while empty slots are blanked.
        for (int i = 0; i < MaxGrabbedSlots; i++)
        {
            if (i < n)
            {
                _grabbedWorldUpload[i] = new LidarPoint
                {
                    Position = objT.TransformPoint(_grabbedLocalPoints[i]),
                    SpawnTime = t,
                    Color = color
                };
            }
            else
            {
                _grabbedWorldUpload[i] = default;
            }
        }

        // Writes only the reserved range at the end of the buffer, so the world-point ring is not
        // touched.
        _pointsBuffer.SetData(_grabbedWorldUpload, 0, WorldPointLimit, MaxGrabbedSlots);
    }

    private PhysGrabObject GetCurrentlyGrabbedObject()
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber == null || _grabbedObjField == null)
            return null;

        // If the grabbed flag exists and reads false, nothing is held; if the flag is missing, the
        // object field alone decides.
        if (_grabbedBoolField != null && _grabbedBoolField.GetValue(grabber) is bool held && !held)
            return null;

        return _grabbedObjField.GetValue(grabber) as PhysGrabObject;
    }

    /// <summary>
    /// Picks the sampling center in this order: the grabber's grab-point transform, its nonzero
    /// local grab position, the nearest hit of the camera's forward ray on the object's colliders
    /// within 8 units, then the object's position.
    /// </summary>
    private Vector3 GetGrabWorldPoint(PhysGrabObject obj, Collider[] colliders)
    {
        PhysGrabber grabber = PhysGrabber.instance;
        if (grabber != null)
        {
            if (_grabPointTransformField?.GetValue(grabber) is Transform pointT && pointT != null)
                return pointT.position;

            if (_localGrabPosField?.GetValue(grabber) is Vector3 local && local.sqrMagnitude > 0.0001f)
                return obj.transform.TransformPoint(local);
        }

        if (_attachedCam != null)
        {
            Ray look = new Ray(_attachedCam.transform.position, _attachedCam.transform.forward);
            float best = float.MaxValue;
            Vector3 hitPoint = obj.transform.position;
            bool hit = false;

            foreach (Collider col in colliders)
            {
                if (!col.enabled || col.isTrigger)
                    continue;
                if (col.Raycast(look, out RaycastHit rh, 8f) && rh.distance < best)
                {
                    best = rh.distance;
                    hitPoint = rh.point;
                    hit = true;
                }
            }
            if (hit)
                return hitPoint;
        }

        return obj.transform.position;
    }

    /// <summary>
    /// Fills _grabbedLocalPoints with up to GrabbedPointCount surface points, clamped to 8 through
    /// 64, near the grab point; nothing is added when the object has no colliders.
    /// </summary>
    private void SampleLocalPointsOnObject(PhysGrabObject obj)
    {
        _grabbedLocalPoints.Clear();

        int targetCount = Mathf.Clamp(LidarConfig.GrabbedPointCount.Value, 8, MaxGrabbedSlots);
        float radius = LidarConfig.GrabbedPointRadius.Value;

        Collider[] colliders = obj.GetComponentsInChildren<Collider>();
        if (colliders.Length == 0)
            return;

        Vector3 centerWorld = GetGrabWorldPoint(obj, colliders);

        Transform objT = obj.transform;
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        bool movableDoor = IsMovableDoor(objT, obj, rb);
        // Door-like objects use the larger offset, others the interactive one.
        float surfaceOffset = movableDoor ? DoorSurfaceOffset : InteractiveSurfaceOffset;
        Vector3 facing = _attachedCam != null
            ? (_attachedCam.transform.position - centerWorld).normalized
            : Vector3.up;

        // First pass, up to five tries per point: a ray is aimed from outside the sampling sphere
        // at a random point inside it, tilted toward the camera so the points tend to land on the
        // side the player sees.
        int facingAttempts = targetCount * 5;
        for (int a = 0; a < facingAttempts && _grabbedLocalPoints.Count < targetCount; a++)
        {
            Vector3 dir = ((facing * 0.65f) + UnityEngine.Random.onUnitSphere).normalized;
            Vector3 sampled = centerWorld + (UnityEngine.Random.insideUnitSphere * radius);
            Vector3 origin = sampled + (dir * (radius * 1.6f));
            Ray ray = new Ray(origin, (sampled - origin).normalized);

            float best = float.MaxValue;
            Vector3 hitPoint = default;
            Vector3 hitNormal = facing;
            bool hit = false;

            foreach (Collider col in colliders)
            {
                if (!col.enabled || col.isTrigger)
                    continue;
                if (col.Raycast(ray, out RaycastHit rh, radius * 3.5f) && rh.distance < best)
                {
                    best = rh.distance;
                    hitPoint = rh.point;
                    hitNormal = rh.normal;
                    hit = true;
                }
            }

            // A hit counts only within 1.15 times the radius of the center; for a 0.5 radius that
            // is 0.575 units.
            if (hit && Vector3.Distance(hitPoint, centerWorld) <= radius * 1.15f)
                _grabbedLocalPoints.Add(objT.InverseTransformPoint(hitPoint + (hitNormal * surfaceOffset)));
        }

        // Second pass, used when the first falls short: the closest collider point to random
        // points in the sphere, at most three tries per missing point.
        int guard = 0;
        while (_grabbedLocalPoints.Count < targetCount && guard++ < targetCount * 3)
        {
            Vector3 p = centerWorld + (UnityEngine.Random.insideUnitSphere * radius);
            float best = float.MaxValue;
            Vector3 nearest = default;
            bool found = false;

            foreach (Collider col in colliders)
            {
                if (!col.enabled || col.isTrigger)
                    continue;
                // Non-convex mesh colliders are skipped because Unity's Collider.ClosestPoint does
                // not support them.
                if (col is MeshCollider mc && !mc.convex)
                    continue;

                Vector3 cp = col.ClosestPoint(p);
                float d = Vector3.Distance(cp, centerWorld);
                if (d <= radius * 1.15f && d < best)
                {
                    best = d;
                    nearest = cp;
                    found = true;
                }
            }

            if (found)
                _grabbedLocalPoints.Add(objT.InverseTransformPoint(nearest + (facing * surfaceOffset)));
        }
    }

    /// <summary>
    /// Without the color module held points use the mono color; with it, valuables and other
    /// objects get their own colors.
    /// </summary>
    private Color GetHeldObjectColor(PhysGrabObject obj)
    {
        if (!Upgrades.ColorModule)
            return LidarConfig.BaseMonoColor.Value;
        if (obj.GetComponentInParent<ValuableObject>() != null)
            return LidarConfig.ValuableColor.Value;
        return LidarConfig.InteractiveColor.Value;
    }

    /// <summary>
    /// Does nothing when no object is being tracked, so the blank upload happens once per release,
    /// not every frame.
    /// </summary>
    private void ClearGrabbedPoints()
    {
        if (_currentGrabbedObj == null)
            return;

        _currentGrabbedObj = null;
        _grabbedLocalPoints.Clear();
        _pointsBuffer?.SetData(_emptyGrabbedUpload, 0, WorldPointLimit, MaxGrabbedSlots);
    }

    /// <summary>
    /// Turns off enabled renderers that have no collider, are not part of a valuable, grabbable,
    /// enemy, player or extraction point, and are either named like a rug under 0.15 units tall or
    /// flat and wide with no collider on the parent.
    /// </summary>
    private void HideColliderlessCarpets()
    {
        if (!LidarConfig.HideColliderlessCarpets.Value)
            return;

        foreach (MeshRenderer mr in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            // Hidden renderers are already disabled, so repeated passes skip them and never add
            // them to the list twice.
            if (mr == null || !mr.enabled)
                continue;
            if (mr.GetComponent<Collider>() != null)
                continue;

            Transform t = mr.transform;
            if (t.GetComponentInParent<ValuableObject>() != null)
                continue;
            if (t.GetComponentInParent<PhysGrabObject>() != null)
                continue;
            if (t.GetComponentInParent<EnemyParent>() != null)
                continue;
            if (t.GetComponentInParent<PlayerAvatar>() != null)
                continue;
            if (t.GetComponentInParent<ExtractionPoint>() != null)
                continue;

            Vector3 ext = mr.bounds.size;
            string name = mr.gameObject.name.ToLowerInvariant();

            // "mat" is a substring match, so any name containing those letters counts.
            bool likelyRug =
                (name.Contains("rug") || name.Contains("carpet") || name.Contains("mat")) &&
                ext.y < 0.15f;

            bool thinVisual =
                ext.y < 0.045f &&
                ext.x > 0.35f &&
                ext.z > 0.35f &&
                (t.parent == null || t.parent.GetComponent<Collider>() == null);

            if (!likelyRug && !thinVisual)
                continue;

            mr.enabled = false;
            _hiddenCarpetRenderers.Add(mr);
        }
    }

    private void RestoreHiddenCarpets()
    {
        for (int i = 0; i < _hiddenCarpetRenderers.Count; i++)
        {
            if (_hiddenCarpetRenderers[i] != null)
                _hiddenCarpetRenderers[i].enabled = true;
        }
        _hiddenCarpetRenderers.Clear();
    }

    /// <summary>
    /// Packs the scan into 12 floats and sends it to the other players in the room; bursts go
    /// reliably, stream groups unreliably.
    /// </summary>
    private void SendNetworkScan(Vector3 origin, Quaternion rotation, float spreadAngle, int rayCount, float maxDist, bool isBurst, int explicitSeed = -1)
    {
        if (!PhotonNetwork.InRoom)
            return;

        // A seed of up to 1000000 fits exactly in a float, so the receiver's RoundToInt gets back
        // the same value.
        int seed = explicitSeed > 0 ? explicitSeed : _seedGen.Next(1, 1000000);
        float[] data =
        {
            origin.x, origin.y, origin.z,
            rotation.x, rotation.y, rotation.z, rotation.w,
            spreadAngle,
            rayCount,
            maxDist,
            seed,
            isBurst ? 1f : 0f
        };

        RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        SendOptions sendOptions = isBurst ? SendOptions.SendReliable : SendOptions.SendUnreliable;
        PhotonNetwork.RaiseEvent(LidarScanEventCode, data, options, sendOptions);
    }

    /// <summary>
    /// Replays a peer's scan only while this client is blacked out, with the ray count clamped to 1
    /// through 650 and the distance to 2 through 45.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != LidarScanEventCode || !_blackoutEnabled)
            return;

        float[] data = photonEvent.CustomData as float[];
        if (data == null || data.Length < 12)
            return;

        Vector3 origin = new Vector3(data[0], data[1], data[2]);
        Quaternion rot = new Quaternion(data[3], data[4], data[5], data[6]);
        float spread = data[7];
        int rays = Mathf.Clamp(Mathf.RoundToInt(data[8]), 1, 650);
        float maxDist = Mathf.Clamp(data[9], 2f, 45f);
        int seed = Mathf.RoundToInt(data[10]);
        bool isBurst = data[11] > 0.5f;

        if (isBurst)
            ExecuteBurstScan(origin, rays, maxDist, seed);
        else
            ExecuteConeScan(origin, rot, spread, rays, maxDist, seed);
    }

    /// <summary>
    /// Casts rayCount rays in a cone of spreadAngle degrees around the rotation's forward, chosen
    /// from the seed, and uploads all hits as one batch.
    /// </summary>
    private void ExecuteConeScan(Vector3 origin, Quaternion rotation, float spreadAngle, int rayCount, float maxDist, int seed)
    {
        System.Random rng = new System.Random(seed);
        _frameBatch.Clear();

        // Uniform disk distribution over the cone.
        for (int i = 0; i < rayCount; i++)
        {
            float theta = (float)(rng.NextDouble() * Math.PI * 2.0);
            // Taking the square root of the random value spreads the rays evenly over the disk's
            // area instead of bunching them at the center.
            float radius = Mathf.Sqrt((float)rng.NextDouble()) * spreadAngle;

            float ox = Mathf.Cos(theta) * radius;
            float oy = Mathf.Sin(theta) * radius;
            // The offsets are Euler degrees: oy tilts the ray up or down and ox turns it left or
            // right before the cone's rotation is applied.
            Vector3 dir = rotation * Quaternion.Euler(oy, ox, 0) * Vector3.forward;
            CastAndCollect(origin, dir, maxDist);
        }

        UploadBatch();
    }

    /// <summary>
    /// Casts rayCount rays in seeded directions spread evenly over the whole sphere, and uploads
    /// all hits as one batch.
    /// </summary>
    private void ExecuteBurstScan(Vector3 origin, int rayCount, float maxDist, int seed)
    {
        System.Random rng = new System.Random(seed);
        _frameBatch.Clear();

        for (int i = 0; i < rayCount; i++)
        {
            float u = (float)rng.NextDouble();
            float v = (float)rng.NextDouble();
            float theta = u * 2.0f * Mathf.PI;
            // Using acos of a uniform value in -1 to 1 for the polar angle gives an even spread
            // over the sphere instead of bunching at the poles.
            float phi = Mathf.Acos(2.0f * v - 1.0f);

            Vector3 dir = new Vector3(
                Mathf.Sin(phi) * Mathf.Cos(theta),
                Mathf.Sin(phi) * Mathf.Sin(theta),
                Mathf.Cos(phi)
            );
            CastAndCollect(origin, dir, maxDist);
        }

        UploadBatch();
    }

    /// <summary>
    /// Casts one ray, classifies what it hit, and adds a colored point lifted off the surface to
    /// _frameBatch; misses add nothing.
    /// </summary>
    private void CastAndCollect(Vector3 origin, Vector3 direction, float maxDist)
    {
        // The ray starts 0.35 units ahead of the origin, so surfaces nearer than that are never
        // hit.
        Vector3 safeOrigin = origin + (direction * 0.35f);

        if (!Physics.Raycast(safeOrigin, direction, out RaycastHit hit, maxDist, _scanLayerMask, QueryTriggerInteraction.Ignore))
            return;

        Transform t = hit.collider.transform;
        PhysGrabObject grabObj = t.GetComponentInParent<PhysGrabObject>() ?? (hit.rigidbody != null ? hit.rigidbody.GetComponent<PhysGrabObject>() : null);
        bool isHinge = _hingeLayer >= 0 && hit.collider.gameObject.layer == _hingeLayer;
        // An object counts as jointed if the hit is on the hinge layer or a Joint is found on its
        // rigidbody, its parents or the grab object's children.
        bool hasJoint = isHinge
            || (hit.rigidbody != null && hit.rigidbody.GetComponent<Joint>() != null)
            || t.GetComponentInParent<Joint>() != null
            || (grabObj != null && grabObj.GetComponentInChildren<Joint>() != null);

        bool isInteractive = grabObj != null || hasJoint;
        bool movableDoor = isHinge || (isInteractive && IsMovableDoor(t, grabObj, hit.rigidbody));
        float surfaceOffset = movableDoor
            ? DoorSurfaceOffset
            : isInteractive ? InteractiveSurfaceOffset : WallSurfaceOffset;
        Color pointColor = GetPointColor(hit, t, isInteractive, maxDist);

        _frameBatch.Add(new LidarPoint
        {
            Position = hit.point + (hit.normal * surfaceOffset),
            SpawnTime = Time.time,
            Color = pointColor
        });
    }

    /// <summary>
    /// True if a Joint is on the rigidbody, a parent or the grab object's children; otherwise, for
    /// grabbable objects only, if the object's or transform's name has a door-like word.
    /// </summary>
    private static bool IsMovableDoor(Transform t, PhysGrabObject grabObj, Rigidbody rb)
    {
        if (rb != null && rb.GetComponent<Joint>() != null
            || t.GetComponentInParent<Joint>() != null
            || (grabObj != null && grabObj.GetComponentInChildren<Joint>() != null))
        {
            return true;
        }

        if (grabObj == null)
            return false;

        return HasDoorKeyword(grabObj.gameObject.name) || HasDoorKeyword(t.name);
    }

    private static bool HasDoorKeyword(string name)
    {
        return name.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("hatch", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("gate", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("hinge", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Chooses a point's color: mono dimmed with distance without the color module, otherwise
    /// enemy, teammate, valuable, interactive, then a near-to-far wall gradient, checked in that
    /// order.
    /// </summary>
    private Color GetPointColor(RaycastHit hit, Transform t, bool isInteractive, float maxDist)
    {
        float distFactor = Mathf.Clamp01(hit.distance / maxDist);

        if (!Upgrades.ColorModule)
        {
            Color m = LidarConfig.BaseMonoColor.Value;
            // Brightness falls from 1.0 at the origin to 0.42 at maxDist; a hit at half the range
            // gets 0.71.
            float brightness = Mathf.Lerp(1.0f, 0.42f, distFactor);
            return new Color(m.r * brightness, m.g * brightness, m.b * brightness, m.a);
        }

        if (t.GetComponentInParent<EnemyParent>() != null || t.GetComponentInParent<Enemy>() != null)
            return LidarConfig.EnemyColor.Value;
        if (t.GetComponentInParent<PlayerAvatar>() != null)
            return LidarConfig.TeammateColor.Value;
        if (t.GetComponentInParent<ValuableObject>() != null)
            return LidarConfig.ValuableColor.Value;
        if (isInteractive)
            return LidarConfig.InteractiveColor.Value;

        return Color.Lerp(LidarConfig.WallNearColor.Value, LidarConfig.WallFarColor.Value, distFactor);
    }

    /// <summary>
    /// Every spend restarts the recharge delay; draining to about zero starts an overheat with a
    /// delay 1.8 times as long and plays the warning sound once.
    /// </summary>
    private void ConsumeEnergy(float amount)
    {
        _energy = Mathf.Max(0f, _energy - amount);
        _rechargeDelayTimer = Upgrades.RechargeDelay;

        if (_energy <= 0.01f && !_overheated)
        {
            _overheated = true;
            _rechargeDelayTimer = Upgrades.RechargeDelay * 1.8f;
            PlaySound(_overheatClip, 0.65f, 1f);
        }
    }

    /// <summary>
    /// Follows Camera.main: when it changes, the old camera is restored and loses both command
    /// buffers, and the new one has its settings recorded and gets the buffers.
    /// </summary>
    private void EnsureCameraAttached()
    {
        Camera mainCam = Camera.main;
        if (mainCam == _attachedCam)
            return;

        // Saved first because ToggleBlackout(false) clears _blackoutEnabled.
        bool stateToReapply = _blackoutEnabled;
        if (_attachedCam != null)
        {
            ToggleBlackout(false);
            _attachedCam.RemoveCommandBuffer(RenderEvent, _cmd);
            _attachedCam.RemoveCommandBuffer(OverlayEvent, _overlayCmd);
        }

        _attachedCam = mainCam;
        if (_attachedCam != null)
        {
            // Recorded before the blackout is applied again, so the saved values are the camera's
            // own.
            _origClearFlags = _attachedCam.clearFlags;
            _origBgColor = _attachedCam.backgroundColor;
            _origRenderingPath = _attachedCam.renderingPath;
            _attachedCam.AddCommandBuffer(RenderEvent, _cmd);
            _attachedCam.AddCommandBuffer(OverlayEvent, _overlayCmd);

            if (stateToReapply)
                ToggleBlackout(true);
        }
    }

    /// <summary>
    /// Turns the blackout on or off for the attached camera; with no camera it does nothing and the
    /// flag is left as is.
    /// </summary>
    private void ToggleBlackout(bool enable)
    {
        if (_attachedCam == null)
            return;

        if (enable)
        {
            // Fog is recorded only on the switch from off to on, so calling enable again cannot
            // overwrite it with the blacked-out value.
            if (!_blackoutEnabled)
                _origFogEnabled = RenderSettings.fog;
            _blackoutEnabled = true;
            ReapplyBlackoutClean();
            HideColliderlessCarpets();
            RefreshExtractionButtonCache();
        }
        else
        {
            if (_blackoutEnabled)
                RenderSettings.fog = _origFogEnabled;
            _blackoutEnabled = false;
            _attachedCam.ResetReplacementShader();
            _attachedCam.renderingPath = _origRenderingPath;
            _attachedCam.clearFlags = _origClearFlags;
            _attachedCam.backgroundColor = _origBgColor;
            _overlayCmd.Clear();
            RestoreHiddenCarpets();
        }
    }

    /// <summary>
    /// Copies _frameBatch into the world ring at _writeIndex, wrapping to slot 0 when it reaches
    /// WorldPointLimit so the oldest points are overwritten first.
    /// </summary>
    private void UploadBatch()
    {
        int count = _frameBatch.Count;
        if (count == 0)
            return;

        // For example, with _writeIndex at 149930 and 10 points, 6 go to 149930 through 149935, 4
        // go to 0 through 3, and _writeIndex becomes 4.
        int firstPart = Mathf.Min(count, WorldPointLimit - _writeIndex);
        _pointsBuffer.SetData(_frameBatch, 0, _writeIndex, firstPart);

        int remainder = count - firstPart;
        if (remainder > 0)
        {
            _pointsBuffer.SetData(_frameBatch, firstPart, 0, remainder);
            _writeIndex = remainder;
            return;
        }

        // A batch that ends exactly at the limit brings the index back to 0; for example 149930
        // plus 6 gives 0.
        _writeIndex = (_writeIndex + firstPart) % WorldPointLimit;
    }

    /// <summary>
    /// Blanks the whole buffer, held-object slots included, and clears the tracked object so the
    /// next Update samples it again.
    /// </summary>
    private void ClearPoints()
    {
        if (_pointsBuffer == null)
            return;
        _pointsBuffer.SetData(new LidarPoint[MaxPoints]);
        _writeIndex = 0;
        _currentGrabbedObj = null;
        _grabbedLocalPoints.Clear();
    }

    /// <summary>
    /// Draws button markers and the cart haul first, since they do not depend on the bar's fade,
    /// then the energy bar centered HudOffsetY pixels above the bottom of the screen.
    /// </summary>
    private void OnGUI()
    {
        if (_attachedCam == null || !_blackoutEnabled)
            return;

        DrawExtractionButtonMarkers();

        float w = 190f;
        float h = 10f;
        float border = 2f;
        float x = (Screen.width - w) * 0.5f;
        float y = Screen.height - LidarConfig.HudOffsetY.Value;

        if (LidarConfig.ShowCartHaulDisplay.Value && _heldCart != null)
        {
            string haulText = GetCartHaulText(_heldCart);
            if (!string.IsNullOrEmpty(haulText))
                DrawCartPriceAboveBar(x, y, w, haulText);
        }

        if (_hudAlpha <= 0.01f)
            return;

        float ratio = Mathf.Clamp01(_energy / Upgrades.MaxEnergy);

        GUI.color = new Color(0.04f, 0.04f, 0.04f, 0.65f * _hudAlpha);
        GUI.DrawTexture(new Rect(x, y, w, h), _uiPixel);

        Color barColor = LidarConfig.StaminaBarColor.Value;
        // While overheated the fill shifts toward red and flashes between 0.45 and 1.0 alpha.
        float flash = _overheated ? 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 10f)) : 1f;
        GUI.color = new Color(barColor.r, barColor.g * (_overheated ? 0.45f : 1f), barColor.b * (_overheated ? 0.30f : 1f), barColor.a * _hudAlpha * flash);
        // The fill sits one pixel inside the background and its width follows the energy ratio;
        // for example half energy fills 94 of 188 pixels.
        GUI.DrawTexture(new Rect(x + 1, y + 1, Mathf.Max(0, (w - 2) * ratio), h - 2), _uiPixel);

        // The 2-pixel frame is drawn as four strips around the bar.
        GUI.color = new Color(barColor.r, barColor.g, barColor.b, 0.85f * _hudAlpha);
        GUI.DrawTexture(new Rect(x - border, y - border, w + border * 2, border), _uiPixel);
        GUI.DrawTexture(new Rect(x - border, y + h, w + border * 2, border), _uiPixel);
        GUI.DrawTexture(new Rect(x - border, y, border, h), _uiPixel);
        GUI.DrawTexture(new Rect(x + w, y, border, h), _uiPixel);
    }

    private GUIStyle _cartPriceStyle;

    /// <summary>
    /// Draws the haul text centered above the bar, in green over a black copy offset by one pixel
    /// as a shadow.
    /// </summary>
    private void DrawCartPriceAboveBar(float barX, float barY, float barWidth, string haulText)
    {
        // Created on first use because GUI.skin can only be read from inside OnGUI.
        if (_cartPriceStyle == null)
        {
            _cartPriceStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
        }

        Rect textRect = new Rect(barX - 20f, barY - 30f, barWidth + 40f, 24f);
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.Label(new Rect(textRect.x + 1f, textRect.y + 1f, textRect.width, textRect.height), haulText, _cartPriceStyle);
        GUI.color = new Color(0.22f, 0.96f, 0.38f, 0.98f);
        GUI.Label(textRect, haulText, _cartPriceStyle);
    }

    /// <summary>
    /// Draws a pulsing square on screen over each idle extraction button within 11 units that is in
    /// line of sight and in front of the camera.
    /// </summary>
    private void DrawExtractionButtonMarkers()
    {
        if (_attachedCam == null || !LidarConfig.HighlightExtractionButton.Value)
            return;

        Vector3 camPos = _attachedCam.transform.position;

        for (int c = 0; c < _extractionCaches.Count; c++)
        {
            ExtractionVisualCache cache = _extractionCaches[c];
            if (cache.Point == null || !cache.Point.gameObject.activeInHierarchy)
                continue;
            string state = GetExtractionStateName(cache.Point);
            if (state.IndexOf("Idle", StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            Vector3 anchor = cache.ButtonAnchor != null
                ? cache.ButtonAnchor.position
                : cache.Point.transform.position + (Vector3.up * 1.35f);
            float dist = Vector3.Distance(camPos, anchor);
            if (dist > 11f)
                continue;
            if (!HasLineOfSight(camPos, anchor, cache.Point.transform))
                continue;

            Vector3 screen = _attachedCam.WorldToScreenPoint(anchor);
            // Points behind or almost at the camera project to z at or below 0.1 and are skipped.
            if (screen.z <= 0.1f)
                continue;

            float sx = screen.x;
            float sy = Screen.height - screen.y;
            float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 4f));
            // The square shrinks with distance; at 2 units it is 23.8 pixels and at 11 units 13.9,
            // never more than 24.
            float size = Mathf.Clamp(26f - (dist * 1.1f), 12f, 24f);
            DrawSquareFrame(sx - size * 0.5f, sy - size * 0.5f, size, size, 2f,
                new Color(1f, 0.56f, 0.10f, pulse));
        }
    }

    private void DrawSquareFrame(float x, float y, float w, float h, float t, Color col)
    {
        GUI.color = col;
        GUI.DrawTexture(new Rect(x, y, w, t), _uiPixel);
        GUI.DrawTexture(new Rect(x, y + h - t, w, t), _uiPixel);
        GUI.DrawTexture(new Rect(x, y, t, h), _uiPixel);
        GUI.DrawTexture(new Rect(x + w - t, y, t, h), _uiPixel);
    }

    /// <summary>
    /// Each call sets the shared source's pitch first, then plays the clip once at the configured
    /// volume times volumeScale.
    /// </summary>
    private void PlaySound(AudioClip clip, float volumeScale, float pitch)
    {
        if (!LidarConfig.EnableAudio.Value || _audioSource == null || clip == null)
            return;
        _audioSource.pitch = pitch;
        _audioSource.PlayOneShot(clip, LidarConfig.AudioVolume.Value * volumeScale);
    }

    /// <summary>
    /// A 0.028-second clip, 1234 samples at 44100 Hz: a sine sweeping down from 2600 to 1400 Hz
    /// under a fast exponential decay.
    /// </summary>
    private static AudioClip CreateTickClip()
    {
        int count = (int)(44100 * 0.028f);
        float[] data = new float[count];
        for (int i = 0; i < count; i++)
        {
            float t = i / 44100f;
            float env = Mathf.Exp(-t * 140f);
            float freq = Mathf.Lerp(2600f, 1400f, (float)i / count);
            data[i] = Mathf.Sin(2f * Mathf.PI * freq * t) * env * 0.55f;
        }
        AudioClip clip = AudioClip.Create("LIDAR_Tick", count, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A 0.42-second clip whose envelope rises to full in about 11 ms and then decays, mixing a
    /// falling sweep with a second sine.
    /// </summary>
    private static AudioClip CreateBurstClip()
    {
        int count = (int)(44100 * 0.42f);
        float[] data = new float[count];
        for (int i = 0; i < count; i++)
        {
            float t = i / 44100f;
            float env = Mathf.Min(1f, t * 90f) * Mathf.Exp(-t * 7.5f);
            float sweep = Mathf.Sin(2f * Mathf.PI * (880f - (t * 420f)) * t);
            float noise = Mathf.Sin(1193.8053f * t) * 0.55f;
            data[i] = (sweep * 0.6f + noise * 0.4f) * env * 0.7f;
        }
        AudioClip clip = AudioClip.Create("LIDAR_Burst", count, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// A 0.24-second square wave made from the sign of a sine, falling from 320 to 120 Hz as it
    /// fades.
    /// </summary>
    private static AudioClip CreateOverheatClip()
    {
        int count = (int)(44100 * 0.24f);
        float[] data = new float[count];
        for (int i = 0; i < count; i++)
        {
            float t = i / 44100f;
            float env = Mathf.Exp(-t * 10f);
            float freq = Mathf.Lerp(320f, 120f, (float)i / count);
            data[i] = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * freq * t)) * env * 0.22f;
        }
        AudioClip clip = AudioClip.Create("LIDAR_Overheat", count, 1, 44100, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Undoes everything in order: drops the instance and Photon registration, restores the camera,
    /// fog and carpets, detaches and releases both command buffers and the point buffer, then
    /// destroys the created material, texture and audio assets.
    /// </summary>
    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;

        PhotonNetwork.RemoveCallbackTarget(this);
        ToggleBlackout(false);
        RestoreHiddenCarpets();

        if (_attachedCam != null)
        {
            if (_cmd != null) _attachedCam.RemoveCommandBuffer(RenderEvent, _cmd);
            if (_overlayCmd != null) _attachedCam.RemoveCommandBuffer(OverlayEvent, _overlayCmd);
        }

        _cmd?.Release();
        _overlayCmd?.Release();
        _pointsBuffer?.Release();

        if (_pointsMaterial != null)
            Destroy(_pointsMaterial);
        if (_buttonHighlightMat != null)
            Destroy(_buttonHighlightMat);
        if (_uiPixel != null)
            Destroy(_uiPixel);
        if (_tickClip != null)
            Destroy(_tickClip);
        if (_burstClip != null)
            Destroy(_burstClip);
        if (_overheatClip != null)
            Destroy(_overheatClip);
    }
}

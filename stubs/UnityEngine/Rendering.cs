// Stand-in for the Unity engine's rendering: nothing is drawn; cameras, materials, renderers,
// command buffers and GPU buffers keep what they are given, so the host's part can read it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public enum MeshTopology { Triangles = 0 }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public float fieldOfView = 60f;
        public Shader replacementShader;
        public string replacementTag;
        public readonly List<(CameraEvent evt, CommandBuffer buffer)> commandBuffers = new List<(CameraEvent, CommandBuffer)>();

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Engine.Objects.Where(g => g.activeInHierarchy && g.tag == "MainCamera")
            .SelectMany(g => g.components.OfType<Camera>()).FirstOrDefault(c => c.enabled);

        public void SetReplacementShader(Shader shader, string replacementTag)
        {
            replacementShader = shader;
            this.replacementTag = replacementTag;
        }

        public void ResetReplacementShader() => SetReplacementShader(null, null);

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => commandBuffers.Remove((evt, buffer));

        /// <summary>Perspective projection onto the screen in pixels; z is the depth in metres.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            return new Vector3((v.x / (v.z * tan * aspect) + 1f) * 0.5f * Screen.width, (v.y / (v.z * tan) + 1f) * 0.5f * Screen.height, v.z);
        }
    }

    public static class RenderSettings
    {
        public static bool fog;
    }

    public class Shader : Object
    {
        /// <summary>The engine's built-in shaders are always there.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<string, object> properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Color color
        {
            get => properties.TryGetValue("_Color", out object c) ? (Color)c : Color.white;
            set => properties["_Color"] = value;
        }

        /// <summary>The stand-in's shaders declare every property they are asked for.</summary>
        public bool HasProperty(string name) => shader != null;

        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = value;
        public void SetBuffer(string name, ComputeBuffer value) => properties[name] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        /// <summary>The size of the mesh, which stands in for the mesh itself.</summary>
        public Vector3 meshSize = Vector3.one;
        private Material _material;

        /// <summary>Like Unity, the first read makes this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get => _material ??= sharedMaterial == null ? null : new Material(sharedMaterial);
            set => _material = sharedMaterial = value;
        }

        public Bounds bounds => new Bounds(transform.position, meshSize);
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly int _width;
        public readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * _width + x] = color;
        public void Apply() { }
    }

    /// <summary>A GPU buffer kept as a CPU array: SetData writes into it, GetData reads it.</summary>
    public class ComputeBuffer
    {
        private Array _data;

        public int count { get; }
        public bool released { get; private set; }

        /// <summary>
        /// The stride is ignored. Unity checks it when the buffer is created, but here only count
        /// is kept, and the element type comes from the first array given to SetData.
        /// </summary>
        public ComputeBuffer(int count, int stride) => this.count = count;

        public void SetData(Array data) => SetData(data, 0, 0, data.Length);

        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            _data ??= Array.CreateInstance(data.GetType().GetElementType(), this.count);
            Array.Copy(data, managedBufferStartIndex, _data, computeBufferStartIndex, count);
        }

        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct =>
            SetData(data.ToArray(), managedBufferStartIndex, computeBufferStartIndex, count);

        public void GetData(Array data) => Array.Copy(_data, data, data.Length);

        public void Release()
        {
            _data = null;
            released = true;
        }
    }

    public class AssetBundle : Object
    {
        /// <summary>
        /// Any file that exists counts as a bundle, and its contents are never read. Unity returns
        /// null for a file that is not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        /// <summary>The Unity editor builds the real bundle; here any shader asked for is handed back by name.</summary>
        public T LoadAsset<T>(string name) where T : Object => new Shader { name = name } as T;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffectsOpaque = 20, AfterForwardAlpha = 5 }

    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum CullMode { Off = 0 }

    public enum CompareFunction { LessEqual = 4 }

    /// <summary>Records its commands, each with its material and renderer.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<(string text, Material material, Renderer renderer)> commands = new List<(string, Material, Renderer)>();
        public bool released;

        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount) =>
            commands.Add(($"DrawProcedural {topology} {vertexCount}x{instanceCount}", material, null));

        public void DrawRenderer(Renderer renderer, Material material) => commands.Add(($"DrawRenderer {renderer.name}", material, renderer));

        public void Clear() => commands.Clear();

        public void Release()
        {
            commands.Clear();
            released = true;
        }
    }
}

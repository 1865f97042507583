// Stand-in for the Unity engine's immediate-mode GUI, screen, audio, events and key codes: what is
// drawn or played is recorded, so the host's part can read it back.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the real screen or window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleCenter = 4 }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>One texture or label drawn; text is null for a texture.</summary>
        public struct Draw
        {
            public Rect rect;
            public Color color;
            public string text;
        }

        /// <summary>What OnGUI drew in the last frame.</summary>
        public static readonly List<Draw> draws = new List<Draw>();
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) => draws.Add(new Draw { rect = position, color = color });
        public static void Label(Rect position, string text, GUIStyle style) => draws.Add(new Draw { rect = position, color = color, text = text });
    }

    public class AudioClip : Object
    {
        public float[] samples;

        /// <summary>
        /// frequency and stream are ignored here; only the name and the sample storage are set.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, samples, offsetSamples, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public float spatialBlend;
        public bool playOnAwake = true;
        public float pitch = 1f;
        public readonly List<(AudioClip clip, float volume, float pitch)> plays = new List<(AudioClip, float, float)>();

        /// <summary>
        /// Only recorded here, with the source's current pitch; unlike Unity, nothing is played.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => plays.Add((clip, volumeScale, pitch));
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Mouse0 = 323, Mouse1, Mouse2
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
                call();
        }
    }
}

// Stands in for the Unity engine's assets and built-in components (sprites, audio, camera, canvas).
// A plain stand-in: nothing is drawn and no sound is played.
using System.Collections.Generic;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public class Sprite : Object
    {
        internal Sprite()
        {
        }
    }

    public class Font : Object
    {
        internal Font()
        {
        }
    }

    public class Material : Object
    {
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Material source)
        {
            if (source == null) return;
            name = source.name;
            _keywords.UnionWith(source._keywords);
        }

        public void EnableKeyword(string keyword)
        {
            _keywords.Add(keyword);
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
    }

    public class AudioClip : Object
    {
        internal AudioClip(float length)
        {
            this.length = length;
        }

        /// <summary>Seconds (read from wav files; 0 for others).</summary>
        public float length { get; }
    }

    /// <summary>Keeps what would play; isPlaying ends after the clip's length unless it loops.</summary>
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _startedAt;
        private float _oneShotUntil = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public float pitch { get; set; } = 1f;

        public bool isPlaying => (_playing && clip != null && (loop || Time.time - _startedAt < clip.length)) || Time.time <= _oneShotUntil;

        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
        }

        public void Stop()
        {
            _playing = false;
            _oneShotUntil = -1f;
        }

        /// <summary>The source reports playing until the clip's length has passed.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            _oneShotUntil = System.Math.Max(_oneShotUntil, Time.time + clip.length);
        }
    }

    public class SpriteRenderer : Component
    {
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>The first live camera tagged MainCamera, else the first live camera.</summary>
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var camera in EngineHost.Find<Camera>(false))
                {
                    if (camera.gameObject.tag == "MainCamera") return camera;
                    any = any ?? camera;
                }
                return any;
            }
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public class Canvas : Behaviour, IRectUI
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

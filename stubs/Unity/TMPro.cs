// Stands in for TextMeshPro (TMPro): text components, input field and dropdown.
// A plain stand-in: text and settings are kept, nothing is drawn, so the mesh data (textInfo) stays empty.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }

    public class TMP_FontAsset : Object
    {
        internal TMP_FontAsset()
        {
        }
    }

    public static class TMP_Settings
    {
        /// <summary>No TMP settings asset exists here, so there is no default font.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public FontStyles fontStyle { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        /// <summary>
        /// Always a zero box here; TextMeshPro gives the extent of the laid-out text.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>
        /// Empty here, so textInfo stays empty; in TextMeshPro this rebuilds the mesh and fills
        /// textInfo.
        /// </summary>
        public void ForceMeshUpdate()
        {
        }

        public void UpdateGeometry(Mesh mesh, int index)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : MonoBehaviour, IRectUI
    {
        public enum ContentType
        {
            Standard,
            Password
        }

        public string text { get; set; } = "";
        public ContentType contentType { get; set; }
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
    }

    public class TMP_Dropdown : MonoBehaviour, IRectUI
    {
        public class OptionData
        {
            public string text { get; set; }
        }

        private int _value;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        /// <summary>Kept within the options; a change raises onValueChanged.</summary>
        public int value
        {
            get { return _value; }
            set
            {
                if (value == _value || options.Count == 0) return;
                _value = System.Math.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(_value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
        }

        public void AddOptions(List<string> options)
        {
            foreach (var option in options) this.options.Add(new OptionData { text = option });
        }
    }
}

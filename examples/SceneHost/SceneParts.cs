/*
 * Shared helpers the scene builders use in place of editor-built scenes: Make and its wrappers
 * create named UI objects under a parent, Prefab marks asset objects, and Set, Get and Wire fill
 * fields by reflection, private [SerializeField] ones included. Builders name objects after the
 * fields that should hold them, then call Wire, which searches the given roots by name and stores
 * a GameObject, Transform or component according to the field's type. Set and Get throw
 * ArgumentException when no field of that name exists on the type or its bases, while Wire quietly
 * skips fields it cannot match.
 */
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SceneHost
{
    /// <summary>
    /// シーンのオブジェクトを作る共通の部品（エディターで組まれるシーンの代わり）
    /// </summary>
    public static class SceneParts
    {
        /// <summary>
        /// Only instance fields are searched; the loops add DeclaredOnly so each class level is
        /// searched once.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// RectTransform付きのオブジェクトを作り、親の下に置く
        /// </summary>
        public static GameObject Make(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name);
            // In Unity, adding a RectTransform replaces the object's Transform, which makes it a
            // UI object.
            go.AddComponent<RectTransform>();
            if (parent != null)
            {
                // worldPositionStays false keeps the local layout values as set.
                go.transform.SetParent(parent, false);
            }
            // Active state is set after parenting; an inactive object can still get children,
            // which stay hidden with it.
            go.SetActive(active);
            return go;
        }

        public static T Make<T>(string name, Transform parent) where T : Component
        {
            return Make(name, parent).AddComponent<T>();
        }

        public static TextMeshProUGUI Text(string name, Transform parent, string text = "")
        {
            var label = Make<TextMeshProUGUI>(name, parent);
            label.text = text;
            return label;
        }

        /// <summary>
        /// 日本語と英語を持つラベル（TMPLocalizer付き）
        /// </summary>
        public static TextMeshProUGUI Localized(string name, Transform parent, string japanese, string english)
        {
            var label = Text(name, parent);
            var localizer = label.gameObject.AddComponent<TMPLocalizer>();
            // Both fields are set by reflection, so a missing field name throws from FindField.
            Set(localizer, "japaneseText", japanese);
            Set(localizer, "englishText", english);
            return label;
        }

        /// <summary>
        /// ボタンとその子のラベル（英語があればTMPLocalizer付き）
        /// </summary>
        public static Button Button(string name, Transform parent, string label, string english = null)
        {
            var go = Make(name, parent);
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            // Without English text the label is plain, with no localizer, e.g. "OK" or "×".
            if (english != null)
            {
                Localized("Label", go.transform, label, english);
            }
            else
            {
                Text("Label", go.transform, label);
            }
            return button;
        }

        public static TMP_InputField Input(string name, Transform parent)
        {
            return Make<TMP_InputField>(name, parent);
        }

        public static TMP_Dropdown Dropdown(string name, Transform parent)
        {
            return Make<TMP_Dropdown>(name, parent);
        }

        /// <summary>
        /// プレハブ（シーンに入らない資産）として印を付ける
        /// </summary>
        public static GameObject Prefab(GameObject go)
        {
            // The engine host records the mark; the object itself is returned unchanged for
            // chaining.
            EngineHost.MarkAsPrefab(go);
            return go;
        }

        /// <summary>
        /// フィールドに値を入れる（非公開の[SerializeField]も）
        /// </summary>
        public static void Set(object target, string field, object value)
        {
            FindField(target.GetType(), field).SetValue(target, value);
        }

        public static object Get(object target, string field)
        {
            return FindField(target.GetType(), field).GetValue(target);
        }

        /// <summary>
        /// 直列化フィールドのうち、同じ名前のオブジェクトが roots の下にあるものを、その型で結び付ける
        /// （GameObject、Transform、またはそのオブジェクトのコンポーネント）
        /// </summary>
        public static void Wire(Component target, params GameObject[] roots)
        {
            // The walk goes from the concrete type up to, but not including, MonoBehaviour, so
            // target must derive from MonoBehaviour for it to stop.
            for (var type = target.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    // A field takes part only if it is public or marked [SerializeField].
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                    {
                        continue;
                    }
                    // Roots are searched in the given order and the first root holding the name
                    // wins.
                    var go = roots.Select(root => FindIn(root.transform, field.Name)).FirstOrDefault(found => found != null);
                    if (go == null)
                    {
                        continue;
                    }
                    // GameObject fields get the object, Transform-typed fields its transform,
                    // other Component fields that component, and any other type gets nothing.
                    object value = field.FieldType == typeof(GameObject) ? go
                        : typeof(Transform).IsAssignableFrom(field.FieldType) ? go.transform
                        : typeof(Component).IsAssignableFrom(field.FieldType) ? GetComponent(go, field.FieldType)
                        : null;
                    // A null result leaves the field unchanged, e.g. when the named object lacks
                    // the component.
                    if (value != null)
                    {
                        field.SetValue(target, value);
                    }
                }
            }
        }

        /// <summary>
        /// 名前で子孫（非アクティブも含む）を探す
        /// </summary>
        public static GameObject FindIn(Transform root, string name)
        {
            // The root itself is checked first, so a field can be wired to the root, e.g. a prefab
            // named after its field.
            if (root.gameObject.name == name)
            {
                return root.gameObject;
            }
            // The search is depth-first and includes inactive objects, so with duplicate names the
            // earliest in that order wins.
            foreach (Transform child in root)
            {
                var found = FindIn(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static object GetComponent(GameObject go, Type type)
        {
            // The parameterless generic GetComponent is closed over the field's type, which does
            // the same as go.GetComponent<FieldType>().
            var method = typeof(GameObject).GetMethods()
                .First(m => m.Name == "GetComponent" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            return method.MakeGenericMethod(type).Invoke(go, null);
        }

        private static FieldInfo FindField(Type type, string field)
        {
            // Each base type is searched in turn because a derived type's GetField does not return
            // a base class's private fields.
            for (; type != null; type = type.BaseType)
            {
                var info = type.GetField(field, Fields | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    return info;
                }
            }
            throw new ArgumentException($"{field} not found");
        }
    }
}

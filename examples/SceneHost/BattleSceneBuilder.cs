/*
 * Builds the battle scene's object tree in code: a root holding BattleScene, a camera, two
 * character holders, VFXManager and a canvas with both players' UI, the AI log window, a popup and
 * buttons. It also builds root-less prefab objects for characters, effects, the character UI, the
 * action card and the AI markers. Each object is named after the serialized field that should hold
 * it, so the Wire calls at the end can link fields to objects by name. Program.RegisterScenes
 * registers Build as the loader for "BattleScene".
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.VFX;
using static SceneHost.SceneParts;
using HeroCharacter = Assets.HeroEditor.Common.Scripts.CharacterScripts.Character;

namespace SceneHost
{
    /// <summary>
    /// バトルシーンのオブジェクトを作る。オブジェクト名はそれを持つフィールドの名前
    /// </summary>
    public static class BattleSceneBuilder
    {
        /// <summary>
        /// Each name becomes a root-less prefab with a HeroCharacter and a "Body" child, and Wire
        /// gives it to the field of the same name.
        /// </summary>
        private static readonly string[] CharacterPrefabs = { "_fighterPrefab", "_thiefPrefab", "_priestPrefab", "_desertGuardPrefab", "_armourPrefab", "_magePrefab" };
        /// <summary>
        /// These prefabs carry only a SpriteRenderer and are wired into both BattleScene and
        /// VFXManager.
        /// </summary>
        private static readonly string[] EffectPrefabs = { "_muzzleFlashPrefab", "_yellowGreenSlashPrefab", "_purpleVortexPrefab", "_healPrefab", "_buffPrefab", "_otherPrefab" };
        /// <summary>
        /// These labels are built under the hidden _statusPanel in CharaUIPrefab, so Wire on
        /// CharaUI finds them there by name.
        /// </summary>
        private static readonly string[] StatusTexts = { "_nameText", "_levelText", "_hpStatusText", "_mpStatusText", "_attackText", "_defenseText" };

        public static void Build()
        {
            // BattleScene.Awake checks its fields, so everything is wired while the root is inactive.
            var root = new GameObject("BattleScene");
            // Components added under an inactive root do not run Awake until the root is activated
            // at the end of Build.
            root.SetActive(false);
            var scene = root.AddComponent<BattleScene>();
            var camera = World("Main Camera", root.transform);
            // The MainCamera tag is how Unity's Camera.main finds this camera.
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            // At z -10 the camera sits in front of objects at z 0, looking along +z.
            camera.transform.localPosition = new Vector3(0f, 0f, -10f);
            // These two are empty holders, so Wire can give BattleScene the object or its
            // Transform, depending on the field's type.
            World("_charasOfA", root.transform);
            World("_charasOfB", root.transform);
            var vfx = World("VFXManager", root.transform).AddComponent<VFXManager>();

            // BattleScene places the VS text by the canvas's rect.
            var canvas = Make("Canvas", root.transform);
            canvas.AddComponent<Canvas>();
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var ui = canvas.transform;

            // The overlay starts hidden, with a fully transparent black image.
            Make("_backgroundOverlay", ui, false).AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            foreach (var side in new[] { "A", "B" })
            {
                // x mirrors the layout, e.g. A's name sits at (-700, 480) and B's at (700, 480).
                float x = side == "A" ? -1f : 1f;
                var name = Text($"_player{side}Name", ui);
                name.rectTransform.anchoredPosition = new Vector2(x * 700f, 480f);
                // PlayerName is wired against the name label's own object, so only its _isMyTurn
                // child is found.
                Wire(name.gameObject.AddComponent<PlayerName>(), Make<Image>("_isMyTurn", name.transform).gameObject);
                Text($"_player{side}Provider", ui).rectTransform.anchoredPosition = new Vector2(x * 700f, 430f);
                Text($"_player{side}Status", ui).rectTransform.anchoredPosition = new Vector2(x * 700f, 380f);
                // The speech bubble starts hidden, with its text as a child.
                var bubble = Make($"_player{side}Fukidasi", ui, false);
                bubble.AddComponent<Image>();
                Text($"_player{side}FukidasiTMP", bubble.transform);
                Make($"_aiOf{side}", ui).transform.localPosition = new Vector3(x * 700f, 300f, 0f);
                // The card area is 800 by 700, centred 480 units left or right of the middle.
                var cards = (RectTransform)Make($"_actionCardsOf{side}", ui).transform;
                cards.sizeDelta = new Vector2(800f, 700f);
                cards.anchoredPosition = new Vector2(x * 480f, -100f);
            }

            var message = Make("_battleMessage", ui);
            message.AddComponent<Image>();
            Text("_battleMessageTMP", message.transform);

            // The AI window: the prompt and response windows and the log controller that pages them.
            Text("_promptDisplayText", Make("_promptWindow", ui, false).transform);
            Text("_responseDisplayText", Make("_responseWindow", ui, false).transform);
            var log = Make("_battleLogController", ui, false);
            // This controller is wired later against the whole canvas, not just the log object, so
            // its fields can reach any named UI object.
            var controller = log.AddComponent<BattleLogController>();
            Text("_currentLogText", log.transform);
            Text("_aiNameDisplayText", Make("_aiNameDisplayObject", log.transform).transform);
            // Passing an English label makes Button add a TMPLocalizer to the "Label" child.
            Button("_prevButton", log.transform, "前へ", "Previous");
            Button("_nextButton", log.transform, "次へ", "Next");

            var popup = Make("_popUp", ui, false);
            popup.AddComponent<Image>();
            Text("_popUpTMP", popup.transform);
            Button("_popUpOkButton", popup.transform, "OK");

            Button("_showAiCommunicationButton", ui, "AI通信", "AI Log");
            Button("_statusToggleButton", ui, "ステータス", "Status");
            Button("_backButton", ui, "戻る", "Back");
            // With no English text, this label gets no localizer.
            Button("_pauseButton", ui, "一時停止");

            // Prefabs: the six characters, the six effects of VFXManager, the character UI and the card.
            var prefabs = new List<GameObject>();
            foreach (var name in CharacterPrefabs)
            {
                // World with a null parent makes a root object, which Prefab then marks as an
                // asset instead of a scene object.
                var prefab = Prefab(World(name, null));
                prefab.AddComponent<HeroCharacter>();
                World("Body", prefab.transform).AddComponent<SpriteRenderer>();
                prefabs.Add(prefab);
            }
            foreach (var name in EffectPrefabs)
            {
                var prefab = Prefab(World(name, null));
                prefab.AddComponent<SpriteRenderer>();
                prefabs.Add(prefab);
            }
            // The character UI and card prefabs are built and wired by their own methods below.
            prefabs.Add(CharaUIPrefab());
            prefabs.Add(ActionCardPrefab());

            // The markers shown by each AI's name, one picked at random per side.
            var matrix = Prefab(World("MatrixBinaryStream", null));
            matrix.AddComponent<MatrixBinaryStream>();
            var effect = Prefab(World("VisualEffect", null));
            effect.AddComponent<VisualEffect>();
            // The list is set directly because Wire only links one object per field.
            scene._visualEffectPrefabs = new List<GameObject> { matrix, effect };

            // Root comes first, and Wire takes the first root holding the name, so scene objects
            // win over prefabs of the same name.
            Wire(scene, prefabs.Prepend(root).ToArray());
            // VFXManager only sees the prefabs, so only prefab objects can fill its fields.
            Wire(vfx, prefabs.ToArray());
            Wire(controller, canvas);
            // Activating the root after every Wire call runs component start-up with the fields
            // already filled.
            root.SetActive(true);
        }

        /// <summary>
        /// HPバー、HPとMPの数値、ステータスパネル（名前、レベル、HP、MP、攻撃力、防御力）
        /// </summary>
        private static GameObject CharaUIPrefab()
        {
            // Make with a null parent gives a root with a RectTransform, so the prefab can hold UI
            // parts directly.
            var prefab = Prefab(Make("_charaUIPrefab", null));
            // In world-space mode the canvas is placed with a transform like other objects rather
            // than covering the screen.
            prefab.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var charaUI = prefab.AddComponent<CharaUI>();
            Make<Slider>("_hpBarSlider", prefab.transform);
            Text("_hpText", prefab.transform);
            Text("_mpText", prefab.transform);
            // The status panel starts hidden, holding the six StatusTexts labels.
            var panel = Make("_statusPanel", prefab.transform, false).transform;
            foreach (var name in StatusTexts)
            {
                Text(name, panel);
            }
            // CharaUI is wired only against its own prefab tree.
            Wire(charaUI, prefab);
            return prefab;
        }

        /// <summary>
        /// カードの画像、テキスト、MP枠、行動種別ごとの背景（Resources/CardBackgrounds の空の画像）
        /// </summary>
        private static GameObject ActionCardPrefab()
        {
            var prefab = Prefab(Make("_actionCardPrefab", null));
            ((RectTransform)prefab.transform).sizeDelta = new Vector2(180f, 260f);
            var card = prefab.AddComponent<ActionCard>();
            Make<Image>("_bgImage", prefab.transform);
            Make<Image>("_icon", prefab.transform);
            Text("_ActionNameTMP", prefab.transform);
            Text("_MainTextTMP", prefab.transform);
            // The MP text is a child of the _MpFrame image, not of the card root.
            Text("_MpTMP", Make<Image>("_MpFrame", prefab.transform).transform);
            Text("_SuccessRateTMP", prefab.transform);
            Wire(card, prefab);
            // The card's own _actionTypeKeys field is read by reflection, and the cast needs it to
            // hold a string array.
            var keys = (string[])Get(card, "_actionTypeKeys");
            // One sprite is loaded per key in the same order, so _bgSprites[i] belongs to keys[i];
            // a missing resource leaves null at that index.
            Set(card, "_bgSprites", keys.Select(key => Resources.Load<Sprite>("CardBackgrounds/" + key)).ToArray());
            return prefab;
        }

        /// <summary>
        /// 画面の外の（UIでない）オブジェクト
        /// </summary>
        private static GameObject World(string name, Transform parent)
        {
            // Unlike Make, this gives a plain Transform rather than a RectTransform.
            var go = new GameObject(name);
            // With worldPositionStays false the local values stay as they are; a null parent makes
            // the object a root.
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}

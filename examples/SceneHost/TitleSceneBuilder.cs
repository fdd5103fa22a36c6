/*
 * Builds the title scene's objects in code: a root Canvas holding the TitleScene component, labels
 * and buttons, hidden panels for battle setup, the general popup, adding and listing own AI models
 * and API keys, and two prefab objects for list entries. As in the battle builder, each object
 * carries the name of the field that should hold it, and the two Wire calls at the end link
 * TitleScene and APIKeyManager to them. Program.Main polls IsReady after loading this scene and
 * takes no commands until it returns true.
 */
using UnityEngine;
using UnityEngine.UI;
using static SceneHost.SceneParts;

namespace SceneHost
{
    /// <summary>
    /// タイトルシーンのオブジェクトを作る。オブジェクト名はそれを持つフィールドの名前
    /// </summary>
    public static class TitleSceneBuilder
    {
        public static void Build()
        {
            var canvas = Make("Canvas", null);
            canvas.AddComponent<Canvas>();
            var ui = canvas.transform;

            // TitleScene sits on its own child of the canvas, not on the canvas itself.
            var title = Make<TitleScene>("_titleScene", ui);
            Text("_userId", ui);
            Make("_battleLog", ui);
            Button("_prepareNewGameButton", ui, "新しい対戦", "New Battle");
            Button("_newGameOnlineButton", ui, "オンライン対戦", "Online Battle");
            Button("_showAddAIModelPanelButton", ui, "AIモデル追加", "Add AI Model");
            Button("_showCustomAIModelListButton", ui, "AIモデル一覧", "AI Model List");
            Button("_showApiKeyManagerButton", ui, "APIキー設定", "API Keys");
            // The toggle is built by hand so that its label carries the field name
            // _languageToggleText instead of "Label", and Wire can link it.
            var toggle = Make<Button>("_languageToggleButton", ui);
            Localized("_languageToggleText", toggle.transform, "言語: 日本語", "Language: English");
            Button("_twitterLinkButton", ui, "X");

            // Panels the scripts open are built hidden, as the scene keeps them.
            var prepare = Make("_prepareBattlePopup", ui, false).transform;
            // "Caption" matches no field, so only the show command reads it.
            Localized("Caption", prepare, "AIモデルを選んでください", "Choose the AI models");
            Dropdown("_aiOfPlayerA", prepare);
            Dropdown("_aiOfPlayerB", prepare);
            Button("_newGameButton", prepare, "対戦開始", "Start Battle");
            Button("_cancelPrepareNewGameButton", prepare, "キャンセル", "Cancel");

            var popup = Make("_generalPopup", ui, false).transform;
            Text("_popupTitleText", popup);
            Text("_popupMessageText", popup);
            Button("_popupOkButton", popup, "OK");
            Button("_popupCloseButton", popup, "×");

            var add = Make("_addAIModelPanel", ui, false).transform;
            Input("_aiNameInput", add);
            Input("_aiDisplayNameInput", add);
            Input("_aiHostInput", add);
            Button("_addAIModelButton", add, "追加", "Add");
            Button("_cancelAddAIModelButton", add, "キャンセル", "Cancel");

            var list = Make("_customAIModelListPanel", ui, false).transform;
            Make("_customAIModelListContent", list);
            Button("_closeCustomAIModelListButton", list, "閉じる", "Close");

            var keys = Make<APIKeyManager>("_apiKeyManager", ui);
            // The key panel is a hidden child of the APIKeyManager's own object.
            var keyPanel = Make("_apiKeyPanel", keys.transform, false).transform;
            Input("_openaiApiKeyInput", keyPanel);
            Input("_anthropicApiKeyInput", keyPanel);
            Input("_googleApiKeyInput", keyPanel);
            Input("_grokApiKeyInput", keyPanel);
            Button("_saveButton", keyPanel, "保存", "Save");
            Button("_closeButton", keyPanel, "閉じる", "Close");

            // The history entry (shown only when the scene turns history on) and the own-model list item.
            var entry = Make<BattleLog>("_battleLogPrefab", null);
            Text("_name", entry.transform);
            Text("_dateTime", entry.transform);
            Button("_clickButton", entry.transform, "");
            // Wiring against its own object links _name, _dateTime and _clickButton.
            Wire(entry, entry.gameObject);
            Prefab(entry.gameObject);

            // TitleScene reads the item's first text and first button.
            var item = Make("_customAIModelItemPrefab", null);
            // "Text" and "DeleteButton" match no field names, so Wire leaves them alone.
            Text("Text", item.transform);
            Button("DeleteButton", item.transform, "削除", "Delete");
            Prefab(item);

            // Because FindIn matches a root itself, the entry and item roots fill the
            // _battleLogPrefab and _customAIModelItemPrefab fields.
            Wire(title, canvas, entry.gameObject, item);
            // The manager is wired against the whole canvas, which holds its key panel.
            Wire(keys, canvas);
        }

        /// <summary>
        /// TitleScene.Start（最後にボタンへホバー効果を付ける）とAPIKeyManager.Startが終わったか
        /// </summary>
        public static bool IsReady()
        {
            // Both lookups return null until the scene's objects exist.
            var title = Object.FindFirstObjectByType<TitleScene>();
            var keys = Object.FindFirstObjectByType<APIKeyManager>();
            // && short-circuits, so Get never runs on a missing component.
            return title != null && keys != null
                && ((Button)Get(title, "_popupCloseButton")).GetComponent<ButtonHoverEffect>() != null
                && (bool)Get(keys, "_isInitialized");
        }
    }
}

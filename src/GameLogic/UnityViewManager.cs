/*
 * Connects the battle logic to Unity presentation and audio. Popups, transform and colour tweens,
 * HeroEditor states and DOTween moves run as coroutines started on a MonoBehaviour of the
 * character's GameObject. Effects go to the VFXManager singleton. Sound goes through one
 * persistent host GameObject that carries a BGMManager and an SEManager, and both read the same
 * AudioSettings. Many calls also add localized lines to BattleMessage. The four static audio
 * fields are shared state: they are cleared before the first scene loads and on quit. Every audio
 * entry point except StopBattleBGM calls InitializeAudio itself, so callers need no setup step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.HeroEditor.Common.Scripts.Common;
using Assets.HeroEditor.Common.Scripts.Effects;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LLMBattle.Localization;
using GameForAILogic.GameLogic;

namespace GameLogic
{
    /// <summary>
    /// Unity関連機能の管理クラス（エフェクト、サウンド等）
    /// </summary>
    public static class UnityViewManager
    {
        /// <summary>
        /// When false, every coroutine, effect and audio path returns early. The BattleMessage
        /// lines in ShowDamagePopup, ShowHealPopup, PlayBuffAnimation and ShowLevelUpPopups are
        /// still added, because only the animation helper checks this flag.
        /// </summary>
        public static bool IsUnityMode { get; set; } = true;

        // Unity関連オブジェクト
        private static SEManager seManager;
        /// <summary>
        /// These fields are set together by InitializeAudio and cleared together by
        /// ResetAudioSystem. CleanupAudioOnQuit clears the managers and the host but keeps
        /// audioSettings.
        /// </summary>
        private static BGMManager bgmManager;
        private static AudioSettings audioSettings;
        /// <summary>
        /// InitializeAudio checks only this field to decide whether to build the audio system.
        /// Unity's overloaded null check also reports a destroyed host as null, which triggers a
        /// rebuild.
        /// </summary>
        private static GameObject audioManagerObject;
        
        /// <summary>
        /// アプリケーション起動時の初期化（エディタ再生時含む）
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void OnRuntimeInitialize()
        {
            // Runs before the first scene loads, including at the start of each editor play
            // session. It makes sure static references from an earlier session do not survive into
            // this one.
            ResetAudioSystem();
        }
        
        /// <summary>
        /// 音響システムのリセット
        /// </summary>
        private static void ResetAudioSystem()
        {
            // 既存の音響オブジェクトを強制削除
            var existingObjects = GameObject.FindObjectsOfType<GameObject>()
                .Where(obj => obj.name == "UnityViewManager_Audio");
            
            // FindObjectsOfType returns only active loaded objects, and the name is the only link
            // to the audio host, so a renamed or inactive host is not found here.
            foreach (var obj in existingObjects)
            {
                // DestroyImmediate removes the object at once, unlike the deferred Destroy used in
                // the other cleanup paths. That way nothing stale exists when the first scene
                // starts.
                Object.DestroyImmediate(obj);
            }
            
            // 静的参照もクリア
            audioManagerObject = null;
            // Unlike CleanupAudioOnQuit, this reset also drops audioSettings, so the next
            // InitializeAudio builds a fresh settings object.
            seManager = null;
            bgmManager = null;
            audioSettings = null;
        }
        
        // ==================== 音響管理メソッド ====================
        
        /// <summary>
        /// 音響システムの初期化
        /// </summary>
        public static void InitializeAudio()
        {
            // 既存のオブジェクトをチェック
            CleanupExistingAudioObjects();

            if (audioManagerObject == null)
            {
                // The name must match the string used by both cleanup searches, because that match
                // is how stray hosts are found.
                audioManagerObject = new GameObject("UnityViewManager_Audio");
                // Keeps the host, and any coroutine running on it, alive across scene loads.
                Object.DontDestroyOnLoad(audioManagerObject);

                // AudioSettingsの初期化
                if (audioSettings == null)
                {
                    // After a quit cleanup audioSettings is still set, so the existing instance is
                    // reused.
                    audioSettings = new AudioSettings();
                }
                // Saved values are loaded each time a host is built, even when the settings
                // instance is reused.
                audioSettings.LoadSettings();

                // BGMManagerとSEManagerを作成
                if (bgmManager == null)
                {
                    // Components are added only when the reference is null. In normal flow both
                    // references are null whenever the host is null, so both land on the new host.
                    bgmManager = audioManagerObject.AddComponent<BGMManager>();
                }
                if (seManager == null)
                {
                    // The SEManager goes on the same host as the BGMManager. PlaySEWithDelay later
                    // starts a coroutine on a MonoBehaviour of this host.
                    seManager = audioManagerObject.AddComponent<SEManager>();
                }

                // 各マネージャーを初期化
                bgmManager.Initialize(audioSettings);
                // Both managers receive the same AudioSettings instance. The volume setters below
                // change that one object and then ask each manager to UpdateVolume. The quit
                // handler is subscribed each time a host is built and unsubscribes itself when it
                // runs.
                seManager.Initialize(audioSettings);

                // アプリケーション終了時のクリーンアップを登録
                Application.quitting += CleanupAudioOnQuit;
            }
        }
        
        /// <summary>
        /// 残存している同名オブジェクトをクリーンアップ
        /// </summary>
        private static void CleanupExistingAudioObjects()
        {
            // When there is no current host, every object with the audio name matches. Otherwise
            // the current host is left out and only duplicates match.
            var existingObjects = GameObject.FindObjectsOfType<GameObject>()
                .Where(obj => obj.name == "UnityViewManager_Audio" && 
                             (audioManagerObject == null || obj != audioManagerObject));
            
            // The Where query is lazy, so the Count call and the loop below each run the scene
            // search.
            var count = existingObjects.Count();
            if (count > 0)
            {
                foreach (var obj in existingObjects)
                {
                    // Destroy is deferred until the end of the frame, so matched objects still
                    // exist for the rest of this frame.
                    Object.Destroy(obj);
                }
                
                // One stray gets the singular message; two or more get the message with the count,
                // e.g. "3個".
                if (count == 1)
                {
                    CustomLogger.LogWarning("残存していたUnityViewManager_Audioオブジェクトを削除しました");
                }
                else
                {
                    CustomLogger.LogWarning($"残存していた{count}個のUnityViewManager_Audioオブジェクトを削除しました");
                }
            }
        }
        
        /// <summary>
        /// アプリケーション終了時の音響クリーンアップ
        /// </summary>
        private static void CleanupAudioOnQuit()
        {
            // The null guard makes a second quit event a no-op apart from the unsubscribe.
            if (audioManagerObject != null)
            {
                // Playback is stopped before the host is destroyed. The null-conditional calls let
                // a partly built host be cleaned up too.
                bgmManager?.StopBGM(true);
                seManager?.StopAllSE();
                
                // audioSettings is left as it is, so a later InitializeAudio reuses it.
                Object.Destroy(audioManagerObject);
                audioManagerObject = null;
                bgmManager = null;
                seManager = null;
            }
            
            // Unsubscribes even when there was no host, so repeated quit events do not call this
            // handler twice.
            Application.quitting -= CleanupAudioOnQuit;
        }
        
        /// <summary>
        /// キャラクターアニメーション実行の共通ヘルパー
        /// </summary>
        private static void ExecuteCharacterAnimation(Character character, System.Func<Character, IEnumerator> animationCoroutine)
        {
            // character itself must not be null, because InstantiatedObject is read directly. A
            // destroyed object counts as null through Unity's equality check, so nothing starts.
            if (!IsUnityMode || character.InstantiatedObject == null) return;
            // The coroutine runs on whichever MonoBehaviour GetComponent returns on the root
            // object. It stops if that object is disabled or destroyed. With no MonoBehaviour
            // present the call is skipped silently, and the enumerator factory is invoked only
            // after the checks pass.
            character.InstantiatedObject.GetComponent<MonoBehaviour>()?.StartCoroutine(animationCoroutine(character));
        }
        
        /// <summary>
        /// HeroEditor Characterコンポーネント取得の共通処理
        /// </summary>
        private static Assets.HeroEditor.Common.Scripts.CharacterScripts.Character GetHeroCharacterComponent(Character character)
        {
            // The type is fully qualified because Character in this file means the game-logic
            // character. Returns null when the character, its object or the component is missing.
            return character?.InstantiatedObject?.GetComponent<Assets.HeroEditor.Common.Scripts.CharacterScripts.Character>();
        }
        
        /// <summary>
        /// SpriteRenderer取得の共通処理
        /// </summary>
        private static SpriteRenderer GetSpriteRendererComponent(Character character)
        {
            // GetComponentInChildren also checks the root itself and returns the first renderer
            // found. Only that one renderer is tinted by the buff, debuff and revive effects.
            return character?.InstantiatedObject?.GetComponentInChildren<SpriteRenderer>();
        }
        
        /// <summary>
        /// 安全なコルーチン実行
        /// </summary>
        private static void SafeStartCoroutine(Character character, IEnumerator coroutine)
        {
            // Same gate as ExecuteCharacterAnimation, but it takes a finished enumerator. The
            // coroutine is created by the caller even when it is never started.
            if (!IsUnityMode || character.InstantiatedObject == null) return;
            character.InstantiatedObject.GetComponent<MonoBehaviour>()?.StartCoroutine(coroutine);
        }
        
        // ==================== レベルアップポップアップ表示 ====================
        
        /// <summary>
        /// レベルアップ時のポップアップ表示
        /// </summary>
        public static void ShowLevelUpPopups(Character character, int hpBonus, int mpBonus, int powerBonus, int defenceBonus)
        {
            // Phase rules: PreBattle and DuringBattle start popups and add messages; PostBattle
            // adds messages only; any other phase, or a missing game manager, does nothing.
            var gameManager = GameRunner.GetGameManager();
            if (gameManager != null)
            {
                // The popup coroutine starts before the messages are added. It only waits 0.25 s
                // at first, so the messages appear before the first popup.
                var currentPhase = gameManager.CurrentBattlePhase;
                if (currentPhase == BattlePhase.PreBattle || currentPhase == BattlePhase.DuringBattle)
                {
                    // 戦闘前（PreBattle）と戦闘中（DuringBattle）はポップアップも表示
                    ExecuteCharacterAnimation(character, c => ShowLevelUpPopupsCoroutine(c, hpBonus, mpBonus, powerBonus, defenceBonus));
                }
                else if (currentPhase != BattlePhase.PostBattle)
                {
                    // Phases other than the three listed leave both the popups and the console
                    // text out.
                    return;
                }
                
                // コンソール表示
                BattleMessage.Add(LocalizationDictionary.Get("{0} がレベルアップ！", character.Name));
                // The stat line goes through AddWithoutUnityDisplay, while the headline above goes
                // through Add.
                BattleMessage.AddWithoutUnityDisplay(LocalizationDictionary.Get("   HP +{0}, MP +{1}, 攻撃力 +{2}, 防御力 +{3}", hpBonus, mpBonus, powerBonus, defenceBonus));
            }
        }

        /// <summary>
        /// レベルアップポップアップのコルーチン
        /// </summary>
        private static IEnumerator ShowLevelUpPopupsCoroutine(Character character, int hpBonus, int mpBonus, int powerBonus, int defenceBonus)
        {
            // Each nested yield return of ShowPopupCoroutine waits for that popup to finish, so
            // the five popups play in sequence. The total is 0.25 + 5×0.75 + 4×0.25 = 5 seconds.
            yield return new WaitForSeconds(0.25f);
            
            // LEVEL UP表示
            var goldColor = new Color(1f, 1f, 0.4f, 1f);
            // An empty prefix makes the popup text exactly the given string.
            yield return ShowPopupCoroutine(character, "LV UP!", goldColor, "");
            
            yield return new WaitForSeconds(0.25f);
            
            // HP上昇表示
            var greenColor = new Color(0.4f, 1f, 0.4f, 1f);
            yield return ShowPopupCoroutine(character, $"HP +{hpBonus}", greenColor, "");
            
            yield return new WaitForSeconds(0.25f);
            
            // MP上昇表示
            var blueColor = new Color(0.4f, 0.8f, 1f, 1f);
            yield return ShowPopupCoroutine(character, $"MP +{mpBonus}", blueColor, "");
            
            yield return new WaitForSeconds(0.25f);
            
            // 攻撃力上昇表示
            var redColor = new Color(1f, 0.5f, 0.5f, 1f);
            yield return ShowPopupCoroutine(character, $"ATK +{powerBonus}", redColor, "");
            
            yield return new WaitForSeconds(0.25f);
            
            // 防御力上昇表示
            var purpleColor = new Color(0.9f, 0.6f, 1f, 1f);
            yield return ShowPopupCoroutine(character, $"DEF +{defenceBonus}", purpleColor, "");
        }

        /// <summary>
        /// ダメージポップアップ表示
        /// </summary>
        public static void ShowDamagePopup(Character character, int damage)
        {
            // The prefix is prepended in ShowPopupCoroutine, so damage 12 shows as "-12". The log
            // line is added even when no popup can start.
            ShowPopupGeneric(character, damage.ToString(), new Color(1f, 0.7f, 0.8f, 1f), "-");
            
            // ダメージ情報をログに追加
            BattleMessage.Add(LocalizationDictionary.Get("{0} に {1} ダメージ！", character.Name, damage));
        }
        
        /// <summary>
        /// 回復ポップアップ表示
        /// </summary>
        public static void ShowHealPopup(Character character, int healAmount)
        {
            // A heal of 30 shows as "+30". The log entry follows the same rule as for damage.
            ShowPopupGeneric(character, healAmount.ToString(), new Color(0.6f, 1f, 0.6f, 1f), "+");
            
            // 回復情報をログに追加
            BattleMessage.Add(LocalizationDictionary.Get("{0} が {1} 回復！", character.Name, healAmount));
        }
        
        /// <summary>
        /// MP消費ポップアップ表示
        /// </summary>
        public static void ShowMpConsumePopup(Character character, int mpCost)
        {
            // The prefix gives "-MP 5" for a cost of 5. The 1-second delay picks the delayed
            // coroutine. No log line is written.
            ShowPopupGeneric(character, $"MP {mpCost}", new Color(0.5f, 0.7f, 1f, 1f), "-", 1f);
        }
        
        /// <summary>
        /// ポップアップ表示の汎用メソッド
        /// </summary>
        private static void ShowPopupGeneric(Character character, string text, Color color, string prefix, float delay = 0f)
        {
            // A delay above zero selects the waiting variant; zero or a negative value shows the
            // popup at once.
            ExecuteCharacterAnimation(character, c => delay > 0f ? 
                ShowPopupWithDelayCoroutine(c, text, color, prefix, delay) : 
                ShowPopupCoroutine(c, text, color, prefix));
        }
        
        /// <summary>
        /// 遅延付きポップアップ表示コルーチン
        /// </summary>
        private static IEnumerator ShowPopupWithDelayCoroutine(Character character, string text, Color color, string prefix, float delay)
        {
            // The wait runs inside the character's coroutine, so destroying or disabling that
            // object during the delay cancels the popup.
            yield return new WaitForSeconds(delay);
            // Nested yield, so this coroutine ends when the popup ends.
            yield return ShowPopupCoroutine(character, text, color, prefix);
        }
        
        /// <summary>
        /// ダメージ・回復ポップアップのコルーチン（シンプル版）
        /// </summary>
        private static IEnumerator ShowPopupCoroutine(Character character, string text, Color color, string prefix = "")
        {
            // ポップアップ用のGameObjectを作成
            GameObject popupObj = new GameObject("DamagePopup");
            // Parented to the scene root, not to the character, so buff jumps and other moves of
            // the character do not carry the popup along.
            popupObj.transform.SetParent(null, false);
            
            // The start is 1.5 units above the character's pivot and 1 unit lower on z. It is
            // sampled once, so later character movement is not followed.
            Vector3 startPos = character.InstantiatedObject.transform.position + new Vector3(0, 1.5f, -1f);
            popupObj.transform.position = startPos;

            // Canvasを使用してTextMeshProを表示
            var canvas = popupObj.AddComponent<Canvas>();
            // World space lets the text sit at a scene position.
            canvas.renderMode = RenderMode.WorldSpace;
            // Sort order 200 draws this canvas above renderers that use lower orders in the same
            // layer.
            canvas.sortingOrder = 200;

            // CanvasScalerを追加
            popupObj.AddComponent<CanvasScaler>();

            // テキスト用の子GameObjectを作成
            GameObject textObj = new GameObject("Text");
            // Passing false keeps local values, so the text sits at the canvas origin.
            textObj.transform.SetParent(popupObj.transform, false);

            // Adding a TextMeshProUGUI gives the object a RectTransform, which is read below.
            var textMesh = textObj.AddComponent<TextMeshProUGUI>();
            textMesh.text = prefix + text;
            // Size 48 inside a 300×100 box, scaled by 0.015, gives a world footprint of about 4.5
            // × 1.5 units.
            textMesh.fontSize = 48;
            textMesh.color = color;
            textMesh.alignment = TextAlignmentOptions.Center;
            textMesh.fontStyle = FontStyles.Bold;

            // RectTransformの設定
            RectTransform rectTransform = textObj.GetComponent<RectTransform>();
            rectTransform.sizeDelta = new Vector2(300, 100);
            // The scale applies to the text child only; the canvas object keeps scale 1.
            rectTransform.localScale = Vector3.one * 0.015f;

            // アウトラインを追加
            textMesh.fontSharedMaterial = new Material(textMesh.fontSharedMaterial);
            // The copy made just above keeps the outline keyword and settings off the shared font
            // material used by other texts. That copy is destroyed when the popup ends.
            textMesh.fontSharedMaterial.EnableKeyword("OUTLINE_ON");
            textMesh.outlineWidth = 0.2f;
            textMesh.outlineColor = new Color(0f, 0f, 0f, 1f);

            // アニメーション
            float duration = 0.75f;
            // With a duration of 0.75 s, the rise covers 1.5 units and the fade starts at 0.1875
            // s.
            float elapsed = 0f;
            // The end position is 1.5 units above the start: 3 units above the character's pivot
            // in total.
            Vector3 endPos = startPos + new Vector3(0, 1.5f, 0);

            // The last frame can push progress above 1. SmoothStep and Lerp both clamp, so
            // position and alpha stay at their end values.
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Example at elapsed 0.375 s: progress 0.5, SmoothStep gives 0.5, so the popup has
                // risen 0.75 units.
                float progress = elapsed / duration;

                // 上に移動
                popupObj.transform.position = Vector3.Lerp(startPos, endPos, Mathf.SmoothStep(0, 1, progress));

                // フェードアウト
                if (progress > 0.25f)
                {
                    Color fadeColor = textMesh.color;
                    // The remaining 75% of progress maps alpha from 1 to 0. At progress 0.625,
                    // (0.625−0.25)/0.75 = 0.5 alpha.
                    fadeColor.a = Mathf.Lerp(1f, 0f, (progress - 0.25f) / 0.75f);
                    textMesh.color = fadeColor;
                }

                // One step per rendered frame, so the animation follows real time through
                // Time.deltaTime, not frame count.
                yield return null;
            }

            // ポップアップオブジェクトを破棄
            Object.Destroy(popupObj);
            // The material copy is destroyed with the popup.
            Object.Destroy(textMesh.fontSharedMaterial);
        }
        
        /// <summary>
        /// ダメージ時のアニメーション
        /// </summary>
        public static void PlayHitAnimation(Character character)
        {
            // Returns at once; the 0.5 s wait only delays the end of the started coroutine, not
            // the caller.
            ExecuteCharacterAnimation(character, PlayHitAnimationCoroutine);
        }
        
        /// <summary>
        /// ダメージアニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayHitAnimationCoroutine(Character character)
        {
            var heroCharacter = GetHeroCharacterComponent(character);
            if (heroCharacter != null)
            {
                // Without the HeroEditor component the coroutine ends right away and plays
                // nothing.
                heroCharacter.Hit();
                yield return new WaitForSeconds(0.5f);
            }
        }
        
        /// <summary>
        /// 死亡時のアニメーション
        /// </summary>
        public static void PlayDeathAnimation(Character character)
        {
            ExecuteCharacterAnimation(character, PlayDeathAnimationCoroutine);
        }
        
        /// <summary>
        /// 死亡アニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayDeathAnimationCoroutine(Character character)
        {
            // The death message is added inside the coroutine. It is written only in Unity mode
            // when the HeroEditor component exists, unlike the damage log.
            var heroCharacter = GetHeroCharacterComponent(character);
            if (heroCharacter != null)
            {
                // 死亡状態に移行
                heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.DeathF);
                
                // 死亡メッセージを履歴に追加
                BattleMessage.Add(LocalizationDictionary.Get("{0} が倒れた...", character.Name));
                
                // 死亡アニメーションの完了を待つ
                yield return new WaitForSeconds(1.5f);
            }
        }
        
        /// <summary>
        /// バフ発動時のアニメーション（攻撃力または防御力）
        /// </summary>
        public static void PlayBuffAnimation(Character character, bool isPowerBuff)
        {
            // The coroutine start is gated, but the message below is always added.
            ExecuteCharacterAnimation(character, c => PlayBuffAnimationCoroutine(c, isPowerBuff));
            
            // Both the status name and the final sentence go through the localization dictionary.
            var statusName = isPowerBuff ? LocalizationDictionary.Get("攻撃力") : LocalizationDictionary.Get("防御力");
            BattleMessage.Add(LocalizationDictionary.Get("{0} の{1}が上がった！", character.Name, statusName));
        }
        
        /// <summary>
        /// バフアニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayBuffAnimationCoroutine(Character character, bool isPowerBuff)
        {
            // heroCharacter may be null. The jump, scale and tint still run, and only the Jab is
            // skipped.
            var heroCharacter = GetHeroCharacterComponent(character);
            // Position and scale are saved at the start and written back after the loop, which
            // cancels any drift from the last frame's overshoot.
            Vector3 originalPosition = character.InstantiatedObject.transform.position;
            Vector3 originalScale = character.InstantiatedObject.transform.localScale;

            float duration = 1f;
            float elapsed = 0f;
            float jumpHeight = 0.5f; // ジャンプの高さ

            // SpriteRendererを取得して色を変更できるようにする
            var spriteRenderer = GetSpriteRendererComponent(character);
            // Unity's implicit bool check on the renderer. White is only a placeholder, because
            // the tint steps also check for null.
            Color originalColor = spriteRenderer ? spriteRenderer.color : Color.white;

            // バフ効果の色（攻撃力UPは赤みがかった白、防御力UPは青みがかった白）
            Color buffColor = isPowerBuff ? 
                new Color(1.5f, 1.2f, 1.2f, 1f) :  // 赤みがかった白
                new Color(1.2f, 1.2f, 1.5f, 1f);   // 青みがかった白

            // 体を大きくしてジャンプしながらピカピカ光る
            if (heroCharacter != null)
            {
                // Jab starts once; the transform animation below runs alongside it.
                heroCharacter.Jab(); // ジャブモーション
            }

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;

                // ジャンプ（上下に移動）- sin関数で自然な放物線を描く
                float jumpOffset = Mathf.Sin(progress * Mathf.PI) * jumpHeight;
                // sin(π·p)·0.5 peaks at 0.5 units when p = 0.5 (0.5 s) and returns to 0 at p = 1.
                character.InstantiatedObject.transform.position = originalPosition + new Vector3(0, jumpOffset, 0);

                // 体を大きくする（着地で小さく戻る）
                float scaleMultiplier = 1f + Mathf.Sin(progress * Mathf.PI * 3f) * 0.1f;
                // sin(3π·p)·0.1 gives 1.1× at p = 1/6, 0.9× at p = 0.5, 1.1× at p = 5/6 and 1.0×
                // at the end.
                character.InstantiatedObject.transform.localScale = originalScale * scaleMultiplier;

                // ピカピカ効果（色を変化）
                if (spriteRenderer != null)
                {
                    // 周期的に色を切り替えて光っている感じにする
                    spriteRenderer.color = Color.Lerp(originalColor, buffColor, Mathf.Sin(progress * Mathf.PI));
                }

                // 左右に軽く揺らす
                character.InstantiatedObject.transform.rotation = Quaternion.Euler(0, 0, Mathf.Sin(progress * Mathf.PI * 2f) * 5f);

                // The tint follows sin(π·p) and is strongest mid-jump. The sway swings +5° at a
                // quarter and −5° at three quarters.
                yield return null;
            }

            // 元の位置とスケールに戻す
            character.InstantiatedObject.transform.position = originalPosition;
            // Rotation was not saved at the start; it is set to identity here.
            character.InstantiatedObject.transform.localScale = originalScale;
            character.InstantiatedObject.transform.rotation = Quaternion.identity;
            if (spriteRenderer != null)
            {
                // The saved colour is written back, so the final Lerp frame leaves no tint.
                spriteRenderer.color = originalColor;
            }
        }
        
        
        
        /// <summary>
        /// デバフ発動時のアニメーション（振動+色変化）
        /// </summary>
        public static void PlayDebuffAnimation(Character character)
        {
            // No log line is written for a debuff, unlike a buff.
            ExecuteCharacterAnimation(character, PlayDebuffAnimationCoroutine);
        }
        
        /// <summary>
        /// デバフアニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayDebuffAnimationCoroutine(Character character)
        {
            // This method needs no HeroEditor component; it only moves, scales and tints the
            // object.
            Vector3 originalPosition = character.InstantiatedObject.transform.position;
            Vector3 originalScale = character.InstantiatedObject.transform.localScale;
            
            float duration = 1f;
            float elapsed = 0f;
            
            // SpriteRendererを取得して色を変更できるようにする
            var spriteRenderer = GetSpriteRendererComponent(character);
            // Same implicit renderer check and white placeholder as in the buff coroutine.
            Color originalColor = spriteRenderer ? spriteRenderer.color : Color.white;
            
            // デバフ効果の色（暗くてくすんでいる感じ）
            Color debuffColor = new Color(0.5f, 0.5f, 0.5f, 1f); // グレーっぽい暗い色
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                
                // 下に移動して体を小さくする
                float yOffset = -Mathf.Sin(progress * Mathf.PI * 0.5f) * 0.3f; // 下に0.3ユニット移動
                // sin(30·t) has a period of 2π/30 ≈ 0.21 s, about 5 shakes per second. The factor
                // (1 − p) fades the shake to 0 by the end.
                float wobble = Mathf.Sin(elapsed * 30f) * 0.05f * (1f - progress); // 左右の振動を追加
                float wobbleY = Mathf.Cos(elapsed * 30f) * 0.05f * (1f - progress); // 上下の振動を追加
                // yOffset grows steadily from 0 to −0.3 at p = 1. The final frame is the lowest
                // point before the reset below.
                character.InstantiatedObject.transform.position = originalPosition + new Vector3(wobble, yOffset + wobbleY, 0);
                
                // 体を小さくする
                float scaleMultiplier = 1f - Mathf.Sin(progress * Mathf.PI * 0.5f) * 0.2f; // 20%縮小
                // 1 − sin(π·p/2)·0.2 shrinks the object to 0.8× at the end. Example at p = 0.5: 1
                // − 0.707·0.2 ≈ 0.86×.
                character.InstantiatedObject.transform.localScale = originalScale * scaleMultiplier;
                
                // 暗くてくすんでいる感じにする
                if (spriteRenderer != null)
                {
                    // The grey is strongest at the midpoint and gone at the end.
                    spriteRenderer.color = Color.Lerp(originalColor, debuffColor, Mathf.Sin(progress * Mathf.PI));
                }
                
                yield return null;
            }
            
            // 元の位置とスケール、色に戻す
            character.InstantiatedObject.transform.position = originalPosition;
            // The object snaps back from 0.8× scale and 0.3 units down in one frame.
            character.InstantiatedObject.transform.localScale = originalScale;
            if (spriteRenderer != null)
            {
                spriteRenderer.color = originalColor;
            }
        }
        
        /// <summary>
        /// アイドル状態に戻すアニメーション
        /// </summary>
        public static void ResetToIdleAnimation(Character character)
        {
            // The check is done here directly because the state change and message run
            // synchronously, not in a coroutine.
            if (!IsUnityMode || character.InstantiatedObject == null) return;

            // This is the same lookup as GetHeroCharacterComponent. Without the component, no
            // state change, effect or message happens.
            var heroCharacter = character.InstantiatedObject.GetComponent<Assets.HeroEditor.Common.Scripts.CharacterScripts.Character>();
            if (heroCharacter != null)
            {
                // Setting Idle undoes the DeathF state set by the death and no-action animations.
                heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.Idle);
                
                // 復活エフェクト
                PlayReviveEffectAnimation(character);
                
                // 復活メッセージを履歴に追加
                BattleMessage.Add(LocalizationDictionary.Get("{0} が復活した！", character.Name));
            }
        }
        
        /// <summary>
        /// 復活エフェクトアニメーション
        /// </summary>
        private static void PlayReviveEffectAnimation(Character character)
        {
            // Only one renderer is blinked: the first one GetSpriteRendererComponent finds.
            ExecuteCharacterAnimation(character, PlayReviveEffectCoroutine);
        }
        
        /// <summary>
        /// 復活エフェクトのコルーチン
        /// </summary>
        private static IEnumerator PlayReviveEffectCoroutine(Character character)
        {
            var spriteRenderer = GetSpriteRendererComponent(character);
            if (spriteRenderer != null)
            {
                // 点滅エフェクト
                for (int i = 0; i < 3; i++)
                {
                    // Three cycles of 0.1 s at 30% alpha and 0.1 s opaque take 0.6 s. The renderer
                    // ends opaque white, not on its earlier colour.
                    spriteRenderer.color = new Color(1f, 1f, 1f, 0.3f);
                    yield return new WaitForSeconds(0.1f);
                    spriteRenderer.color = new Color(1f, 1f, 1f, 1f);
                    yield return new WaitForSeconds(0.1f);
                }
            }
            
            // CharacterUIの表示を更新
            if (character.CharaUI != null)
            {
                // The UI refresh runs after the blinks, even when no renderer was found.
                character.CharaUI.UpdateUI();
            }
        }
        
        /// <summary>
        /// 行動時のアニメーション（選択した行動を実行）
        /// </summary>
        public static void PlayActionAnimation(Character character, bool isAttackAction = true)
        {
            // Slash is used for attacks and Jab for other actions. Only the animation differs; no
            // message is written.
            ExecuteCharacterAnimation(character, c => PlayActionAnimationCoroutine(c, isAttackAction));
        }
        
        /// <summary>
        /// 行動アニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayActionAnimationCoroutine(Character character, bool isAttackAction = true)
        {
            // The 1.5 s wait keeps the coroutine alive but does not hold up the caller.
            var heroCharacter = GetHeroCharacterComponent(character);
            if (heroCharacter != null)
            {
                if (isAttackAction)
                {
                    heroCharacter.Slash(); // へロキャラは攻撃アニメーション
                }
                else
                {
                    heroCharacter.Jab(); // 補助関連は別のアニメーション
                }
                // アニメーション完了を待つ
                yield return new WaitForSeconds(1.5f);
            }
        }
        
        /// <summary>
        /// 技アクション用のアニメーション（移動→技→元の位置に戻る）
        /// </summary>
        public static void PlayMoveAttackAnimation(Character actor, Character target, string actionName, bool isAttackAction = true)
        {
            // The actor gates the start; a missing target object is handled inside the coroutine.
            ExecuteCharacterAnimation(actor, c => PlayMoveAttackAnimationCoroutine(c, target, actionName, isAttackAction));
        }
        
        /// <summary>
        /// 技アニメーションのコルーチン（移動→技→復帰）
        /// </summary>
        private static IEnumerator PlayMoveAttackAnimationCoroutine(Character actor, Character target, string actionName, bool isAttackAction = true)
        {
            // A null target, or a target without an object, makes the whole move a no-op.
            if (actor.InstantiatedObject != null && target?.InstantiatedObject != null)
            {
                var heroCharacter = GetHeroCharacterComponent(actor);
                if (heroCharacter != null)
                {
                    // 元の位置を保存
                    Vector3 originalPosition = actor.InstantiatedObject.transform.position;
                    // Both positions are read once, so a target that moves during the tween is not
                    // followed.
                    Vector3 targetPosition = target.InstantiatedObject.transform.position;

                    // ターゲット方向へのベクトルを計算
                    Vector3 direction = (targetPosition - originalPosition).normalized;

                    // ターゲットの少し手前で近接攻撃位置を決定
                    Vector3 meleeAttackPosition = targetPosition - direction * 1.5f;

                    // 前方に移動（0.2秒で移動）
                    var moveForward = actor.InstantiatedObject.transform.DOMove(meleeAttackPosition, 0.2f).SetEase(Ease.OutQuad);
                    // WaitForCompletion yields until the tween finishes or is killed, so the swing
                    // starts only on arrival.
                    yield return moveForward.WaitForCompletion();

                    // 技アニメーション実行
                    if (isAttackAction)
                    {
                        heroCharacter.Slash(); // へロキャラは技アニメーション(攻撃)
                    }
                    else
                    {
                        heroCharacter.Jab(); // 補助関連は別のアニメーション
                    }
                    
                    // 技メッセージを履歴に追加
                    BattleMessage.Add(LocalizationDictionary.Get("{0} が {1} に{2}！", actor.Name, target.Name, actionName));

                    // アニメーション完了を待つ
                    yield return new WaitForSeconds(0.5f);

                    // 元の位置に戻る（0.5秒で戻る）
                    var moveBack = actor.InstantiatedObject.transform.DOMove(originalPosition, 0.5f).SetEase(Ease.OutQuad);
                    // Total run time is about 0.2 + 0.5 + 0.5 = 1.2 s.
                    yield return moveBack.WaitForCompletion();
                }
            }
        }
        
        /// <summary>
        /// 行動できないキャラクター用の待機アニメーション
        /// </summary>
        public static void PlayNoActionAnimation(Character character, NoActionReason reason = NoActionReason.NoInstructions)
        {
            // With no reason given, NoInstructions is used, which takes the 1-second branch.
            ExecuteCharacterAnimation(character, c => PlayNoActionAnimationCoroutine(c, reason));
        }
        
        /// <summary>
        /// 対象への踏み込みアニメーション（倒れピヨってる）
        /// </summary>
        public static void PlayDeathSlideAnimation(Character actor, Character target)
        {
            // The slide is driven from the actor's object; the target only supplies a position.
            ExecuteCharacterAnimation(actor, c => PlayDeathSlideAnimationCoroutine(c, target));
        }
        
        /// <summary>
        /// 行動できない時の待機アニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayNoActionAnimationCoroutine(Character character, NoActionReason reason)
        {
            var heroCharacter = GetHeroCharacterComponent(character);
            if (heroCharacter != null)
            {
                // This sound plays for every reason before the branch is chosen.
                PlaySE("gravity_magic1");
                
                // 理由に応じてアニメーションを選択
                switch (reason)
                {
                    // Both reasons fall through to the same 1.2 s collapse.
                    case NoActionReason.DeadTarget:
                    case NoActionReason.InvalidAction:
                        heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.DeathF);
                        yield return new WaitForSeconds(1.2f);
                        break;
                        
                    case NoActionReason.InsufficientMp:
                        heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.DeathF);
                        // Insufficient MP adds a second sound on top of the first, then holds for
                        // 1.2 s.
                        PlaySE("button_press7");
                        yield return new WaitForSeconds(1.2f);
                        break;
                        
                    case NoActionReason.NoInstructions:
                    // Unknown reasons take this branch too.
                    default:
                        // Every branch uses the same DeathF state and differs only in sound and
                        // hold time. Idle is set after the switch.
                        heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.DeathF);
                        yield return new WaitForSeconds(1f);
                        break;
                }
                
                // 通常状態に戻す
                heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.Idle);
            }
        }
        
        /// <summary>
        /// 対象への踏み込みアニメーションのコルーチン
        /// </summary>
        private static IEnumerator PlayDeathSlideAnimationCoroutine(Character actor, Character target)
        {
            // Same target guard as the melee move. A missing target object skips everything,
            // including the state change.
            if (actor.InstantiatedObject != null && target?.InstantiatedObject != null)
            {
                var heroCharacter = GetHeroCharacterComponent(actor);
                if (heroCharacter != null)
                {
                    // 元の位置を保存
                    Vector3 originalPosition = actor.InstantiatedObject.transform.position;
                    // Example: actor at (0,0,0) and target at (5,0,0) give a stop at (2,0,0). When
                    // the distance is under 3, the point lies behind the actor: at distance 2 the
                    // actor slides 1 unit away from the target.
                    Vector3 targetPosition = target.InstantiatedObject.transform.position;
                    
                    // ターゲット方向へのベクトルを計算
                    Vector3 direction = (targetPosition - originalPosition).normalized;
                    
                    // ターゲットの手前で戦闘不能位置を決定
                    Vector3 collapsePosition = targetPosition - direction * 3.0f;
                    
                    // 戦闘不能状態に移行
                    heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.DeathF);
                    
                    // 前方に移動
                    var moveForward = actor.InstantiatedObject.transform.DOMove(collapsePosition, 0.4f).SetEase(Ease.Linear);
                    // DeathF is set before moving, so the actor slides in the collapsed pose at a
                    // linear speed over 0.4 s.
                    yield return moveForward.WaitForCompletion();
                    
                    // ターゲットのそばで少し待機（倒れている演出）
                    yield return new WaitForSeconds(0.5f);
                    
                    // 通常状態に戻す
                    heroCharacter.SetState(Assets.HeroEditor.Common.Scripts.CharacterScripts.CharacterState.Idle);
                    
                    // 元の位置に戻る（0.5秒で戻る）
                    var moveBack = actor.InstantiatedObject.transform.DOMove(originalPosition, 0.5f).SetEase(Ease.OutQuad);
                    // Idle is set before the return move, so the actor walks back standing. Total
                    // run time is about 1.4 s.
                    yield return moveBack.WaitForCompletion();
                }
            }
        }
        
        /// <summary>
        /// コルーチン開始
        /// </summary>
        public static void RunCoroutine(IEnumerator coroutine)
        {
            // Coroutines passed here run through BattleScene, not on a character object.
            if (!IsUnityMode) return;
            BattleScene.RunCoroutine(coroutine);
        }

        /// <summary>
        /// ターンインジケーターの更新
        /// </summary>
        public static void UpdateTurnIndicators(bool isTeamATurn)
        {
            if (!IsUnityMode) return;
            // The flag only picks which side is highlighted; BattleScene does the display.
            BattleScene.UpdateTurnIndicators(isTeamATurn);
        }

        // ==================== エフェクト一元管理メソッド ====================

        /// <summary>
        /// 全体攻撃エフェクト再生
        /// </summary>
        public static void PlayAreaAttackEffect(List<Character> targets)
        {
            // A null or empty list is skipped before the singleton is looked up.
            if (!IsUnityMode || targets == null || targets.Count == 0) return;
            
            // The instance is read on every call. When there is none, the effect is skipped
            // without an error.
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // The list is passed through unchanged, with a fixed second argument of 1f.
                vfxManager.PlayAreaAttackEffect(targets, 1f);
            }
        }
        
        /// <summary>
        /// 単体攻撃エフェクト再生
        /// </summary>
        public static void PlaySlashEffect(Character target)
        {
            // Each single-target effect below follows this pattern: mode and null guard, instance
            // lookup, then forward.
            if (!IsUnityMode || target == null) return;
            
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // No log line and no sound; callers add those separately.
                vfxManager.PlaySlashEffect(target);
            }
        }
        
        /// <summary>
        /// デバフエフェクト再生
        /// </summary>
        public static void PlayDebuffEffect(Character target)
        {
            if (!IsUnityMode || target == null) return;
            
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // This is only the VFX side; PlayDebuffAnimation does the body motion separately.
                vfxManager.PlayDebuffEffect(target);
            }
        }
        
        /// <summary>
        /// 回復エフェクト再生
        /// </summary>
        public static void PlayHealEffect(Character target)
        {
            if (!IsUnityMode || target == null) return;
            
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // Pairs with PlayHealSE and ShowHealPopup, which callers invoke on their own.
                vfxManager.PlayHealEffect(target);
            }
        }
        
        /// <summary>
        /// バフエフェクト再生汎用
        /// </summary>
        public static void PlayBuffEffect(Character target)
        {
            if (!IsUnityMode || target == null) return;
            
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // This is only the VFX side; PlayBuffAnimation does the motion and the message.
                vfxManager.PlayBuffEffect(target);
            }
        }
        
        /// <summary>
        /// その他エフェクト再生
        /// </summary>
        public static void PlayOtherEffect(Character target)
        {
            if (!IsUnityMode || target == null) return;
            
            VFXManager vfxManager = VFXManager.Instance;
            if (vfxManager != null)
            {
                // Same guard and lookup as the other effect methods.
                vfxManager.PlayOtherEffect(target);
            }
        }
        
        // ==================== 音響管理機能 ====================

        /// <summary>
        /// 戦闘BGM再生
        /// </summary>
        public static void PlayBattleBGM(string bgmName)
        {
            if (!IsUnityMode) return;
            // Builds the host on first use, so the BGM can be the first audio call of a session.
            InitializeAudio();
            // The name goes straight to BGMManager with true as the second argument.
            bgmManager?.PlayBGM(bgmName, true);
        }

        /// <summary>
        /// BGM停止
        /// </summary>
        public static void StopBattleBGM()
        {
            if (!IsUnityMode) return;
            // No lazy setup here: before any audio has been initialized, bgmManager is null and
            // nothing happens.
            bgmManager?.StopBGM(true);
        }

        /// <summary>
        /// 攻撃SE再生
        /// </summary>
        public static void PlayAttackSE(string weaponType)
        {
            if (!IsUnityMode) return;
            // Lazy setup runs before every sound. After the first call it only repeats the
            // stray-object search.
            InitializeAudio();
            seManager?.PlayAttackSE(weaponType);
        }

        /// <summary>
        /// ヒットSE再生
        /// </summary>
        public static void PlayHitSE(bool isCritical = false)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // isCritical defaults to false, so plain calls play the normal hit.
            seManager?.PlayHitSE(isCritical);
        }

        /// <summary>
        /// 回復SE再生
        /// </summary>
        public static void PlayHealSE()
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // Same lazy setup and forward pattern as the other sound methods.
            seManager?.PlayHealSE();
        }

        /// <summary>
        /// 汎用SE再生
        /// </summary>
        public static void PlaySE(string seName)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // Fixed arguments 1f, 1f and false are passed for every generic sound.
            seManager?.PlaySE(seName, 1f, 1f, false);
        }

        /// <summary>
        /// 遅延付きSE再生
        /// </summary>
        public static void PlaySEWithDelay(string seName, float delay)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // Both references are checked, so a failed setup skips the delay coroutine entirely.
            if (seManager != null && audioManagerObject != null)
            {
                // The coroutine runs on a MonoBehaviour of the persistent audio host, not on a
                // character, so scene loads and character removal do not cancel it.
                audioManagerObject.GetComponent<MonoBehaviour>()?.StartCoroutine(PlaySEDelayedCoroutine(seName, delay));
            }
        }
        
        /// <summary>
        /// 遅延SE再生のコルーチン
        /// </summary>
        private static IEnumerator PlaySEDelayedCoroutine(string seName, float delay)
        {
            // The delay is in scaled time, because WaitForSeconds follows Time.timeScale.
            yield return new WaitForSeconds(delay);
            // seManager is read again after the wait. If a quit cleanup cleared it meanwhile, the
            // null-conditional skips playback.
            seManager?.PlaySE(seName, 1f, 1f, false);
        }

        /// <summary>
        /// レベルアップSE再生
        /// </summary>
        public static void PlayLevelUpSE()
        {
            // 戦闘中（DuringBattle）のみ効果音再生
            var gameManager = GameRunner.GetGameManager();
            // Without a game manager no sound plays. IsUnityMode is checked later, inside
            // PlaySEWithDelay.
            if (gameManager != null)
            {
                var currentPhase = gameManager.CurrentBattlePhase;
                // Only DuringBattle plays the sound, while ShowLevelUpPopups also shows popups in
                // PreBattle.
                if (currentPhase == BattlePhase.DuringBattle)
                {
                    // The 0.3 s delay lines the sound up near the popup sequence's first 0.25 s
                    // wait.
                    PlaySEWithDelay("level_up", 0.3f);
                }
            }
        }
        
        // ==================== 音響設定管理 ====================
        
        /// <summary>
        /// マスターボリューム設定
        /// </summary>
        public static void SetMasterVolume(float volume)
        {
            // Clamp01 limits the value to 0–1: 1.4 becomes 1 and −0.2 becomes 0.
            if (!IsUnityMode) return;
            // InitializeAudio makes sure audioSettings is set before it is written on the next
            // line.
            InitializeAudio();
            audioSettings.masterVolume = Mathf.Clamp01(volume);
            // The master value affects both players, so both are refreshed before the change is
            // saved.
            UpdateAllVolumes();
            // Settings are saved after every change, so the next LoadSettings in InitializeAudio
            // picks them up.
            audioSettings.SaveSettings();
        }
        
        /// <summary>
        /// BGMボリューム設定
        /// </summary>
        public static void SetBGMVolume(float volume)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // Only the BGM player is refreshed, because this value belongs to BGM.
            audioSettings.bgmVolume = Mathf.Clamp01(volume);
            // UpdateVolume reads the shared settings object that was just changed.
            bgmManager?.UpdateVolume();
            audioSettings.SaveSettings();
        }
        
        /// <summary>
        /// SEボリューム設定
        /// </summary>
        public static void SetSEVolume(float volume)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // Same clamp rule as master volume. Only the SE player is refreshed.
            audioSettings.seVolume = Mathf.Clamp01(volume);
            seManager?.UpdateVolume();
            audioSettings.SaveSettings();
        }
        
        /// <summary>
        /// BGM有効/無効設定
        /// </summary>
        public static void SetBGMEnabled(bool enabled)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // The enabled flag is kept apart from the volume, so turning BGM back on restores the
            // saved level.
            audioSettings.isBgmEnabled = enabled;
            bgmManager?.UpdateVolume();
            audioSettings.SaveSettings();
        }
        
        /// <summary>
        /// SE有効/無効設定
        /// </summary>
        public static void SetSEEnabled(bool enabled)
        {
            if (!IsUnityMode) return;
            InitializeAudio();
            // The switch is applied through UpdateVolume, not by stopping sounds.
            audioSettings.isSeEnabled = enabled;
            seManager?.UpdateVolume();
            audioSettings.SaveSettings();
        }
        
        /// <summary>
        /// 全音声のボリューム更新
        /// </summary>
        private static void UpdateAllVolumes()
        {
            // Called only by SetMasterVolume. Each null-conditional lets a missing manager be
            // skipped.
            bgmManager?.UpdateVolume();
            seManager?.UpdateVolume();
        }
    }
}

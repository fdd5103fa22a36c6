/*
 * Runs the battle screen: Start plays the opening fade, delays the BGM and awaits GameRunner.Main
 * with a token that OnDestroy cancels, while public static methods show characters, action cards,
 * turn changes, AI thinking effects and popups. Most static methods reach scene objects only
 * through _instance, set in Awake, and skip that work when it is missing.
 * BattleMessage.OnMessageAdded drives a banner that shows each message for 3 seconds. Much of the
 * state is static, including per-team thinking dictionaries and one shared overlay tween, so
 * OnDestroy clears it and resets Time.timeScale, which pausing and the status panels both set to
 * 0.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using GameLogic;
using TMPro;
using Action = GameLogic.BaseAction;
using BattleMessage = GameForAILogic.GameLogic.BattleMessage;
using DG.Tweening;
using LLMBattle.Localization;
using GameForAILogic;
using GameLogic.AI;

/// <summary>
/// Awake stores one instance per scene in _instance. The static methods below reach serialized
/// fields only through that reference, so a call made before Awake, or with no scene loaded, mostly
/// does nothing.
/// </summary>
public class BattleScene : MonoBehaviour
{
    /// <summary>
    /// _charasOfA and _charasOfB are the parents for each team's spawned characters.
    /// ClearCharacters destroys all their children, and InstantiatePrefab and
    /// InstantiateCharacterAt place characters under them.
    /// </summary>
    [SerializeField]
    private GameObject _charasOfA;
    [SerializeField]
    private GameObject _charasOfB;

    [SerializeField]
    public CharaUI _charaUIPrefab;

    /// <summary>
    /// InstantiateCharacterAt picks one of these six character prefabs from the PrefabName in a
    /// character's CSV row. CreateInitialCharacters hands the same six to CharacterCSVLoader under
    /// matching keys.
    /// </summary>
    [SerializeField]
    public GameObject _fighterPrefab;
    [SerializeField]
    public GameObject _thiefPrefab;
    [SerializeField]
    public GameObject _priestPrefab;
    [SerializeField]
    public GameObject _desertGuardPrefab;
    /// <summary>
    /// SetupAIVisualEffect picks one entry from this pool at random for each side. An empty or null
    /// list makes SetRandomVisualEffectToAI log a warning and spawn nothing.
    /// </summary>
    [SerializeField]
    public List<GameObject> _visualEffectPrefabs = new List<GameObject>();

    [SerializeField]
    public GameObject _armourPrefab;
    [SerializeField]
    public GameObject _magePrefab;

    /// <summary>
    /// The opening transition, the AI thinking pulse and the error popup all drive this overlay.
    /// The last two go through _backgroundOverlayTween, so each kills the other's tween before
    /// starting its own.
    /// </summary>
    [SerializeField]
    public UnityEngine.UI.Image _backgroundOverlay;

    /// <summary>
    /// _battleMessageTMP holds the text and _battleMessage the panel that DisplayMessage shows for
    /// 3 seconds. Both must be set, or the message is not shown.
    /// </summary>
    [SerializeField]
    public TextMeshProUGUI _battleMessageTMP;

    [SerializeField]
    public GameObject _battleMessage;

    /// <summary>
    /// _promptWindow and _responseWindow are shown only while TogglePause has the battle paused.
    /// </summary>
    [SerializeField]
    public GameObject _promptWindow;

    [SerializeField]
    public GameObject _responseWindow;

    [SerializeField]
    public TextMeshProUGUI _popUpTMP;

    [SerializeField]
    public UnityEngine.UI.Button _popUpOkButton;

    [SerializeField]
    public GameObject _popUp;



    [SerializeField]
    public TextMeshProUGUI _playerAName;
    [SerializeField]
    public TextMeshProUGUI _playerAProvider;
    [SerializeField]
    public TextMeshProUGUI _playerAStatus;
    [SerializeField]
    public TextMeshProUGUI _playerBName;
    [SerializeField]
    public TextMeshProUGUI _playerBProvider;
    [SerializeField]
    public TextMeshProUGUI _playerBStatus;

    /// <summary>
    /// Each side's fukidasi image and text show the strategy string passed to StopAIThinkingGlow
    /// for 3 seconds. ShowStrategyFukidasi needs both of them set.
    /// </summary>
    [SerializeField]
    public Image _playerAFukidasi;
    [SerializeField]
    public TextMeshProUGUI _playerAFukidasiTMP;
    [SerializeField]
    public Image _playerBFukidasi;
    [SerializeField]
    public TextMeshProUGUI _playerBFukidasiTMP;

    /// <summary>
    /// ShowActionCards fills these containers, and ClearActionCards empties and deactivates them.
    /// Each container's RectTransform size drives the card grid in ArrangeActionCards.
    /// </summary>
    [SerializeField]
    public GameObject _actionCardsOfA;
    [SerializeField]
    public GameObject _actionCardsOfB;
    [SerializeField]
    public ActionCard _actionCardPrefab;


    /// <summary>
    /// When the battle is paused this is shown at its latest record. It also receives the battle id
    /// from SetBattleId.
    /// </summary>
    [SerializeField]
    public BattleLogController _battleLogController;

    /// <summary>
    /// This button toggles the pause that also opens the log and AI windows. _pauseButton toggles
    /// the same pause flag without opening them.
    /// </summary>
    [SerializeField]
    public UnityEngine.UI.Button _showAiCommunicationButton;

    [SerializeField]
    public UnityEngine.UI.Button _statusToggleButton;


    [SerializeField]
    public UnityEngine.UI.Button _backButton;

    [SerializeField]
    public UnityEngine.UI.Button _pauseButton;

    /// <summary>
    /// Each DisplayBattleCharacters call gives _aiOfA and _aiOfB one random visual effect each,
    /// replacing whatever children they had.
    /// </summary>
    [SerializeField]
    public GameObject _aiOfA;
    [SerializeField]
    public GameObject _aiOfB;




    /// <summary>
    /// Awake sets this and every static method reads it. It is the only route static callers have
    /// to the serialized fields.
    /// </summary>
    private static BattleScene _instance;
    /// <summary>
    /// Holds the banner coroutine that is running now. A new message stops it first, so its
    /// 3-second timer cannot hide the newer text.
    /// </summary>
    private static Coroutine _messageDisplayCoroutine;


    /// <summary>
    /// _isPaused and _isStatusPanelVisible can each freeze time. When one of them is turned off,
    /// Time.timeScale goes back to 1 only if the other is off as well.
    /// </summary>
    private bool _isPaused = false;
    /// <summary>
    /// Start creates this and passes its token to GameRunner.Main. OnDestroy cancels and disposes
    /// it.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Every CharaUI spawned by InstantiateCharacterUI goes in this list, so ToggleStatusPanels can
    /// reach them all. DisplayBattleCharacters clears it along with the old characters.
    /// </summary>
    private List<CharaUI> _allCharaUIs = new List<CharaUI>();
    private bool _isStatusPanelVisible = false;
    /// <summary>
    /// The delayed BGM start. OnDestroy kills it so it cannot fire after the scene is gone.
    /// </summary>
    private Tween _bgmDelayTween;
    /// <summary>
    /// The final local position of each spawned character object. Characters are spawned 8 units
    /// off to the side, and AnimateCharacterEntrance jumps only the objects found here back to
    /// these positions.
    /// </summary>
    private static Dictionary<GameObject, Vector3> _characterTargetPositions = new Dictionary<GameObject, Vector3>();

    /// <summary>
    /// One glow sequence per team key, PlayerA or PlayerB. A count of 0 is how several methods test
    /// that no team is still thinking.
    /// </summary>
    private static Dictionary<string, Tween> _glowTweens = new Dictionary<string, Tween>();
    /// <summary>
    /// The outline width and colour of a name label, saved before its glow starts. They are
    /// restored and then removed when the glow stops.
    /// </summary>
    private static Dictionary<string, (float width, Color color)> _originalOutlineProperties = new Dictionary<string, (float width, Color color)>();
    /// <summary>
    /// The camera's home position. It is captured on a thinking start when no value is saved, and
    /// cleared once the camera has returned with no glow running.
    /// </summary>
    private static Vector3? _originalCameraPosition = null;
    private static Tween _cameraTween = null;

    /// <summary>
    /// The real-time start (Time.realtimeSinceStartup) of each team's thinking. Both the ticking
    /// label and the final elapsed time read it.
    /// </summary>
    private static Dictionary<string, float> _aiThinkingStartTimes = new Dictionary<string, float>();
    /// <summary>
    /// The status-label coroutine for each team. It is stopped when that team's thinking ends or
    /// restarts.
    /// </summary>
    private static Dictionary<string, Coroutine> _aiThinkingCoroutines = new Dictionary<string, Coroutine>();
    /// <summary>
    /// The one tween that drives _backgroundOverlay's alpha, whichever feature started it.
    /// </summary>
    private static Tween _backgroundOverlayTween = null;

    private void Awake()
    {
        // This is assigned before anything else, because the static entry points and the message
        // handler attached in OnEnable all go through it.
        _instance = this;


        // The AI communication button pauses through TogglePause. SetupButton runs the update
        // action once, at the end of setup.
        SetupButton(_showAiCommunicationButton,
            () => TogglePause(),
            () => UpdateAICommunicationButtonText());

        SetupButton(_statusToggleButton,
            () => ToggleStatusPanels(),
            null,
            "Status Toggle Button");

        // SetupButton first writes the given label, then UpdatePauseButtonText overwrites it with
        // the label chosen from _isPaused.
        SetupButton(_pauseButton,
            () => OnPauseButtonClick(),
            () => UpdatePauseButtonText(),
            "Test Button",
            "一時停止");
        // The banner starts hidden. DisplayMessage shows it for each message, and PlayVSAnimation
        // turns it back on at the end of the intro.
        if (_battleMessage != null)
        {
            _battleMessage.SetActive(false);
        }
        // This only logs missing references; Awake carries on either way.
        ValidateRequiredComponents();
    }

    /// <summary>
    /// The type test passes only when the runtime list is exactly List&lt;BaseAction&gt;. For any
    /// other element type, nothing is added. A call that passes a List&lt;BaseAction&gt; without an
    /// explicit type argument binds to the non-generic ShowActionCards further down, because C#
    /// prefers the non-generic method when parameter types tie. That overload builds card objects
    /// instead of messages.
    /// </summary>
    public static void ShowActionCards<T>(List<T> actions, bool isTeamATurn)
    {
        if (actions is List<BaseAction> baseActions)
        {
            string playerName = isTeamATurn ? (_instance?._playerAName?.text ?? "Player A") : (_instance?._playerBName?.text ?? "Player B");
            BattleMessage.Add(LocalizationDictionary.Get("{0} のアクションカード:", playerName));

            foreach (var action in baseActions)
            {
                // Each action is added as its own indented line, after the header line naming the
                // player.
                string actionCardInfo = "   - " + action.Name + ": " + action.GetOnlyDescription();
                BattleMessage.Add(actionCardInfo);
            }
        }
    }


    /// <summary>
    /// With a null button, this logs a warning only when warningName is given, then returns without
    /// running updateAction.
    /// </summary>
    private void SetupButton(UnityEngine.UI.Button button, UnityEngine.Events.UnityAction action, System.Action updateAction = null, string warningName = null, string buttonText = null)
    {
        if (button == null)
        {
            if (!string.IsNullOrEmpty(warningName))
            {
                CustomLogger.LogWarning($"{warningName} が Director で設定されていません");
            }
            return;
        }

        // Clearing existing listeners first stops a second setup call from stacking handlers,
        // which would run the action twice per click.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            // Every button set up here plays the click sound before its action runs.
            UnityViewManager.PlaySE("button_press1");
            action();
        });

        var image = button.GetComponent<UnityEngine.UI.Image>();
        // An Image with raycastTarget off would not receive the pointer events the button relies
        // on, so it is switched on.
        if (image != null && !image.raycastTarget)
        {
            image.raycastTarget = true;
        }

        if (!string.IsNullOrEmpty(buttonText))
        {
            var tmpText = button.GetComponentInChildren<TextMeshProUGUI>();
            if (tmpText != null)
            {
                tmpText.text = buttonText;
            }
        }

        // updateAction runs after buttonText is applied, so a label computed from state replaces
        // the fixed text.
        updateAction?.Invoke();
    }


    /// <summary>
    /// Showing the status panels freezes Time.timeScale and hides the message and card areas.
    /// Hiding them sets the time scale back to 1, or leaves it at 0 while the battle is paused.
    /// </summary>
    private void ToggleStatusPanels()
    {
        _isStatusPanelVisible = !_isStatusPanelVisible;

        if (_isStatusPanelVisible)
        {
            Time.timeScale = 0f;

            _battleMessage?.SetActive(false);
            _actionCardsOfA?.SetActive(false);
            _actionCardsOfB?.SetActive(false);
        }
        else
        {
            Time.timeScale = _isPaused ? 0f : 1f;

            _battleMessage?.SetActive(true);
            _actionCardsOfA?.SetActive(true);
            _actionCardsOfB?.SetActive(true);
        }

        foreach (var charaUI in _allCharaUIs)
        {
            charaUI?.SetStatusPanelVisible(_isStatusPanelVisible);
        }
        _statusToggleButton.GetComponentInChildren<TextMeshProUGUI>();
    }

    /// <summary>
    /// Pausing freezes time, opens the battle log at its latest record, and shows the prompt and
    /// response windows. Resuming hides them again and sets Time.timeScale to 1, unless the status
    /// panels are open. While the scale is 0, coroutines waiting on WaitForSeconds (such as the
    /// banner timer) stall.
    /// </summary>
    private void TogglePause()
    {
        _isPaused = !_isPaused;

        if (_isPaused)
        {
            Time.timeScale = 0f;

            if (_battleLogController != null)
            {
                _battleLogController.gameObject.SetActive(true);
                _battleLogController.ShowLatestRecord();
            }
            _responseWindow?.SetActive(true);
            _promptWindow?.SetActive(true);
        }
        else
        {
            Time.timeScale = _isStatusPanelVisible ? 0f : 1f;
            _battleLogController?.gameObject.SetActive(false);
            _responseWindow?.SetActive(false);
            _promptWindow?.SetActive(false);
        }

        UpdateAICommunicationButtonText();
    }

    private void UpdateAICommunicationButtonText()
    {
        if (_showAiCommunicationButton == null)
        {
            return;
        }

        _showAiCommunicationButton.GetComponentInChildren<TextMeshProUGUI>();
    }

    /// <summary>
    /// Shows one label while paused and the other while running. OnPauseButtonClick calls it after
    /// each toggle, and SetupButton calls it once during setup.
    /// </summary>
    private void UpdatePauseButtonText()
    {
        if (_pauseButton == null)
        {
            return;
        }

        var buttonText = _pauseButton.GetComponentInChildren<TextMeshProUGUI>();
        if (buttonText != null)
        {
            buttonText.text = _isPaused ? "再開" : "一時停止";
        }
    }

    private void OnEnable()
    {
        // The handler is attached only while this scene object is enabled, so banner messages
        // reach the screen only during that time.
        BattleMessage.OnMessageAdded += OnBattleMessageAdded;
    }

    private void OnDisable()
    {
        BattleMessage.OnMessageAdded -= OnBattleMessageAdded;
    }

    /// <summary>
    /// A static handler: it forwards to whichever object _instance points at, and drops the message
    /// when there is none.
    /// </summary>
    private static void OnBattleMessageAdded(string message)
    {
        if (_instance != null)
        {
            _instance.DisplayMessageImmediately(message);
        }
    }

    private void DisplayMessageImmediately(string message)
    {
        // The previous coroutine is stopped first so its pending hide cannot close the banner
        // early. Each message therefore stays up for 3 seconds after the latest one arrived.
        if (_messageDisplayCoroutine != null)
        {
            StopCoroutine(_messageDisplayCoroutine);
        }

        _messageDisplayCoroutine = StartCoroutine(DisplayMessage(message));
    }



    /// <summary>
    /// Checks four references the scene cannot work without. It logs one error per missing
    /// reference, then one summary line if any were missing.
    /// </summary>
    private void ValidateRequiredComponents()
    {
        bool hasError = false;

        if (_battleMessageTMP == null)
        {
            CustomLogger.LogError("Director: _battleMessageTMP が設定されていません！バトルメッセージが表示されません。");
            hasError = true;
        }

        if (_charaUIPrefab == null)
        {
            CustomLogger.LogError("Director: _charaUIPrefab が設定されていません！");
            hasError = true;
        }

        if (_charasOfA == null)
        {
            CustomLogger.LogError("Director: _charasOfA が設定されていません！");
            hasError = true;
        }

        if (_charasOfB == null)
        {
            CustomLogger.LogError("Director: _charasOfB が設定されていません！");
            hasError = true;
        }

        if (hasError)
        {
            CustomLogger.LogError("=== Director: 必須コンポーネントが不足しています。Inspectorで設定してください ===");
        }
    }

    /// <summary>
    /// Lets code without its own MonoBehaviour run a coroutine on this object. With no instance,
    /// the coroutine is never started. Coroutines started here end when StopAllCoroutines runs in
    /// OnDestroy.
    /// </summary>
    public static void RunCoroutine(IEnumerator coroutine)
    {
        if (_instance != null)
        {
            _instance.StartCoroutine(coroutine);
        }
    }

    private void SetPrefabs()
    {
        // Places each non-null prefab under _charasOfA in a row, 2 units apart. The index advances
        // even for a null prefab, so its slot stays empty: with _thiefPrefab missing, the fighter
        // sits at x 0 and the priest at x 4.
        const float spacing = 2f;
        int index = 0;

        InstantiatePrefab(_fighterPrefab, index++, spacing);
        InstantiatePrefab(_thiefPrefab, index++, spacing);
        InstantiatePrefab(_priestPrefab, index++, spacing);
        InstantiatePrefab(_desertGuardPrefab, index++, spacing);
        InstantiatePrefab(_armourPrefab, index++, spacing);
        InstantiatePrefab(_magePrefab, index++, spacing);

    }

    /// <summary>
    /// Both catch blocks keep exceptions from escaping this async void method, so a failing or
    /// cancelled game loop is logged through CustomLogger instead.
    /// </summary>
    private async void Start()
    {
        _cancellationTokenSource = new CancellationTokenSource();
        // The opening transition runs as a coroutine alongside the awaited game loop, not before
        // it.
        StartCoroutine(PlayOpeningTransition());

        // The BGM starts half a second in. The this != null check uses Unity's destroyed-object
        // comparison, so music does not start if the scene was torn down before the call fires.
        _bgmDelayTween = DOVirtual.DelayedCall(0.5f, () =>
        {
            if (this != null && gameObject != null)
            {
                UnityViewManager.PlayBattleBGM("PerituneMaterial_Flap2_loop");
            }
        });

        try
        {
            // Runs until the game ends or OnDestroy cancels the token. If cancellation surfaces as
            // OperationCanceledException, it is logged as a normal stop rather than an error.
            await GameRunner.Main(new string[0], _cancellationTokenSource.Token);
        }
        catch (System.OperationCanceledException)
        {
            CustomLogger.Log("[Director] ゲームがキャンセルされました");
        }
        catch (System.Exception ex)
        {
            CustomLogger.LogError($"[Director] ゲームエラー: {ex.Message}");
        }
    }

    /// <summary>
    /// This Instantiate overload takes a world-space position, so x = index * spacing is measured
    /// in world units, not relative to _charasOfA.
    /// </summary>
    private void InstantiatePrefab(GameObject prefab, int index, float spacing)
    {
        if (prefab != null)
        {
            Vector3 position = new Vector3(index * spacing, 0, 0);
            Instantiate(prefab, position, Quaternion.identity, _charasOfA.transform);
        }
    }

    /// <summary>
    /// Without an instance, the loader receives a null map. Otherwise the keys match the PrefabName
    /// values that InstantiateCharacterAt switches on, so both paths pick the same prefab for a
    /// character.
    /// </summary>
    public static List<Character> CreateInitialCharacters()
    {
        if (_instance == null)
        {
            return CharacterCSVLoader.CreateCharactersWithPrefabs(null);
        }

        var prefabMap = new Dictionary<string, GameObject>
        {
            { "ArmourPrefab", _instance._armourPrefab },
            { "FighterPrefab", _instance._fighterPrefab },
            { "DesertGuardPrefab", _instance._desertGuardPrefab },
            { "ThiefPrefab", _instance._thiefPrefab },
            { "PriestPrefab", _instance._priestPrefab },
            { "MagePrefab", _instance._magePrefab }
        };

        return CharacterCSVLoader.CreateCharactersWithPrefabs(prefabMap);
    }

    /// <summary>
    /// Rebuilds both teams. It destroys old characters, forgets their UIs and entrance targets,
    /// gives each AI a fresh effect, then spawns one character per generated position. Team A
    /// positions come from x -7 to -1 and y -3 to 1, and team B from x 1 to 7, which leaves a
    /// 2-unit gap at the centre. If the generator returns fewer points than characters, the extra
    /// characters are left untouched.
    /// </summary>
    public static void DisplayBattleCharacters(List<Character> playerACharacters, List<Character> playerBCharacters)
    {
        if (_instance == null)
        {
            return;
        }

        // Destroy takes effect at the end of the frame, so the old characters still exist while
        // the new ones are spawned in this same call.
        ClearCharacters();

        _instance._allCharaUIs.Clear();

        _characterTargetPositions.Clear();

        SetRandomVisualEffectToAI();

        var teamAPositions = GeneratePoissonDiskPositions(
            new Rect(-7, -3, 6, 4),
            3f,
            playerACharacters.Count
        );

        var teamBPositions = GeneratePoissonDiskPositions(
            new Rect(1, -3, 6, 4),
            3f,
            playerBCharacters.Count
        );

        for (int i = 0; i < playerACharacters.Count && i < teamAPositions.Count; i++)
        {
            var characterObject = InstantiateCharacterAt(playerACharacters[i].Id, true, teamAPositions[i]);

            playerACharacters[i].InstantiatedObject = characterObject;
            if (characterObject != null)
            {
                // The generated spot is stored as the entrance target before the object is pushed
                // 8 units left. A character generated at (-4, -1) starts at (-12, -1), and
                // AnimateCharacterEntrance jumps it back.
                _characterTargetPositions[characterObject] = characterObject.transform.localPosition;

                characterObject.transform.localPosition += Vector3.left * 8f;
            }

            // InstantiateCharacterUI returns null for a null object, so a character whose prefab
            // could not be resolved gets neither an object nor a UI.
            var charaUI = InstantiateCharacterUI(playerACharacters[i], characterObject, true);
            playerACharacters[i].CharaUI = charaUI;
        }

        for (int i = 0; i < playerBCharacters.Count && i < teamBPositions.Count; i++)
        {
            var characterObject = InstantiateCharacterAt(playerBCharacters[i].Id, false, teamBPositions[i]);

            playerBCharacters[i].InstantiatedObject = characterObject;
            if (characterObject != null)
            {
                // Team B mirrors this from the right: a target of (4, -1) starts at (12, -1).
                _characterTargetPositions[characterObject] = characterObject.transform.localPosition;

                characterObject.transform.localPosition += Vector3.right * 8f;
            }

            var charaUI = InstantiateCharacterUI(playerBCharacters[i], characterObject, false);
            playerBCharacters[i].CharaUI = charaUI;
        }
    }

    /// <summary>
    /// Spreads up to targetCount points over the area so that they stay at least minDistance apart.
    /// It seeds one random point, then repeatedly picks a random active point and tries up to 30
    /// candidates around it. Every candidate that is inside the area and far enough from all points
    /// is kept and becomes active. An active point that yields none in a round is retired. With
    /// targetCount 0, the result still holds the seed point.
    /// </summary>
    private static List<Vector2> GeneratePoissonDiskPositions(Rect area, float minDistance, int targetCount)
    {
        var points = new List<Vector2>();
        var activeList = new List<Vector2>();
        const int maxAttempts = 30;

        var firstPoint = new Vector2(
            area.x + (float)ReplayableRandom.NextDouble() * area.width,
            area.y + (float)ReplayableRandom.NextDouble() * area.height
        );
        points.Add(firstPoint);
        activeList.Add(firstPoint);

        // Stops once enough points are found, or once every active point has been retired.
        while (activeList.Count > 0 && points.Count < targetCount)
        {
            int randomIndex = ReplayableRandom.Next(activeList.Count);
            var center = activeList[randomIndex];
            bool foundValidPoint = false;

            // One centre can add several points in a single round. The attempt loop ends early
            // only when the target count is reached.
            for (int attempt = 0; attempt < maxAttempts && points.Count < targetCount; attempt++)
            {
                var newPoint = GeneratePointAround(center, minDistance);

                if (IsPointInArea(newPoint, area) && IsValidPoint(newPoint, points, minDistance))
                {
                    activeList.Add(newPoint);
                    points.Add(newPoint);
                    foundValidPoint = true;
                }
            }

            if (!foundValidPoint)
            {
                activeList.RemoveAt(randomIndex);
            }
        }

        // When disk sampling runs out of room, up to 100 uniform random points are tried with the
        // spacing relaxed to 0.6 × minDistance, which is 1.8 units for the callers' 3. The result
        // can still hold fewer than targetCount points.
        if (points.Count < targetCount)
        {
            for (int i = 0; i < 100 && points.Count < targetCount; i++)
            {
                var randomPoint = new Vector2(
                    area.x + (float)ReplayableRandom.NextDouble() * area.width,
                    area.y + (float)ReplayableRandom.NextDouble() * area.height
                );

                if (IsValidPoint(randomPoint, points, minDistance * 0.6f))
                {
                    points.Add(randomPoint);
                }
            }
        }

        return points;
    }

    /// <summary>
    /// Returns a point at a random angle and a distance in [minDistance, 2 × minDistance). With
    /// minDistance 3, draws of 0.25 and 0.5 give angle π/2 and distance 4.5, which puts the point
    /// 4.5 straight above the centre. In the callers' 4-unit-tall areas, such a candidate always
    /// fails IsPointInArea.
    /// </summary>
    private static Vector2 GeneratePointAround(Vector2 center, float minDistance)
    {
        float angle = (float)ReplayableRandom.NextDouble() * 2 * Mathf.PI;
        float distance = minDistance * (1f + (float)ReplayableRandom.NextDouble());

        return new Vector2(
            center.x + distance * Mathf.Cos(angle),
            center.y + distance * Mathf.Sin(angle)
        );
    }

    private static bool IsPointInArea(Vector2 point, Rect area)
    {
        // Both edges count as inside, so a point exactly on the boundary is accepted.
        return point.x >= area.x && point.x <= area.x + area.width &&
               point.y >= area.y && point.y <= area.y + area.height;
    }

    /// <summary>
    /// Compares against every existing point. A distance exactly equal to minDistance passes.
    /// </summary>
    private static bool IsValidPoint(Vector2 newPoint, List<Vector2> existingPoints, float minDistance)
    {
        foreach (var existingPoint in existingPoints)
        {
            if (Vector2.Distance(newPoint, existingPoint) < minDistance)
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// Returns null and spawns nothing when any of these is missing: the instance, a CSV row for
    /// the id, a PrefabName among the six known names, the prefab field for that name, or the team
    /// parent.
    /// </summary>
    private static GameObject InstantiateCharacterAt(string characterId, bool isTeamA, Vector2 position)
    {
        if (_instance == null)
        {
            return null;
        }

        var characterData = CharacterCSVLoader.GetCharacterData(characterId);
        if (characterData == null)
        {
            return null;
        }

        GameObject characterPrefab = null;
        switch (characterData.PrefabName)
        {
            case "ArmourPrefab":
                characterPrefab = _instance._armourPrefab;
                break;
            case "FighterPrefab":
                characterPrefab = _instance._fighterPrefab;
                break;
            case "DesertGuardPrefab":
                characterPrefab = _instance._desertGuardPrefab;
                break;
            case "ThiefPrefab":
                characterPrefab = _instance._thiefPrefab;
                break;
            case "PriestPrefab":
                characterPrefab = _instance._priestPrefab;
                break;
            case "MagePrefab":
                characterPrefab = _instance._magePrefab;
                break;
            default:
                break;
        }

        if (characterPrefab == null)
        {
            return null;
        }

        GameObject parent = isTeamA ? _instance._charasOfA : _instance._charasOfB;

        if (parent == null)
        {
            return null;
        }

        Vector3 adjustedPosition = new Vector3(position.x, position.y, 0);
        var characterObject = Instantiate(characterPrefab, parent.transform);
        // The position is set as localPosition after parenting, so generated points are relative
        // to the team parent rather than world space as in InstantiatePrefab.
        characterObject.transform.localPosition = adjustedPosition;

        // Team B faces the other way by negating its x scale, so (1, 1, 1) becomes (-1, 1, 1).
        if (!isTeamA)
        {
            Vector3 scale = characterObject.transform.localScale;
            scale.x *= -1f;
            characterObject.transform.localScale = scale;
        }

        return characterObject;
    }
    /// <summary>
    /// Spawns the CharaUI as a child of the character, 2 units above its origin, initialises it
    /// with the character and registers it in _allCharaUIs. It returns null without spawning when
    /// the object, the prefab or the instance is missing.
    /// </summary>
    private static CharaUI InstantiateCharacterUI(Character character, GameObject characterObject, bool isTeamA)
    {
        if (_instance == null || _instance._charaUIPrefab == null || characterObject == null)
        {
            return null;
        }

        var uiObject = Object.Instantiate(_instance._charaUIPrefab, characterObject.transform);

        uiObject.transform.localPosition = new Vector3(0, 2, 0);

        // The UI inherits team B's mirrored parent, so flipping its own x scale as well cancels
        // out: -1 × -1 gives 1, and the text reads the normal way.
        if (!isTeamA)
        {
            Vector3 scale = uiObject.transform.localScale;
            scale.x *= -1f;
            uiObject.transform.localScale = scale;
        }

        var charaUI = uiObject.GetComponent<CharaUI>();
        if (charaUI != null)
        {
            charaUI.Initialize(character);
            _instance._allCharaUIs.Add(charaUI);
        }

        return charaUI;
    }


    private static void ClearCharacters()
    {
        if (_instance == null)
        {
            return;
        }

        ClearTeamChildren(_instance._charasOfA);
        ClearTeamChildren(_instance._charasOfB);
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so the children, and childCount, stay as they
    /// are until then.
    /// </summary>
    private static void ClearTeamChildren(GameObject teamObject)
    {
        if (teamObject == null)
        {
            return;
        }

        for (int i = teamObject.transform.childCount - 1; i >= 0; i--)
        {
            Object.Destroy(teamObject.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Needs a non-empty effect pool; otherwise it warns and leaves both AI objects as they are.
    /// </summary>
    private static void SetRandomVisualEffectToAI()
    {
        if (_instance == null)
        {
            return;
        }

        if (_instance._visualEffectPrefabs == null || _instance._visualEffectPrefabs.Count == 0)
        {
            CustomLogger.LogWarning("Director: _visualEffectPrefabs が設定されていません。");
            return;
        }

        SetupAIVisualEffect(_instance._aiOfA, "PlayerA");
        SetupAIVisualEffect(_instance._aiOfB, "PlayerB");
    }


    /// <summary>
    /// Replaces the AI object's children with one effect chosen at random from the pool, placed at
    /// its origin with unit scale. A null pool entry leaves the object empty.
    /// </summary>
    private static void SetupAIVisualEffect(GameObject aiObject, string playerId)
    {
        if (aiObject == null)
        {
            return;
        }

        for (int i = aiObject.transform.childCount - 1; i >= 0; i--)
        {
            Object.Destroy(aiObject.transform.GetChild(i).gameObject);
        }

        int randomIndex = ReplayableRandom.Next(_instance._visualEffectPrefabs.Count);
        var selectedEffect = _instance._visualEffectPrefabs[randomIndex];

        if (selectedEffect != null)
        {
            var effectInstance = Instantiate(selectedEffect, aiObject.transform);
            effectInstance.transform.localPosition = Vector3.zero;
            effectInstance.transform.localScale = Vector3.one;
        }
    }


    /// <summary>
    /// Needs both the text and the panel; with either unset, the coroutine ends at once and shows
    /// nothing. Alpha is set to 1 whatever the current colour, so text faded earlier becomes
    /// visible. The 3-second wait runs on scaled time, so a message shown while paused stays up
    /// until time resumes.
    /// </summary>
    private IEnumerator DisplayMessage(string message)
    {
        if (_battleMessageTMP != null && _battleMessage != null)
        {
            _battleMessageTMP.text = message;

            var color = _battleMessageTMP.color;
            color.a = 1f;
            _battleMessageTMP.color = color;

            _battleMessage.SetActive(true);

            yield return new WaitForSeconds(3f);

            _battleMessage.SetActive(false);
        }
    }

    public static void SetPlayerNames(string playerAName, string playerBName)
    {
        if (_instance != null)
        {
            SetPlayerText(_instance._playerAName, playerAName);
            SetPlayerText(_instance._playerBName, playerBName);

            // Both status labels are blanked here; the thinking timer fills them later.
            SetPlayerText(_instance._playerAStatus, "");
            SetPlayerText(_instance._playerBStatus, "");
        }
    }

    public static void SetPlayerProviders(string playerAModelName, string playerBModelName)
    {
        if (_instance != null)
        {
            SetPlayerText(_instance._playerAProvider, "");
            SetPlayerText(_instance._playerBProvider, "");
        }
    }

    private static void SetPlayerText(TextMeshProUGUI textComponent, string text)
    {
        if (textComponent != null)
        {
            textComponent.text = text;
        }
    }

    public static void SetBattleId(string battleId)
    {
        // The id is passed on only when both the instance and the log controller exist.
        _instance?._battleLogController?.SetCurrentBattleId(battleId);
    }

    public static void UpdateTurnIndicators(bool isTeamATurn)
    {
        if (_instance != null)
        {
            // Exactly one label is marked as the current turn: A gets isTeamATurn and B its
            // negation.
            _instance._playerAName?.GetComponent<PlayerName>()?.SetMyTurn(isTeamATurn);
            _instance._playerBName?.GetComponent<PlayerName>()?.SetMyTurn(!isTeamATurn);
        }
    }

    /// <summary>
    /// Shows the given actions as cards on one side. ClearActionCards empties and hides both sides
    /// first, so after this call only one side has cards showing. Each card gets its id, localized
    /// name, description, MP cost, CSV action type and success text, plus an icon from Resources
    /// when the CSV row names one. The cards are then laid out, and the container hidden by the
    /// clear is shown again.
    /// </summary>
    public static void ShowActionCards(List<Action> actions, bool isTeamA = true)
    {
        if (_instance == null || _instance._actionCardPrefab == null)
        {
            return;
        }

        GameObject actionCards = isTeamA ? _instance._actionCardsOfA : _instance._actionCardsOfB;

        if (actionCards == null)
        {
            return;
        }

        // Old cards are only marked for destruction here. The layout below works from the new
        // cardRects list, so lingering old children do not affect it.
        ClearActionCards();

        var parentRect = actionCards.GetComponent<RectTransform>();
        if (parentRect == null)
        {
            return;
        }

        var cardRects = new List<RectTransform>();
        for (int i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            var cardObject = Instantiate(_instance._actionCardPrefab, actionCards.transform);

            var actionCard = cardObject.GetComponent<ActionCard>();
            if (actionCard != null)
            {
                string description = action.GetOnlyDescription();
                var cardData = ActionCardCSVLoader.GetActionCardData(action.Id);
                // cardData may be null. actionType is then null too, and the card is still built,
                // only without an icon, and a warning is logged.
                string actionType = cardData?.actionType;
                actionCard.SetActionInfo(action.Id, action.LocalizedName, description, action.MpCost, actionType);

                actionCard.SetSuccessRate(action.GetSuccessRateText());

                if (cardData != null)
                {
                    if (!string.IsNullOrEmpty(cardData.iconPath))
                    {
                        var sprite = Resources.Load<Sprite>(cardData.iconPath);
                        if (sprite != null)
                        {
                            actionCard.SetIcon(sprite);
                        }
                        else
                        {
                            CustomLogger.LogWarning($"[ActionCard] Failed to load icon from path: {cardData.iconPath}");
                        }
                    }
                }
                else
                {
                    CustomLogger.LogWarning($"[ActionCard] No card data found for action: {action.Id}");
                }
            }




            var cardRect = cardObject.GetComponent<RectTransform>();
            if (cardRect != null)
            {
                cardRects.Add(cardRect);
            }
        }

        ArrangeActionCards(cardRects, parentRect);

        actionCards.SetActive(true);
    }

    /// <summary>
    /// Chooses the grid: 1 or 2 cards in one row; 3–4 cards in a 2×2 grid; 5–6 cards in a 3×2 grid.
    /// Beyond 6 cards, it uses as many columns as fit inside a 40-unit margin (each column is the
    /// first card's width plus 10 spacing, with at least 2 columns) and rounds the row count up.
    /// The first card's sizeDelta is taken as the size of every card.
    /// </summary>
    private static void ArrangeActionCards(List<RectTransform> cardRects, RectTransform parentRect)
    {
        if (cardRects.Count == 0)
        {
            return;
        }

        float width = parentRect.rect.width;
        float height = parentRect.rect.height;

        float cardWidth = cardRects[0].sizeDelta.x;
        float cardHeight = cardRects[0].sizeDelta.y;
        float horizontalMargin = 40f;
        float cardSpacing = 10f;

        int totalCards = cardRects.Count;
        int columns, rows;

        if (totalCards <= 2)
        {
            columns = totalCards;
            rows = 1;
        }
        else if (totalCards <= 4)
        {
            columns = 2;
            rows = 2;
        }
        else if (totalCards <= 6)
        {
            columns = 3;
            rows = 2;
        }
        else
        {
            columns = Mathf.Max(2, Mathf.FloorToInt((width - horizontalMargin * 2) / (cardWidth + cardSpacing)));
            rows = Mathf.CeilToInt((float)totalCards / columns);
        }

        float availableWidth = width - horizontalMargin * 2;
        float availableHeight = height - horizontalMargin * 2;

        float targetCardWidth = cardWidth;
        float targetCardHeight = cardHeight;
        float targetCardSpacing = cardSpacing;

        float totalWidthNeeded = (columns * targetCardWidth) + ((columns - 1) * targetCardSpacing);
        float totalHeightNeeded = (rows * targetCardHeight) + ((rows - 1) * targetCardSpacing);

        // Cards only shrink, never grow, and keep their aspect ratio. Example: an 800×500 parent
        // with 5 cards of 200×280 in a 3×2 grid. Available space is 720×420 and the grid needs
        // 620×570, so scale = min(1.16, 0.737, 1) = 0.737, giving cards of about 147×206 with 7.4
        // spacing.
        if (totalWidthNeeded > availableWidth || totalHeightNeeded > availableHeight)
        {
            float scaleX = availableWidth / totalWidthNeeded;
            float scaleY = availableHeight / totalHeightNeeded;
            float scale = Mathf.Min(scaleX, scaleY, 1.0f);

            targetCardWidth *= scale;
            targetCardHeight *= scale;
            targetCardSpacing *= scale;

            foreach (var cardRect in cardRects)
            {
                cardRect.sizeDelta = new Vector2(targetCardWidth, targetCardHeight);
            }
        }

        float finalTotalWidth = (columns * targetCardWidth) + ((columns - 1) * targetCardSpacing);
        float finalTotalHeight = (rows * targetCardHeight) + ((rows - 1) * targetCardSpacing);


        // startX and startY place the first card's centre at the top left, so the grid is centred
        // on anchored position zero. In the example, startX ≈ -154.7 and startY ≈ 106.8.
        float startX = -finalTotalWidth / 2f + targetCardWidth / 2f;
        float startY = finalTotalHeight / 2f - targetCardHeight / 2f;

        for (int i = 0; i < cardRects.Count; i++)
        {
            int row = i / columns;
            int col = i % columns;

            // A short last row is centred on its own. With 5 cards in 3 columns, the last row
            // holds 5 % 3 = 2 cards, whose centres land at about -77.4 and 77.4 in the example
            // instead of under the first two columns.
            int cardsInThisRow = (row == rows - 1 && totalCards % columns != 0) ?
                                 (totalCards % columns) : columns;

            if (cardsInThisRow < columns)
            {
                float rowStartX = -(cardsInThisRow * targetCardWidth + (cardsInThisRow - 1) * targetCardSpacing) / 2f + targetCardWidth / 2f;
                float posX = rowStartX + (col % cardsInThisRow) * (targetCardWidth + targetCardSpacing);
                float posY = startY - row * (targetCardHeight + targetCardSpacing);

                cardRects[i].anchoredPosition = new Vector2(posX, posY);
            }
            else
            {
                float posX = startX + col * (targetCardWidth + targetCardSpacing);
                float posY = startY - row * (targetCardHeight + targetCardSpacing);

                cardRects[i].anchoredPosition = new Vector2(posX, posY);
            }
        }
    }

    /// <summary>
    /// Clears both sides and hides both containers. ShowActionCards turns on again only the side it
    /// fills.
    /// </summary>
    public static void ClearActionCards()
    {
        if (_instance == null)
        {
            return;
        }

        ClearTeamActionCards(_instance._actionCardsOfA);
        ClearTeamActionCards(_instance._actionCardsOfB);
    }





    private static void ClearTeamActionCards(GameObject actionCards)
    {
        if (actionCards == null)
        {
            return;
        }

        int childCount = actionCards.transform.childCount;

        for (int i = childCount - 1; i >= 0; i--)
        {
            var child = actionCards.transform.GetChild(i).gameObject;
            Object.Destroy(child);
        }

        actionCards.SetActive(false);
    }

    /// <summary>
    /// Collects ActionCard components from direct children only, skipping children without one.
    /// </summary>
    private static void CollectActionCards(GameObject actionCards, List<ActionCard> allCards)
    {
        if (actionCards == null)
        {
            return;
        }

        for (int i = 0; i < actionCards.transform.childCount; i++)
        {
            var child = actionCards.transform.GetChild(i).gameObject;
            var actionCard = child.GetComponent<ActionCard>();
            if (actionCard != null)
            {
                allCards.Add(actionCard);
            }
        }
    }

    /// <summary>
    /// Sends each selected card toward the character that chose it and discards the rest.
    /// selectedActionIds and actors are read as parallel lists, up to the shorter length. For ids
    /// [X, Y, X] and actors [p, q, r], the X card flies to p and a copy of it to r, and the Y card
    /// flies to q. Unselected cards stop floating and are removed after 3.5 seconds, when this
    /// coroutine's own waits end. Both containers are hidden 0.1 seconds later.
    /// </summary>
    public static IEnumerator AnimateActionCards(List<string> selectedActionIds, List<GameLogic.Character> actors)
    {
        if (_instance == null)
        {
            yield break;
        }

        var allCards = new List<ActionCard>();

        CollectActionCards(_instance._actionCardsOfA, allCards);
        CollectActionCards(_instance._actionCardsOfB, allCards);

        foreach (var card in allCards)
        {
            string actionId = card.GetActionId();
            var cardActors = new List<GameLogic.Character>();

            for (int i = 0; i < selectedActionIds.Count && i < actors.Count; i++)
            {
                if (selectedActionIds[i] == actionId)
                {
                    cardActors.Add(actors[i]);
                }
            }

            if (cardActors.Count > 0)
            {
                var firstActor = cardActors[0];
                // When the first actor has no spawned object, the card is removed after 0.3
                // seconds. Copies are still made for later actors that do have one.
                if (firstActor != null && firstActor.InstantiatedObject != null)
                {
                    Vector3 targetPosition = firstActor.InstantiatedObject.transform.position;
                    card.MoveToCharacterAndDestroy(targetPosition, 0.5f);
                }
                else
                {
                    card.DestroyImmediate(0.3f);
                }

                for (int i = 1; i < cardActors.Count; i++)
                {
                    var actor = cardActors[i];
                    if (actor != null && actor.InstantiatedObject != null)
                    {
                        // Each copy is cloned from the card's object into the same container, and
                        // its floating animation is switched off before it flies.
                        var cardCopy = Instantiate(card.gameObject, card.transform.parent);
                        var cardCopyComponent = cardCopy.GetComponent<ActionCard>();
                        if (cardCopyComponent != null)
                        {
                            cardCopyComponent.SetSkipFloatingAnimation(true);

                            Vector3 targetPosition = actor.InstantiatedObject.transform.position;
                            cardCopyComponent.MoveToCharacterAndDestroy(targetPosition, 0.5f);
                        }
                    }
                }
            }
            else
            {
                card.StopFloatingAnimation();
                _instance.StartCoroutine(DestroyCardAfterDelay(card, 3.5f));
            }
        }

        // The two waits add up to 3.5 seconds of scaled time, so pausing also delays the hide.
        yield return new WaitForSeconds(0.5f);

        yield return new WaitForSeconds(3f);

        _instance.StartCoroutine(HideActionCardsDelayed(0.1f));
    }

    private static IEnumerator HideActionCardsDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);

        // Rechecked after the wait, because the scene object may have been destroyed in the
        // meantime.
        if (_instance != null)
        {
            HideTeamActionCards(_instance._actionCardsOfA);
            HideTeamActionCards(_instance._actionCardsOfB);
        }
    }

    private static void HideTeamActionCards(GameObject actionCards)
    {
        actionCards?.SetActive(false);
    }

    private static IEnumerator DestroyCardAfterDelay(ActionCard card, float delay)
    {
        yield return new WaitForSeconds(delay);

        // ClearActionCards may already have destroyed the card. Unity's null comparison then skips
        // the call.
        if (card != null)
        {
            card.DestroyImmediate(0.3f);
        }
    }

    /// <summary>
    /// Plays the intro: both name labels fly to opposite corners, a VS text pops in with a canvas
    /// shake, and the labels spin back into place. It takes about 3.8 seconds of scaled time (0.2 +
    /// 1.1 + 2.0 + 0.5). Afterwards it pops in the control buttons and destroys the VS object. It
    /// turns the banner on and sets BattleMessage.CanDisplay only when _battleMessage is set.
    /// </summary>
    public static IEnumerator PlayVSAnimation(string playerAName, string playerBName)
    {
        if (_instance == null)
        {
            yield break;
        }

        if (_instance._playerAName == null || _instance._playerBName == null)
        {
            yield break;
        }

        var canvas = _instance._playerAName.canvas;
        if (canvas == null)
        {
            yield break;
        }

        // The VS text is created at runtime on the name label's canvas, centred, using player A's
        // name font.
        var vsObject = new GameObject("VS_Text");
        vsObject.transform.SetParent(canvas.transform, false);
        var vsText = vsObject.AddComponent<TextMeshProUGUI>();
        vsText.text = "VS";
        vsText.fontSize = 175f;
        vsText.alignment = TextAlignmentOptions.Center;
        vsText.font = _instance._playerAName.font;
        vsText.color = new Color(1f, 0.8f, 0f, 1f);
        vsText.fontStyle = FontStyles.Bold;
        vsText.outlineWidth = 0.2f;
        vsText.outlineColor = Color.black;

        var vsRect = vsObject.GetComponent<RectTransform>();
        vsRect.anchorMin = new Vector2(0.5f, 0.5f);
        vsRect.anchorMax = new Vector2(0.5f, 0.5f);
        vsRect.anchoredPosition = Vector2.zero;
        vsRect.sizeDelta = new Vector2(500, 350);

        // The position, size, colour and outline of both names are saved so the ending can return
        // to them.
        Vector2 playerAOriginalPos = _instance._playerAName.rectTransform.anchoredPosition;
        Vector2 playerBOriginalPos = _instance._playerBName.rectTransform.anchoredPosition;
        float playerAOriginalSize = _instance._playerAName.fontSize;
        float playerBOriginalSize = _instance._playerBName.fontSize;
        Color playerAOriginalColor = _instance._playerAName.color;
        Color playerBOriginalColor = _instance._playerBName.color;
        float playerAOriginalOutlineWidth = _instance._playerAName.outlineWidth;
        float playerBOriginalOutlineWidth = _instance._playerBName.outlineWidth;
        Color32 playerAOriginalOutlineColor = _instance._playerAName.outlineColor;
        Color32 playerBOriginalOutlineColor = _instance._playerBName.outlineColor;

        Vector2 playerAOriginalProviderPos = _instance._playerAProvider?.rectTransform.anchoredPosition ?? Vector2.zero;
        Vector2 playerBOriginalProviderPos = _instance._playerBProvider?.rectTransform.anchoredPosition ?? Vector2.zero;

        _instance._playerAName.text = playerAName;
        _instance._playerBName.text = playerBName;

        var canvasRect = canvas.GetComponent<RectTransform>();
        float canvasWidth = canvasRect.rect.width;
        float canvasHeight = canvasRect.rect.height;

        // Both names grow to size 100, A tinted light blue and B light red. Size and colour are
        // tweened back at the end; outlines are set back after that.
        _instance._playerAName.fontSize = 100;
        _instance._playerAName.color = new Color(0.5f, 0.8f, 1f, 1f);
        _instance._playerAName.fontStyle = FontStyles.Bold;
        _instance._playerAName.outlineWidth = 0.2f;
        _instance._playerAName.outlineColor = Color.black;

        _instance._playerBName.fontSize = 100;
        _instance._playerBName.color = new Color(1f, 0.5f, 0.5f, 1f);
        _instance._playerBName.fontStyle = FontStyles.Bold;
        _instance._playerBName.outlineWidth = 0.2f;
        _instance._playerBName.outlineColor = Color.black;

        // A zero-duration DOFade sets alpha to 0 at once, hiding the names, providers and VS
        // before they animate in.
        _instance._playerAName.DOFade(0f, 0f);
        _instance._playerBName.DOFade(0f, 0f);

        if (_instance._playerAProvider != null)
        {
            _instance._playerAProvider.DOFade(0f, 0f);
        }
        if (_instance._playerBProvider != null)
        {
            _instance._playerBProvider.DOFade(0f, 0f);
        }

        vsText.DOFade(0f, 0f);
        vsRect.localScale = Vector3.zero;

        // Targets are fractions of the canvas size: on a 1920×1080 canvas, A goes to (-480, 270)
        // and B to (384, -270).
        Vector2 playerAVSPos = new Vector2(-canvasWidth * 0.25f, canvasHeight * 0.25f);
        Vector2 playerBVSPos = new Vector2(canvasWidth * 0.2f, -canvasHeight * 0.25f);

        _instance._playerAName.rectTransform.DOAnchorPos(playerAVSPos, 0.25f).SetEase(Ease.OutBack);
        _instance._playerAName.DOFade(1f, 0.25f);

        yield return new WaitForSeconds(0.2f);

        // B starts 0.2 seconds after A, and the VS appears 1.1 seconds after that, once both names
        // have landed.
        _instance._playerBName.rectTransform.DOAnchorPos(playerBVSPos, 0.25f).SetEase(Ease.OutBack);
        _instance._playerBName.DOFade(1f, 0.25f);

        yield return new WaitForSeconds(1.1f);

        vsRect.DOScale(1.2f, 0.15f).SetEase(Ease.OutBack);
        vsText.DOFade(1f, 0.15f);

        // Settles back to 1 once the 1.2 pop has finished.
        vsRect.DOScale(1f, 0.25f).SetDelay(0.15f);

        // Shakes the whole canvas for 0.25 seconds as the VS lands, with the strength fading out.
        DOTween.Sequence()
               .Append(canvas.transform.DOShakePosition(0.25f, strength: 10, vibrato: 20, randomness: 90, snapping: false, fadeOut: true));

        // The VS stays on screen for 2 seconds before everything reverses.
        yield return new WaitForSeconds(2.0f);

        float reverseDuration = 0.5f;

        _instance._playerAName.rectTransform.DOAnchorPos(playerAOriginalPos, reverseDuration).SetEase(Ease.InOutQuad);
        // 720 degrees with FastBeyond360 gives two full turns, A one way and B the other, ending
        // at the orientation it started from.
        _instance._playerAName.rectTransform.DORotate(new Vector3(0, 0, 720), reverseDuration, RotateMode.FastBeyond360).SetEase(Ease.InOutQuad);
        DOTween.To(() => _instance._playerAName.fontSize, x => _instance._playerAName.fontSize = x, playerAOriginalSize, reverseDuration);
        _instance._playerAName.DOColor(playerAOriginalColor, reverseDuration);

        _instance._playerBName.rectTransform.DOAnchorPos(playerBOriginalPos, reverseDuration).SetEase(Ease.InOutQuad);
        _instance._playerBName.rectTransform.DORotate(new Vector3(0, 0, -720), reverseDuration, RotateMode.FastBeyond360).SetEase(Ease.InOutQuad);
        DOTween.To(() => _instance._playerBName.fontSize, x => _instance._playerBName.fontSize = x, playerBOriginalSize, reverseDuration);
        _instance._playerBName.DOColor(playerBOriginalColor, reverseDuration);

        // The VS fades over 70% of the reverse time (0.35 seconds), so it is gone before the names
        // settle.
        vsText.DOFade(0f, reverseDuration * 0.7f);

        yield return new WaitForSeconds(reverseDuration);

        // Outline values are not tweened, so they are set back only after the reverse wait, once
        // the names are in place.
        _instance._playerAName.outlineWidth = playerAOriginalOutlineWidth;
        _instance._playerBName.outlineWidth = playerBOriginalOutlineWidth;
        _instance._playerAName.outlineColor = playerAOriginalOutlineColor;
        _instance._playerBName.outlineColor = playerBOriginalOutlineColor;
        if (_instance._battleMessage != null)
        {
            _instance._battleMessage.SetActive(true);
            BattleMessage.CanDisplay = true;
        }
        _instance.ShowControlButtons();
        Object.Destroy(vsObject);
    }

    /// <summary>
    /// Returns a fixed label for the first model registry whose Get accepts the name, trying them
    /// in the order written, or Unknown if all of them reject it. An ArgumentException is read as
    /// not found; any other exception from a Get propagates to the caller.
    /// </summary>
    private static string GetProviderName(string modelName)
    {
        try
        {
            UserCreatedModels.Get(modelName);
            return "Local LLM";
        }
        catch (System.ArgumentException) { }

        try
        {
            OpenAIModels.Get(modelName);
            return "OpenAI";
        }
        catch (System.ArgumentException) { }

        try
        {
            AnthropicModels.Get(modelName);
            return "Anthropic";
        }
        catch (System.ArgumentException) { }

        try
        {
            OllamaModels.Get(modelName);
            return "Ollama";
        }
        catch (System.ArgumentException) { }

        try
        {
            GoogleModels.Get(modelName);
            return "Google";
        }
        catch (System.ArgumentException) { }

        try
        {
            XAIModels.Get(modelName);
            return "xAI";
        }
        catch (System.ArgumentException) { }

        return "Unknown";
    }

    /// <summary>
    /// Marks one team as thinking: a sound, the overlay pulse, a glowing outline on its name, a
    /// ticking status label, a camera shift and a battle message. Calling it again for the same
    /// team restarts all of these from a clean state.
    /// </summary>
    public static void StartAIThinkingGlow(bool isTeamATurn)
    {
        if (_instance == null)
        {
            return;
        }

        UnityViewManager.PlaySE("buff_magic2");

        // Only labels showing a finished time are cleared; a label that is still ticking is left
        // alone.
        ClearAllThinkingTimeDisplays();

        TextMeshProUGUI targetText = isTeamATurn ? _instance._playerAName : _instance._playerBName;
        if (targetText == null) return;

        string teamKey = isTeamATurn ? "PlayerA" : "PlayerB";

        // This clears any glow, timer coroutine or saved outline left from an earlier start for
        // this team, without the sound or the "finished" message. Without it, the outline saved below
        // would capture the glowing values.
        StopAIThinkingGlowInternal(isTeamATurn, null, playSE: false, showMessage: false);

        if (_instance._backgroundOverlay != null)
        {
            _instance._backgroundOverlay.gameObject.SetActive(true);
            var overlayColor = _instance._backgroundOverlay.color;
            overlayColor.a = 0f;
            _instance._backgroundOverlay.color = overlayColor;

            // The internal stop above may have started the overlay fade-out, since the glow count
            // can be 0 at that point. Killing it here keeps its OnComplete from deactivating the
            // overlay that is being shown.
            _backgroundOverlayTween?.Kill();

            // The pulse fades in to 0.95 over 0.5 seconds, then goes to 0.8 and back to 0.95 over
            // 1.5 seconds each. The whole sequence repeats as a yoyo until it is killed.
            var seq = DOTween.Sequence();
            seq.Append(_instance._backgroundOverlay.DOFade(0.95f, 0.5f).SetEase(Ease.InQuad))
               .Append(_instance._backgroundOverlay.DOFade(0.8f, 1.5f).SetEase(Ease.InOutSine))
               .Append(_instance._backgroundOverlay.DOFade(0.95f, 1.5f).SetEase(Ease.InOutSine))
               .SetLoops(-1, LoopType.Yoyo);
            _backgroundOverlayTween = seq;
        }

        // Saved per team key and removed when the glow stops, so each stop restores exactly what
        // this start recorded.
        _originalOutlineProperties[teamKey] = (targetText.outlineWidth, targetText.outlineColor);
        // The two colours differ slightly, because Unity's Color.yellow is (1, 0.92, 0.016). The
        // outline therefore shifts tone as well as width between 0.2 and 0.1.
        Color thinkingColor1 = new Color(1f, 1f, 0f, 1f);
        Color thinkingColor2 = Color.yellow;

        var thinkingSequence = DOTween.Sequence();
        thinkingSequence
            .Append(DOTween.To(() => targetText.outlineWidth, x => targetText.outlineWidth = x, 0.2f, 0.4f))
            .Join(DOTween.To(() => targetText.outlineColor, x => targetText.outlineColor = x, thinkingColor1, 0.4f))
            .Append(DOTween.To(() => targetText.outlineWidth, x => targetText.outlineWidth = x, 0.1f, 0.4f))
            .Join(DOTween.To(() => targetText.outlineColor, x => targetText.outlineColor = x, thinkingColor2, 0.4f))
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.InOutSine);

        _glowTweens[teamKey] = thinkingSequence;

        // Real time is used so the count does not depend on Time.timeScale.
        _aiThinkingStartTimes[teamKey] = Time.realtimeSinceStartup;

        if (_aiThinkingCoroutines.ContainsKey(teamKey) && _aiThinkingCoroutines[teamKey] != null)
        {
            _instance.StopCoroutine(_aiThinkingCoroutines[teamKey]);
        }
        _aiThinkingCoroutines[teamKey] = _instance.StartCoroutine(UpdateAIThinkingStatus(teamKey));

        var mainCamera = Camera.main;
        if (mainCamera != null)
        {
            // The home position is captured only when none is saved. A start made while the camera
            // is away or returning therefore keeps the true home, not the shifted position.
            if (!_originalCameraPosition.HasValue)
            {
                _originalCameraPosition = mainCamera.transform.position;
            }

            _cameraTween?.Kill();

            // Team A's turn moves the camera 8 units right and team B's 8 units left. From a home
            // of (0, 1, -10), A's turn gives (8, 1, -10).
            Vector3 targetOffset = !isTeamATurn ? Vector3.left * 8f : Vector3.right * 8f;
            Vector3 targetPosition = _originalCameraPosition.Value + targetOffset;
            float cameraDuration = 0.5f;

            _cameraTween = mainCamera.transform.DOMove(targetPosition, cameraDuration).SetEase(Ease.OutCubic);
        }

        string playerName = isTeamATurn ? (_instance?._playerAName?.text ?? "Player A") : (_instance?._playerBName?.text ?? "Player B");
        BattleMessage.Add(LocalizationDictionary.Get("{0} が思考中...", playerName));
    }



    /// <summary>
    /// These overloads default strategy to null and playSE to true, and always post the completion
    /// message.
    /// </summary>
    public static void StopAIThinkingGlow(bool isTeamATurn)
    {
        StopAIThinkingGlow(isTeamATurn, null, true);
    }

    public static void StopAIThinkingGlow(bool isTeamATurn, string strategy)
    {
        StopAIThinkingGlow(isTeamATurn, strategy, true);
    }

    public static void StopAIThinkingGlow(bool isTeamATurn, string strategy, bool playSE)
    {
        StopAIThinkingGlowInternal(isTeamATurn, strategy, playSE, showMessage: true);
    }

    /// <summary>
    /// Ends one team's thinking: it kills the glow, stops the timer, writes the elapsed time, fades
    /// the overlay if no team is still glowing, shows the strategy bubble, restores the outline and
    /// schedules the camera's return. Each step is skipped when its state is missing, which lets
    /// StartAIThinkingGlow call this on a team that was not thinking.
    /// </summary>
    private static void StopAIThinkingGlowInternal(bool isTeamATurn, string strategy, bool playSE, bool showMessage)
    {
        if (playSE)
        {
            UnityViewManager.PlaySE("fo_n");
        }

        string teamKey = isTeamATurn ? "PlayerA" : "PlayerB";

        if (_glowTweens.ContainsKey(teamKey))
        {
            _glowTweens[teamKey]?.Kill();
            _glowTweens.Remove(teamKey);
        }

        if (_aiThinkingCoroutines.ContainsKey(teamKey))
        {
            if (_instance != null && _aiThinkingCoroutines[teamKey] != null)
            {
                _instance.StopCoroutine(_aiThinkingCoroutines[teamKey]);
            }
            _aiThinkingCoroutines.Remove(teamKey);
        }

        if (_aiThinkingStartTimes.ContainsKey(teamKey))
        {
            // Elapsed real time is shown with one decimal, so 12.345 seconds becomes 12.3.
            float thinkingTime = Time.realtimeSinceStartup - _aiThinkingStartTimes[teamKey];
            UpdateAIStatusText(teamKey, LocalizationDictionary.Get("思考完了: {0}秒", thinkingTime.ToString("F1")));
            _aiThinkingStartTimes.Remove(teamKey);
        }

        // The overlay fades out only when no team still has a glow. _glowTweens has just lost this
        // team's entry.
        if (_instance != null && _instance._backgroundOverlay != null && _glowTweens.Count == 0)
        {
            _backgroundOverlayTween?.Kill();

            _backgroundOverlayTween = _instance._backgroundOverlay.DOFade(0f, 0.5f)
                                                                   .SetEase(Ease.InQuad)
                                                                   .OnComplete(() =>
                                                                   {
                                                                       if (_instance._backgroundOverlay != null)
                                                                       {
                                                                           _instance._backgroundOverlay.gameObject.SetActive(false);
                                                                       }
                                                                   });
        }

        if (!string.IsNullOrEmpty(strategy) && _instance != null)
        {
            ShowStrategyFukidasi(teamKey, strategy);
        }

        if (_instance == null) return;

        TextMeshProUGUI targetText = isTeamATurn ? _instance._playerAName : _instance._playerBName;
        if (targetText == null) return;

        // Kills tweens targeting the label itself before the saved outline is written back. The
        // glow sequence was already killed above.
        targetText.DOKill();

        if (_originalOutlineProperties.ContainsKey(teamKey))
        {
            var (originalWidth, originalColor) = _originalOutlineProperties[teamKey];
            targetText.outlineWidth = originalWidth;
            targetText.outlineColor = originalColor;
            _originalOutlineProperties.Remove(teamKey);
        }

        var mainCamera = Camera.main;
        if (mainCamera != null && _originalCameraPosition.HasValue)
        {
            _cameraTween?.Kill();

            float cameraDuration = 0.3f;

            // The camera stays on the acting side for 3.5 seconds, then returns over 0.3 seconds.
            // If a new turn starts in the meantime, this tween is killed in StartAIThinkingGlow and
            // the home position is kept.
            _cameraTween = mainCamera.transform.DOMove(_originalCameraPosition.Value, cameraDuration)
                                             .SetEase(Ease.OutCubic)
                                             .SetDelay(3.5f)
                                             .OnComplete(() =>
                                             {
                                                 // The saved home is dropped only if no team is
                                                 // thinking when the camera arrives, so the next
                                                 // start captures the position afresh.
                                                 if (_glowTweens.Count == 0)
                                                 {
                                                     _originalCameraPosition = null;
                                                 }
                                             });
        }
        // Only the reset call from StartAIThinkingGlow passes false here, which keeps that reset
        // from posting a completion line.
        if (showMessage)
        {
            string playerName = isTeamATurn ? (_instance?._playerAName?.text ?? "Player A") : (_instance?._playerBName?.text ?? "Player B");
            BattleMessage.Add(LocalizationDictionary.Get("{0} の思考完了", playerName));
            if (!string.IsNullOrEmpty(strategy))
            {
                BattleMessage.AddWithoutUnityDisplay(LocalizationDictionary.Get("   戦略: {0}", strategy));
            }
        }
    }

    /// <summary>
    /// Rewrites the team's status label only when the whole-second count changes, checking every
    /// 0.1 seconds: 2.95 seconds still shows 2, and 3.05 shows 3. Elapsed time is real time, but
    /// the 0.1-second wait is scaled, so while Time.timeScale is 0 the label stops updating and
    /// jumps forward on resume. It loops until stopped from outside.
    /// </summary>
    private static IEnumerator UpdateAIThinkingStatus(string teamKey)
    {
        if (_instance == null)
        {
            yield break;
        }

        TextMeshProUGUI statusText = null;

        if (teamKey == "PlayerA" && _instance._playerAStatus != null)
        {
            statusText = _instance._playerAStatus;
        }
        else if (teamKey == "PlayerB" && _instance._playerBStatus != null)
        {
            statusText = _instance._playerBStatus;
        }

        if (statusText == null)
        {
            yield break;
        }

        // With no stored start time, the count starts from the coroutine's first frame.
        float startTime = _aiThinkingStartTimes.ContainsKey(teamKey) ? _aiThinkingStartTimes[teamKey] : Time.realtimeSinceStartup;
        int lastDisplayedSeconds = -1;

        while (true)
        {
            float elapsedTime = Time.realtimeSinceStartup - startTime;
            int displaySeconds = Mathf.FloorToInt(elapsedTime);

            if (displaySeconds != lastDisplayedSeconds)
            {
                statusText.text = LocalizationDictionary.Get("思考中... {0}秒", displaySeconds);
                lastDisplayedSeconds = displaySeconds;
            }

            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Writes the team's status label. Text containing the string LocalizationDictionary returns
    /// for this key also gets the completion highlight; ClearThinkingStatus uses the same test to
    /// find labels to reset.
    /// </summary>
    private static void UpdateAIStatusText(string teamKey, string statusMessage)
    {
        if (_instance == null)
        {
            return;
        }

        TextMeshProUGUI statusText = null;

        if (teamKey == "PlayerA" && _instance._playerAStatus != null)
        {
            statusText = _instance._playerAStatus;
        }
        else if (teamKey == "PlayerB" && _instance._playerBStatus != null)
        {
            statusText = _instance._playerBStatus;
        }

        if (statusText != null)
        {
            statusText.text = statusMessage;

            if (statusMessage.Contains(LocalizationDictionary.Get("思考完了", "Thinking completed")))
            {
                _instance.StartCoroutine(AnimateThinkingCompleteText(statusText));
            }
        }
    }

    /// <summary>
    /// Starts a tween sequence and ends at once. The outline is set to 0.3 in a warm yellow, the
    /// colour flashes pale over 0.2 seconds, then returns to its old colour over 0.3 seconds while
    /// the outline narrows to 0.1. The outline stays at 0.1 until ClearThinkingStatus sets it to 0.
    /// </summary>
    private static IEnumerator AnimateThinkingCompleteText(TextMeshProUGUI statusText)
    {
        if (statusText == null)
        {
            yield break;
        }

        Color originalColor = statusText.color;
        statusText.outlineWidth = 0.3f;
        statusText.outlineColor = new Color(1f, 0.9f, 0.2f, 1f);

        var textSequence = DOTween.Sequence();
        textSequence.Append(statusText.DOColor(new Color(1f, 1f, 0.8f, 1f), 0.2f))
                   .Append(statusText.DOColor(originalColor, 0.3f))
                   .Join(DOTween.To(() => statusText.outlineWidth, x => statusText.outlineWidth = x, 0.1f, 0.3f));

        yield break;
    }

    public static void ClearAllThinkingTimeDisplays()
    {
        if (_instance == null) return;

        ClearThinkingStatus(_instance._playerAStatus);
        ClearThinkingStatus(_instance._playerBStatus);
    }

    /// <summary>
    /// Resets only a label whose text passes the completion test, restoring white text and no
    /// outline.
    /// </summary>
    private static void ClearThinkingStatus(TextMeshProUGUI statusText)
    {
        if (statusText != null && statusText.text.Contains(LocalizationDictionary.Get("思考完了", "Thinking completed")))
        {
            statusText.text = "";
            statusText.color = Color.white;
            statusText.outlineWidth = 0f;
            statusText.outlineColor = Color.black;
        }
    }

    /// <summary>
    /// Puts the strategy text into the team's fukidasi and shows it for 3 seconds. An unknown team
    /// key, or an unset image or text, does nothing.
    /// </summary>
    private static void ShowStrategyFukidasi(string teamKey, string strategy)
    {
        if (_instance == null) return;

        Image fukidasi = null;
        TextMeshProUGUI fukidasiText = null;

        if (teamKey == "PlayerA")
        {
            fukidasi = _instance._playerAFukidasi;
            fukidasiText = _instance._playerAFukidasiTMP;
        }
        else if (teamKey == "PlayerB")
        {
            fukidasi = _instance._playerBFukidasi;
            fukidasiText = _instance._playerBFukidasiTMP;
        }

        if (fukidasi == null || fukidasiText == null) return;

        fukidasiText.text = strategy;

        fukidasi.gameObject.SetActive(true);

        _instance.StartCoroutine(HideFukidasiAfterDelay(fukidasi.gameObject, 3.0f));
    }

    private static IEnumerator HideFukidasiAfterDelay(GameObject fukidasi, float delay)
    {
        yield return new WaitForSeconds(delay);

        if (fukidasi != null)
        {
            fukidasi.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the message in the popup, rebinds the OK button to HideErrorPopup, and fades the
    /// overlay from 0 to 0.8 over 0.2 seconds. Taking over _backgroundOverlayTween stops any
    /// thinking pulse that was running.
    /// </summary>
    public static void ShowErrorPopup(string errorMessage)
    {
        if (_instance == null || _instance._popUp == null || _instance._popUpTMP == null)
        {
            return;
        }

        _instance._popUpTMP.text = errorMessage;

        _instance._popUp.SetActive(true);

        if (_instance._popUpOkButton != null)
        {
            // Listeners are cleared first so that repeated popups do not stack hide handlers.
            _instance._popUpOkButton.onClick.RemoveAllListeners();
            _instance._popUpOkButton.onClick.AddListener(() => HideErrorPopup());
        }

        if (_instance._backgroundOverlay != null)
        {
            _instance._backgroundOverlay.gameObject.SetActive(true);
            var overlayColor = _instance._backgroundOverlay.color;
            overlayColor.a = 0f;
            _instance._backgroundOverlay.color = overlayColor;

            _backgroundOverlayTween?.Kill();
            _backgroundOverlayTween = _instance._backgroundOverlay.DOFade(0.8f, 0.2f).SetEase(Ease.InOutSine);
        }
    }

    /// <summary>
    /// Hides the popup. The overlay fades out and is deactivated only when no thinking glow is
    /// running; otherwise it is left showing.
    /// </summary>
    public static void HideErrorPopup()
    {
        if (_instance == null || _instance._popUp == null)
        {
            return;
        }

        _instance._popUp.SetActive(false);

        if (_instance._backgroundOverlay != null && _glowTweens.Count == 0)
        {
            _backgroundOverlayTween?.Kill();

            _backgroundOverlayTween = _instance._backgroundOverlay.DOFade(0f, 0.15f)
                                                                   .SetEase(Ease.InOutSine)
                                                                   .OnComplete(() =>
                                                                   {
                                                                       if (_instance._backgroundOverlay != null)
                                                                       {
                                                                           _instance._backgroundOverlay.gameObject.SetActive(false);
                                                                       }
                                                                   });
        }
    }

    /// <summary>
    /// Toggles the same _isPaused flag as TogglePause, so either button can end a pause begun by
    /// the other. This one leaves the log, prompt and response windows as they are.
    /// </summary>
    private void OnPauseButtonClick()
    {
        _isPaused = !_isPaused;

        if (_isPaused)
        {
            Time.timeScale = 0f;
        }
        else
        {
            Time.timeScale = _isStatusPanelVisible ? 0f : 1f;
        }

        UpdatePauseButtonText();
    }

    /// <summary>
    /// The overlay starts fully black with all UI hidden and holds for 0.3 seconds, then lightens
    /// to 0.7 alpha over 0.8 seconds. The name and status labels then pop in while the overlay
    /// fades to 0 over 0.5 seconds and is deactivated. Characters jump in after about 1.1 seconds
    /// of scaled time, so only characters displayed by then are animated. Control buttons stay
    /// hidden until PlayVSAnimation shows them.
    /// </summary>
    private IEnumerator PlayOpeningTransition()
    {
        if (_backgroundOverlay != null)
        {
            _backgroundOverlay.gameObject.SetActive(true);
            var overlayColor = Color.black;
            overlayColor.a = 1f;
            _backgroundOverlay.color = overlayColor;
        }

        HideAllUI();

        yield return new WaitForSeconds(0.3f);

        if (_backgroundOverlay != null)
        {
            _backgroundOverlay.DOFade(0.7f, 0.8f).SetEase(Ease.InQuad);
        }

        yield return new WaitForSeconds(0.8f);

        ShowUISequentially();

        if (_backgroundOverlay != null)
        {
            _backgroundOverlay.DOFade(0f, 0.5f).SetEase(Ease.OutSine).OnComplete(() =>
            {
                _backgroundOverlay.gameObject.SetActive(false);
            });
        }

        AnimateCharacterEntrance();
    }

    /// <summary>
    /// Hides the labels, the four control buttons and the banner. ShowUISequentially brings the
    /// labels back and ShowControlButtons the buttons.
    /// </summary>
    private void HideAllUI()
    {
        if (_playerAName != null) _playerAName.gameObject.SetActive(false);
        if (_playerAProvider != null) _playerAProvider.gameObject.SetActive(false);
        if (_playerBName != null) _playerBName.gameObject.SetActive(false);
        if (_playerBProvider != null) _playerBProvider.gameObject.SetActive(false);
        if (_playerAStatus != null) _playerAStatus.gameObject.SetActive(false);
        if (_playerBStatus != null) _playerBStatus.gameObject.SetActive(false);

        if (_showAiCommunicationButton != null) _showAiCommunicationButton.gameObject.SetActive(false);
        if (_statusToggleButton != null) _statusToggleButton.gameObject.SetActive(false);
        if (_backButton != null) _backButton.gameObject.SetActive(false);
        if (_pauseButton != null) _pauseButton.gameObject.SetActive(false);

        if (_battleMessage != null) _battleMessage.SetActive(false);
    }

    /// <summary>
    /// Staggers the labels 0.1 seconds apart: A's name and provider at once, B's at 0.1 seconds,
    /// and both status labels at 0.2. Names and providers grow from scale 0 with an overshoot over
    /// 0.3 seconds.
    /// </summary>
    private void ShowUISequentially()
    {
        float delay = 0.1f;

        if (_playerAName != null)
        {
            DOVirtual.DelayedCall(delay * 0f, () =>
            {
                _playerAName.gameObject.SetActive(true);
                _playerAName.transform.localScale = Vector3.zero;
                _playerAName.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            });
        }

        if (_playerAProvider != null)
        {
            DOVirtual.DelayedCall(delay * 0f, () =>
            {
                _playerAProvider.gameObject.SetActive(true);
                _playerAProvider.transform.localScale = Vector3.zero;
                _playerAProvider.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            });
        }

        if (_playerBName != null)
        {
            DOVirtual.DelayedCall(delay * 1f, () =>
            {
                _playerBName.gameObject.SetActive(true);
                _playerBName.transform.localScale = Vector3.zero;
                _playerBName.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            });
        }

        if (_playerBProvider != null)
        {
            DOVirtual.DelayedCall(delay * 1f, () =>
            {
                _playerBProvider.gameObject.SetActive(true);
                _playerBProvider.transform.localScale = Vector3.zero;
                _playerBProvider.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            });
        }

        if (_playerAStatus != null)
        {
            DOVirtual.DelayedCall(delay * 2f, () =>
            {
                _playerAStatus.gameObject.SetActive(true);
            });
        }

        if (_playerBStatus != null)
        {
            DOVirtual.DelayedCall(delay * 2f, () =>
            {
                _playerBStatus.gameObject.SetActive(true);
            });
        }
    }

    /// <summary>
    /// Pops in the buttons 0.05 seconds apart, each growing from 0 to full scale over 0.2 seconds.
    /// </summary>
    private void ShowControlButtons()
    {
        float delay = 0.1f;

        if (_showAiCommunicationButton != null)
        {
            DOVirtual.DelayedCall(delay * 0f, () =>
            {
                _showAiCommunicationButton.gameObject.SetActive(true);
                _showAiCommunicationButton.transform.localScale = Vector3.zero;
                _showAiCommunicationButton.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
            });
        }

        if (_statusToggleButton != null)
        {
            DOVirtual.DelayedCall(delay * 0.5f, () =>
            {
                _statusToggleButton.gameObject.SetActive(true);
                _statusToggleButton.transform.localScale = Vector3.zero;
                _statusToggleButton.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
            });
        }

        if (_backButton != null)
        {
            DOVirtual.DelayedCall(delay * 1f, () =>
            {
                _backButton.gameObject.SetActive(true);
                _backButton.transform.localScale = Vector3.zero;
                _backButton.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
            });
        }

        if (_pauseButton != null)
        {
            DOVirtual.DelayedCall(delay * 1.5f, () =>
            {
                _pauseButton.gameObject.SetActive(true);
                _pauseButton.transform.localScale = Vector3.zero;
                _pauseButton.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack);
            });
        }
    }

    /// <summary>
    /// Jumps each character that has a saved target back from its 8-unit offset: one 0.5-high hop
    /// over 0.4 seconds, after a random delay of up to 0.15 seconds so they do not land together.
    /// Children without an entry, such as those placed by SetPrefabs, stay where they are.
    /// </summary>
    private void AnimateCharacterEntrance()
    {
        if (_charasOfA != null)
        {
            foreach (Transform child in _charasOfA.transform)
            {
                if (_characterTargetPositions.TryGetValue(child.gameObject, out Vector3 targetPosition))
                {
                    float randomDelay = (float)ReplayableRandom.NextDouble() * 0.15f;
                    child.DOLocalJump(targetPosition, 0.5f, 1, 0.4f)
                        .SetDelay(randomDelay)
                        .SetEase(Ease.OutQuart);
                }
            }
        }

        if (_charasOfB != null)
        {
            foreach (Transform child in _charasOfB.transform)
            {
                if (_characterTargetPositions.TryGetValue(child.gameObject, out Vector3 targetPosition))
                {
                    float randomDelay = (float)ReplayableRandom.NextDouble() * 0.15f;
                    child.DOLocalJump(targetPosition, 0.5f, 1, 0.4f)
                        .SetDelay(randomDelay)
                        .SetEase(Ease.OutQuart);
                }
            }
        }
    }

    /// <summary>
    /// Stops the music, cancels the game loop's token, and releases every static tween, coroutine
    /// and lookup. The static dictionaries outlive this object, so without clearing them they would
    /// carry references to destroyed objects into the next load of this scene.
    /// </summary>
    private void OnDestroy()
    {
        _bgmDelayTween?.Kill();
        UnityViewManager.StopBattleBGM();

        // Cancel comes before Dispose so that the awaited game loop sees the request.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();

        _showAiCommunicationButton?.onClick.RemoveAllListeners();

        // The time scale is global, so a paused battle, or one left with the status panels open,
        // would stay frozen after leaving the scene if it were not reset here.
        if (_isPaused || _isStatusPanelVisible)
        {
            Time.timeScale = 1f;
            _isPaused = false;
        }

        StopAllCoroutines();

        foreach (var tween in _glowTweens.Values)
        {
            tween?.Kill();
        }
        _glowTweens.Clear();
        _originalOutlineProperties.Clear();

        // StopAllCoroutines has already ended these timers on this object; the loop and Clear
        // leave the static dictionary empty for the next scene.
        foreach (var coroutine in _aiThinkingCoroutines.Values)
        {
            if (coroutine != null)
            {
                StopCoroutine(coroutine);
            }
        }
        _aiThinkingCoroutines.Clear();
        _aiThinkingStartTimes.Clear();

        _cameraTween?.Kill();
        _cameraTween = null;
        // Clearing the camera home lets the next scene capture its own starting position.
        _originalCameraPosition = null;

        _backgroundOverlayTween?.Kill();
        _backgroundOverlayTween = null;

        _characterTargetPositions.Clear();
    }


}

/*
 * Mirrors one Character's stats onto Unity UI: a compact HP bar with HP and MP numbers, and a
 * status panel with name, level, HP, MP, attack and defence. Initialize binds the character and
 * hides the panel. After that, Update redraws everything every frame, so callers never have to
 * push changes. SetStatusPanelVisible swaps between the compact view and the panel. Every
 * serialized reference is null-checked, so any of them may be left unassigned in the inspector.
 */
using GameLogic;
using LLMBattle.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// キャラクターUIを管理するクラス
/// HP表示などのUI要素を制御
/// </summary>
public class CharaUI : MonoBehaviour
{
    [Header("HP表示")]
    [SerializeField] private Slider _hpBarSlider;
    [SerializeField] private TextMeshProUGUI _hpText;
    [SerializeField] private TextMeshProUGUI _mpText;

    [Header("ステータス表示パネル")]
    [SerializeField] private GameObject _statusPanel;
    [SerializeField] private TextMeshProUGUI _nameText;
    [SerializeField] private TextMeshProUGUI _hpStatusText;
    [SerializeField] private TextMeshProUGUI _mpStatusText;
    [SerializeField] private TextMeshProUGUI _attackText;
    [SerializeField] private TextMeshProUGUI _defenseText;
    [SerializeField] private TextMeshProUGUI _levelText;

    /// <summary>
    /// Bound by Initialize; while it is null, UpdateUI and the per-frame refresh do nothing.
    /// </summary>
    private Character _character;

    /// <summary>
    /// キャラクターデータを設定して初期化
    /// </summary>
    /// <param name="character">キャラクター</param>
    public void Initialize(Character character)
    {
        _character = character;
        // Fills the texts right away instead of waiting for the next frame's Update.
        UpdateUI();

        // ステータスパネルを初期状態では非表示に
        if (_statusPanel != null)
        {
            _statusPanel.SetActive(false);
        }
    }

    /// <summary>
    /// UIの表示を更新
    /// </summary>
    public void UpdateUI()
    {
        if (_character == null)
        {
            return;
        }

        // HPバーの更新
        if (_hpBarSlider != null)
        {
            // maxValue is set before value so the slider already has the right range when the
            // current HP is clamped into it.
            _hpBarSlider.maxValue = _character.MaxHp;
            _hpBarSlider.value = _character.Hp;
        }

        // HP数値テキストの更新
        if (_hpText != null)
        {
            _hpText.text = $"{_character.Hp}";
        }

        if (_mpText != null)
        {
            _mpText.text = $"{_character.Mp}";
        }

        // ステータスパネルを更新
        UpdateStatusPanel();
    }

    /// <summary>
    /// ステータスパネルを更新
    /// </summary>
    private void UpdateStatusPanel()
    {
        if (_character == null)
        {
            return;
        }

        // 名前テキスト
        if (_nameText != null)
        {
            _nameText.text = _character.Name;
        }

        // レベルテキスト
        if (_levelText != null)
        {
            _levelText.text = $"Lv.{_character.Level}";
        }

        // HPテキスト
        if (_hpStatusText != null)
        {
            _hpStatusText.text = $"{_character.Hp}";
        }

        // MPテキスト
        if (_mpStatusText != null)
        {
            _mpStatusText.text = $"{_character.Mp}";
        }

        // 攻撃力テキスト（有効値を表示）
        if (_attackText != null)
        {
            // With a buff, the text shows the effective value followed by the base value and the
            // signed buff. For example, Power 10 with PowerBuff 3 gives "E (10+3)" and PowerBuff
            // -2 gives "E (10-2)", where E is EffectivePower. A '+' is added only for positive
            // buffs because a negative number already carries its own minus sign.
            if (_character.PowerBuff != 0)
            {
                // バフ・デバフがある場合は区別して表示
                _attackText.text = $"{_character.EffectivePower} ({_character.Power}{(_character.PowerBuff > 0 ? "+" : "")}{_character.PowerBuff})";
            }
            else
            {
                // バフ・デバフがない場合は基本値のみ表示
                _attackText.text = $"{_character.Power}";
            }
        }

        // 防御力テキスト（有効値を表示）
        if (_defenseText != null)
        {
            if (_character.DefenceBuff != 0)
            {
                // バフ・デバフがある場合は区別して表示
                _defenseText.text = $"{_character.EffectiveDefence} ({_character.Defence}{(_character.DefenceBuff > 0 ? "+" : "")}{_character.DefenceBuff})";
            }
            else
            {
                // バフ・デバフがない場合は基本値のみ表示
                _defenseText.text = $"{_character.Defence}";
            }
        }
    }

    /// <summary>
    /// 開始時に呼ばれる
    /// </summary>
    void Start()
    {
        // 初期化時にUI更新
        if (_character != null)
        {
            UpdateUI();
        }
    }

    /// <summary>
    /// フレームごとの処理
    /// </summary>
    void Update()
    {
        // フレームごとに表示を更新
        if (_character != null)
        {
            // Polling every frame keeps the display in step with any HP, MP or buff change without
            // event wiring.
            UpdateUI();
        }
    }

    /// <summary>
    /// ステータスパネルの表示状態を設定
    /// </summary>
    /// <param name="visible">表示するかどうか</param>
    public void SetStatusPanelVisible(bool visible)
    {
        // ステータスパネルを表示/非表示
        if (_statusPanel != null)
        {
            _statusPanel.SetActive(visible);
        }

        // HPバーと数値テキストを非表示/表示（ステータスパネル表示時にHPバーは隠す）
        if (_hpBarSlider != null)
        {
            // The HP bar and HP number show only while the panel is hidden; the MP number is left
            // as it is.
            _hpBarSlider.gameObject.SetActive(!visible);
        }

        if (_hpText != null)
        {
            _hpText.gameObject.SetActive(!visible);
        }
    }
}

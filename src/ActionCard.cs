/*
 * Drives a single action card. It fills in the name, description, MP cost, success rate, icon and
 * a background chosen by action type, bends the name into an arch by moving its text mesh
 * vertices, and animates the card with DOTween. In play mode Start fades and scales the card in,
 * then floats and sways it in endless yoyo loops unless skipping was requested beforehand. The
 * card ends either by flying to a target, waiting and shrinking, or by fading and shrinking at
 * once. In both cases the transform tweens are stopped first. With ExecuteInEditMode, Start also
 * runs in the editor, where only the arch is applied.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;
using System.Collections;

/// <summary>
/// 行動カードのコンポーネント
/// アイコン、ディスクリプション、MPコストを表示
/// </summary>
[ExecuteInEditMode]
public class ActionCard : MonoBehaviour
{
    [SerializeField] private Image _icon;
    [SerializeField] private Image _bgImage;
    [SerializeField] private TextMeshProUGUI _ActionNameTMP;
    [SerializeField] private TextMeshProUGUI _MainTextTMP;
    [SerializeField] private TextMeshProUGUI _MpTMP;
    [SerializeField] private TextMeshProUGUI _SuccessRateTMP;
    [SerializeField] private GameObject _MpFrame;

    [Header("Background Images by ActionType")]
    [SerializeField] private Sprite[] _bgSprites;
    // 辞書の検索効率化のための配列（Dictionaryはインスペクタでシリアライズできないため）
    [SerializeField] private string[] _actionTypeKeys = new string[] { "NormalAttack", "Heal", "Buff", "Debuff", "Revive", "AllEnemyAttack", "AllAllyHeal", "SetAllHpToOne" };
    private string _actionId;
    /// <summary>
    /// Read only in Start, so it must be set before the card's first frame to keep the floating
    /// loops from starting.
    /// </summary>
    private bool _skipFloatingAnimation = false; // 移動アニメーション時はスキップ

    /// <summary>
    /// 行動カードの情報を設定
    /// </summary>
    /// <param name="actionId">アクションID</param>
    /// <param name="description">説明テキスト</param>
    /// <param name="mpCost">MPコスト</param>
    /// <param name="actionType">アクション種別（背景画像変更用）</param>
    public void SetActionInfo(string actionId, string actionName, string description, int mpCost, string actionType = null)
    {
        _actionId = actionId;

        if (_ActionNameTMP != null)
        {
            _ActionNameTMP.text = actionName;
            // The arch is applied after the new name is in place, since ApplyArchEffect builds
            // from the current text.
            EnsureTextCurveComponent(_ActionNameTMP);
        }

        if (_MainTextTMP != null)
        {
            _MainTextTMP.text = description;
        }

        if (_MpTMP != null)
        {
            _MpTMP.text = $"{mpCost}";
        }

        if (_MpFrame != null)
        {
            // Hidden for a cost of zero or less, so free actions show no cost frame.
            _MpFrame.SetActive(mpCost > 0);
        }

        // 背景画像を変更
        if (actionType != null)
        {
            SetBackgroundByActionType(actionType);
        }
    }

    /// <summary>
    /// アイコンを設定
    /// </summary>
    /// <param name="iconSprite">アイコンのスプライト</param>
    public void SetIcon(Sprite iconSprite)
    {
        if (_icon != null && iconSprite != null)
        {
            _icon.sprite = iconSprite;
        }
    }

    /// <summary>
    /// 現在のアクションIDを取得
    /// </summary>
    /// <returns>アクションID</returns>
    public string GetActionId()
    {
        return _actionId;
    }

    /// <summary>
    /// 成功率を設定
    /// </summary>
    /// <param name="successRate">成功率のテキスト（例："80.0"）</param>
    public void SetSuccessRate(string successRate)
    {
        if (_SuccessRateTMP != null)
        {
            _SuccessRateTMP.text = successRate;
        }
    }

    /// <summary>
    /// 行動種別に応じた背景画像を変更
    /// </summary>
    /// <param name="actionType">アクション種別</param>
    private void SetBackgroundByActionType(string actionType)
    {
        if (_bgImage == null || _bgSprites == null || _bgSprites.Length == 0)
        {
            return;
        }

        // 配列内で一致するアクション種別のインデックスを検索
        int spriteIndex = -1;
        for (int i = 0; i < _actionTypeKeys.Length; i++)
        {
            if (_actionTypeKeys[i] == actionType)
            {
                spriteIndex = i;
                break;
            }
        }

        // An unknown type gives -1, and an index beyond the sprite array or a null slot is
        // ignored, leaving the current background; with six sprites, "AllAllyHeal" at index 6
        // changes nothing.
        if (spriteIndex >= 0 && spriteIndex < _bgSprites.Length && _bgSprites[spriteIndex] != null)
        {
            _bgImage.sprite = _bgSprites[spriteIndex];
        }
    }

    /// <summary>
    /// 移動アニメーションを停止（TextLinkHandlerから呼び出し用）
    /// </summary>
    public void StopFloatingAnimation()
    {
        // Kills every tween whose target is this transform: the floating, move, scale and punch
        // tweens. Fades target the CanvasGroup and keep running.
        DOTween.Kill(transform);
    }

    /// <summary>
    /// 指定位置まで移動してから消滅
    /// </summary>
    /// <param name="targetPosition">移動先の位置</param>
    /// <param name="duration">移動時間</param>
    public void MoveToCharacterAndDestroy(Vector3 targetPosition, float duration = 0.5f)
    {
        StopFloatingAnimation();

        Vector3 adjustedTarget = targetPosition + new Vector3(0f, 0f, -2f);
        transform.DOMove(adjustedTarget, duration)
            .SetEase(Ease.InOutQuad)
            .OnComplete(() =>
            {
                // With the default 0.5 s move, the card is gone about 3.8 s after the call: 0.5 s
                // of travel, a 3 s wait and a 0.3 s shrink in WaitAndDestroy.
                StartCoroutine(WaitAndDestroy(3));
            });
    }

    /// <summary>
    /// 即座に消滅（ポップアップ閉鎖後の破棄用）
    /// </summary>
    /// <param name="duration">消滅時間</param>
    public void DestroyImmediate(float duration = 0.3f)
    {
        StopFloatingAnimation();

        // DOFade needs a CanvasGroup, so one is added if the card has none.
        CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        // Fade and shrink run together, and the GameObject is destroyed when the scale tween
        // completes.
        canvasGroup.DOFade(0f, duration);
        transform.DOScale(Vector3.zero, duration)
            .SetEase(Ease.InBack)
            .OnComplete(() =>
            {
                Destroy(gameObject);
            });
    }

    void Start()
    {
        // エディターモードではアーチ効果のみ適用（プレビュー用）
        if (!Application.isPlaying)
        {
            if (_ActionNameTMP != null)
            {
                EnsureTextCurveComponent(_ActionNameTMP);
            }
            return;
        }

        // ForceMeshUpdate inside ApplyArchEffect rebuilds the geometry from the layout, so
        // applying the arch again here does not stack on the curve from SetActionInfo.
        PlayAppearanceEffect();

        if (_ActionNameTMP != null)
        {
            EnsureTextCurveComponent(_ActionNameTMP);
        }

        // 移動アニメーションがスキップされていない場合のみ開始
        if (!_skipFloatingAnimation)
        {
            StartFloatingAnimation();
        }
    }

    /// <summary>
    /// 浮遊アニメーションをスキップするかどうかを設定
    /// </summary>
    /// <param name="skip">スキップするかどうか</param>
    public void SetSkipFloatingAnimation(bool skip)
    {
        _skipFloatingAnimation = skip;
    }

    private void StartFloatingAnimation()
    {
        // A random start delay and random durations per card keep several cards from moving in
        // step.
        float randomDelay = UnityEngine.Random.Range(0f, 0.4f);
        float floatDuration = UnityEngine.Random.Range(2f, 4f);
        float verticalAmount = 50f;

        // Rises 50 units from the current local position and back, forever. The X loop starts 0.5
        // s later and the 3-degree Z rotation 1 s later.
        transform.DOLocalMoveY(transform.localPosition.y + verticalAmount, floatDuration)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetDelay(randomDelay);

        // The X tween's duration (2–4 s).
        float floatDurationX = UnityEngine.Random.Range(2f, 4f);
        float horizontalAmount = 50f;

        transform.DOLocalMoveX(transform.localPosition.x + horizontalAmount, floatDurationX)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetDelay(randomDelay + 0.5f);

        float rotationDuration = UnityEngine.Random.Range(4f, 5f);
        float rotationAmount = 3f;

        transform.DOLocalRotate(new Vector3(0, 0, rotationAmount), rotationDuration)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo)
            .SetDelay(randomDelay + 1f);
    }

    public void PlayAppearanceEffect(float duration = 0.8f)
    {
        CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }

        canvasGroup.alpha = 0f;
        transform.localScale = Vector3.one * 0.8f;

        // With the default 0.8 s, alpha goes from 0 to 1 over 0.48 s and scale from 0.8 to 1 over
        // 0.4 s. A 0.1 punch with 4 vibrations starts at 0.32 s and lasts 0.24 s, overlapping the
        // end of the scale tween.
        canvasGroup.DOFade(1f, duration * 0.6f).SetEase(Ease.OutQuad);
        transform.DOScale(Vector3.one, duration * 0.5f).SetEase(Ease.OutBack);
        transform.DOPunchScale(Vector3.one * 0.1f, duration * 0.3f, 4, 0.3f).SetDelay(duration * 0.4f).SetEase(Ease.OutElastic);
    }

    IEnumerator WaitAndDestroy(float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        transform.DOScale(Vector3.zero, 0.3f)
            .SetEase(Ease.InBack)
            .OnComplete(() =>
            {
                Destroy(gameObject);
            });
    }

    /// <summary>
    /// TextMeshProUGUIコンポーネントにアーチ効果のスクリプトを設定
    /// </summary>
    /// <param name="textComponent">対象のTextMeshProUGUIコンポーネント</param>
    private void EnsureTextCurveComponent(TextMeshProUGUI textComponent)
    {
        if (textComponent == null) return;
        ApplyArchEffect(textComponent);
    }

    /// <summary>
    /// TextMeshProUGUIにアーチ効果を適用（直接頂点を操作）
    /// </summary>
    /// <param name="textComponent">対象のTextMeshProUGUIコンポーネント</param>
    private void ApplyArchEffect(TextMeshProUGUI textComponent)
    {
        if (textComponent == null || string.IsNullOrEmpty(textComponent.text))
            return;

        // テキスト情報を更新
        textComponent.ForceMeshUpdate();

        // The vertices read below are fresh from ForceMeshUpdate, so repeated calls bend the
        // original layout rather than an already curved one.
        var textInfo = textComponent.textInfo;
        int charCount = textInfo.characterCount;

        if (charCount == 0)
            return;

        // カーブの強さ（正の値で上向きアーチ）
        float curveStrength = 20f;

        // テキスト全体の幅を計算
        float minX = textComponent.bounds.min.x;
        float maxX = textComponent.bounds.max.x;

        // 各文字の頂点を調整
        for (int i = 0; i < charCount; i++)
        {
            var charInfo = textInfo.characterInfo[i];

            if (!charInfo.isVisible)
                continue;

            int vertexIndex = charInfo.vertexIndex;
            int materialIndex = charInfo.materialReferenceIndex;

            Vector3[] vertices = textInfo.meshInfo[materialIndex].vertices;

            // 文字の中心位置を取得
            float charCenterX = (vertices[vertexIndex + 0].x + vertices[vertexIndex + 2].x) / 2f;
            // Vertices 0 and 2 are opposite corners of the quad, so their midpoint is its center.
            float charCenterY = (vertices[vertexIndex + 0].y + vertices[vertexIndex + 2].y) / 2f;

            // テキスト全体に対する相対位置（0～1）
            float normalizedX = (charCenterX - minX) / (maxX - minX);

            // -1～1の範囲に変換
            normalizedX = (normalizedX - 0.5f) * 2f;

            // 二次式でオフセット計算: y = -x² + 1
            float offset = -normalizedX * normalizedX + 1f;
            // A character at the center (x = 0) rises 20 units, one halfway out (x = ±0.5) rises
            // 15, and one at either edge (x = ±1) rises 0.
            offset *= curveStrength;

            // 文字の回転角度を計算（逆方向の回転）
            float angle = Mathf.Atan(-2f * normalizedX * curveStrength * 0.01f) * Mathf.Rad2Deg;

            // 各頂点（4つの頂点：左下、左上、右上、右下）を回転
            for (int j = 0; j < 4; j++)
            {
                // The angle is the atan of the arch's slope scaled by 0.2: about -11.3 degrees at
                // x = 0.5 and -21.8 at x = 1, with the opposite sign on the left. Each corner
                // rotates about the character center, then the quad lifts by the offset.
                Vector3 vertex = vertices[vertexIndex + j];

                // 文字中心を原点とした座標に変換
                float relativeX = vertex.x - charCenterX;
                float relativeY = vertex.y - charCenterY;

                // 回転行列を適用
                float cos = Mathf.Cos(angle * Mathf.Deg2Rad);
                float sin = Mathf.Sin(angle * Mathf.Deg2Rad);

                float newX = relativeX * cos - relativeY * sin;
                float newY = relativeX * sin + relativeY * cos;

                // 元の座標に戻してオフセットを適用
                vertices[vertexIndex + j].x = newX + charCenterX;
                vertices[vertexIndex + j].y = newY + charCenterY + offset;
            }
        }

        // メッシュを更新
        for (int i = 0; i < textInfo.meshInfo.Length; i++)
        {
            // The edits so far changed only the cached vertex arrays; copying them into each
            // sub-mesh and calling UpdateGeometry makes them visible.
            var meshInfo = textInfo.meshInfo[i];
            meshInfo.mesh.vertices = meshInfo.vertices;
            textComponent.UpdateGeometry(meshInfo.mesh, i);
        }
    }
}

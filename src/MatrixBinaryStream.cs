/*
 * Full-screen overlay of binary digits scrolling down in columns, used as a thinking animation.
 * Awake builds a top-layer canvas with a translucent black backdrop and a grid of text cells, then
 * hides it. StartThinkingAnimation shows the canvas and starts one scrolling coroutine per column
 * plus an automatic stop. StopThinkingAnimation halts those coroutines and fades every digit out
 * before hiding the canvas. The column list and coroutine list are shared state read by both.
 */
using System.Collections;
using System.Collections.Generic;
using GameLogic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// MatrixEffectのバイナリ文字を縦に流すアニメーション
/// </summary>
public class MatrixBinaryStream : MonoBehaviour
{
    /// <summary>
    /// Grid size and spacing are read only in Awake, so changing them later does not rebuild the
    /// cells; streamSpeed and the colours are read on every tick.
    /// </summary>
    [Header("Matrix Settings")]
    public int numberOfColumns = 20; // 画面を横切る列数
    public int numberOfRows = 15; // 各列の行数
    public float streamSpeed = 2f; // 流れるスピード
    public float characterSpacing = 20f; // 文字の間隔
    public float lineSpacing = 25f; // 行の間隔

    [Header("Visual Settings")]
    public Color primaryColor = Color.green; // メイン色
    public Color fadeColor = new Color(0f, 1f, 0f, 0.3f); // フェード色
    public int fontSize = 16; // フォントサイズ
    public Font matrixFont;

    [Header("Animation")]
    public float fadeDuration = 2f; // フェードアウト時間
    public float displayDuration = 3f; // 表示時間

    /// <summary>
    /// Outer list holds columns; each inner list holds cells from top row to bottom row, so index 0
    /// is the top.
    /// </summary>
    private List<List<TextMeshProUGUI>> streamColumns;
    /// <summary>
    /// Every running column coroutine plus the auto-stop one; cleared by StopThinkingAnimation.
    /// </summary>
    private List<Coroutine> streamCoroutines;
    private Canvas canvas;
    private GameObject streamParent;

    private void Awake()
    {
        streamColumns = new List<List<TextMeshProUGUI>>();
        streamCoroutines = new List<Coroutine>();
        CreateCanvas();
        CreateBinaryStreams();
    }

    private void CreateCanvas()
    {
        GameObject canvasObj = new GameObject("MatrixCanvas");
        canvasObj.transform.SetParent(transform);
        
        canvas = canvasObj.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 1000; // BattleUIより前面
        
        canvasObj.AddComponent<CanvasScaler>();
        canvasObj.AddComponent<GraphicRaycaster>();

        streamParent = new GameObject("StreamParent");
        streamParent.transform.SetParent(canvasObj.transform);
        // Stretched to the full canvas so cells anchored to its top-left corner start at the
        // screen's top-left.
        RectTransform parentRect = streamParent.AddComponent<RectTransform>();
        parentRect.anchorMin = Vector2.zero;
        parentRect.anchorMax = Vector2.one;
        parentRect.offsetMin = Vector2.zero;
        parentRect.offsetMax = Vector2.zero;

        // 黒背景を最背面に追加
        GameObject background = new GameObject("Background");
        background.transform.SetParent(canvasObj.transform);
        background.transform.SetAsFirstSibling(); // render orderの最初に配置
        
        Image bgImage = background.AddComponent<Image>();
        bgImage.color = new Color(0f, 0f, 0f, 0.8f); // 半透明の黒背景
        
        RectTransform bgRect = background.GetComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;
    }

    private void CreateBinaryStreams()
    {
        for (int col = 0; col < numberOfColumns; col++)
        {
            var column = new List<TextMeshProUGUI>();
            
            for (int row = 0; row < numberOfRows; row++)
            {
                GameObject charObj = new GameObject($"BinaryChar_{col}_{row}");
                charObj.transform.SetParent(streamParent.transform);
                
                TextMeshProUGUI charText = charObj.AddComponent<TextMeshProUGUI>();
                charText.text = ReplayableRandom.Next(0, 2).ToString();
                
                // TextMeshProのフォント設定（firstpass依存を回避）
                if (TMP_Settings.defaultFontAsset != null)
                {
                    charText.font = TMP_Settings.defaultFontAsset;
                }
                else
                {
                    // Resourcesからフォントを読み込み
                    TMP_FontAsset defaultFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
                    charText.font = defaultFont;
                }
                
                charText.fontSize = fontSize;
                charText.color = fadeColor;
                charText.alignment = TextAlignmentOptions.Center;
                
                // 位置設定
                RectTransform charRect = charObj.GetComponent<RectTransform>();
                charRect.anchorMin = new Vector2(0, 1);
                charRect.anchorMax = new Vector2(0, 1);
                charRect.pivot = new Vector2(0.5f, 0.5f);
                
                // Cell centres start 50 units in from the top-left corner. With 20 columns at
                // spacing 20, the last column sits at x = 430; with 15 rows at spacing 25, the
                // last row sits at y = -400.
                float xPos = col * characterSpacing + 50f;
                float yPos = -row * lineSpacing - 50f;
                charRect.anchoredPosition = new Vector2(xPos, yPos);
                // Each cell is exactly one grid step in size, so neighbouring cells touch without
                // overlapping.
                charRect.sizeDelta = new Vector2(characterSpacing, lineSpacing);
                
                column.Add(charText);
            }
            
            streamColumns.Add(column);
        }
        
        // 初期状態では非表示
        canvas.gameObject.SetActive(false);
    }

    public void StartThinkingAnimation()
    {
        // Ignored while the canvas is active, which includes the fade after a stop, so a call made
        // during the fade starts nothing.
        if (canvas.gameObject.activeInHierarchy) return;
        
        canvas.gameObject.SetActive(true);
        
        for (int i = 0; i < streamColumns.Count; i++)
        {
            // Staggers the columns so they do not all tick together; values run from 0 to 0.99
            // seconds.
            float delay = ReplayableRandom.Next(0, 100) / 100f; // 0-1秒のランダム遅延
            Coroutine coroutine = StartCoroutine(AnimateColumn(streamColumns[i], delay));
            streamCoroutines.Add(coroutine);
        }
        
        // Ends the animation after displayDuration even if StopThinkingAnimation is never called.
        // Tracked with the columns, so a manual stop also cancels it.
        streamCoroutines.Add(StartCoroutine(AutoStop()));
    }

    public void StopThinkingAnimation()
    {
        // Stops every tracked coroutine, including a pending auto-stop, then clears the list so
        // the next start begins fresh.
        foreach (var coroutine in streamCoroutines)
        {
            if (coroutine != null)
                StopCoroutine(coroutine);
        }
        streamCoroutines.Clear();
        
        // The fade runs outside the tracked list; when it finishes it hides the canvas, and only
        // then is StartThinkingAnimation accepted again.
        StartCoroutine(FadeOut());
    }

    private IEnumerator AutoStop()
    {
        // WaitForSeconds uses scaled time, so a Time.timeScale of 0 holds the animation open.
        yield return new WaitForSeconds(displayDuration);
        StopThinkingAnimation();
    }

    private IEnumerator AnimateColumn(List<TextMeshProUGUI> column, float delay)
    {
        yield return new WaitForSeconds(delay);
        
        while (true)
        {
            // 各文字を更新
            for (int i = 0; i < column.Count; i++)
            {
                // Each tick first gives every cell a fresh digit and an alpha that falls linearly
                // from 1 at the top toward 0.1 at the bottom. With 15 rows, row 0 gets 1.0 and row
                // 14 gets about 0.16.
                column[i].text = ReplayableRandom.Next(0, 2).ToString();
                
                // 位置に応じた透明度（上から下へフェード）
                float alpha = Mathf.Lerp(1f, 0.1f, (float)i / column.Count);
                column[i].color = new Color(primaryColor.r, primaryColor.g, primaryColor.b, alpha);
            }
            
            // 下にスクロール
            for (int i = column.Count - 1; i > 0; i--)
            {
                // Digits then move down one row, copied bottom to top so no value is overwritten
                // before it is read, and the top row takes a new digit.
                column[i].text = column[i-1].text;
            }
            column[0].text = ReplayableRandom.Next(0, 2).ToString();
            
            // One tick every 1 / streamSpeed seconds: the default 2 gives a step each half second,
            // and a streamSpeed of 0 makes the wait infinite, freezing the column.
            yield return new WaitForSeconds(1f / streamSpeed);
        }
    }

    private IEnumerator FadeOut()
    {
        float fadeTime = 0f;
        Color originalColor = primaryColor;
        
        while (fadeTime < fadeDuration)
        {
            fadeTime += Time.deltaTime;
            // Every cell is set to primaryColor with one shared alpha running from 1 to 0 over
            // fadeDuration, so the per-row gradient is replaced at once. Lerp clamps its input, so
            // an overshooting last frame still gives 0.
            float alpha = Mathf.Lerp(1f, 0f, fadeTime / fadeDuration);
            
            foreach (var column in streamColumns)
            {
                foreach (var charText in column)
                {
                    charText.color = new Color(originalColor.r, originalColor.g, originalColor.b, alpha);
                }
            }
            
            yield return null;
        }
        
        // The cells keep their zero alpha until a column tick recolours them after the next start.
        canvas.gameObject.SetActive(false);
    }
}

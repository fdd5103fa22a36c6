/*
 * A list entry that shows a battle's name and date and time. A click through its button or a
 * pointer click on the object logs the battle id and passes it to the callback stored by
 * SetBattleLogData.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;
using GameLogic;
using System.Collections.Concurrent;

public class BattleLog : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private TextMeshProUGUI _name;
    [SerializeField] private TextMeshProUGUI _dateTime;
    [SerializeField] private Button _clickButton;

    private string _battleId; // クリック時のコールバック用に保持
    private Action<string> _onClickCallback;

    /// <summary>
    /// Call this before the entry is clicked, because OnClick reads the stored id and callback.
    /// Listeners are cleared first, so reusing the entry for another battle leaves a single OnClick
    /// handler on the button.
    /// </summary>
    public void SetBattleLogData(string battleId, string name, string dateTime, Action<string> onClickCallback = null)
    {
        _battleId = battleId;
        _onClickCallback = onClickCallback;

        if (_name != null)
        {
            _name.text = name;
        }

        if (_dateTime != null)
        {
            _dateTime.text = dateTime;
        }

        if (_clickButton != null)
        {
            _clickButton.onClick.RemoveAllListeners();
            _clickButton.onClick.AddListener(OnClick);
        }
    }

    // クリックイベントの処理
    public void OnPointerClick(PointerEventData eventData)
    {
        OnClick();
    }

    private void OnClick()
    {
        CustomLogger.Log($"バトルログがクリックされました: BattleID = {_battleId}");
        _onClickCallback?.Invoke(_battleId);
    }

    private void OnDestroy()
    {
        if (_clickButton != null)
        {
            _clickButton.onClick.RemoveAllListeners();
        }
    }
} 

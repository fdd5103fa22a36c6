/*
 * MonoBehaviour holding an inspector-assigned Image and exposing SetMyTurn, which takes a turn
 * flag.
 */
using GameLogic;
using LLMBattle.Localization;
using UnityEngine;
using UnityEngine.UI;

public class PlayerName : MonoBehaviour
{
    [SerializeField]
    private Image _isMyTurn;

    public void SetMyTurn(bool isMyTurn)
    {


    }

}

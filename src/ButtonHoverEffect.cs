/*
 * Scales the object up by 5% while the pointer is over it and restores the earlier scale when the
 * pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// ポインターが乗っている間、ボタンを少し拡大する
/// </summary>
public class ButtonHoverEffect : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private const float HoverScale = 1.05f;

    private Vector3 _originalScale;
    private bool _hovering;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The scale is saved only on the first entry, so repeated entries give 1.05 and never 1.05
        // × 1.05.
        if (!_hovering)
        {
            _originalScale = transform.localScale;
            _hovering = true;
        }
        transform.localScale = _originalScale * HoverScale;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_hovering)
        {
            transform.localScale = _originalScale;
            _hovering = false;
        }
    }
}

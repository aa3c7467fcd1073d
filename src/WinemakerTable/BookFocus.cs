using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Winemaking.Ui;

namespace Winemaking.Features.WinemakerTable;

/// <summary>
/// How visible a slot of the book UI is. Hover and focus are different things, and a button that is
/// neither must not read as selected. A slot is on when the pad points at it or the cursor is on it
/// while it is interactable; both false leaves it at its rest level. The level fades towards its
/// target over <see cref="Duration" /> and starts at the target on the first frame.
/// </summary>
internal sealed class BookFocus : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Selectable Target;
    public Action<float> Apply;
    public float Duration = 0.08f;

    /// <summary>
    /// A negative level means nothing has been applied yet, so the first Update jumps straight to
    /// the target instead of fading in.
    /// </summary>
    private float _level = -1f;
    private bool _hover;

    public bool On { get; private set; }

    public void OnPointerEnter(PointerEventData eventData) => _hover = true;
    public void OnPointerExit(PointerEventData eventData) => _hover = false;

    private void OnDisable() => _hover = false;

    private void Update()
    {
        // Selection counts only while the pad is in use; with a mouse, a button left selected from
        // an earlier click must not light up.
        var selected = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        On = (BookUi.Pad && selected) || (_hover && (Target == null || Target.IsInteractable()));
        var target = On ? 1f : 0f;
        // Once the level reaches its target, Apply is no longer called every frame.
        if (_level == target) return;
        // Unscaled time keeps the fade running while the game is paused. For example, Duration
        // 0.08 and a 0.016 s frame give a 0.2 step, so a full fade takes five frames.
        _level = _level < 0f || Duration <= 0f
            ? target
            : Mathf.MoveTowards(_level, target, Time.unscaledDeltaTime / Duration);
        Apply?.Invoke(_level);
    }
}

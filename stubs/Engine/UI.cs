// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events) and
// TextMesh Pro (TMPro): texts, input fields with focus, buttons with click events. Nothing is laid
// out or drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        private void OnEnable() => current = this;
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (interactable && isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft }

    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public float fontSize = 36;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
        public bool isFocused => EventSystem.current?.currentSelectedGameObject == gameObject;
        public void ActivateInputField() => Select();
    }
}

// Stand-in for Unity's UI, event system, input system and TextMeshPro: state and events only,
// no rendering and no layout pass. Written from what src/ calls, against the core in Engine.cs.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            currentEventSystem = eventSystem;
        }

        public EventSystem currentEventSystem { get; }
    }

    // Directional navigation: src/ tells keyboard selection apart by this type.
    public class AxisEventData : BaseEventData
    {
        /// <summary>
        /// Unity's AxisEventData also carries moveVector and moveDir; this stub carries only the
        /// event system.
        /// </summary>
        public AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                // When the current event system is disabled, this stub leaves current null, while
                // Unity falls back to another enabled EventSystem if one remains.
                current = null;
            }
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            GameObject old = currentSelectedGameObject;
            if (old == selected)
            {
                return;
            }
            // The new selection stands before the handlers run, so they can read it.
            currentSelectedGameObject = selected;
            // Unity runs the deselect handlers before it switches the selection, so they still see
            // the old object. It also refuses, with an error, a nested call made from inside a
            // handler. This stub switches first and has no such guard, so a handler that selects
            // again starts a nested change.
            if (old != null)
            {
                foreach (IDeselectHandler handler in old.GetComponents<IDeselectHandler>())
                {
                    if (Live(handler))
                    {
                        handler.OnDeselect(pointer);
                    }
                }
            }
            if (selected != null)
            {
                foreach (ISelectHandler handler in selected.GetComponents<ISelectHandler>())
                {
                    if (Live(handler))
                    {
                        handler.OnSelect(pointer);
                    }
                }
            }
        }

        // Disabled behaviours get no events.
        private static bool Live(object handler)
        {
            return !(handler is Behaviour behaviour) || behaviour.isActiveAndEnabled;
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Horizontal,
            Vertical,
            Automatic,
            Explicit
        }

        public Mode mode;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        public Image image
        {
            get => targetGraphic as Image;
            set => targetGraphic = value;
        }

        /// <summary>
        /// Unity's version also returns false when a parent CanvasGroup blocks interaction; this
        /// stub only reads interactable.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return interactable;
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            Press();
        }

        // A hidden, disabled or non-interactable button ignores clicks and submits.
        private void Press()
        {
            if (isActiveAndEnabled && IsInteractable())
            {
                onClick.Invoke();
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public bool ignoreLayout { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        // Settable so the start can press the back input.
        public struct CallbackContext
        {
            /// <summary>
            /// Unity's performed is read-only and follows the action's phase.
            /// </summary>
            public bool performed { get; set; }
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
        MidlineLeft,
        Midline,
        MidlineRight
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Vector4 margin { get; set; }

        // No font metrics here: every visible character is half the font size wide.
        public float preferredWidth
        {
            get
            {
                // Any span from '<' to the next '>' is skipped as a tag, whereas TMP shows unknown
                // tags as text, and an unclosed '<' hides the rest. With fontSize 36 and no
                // margin, "<b>Hi</b>" counts 2 characters and gives 2 * 0.5 * 36 = 36; margin.x
                // and margin.z (left and right) are added to that.
                int count = 0;
                bool tag = false;
                foreach (char c in text ?? "")
                {
                    if (c == '<')
                    {
                        tag = true;
                    }
                    else if (c == '>' && tag)
                    {
                        tag = false;
                    }
                    else if (!tag)
                    {
                        count++;
                    }
                }
                return count * 0.5f * fontSize + margin.x + margin.z;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string current = "";

        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => current;
            set
            {
                string cut = Cut(value);
                if (cut != current)
                {
                    current = cut;
                    onValueChanged.Invoke(cut);
                }
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            current = Cut(input);
        }

        private string Cut(string input)
        {
            input = input ?? "";
            return characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
        }
    }
}

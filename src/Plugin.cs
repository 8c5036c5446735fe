/*
 * Entry point of a BepInEx plugin that uses Harmony patches to add a layout launcher to city
 * buildings' worker rows. Book holds the session's layout book; Reset sets it and OnDestroy clears
 * it, and removing a building marks its saved entries. A prefix on closing the overlay lets an
 * open PresetPanel take the back input first. A postfix on drawing a worker row adds the launcher,
 * binds AssignmentPanelFit and makes the launcher the gamepad selection. PresetFocus draws a focus
 * outline on a button from its own selected sprite.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace WorkerPresets
{
    [BepInPlugin("calsatro.sfk.workerpresets", "Worker Presets", "0.1.6")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private Harmony patches;
        internal static LayoutBook Book { get; private set; }

        internal static void Reset(LayoutBook saved)
        {
            // A null saved book starts a fresh one with the two default slots.
            Book = saved ?? new LayoutBook();
        }

        // True when the book differs from a fresh one: another slot count, a captured layout or a renamed default slot.
        internal static bool HasSavedLayouts(LayoutBook book)
        {
            // Slots 0 and 1 are read only when the length is exactly 2, because || short-circuits.
            return book.Slots.Length != 2
                || book.Slots.Any(slot => slot.Entries != null)
                || book.Slots[0].Name != LayoutBook.FirstDefaultName
                || book.Slots[1].Name != LayoutBook.SecondDefaultName;
        }

        private void Awake()
        {
            string version = Application.version;
            // A version that does not parse, or is newer than the last tested one, only logs a
            // warning; loading continues.
            if (!Version.TryParse(version, out Version game) || game > new Version("0.8.071"))
            {
                Logger.LogWarning("Super Fantasy Kingdom " + version + " is untested for this mod. Last tested on 0.8.071. "
                    + "If you encounter an issue while playing with this mod, report it at https://issues.example/worker-presets/issues");
            }
            patches = new Harmony("calsatro.sfk.workerpresets");
            patches.PatchAll(typeof(Plugin).Assembly);
            // Paired with the unsubscribe in OnDestroy, so the static event does not keep calling
            // into a destroyed plugin.
            CityManager.OnBuildingRemoved += Removed;
        }

        private void OnDestroy()
        {
            CityManager.OnBuildingRemoved -= Removed;
            patches?.UnpatchAll(patches.Id);
            Book = null;
        }

        private static void Removed(BuildingCity building, bool cancelJobs)
        {
            // Book is null before Reset and after OnDestroy, when removals are ignored.
            Book?.Remove(CityStaffing.Key(building));
        }

        [HarmonyPatch(typeof(GameInputManager), "CloseOverlay")]
        private static class BackInput
        {
            /// <summary>
            /// Returning false skips the stock CloseOverlay, which happens only when the panel's
            /// Back handles the input. Otherwise, including when the input is not performed, a menu
            /// is open, or the overlay cannot close, the original runs.
            /// </summary>
            private static bool Prefix(InputAction.CallbackContext context)
            {
                if (!context.performed || PauseMenuManger.Instance.InMenu())
                {
                    return true;
                }
                OverlayManager overlays = OverlayManager.Instance;
                if (!overlays.IsOpen() || !overlays.CanCloseOverlay())
                {
                    return true;
                }
                PresetPanel panel = overlays.GetOverlaySelection().GetComponentInChildren<PresetPanel>();
                return panel == null || !panel.Back();
            }
        }

        [HarmonyPatch(typeof(UIBuildingOverlayElementWorker), "Draw", new Type[] { typeof(Building) })]
        private static class AssignmentPanel
        {
            // Harmony injects the private m_OverlayElement field and __runOriginal, which is false
            // when a prefix skipped the original Draw.
            private static void Postfix(Building building, Transform ___m_OverlayElement, bool __runOriginal)
            {
                // Only city buildings get the launcher; every other use of this row keeps the stock panel.
                if (!__runOriginal || Book == null || !(building is BuildingCity city))
                {
                    return;
                }
                Transform panel = OverlayManager.Instance.GetOverlaySelection();
                Button launch = PresetPanel.AddLauncher(panel, (RectTransform)___m_OverlayElement, city);
                AssignmentPanelFit.Bind(panel, launch.transform);
                GamepadManager.Instance.SetGameObjectToSelect(launch.gameObject, false);
            }
        }
    }

    // Shows the button's native selection frame while it is hovered, selected by keyboard or gamepad, or briefly after a submit.
    internal sealed class PresetFocus : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, ISelectHandler, IDeselectHandler, ISubmitHandler
    {
        /// <summary>
        /// Shared across all instances: the button last reached by keyboard navigation, which alone
        /// shows hover while it is set.
        /// </summary>
        private static PresetFocus keyboardSelection;
        private Button button;
        private GameObject outline;
        private bool pointer;
        /// <summary>
        /// Unscaled time until which a submitted, selected button still shows its outline.
        /// </summary>
        private float submitUntil;

        /// <summary>
        /// Uses the given sprite or the button's selected sprite and returns without an outline if
        /// neither exists. The outline is a hollow sliced image stretched over the button, with
        /// raycasts off so clicks reach the button.
        /// </summary>
        internal void Draw(Sprite nativeFrame = null)
        {
            button = GetComponent<Button>();
            if (nativeFrame == null)
            {
                nativeFrame = button.spriteState.selectedSprite;
            }
            if (nativeFrame == null)
            {
                return;
            }
            outline = new GameObject("Focus outline", typeof(RectTransform), typeof(Image));
            Image frame = outline.GetComponent<Image>();
            frame.sprite = nativeFrame;
            frame.type = Image.Type.Sliced;
            frame.fillCenter = false;
            frame.pixelsPerUnitMultiplier = button.image.pixelsPerUnitMultiplier;
            frame.raycastTarget = false;
            RectTransform rect = frame.rectTransform;
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Refresh();
        }

        private void LateUpdate() => Refresh();

        private void Refresh()
        {
            if (outline == null)
            {
                return;
            }
            bool selected = EventSystem.current?.currentSelectedGameObject == gameObject;
            // With a gamepad, the outline follows selection; in keyboard mode, only the navigated
            // button shows it, and only while selected; otherwise, mouse hover decides.
            bool hovered = GamepadManager.Instance.IsGamepadInUse()
                ? selected
                : keyboardSelection != null
                    ? keyboardSelection == this && selected
                    : pointer;
            // Selection alone shows the outline only during the submit window.
            bool shown = button.IsInteractable() && (hovered || selected && Time.unscaledTime < submitUntil);
            if (outline.activeSelf != shown)
            {
                outline.SetActive(shown);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Mouse entry ends keyboard mode, so pointer hover takes over.
            if (!GamepadManager.Instance.IsGamepadInUse())
            {
                keyboardSelection = null;
            }
            pointer = true;
            Refresh();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointer = false;
            Refresh();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Only a left press counts as hovering.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                OnPointerEnter(eventData);
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            if (!isActiveAndEnabled || !button.IsInteractable())
            {
                return;
            }
            // The window lasts at least 0.1 s, or the button's colour fade duration if that is
            // longer.
            submitUntil = Time.unscaledTime + Mathf.Max(0.1f, button.colors.fadeDuration);
            Refresh();
        }

        public void OnSelect(BaseEventData eventData)
        {
            // AxisEventData marks selection by a navigation move rather than by pointer.
            if (eventData is AxisEventData && !GamepadManager.Instance.IsGamepadInUse())
            {
                keyboardSelection = this;
            }
            Refresh();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (keyboardSelection == this)
            {
                keyboardSelection = null;
            }
            submitUntil = 0f;
            Refresh();
        }

        private void OnDisable()
        {
            if (keyboardSelection == this)
            {
                keyboardSelection = null;
            }
            // Cleared so that a re-enabled button does not show stale hover or submit state.
            pointer = false;
            submitUntil = 0f;
        }
    }
}

/*
 * Builds an in-game overlay where the player can pick, save, rename, remove, preview and apply
 * worker-staffing layouts kept in the shared `Plugin.Book`. `Open` swaps the current overlay for
 * an empty variable overlay, adds a vertical layout object and attaches this component; `Start`
 * then adds a dimming backdrop behind the card and shows the slot picker. Every screen begins with
 * `Clear`, which sets the header, records where Back leads and removes the previous controls, then
 * adds its own rows and ends by focusing one button. The screens share the book, the selected
 * `index` and `backAction`. Button handlers do nothing once the panel is inactive or `Plugin.Book`
 * has been replaced, and applying a layout first re-plans and checks it against the plan the
 * player saw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;

namespace WorkerPresets
{
    /// <summary>
    /// Lives on the panel object that `Open` creates under the overlay selection; it owns the
    /// backdrop it makes in `Start` and destroys that backdrop in `OnDestroy`.
    /// </summary>
    internal sealed class PresetPanel : MonoBehaviour
    {
        /// <summary>
        /// Dimming image placed under the card rather than under this panel, so `LateUpdate` has to
        /// stretch it to the screen each frame and `OnDestroy` has to remove it separately.
        /// </summary>
        private RectTransform backdrop;
        /// <summary>
        /// Looked up in `Start` and may be null; `StyleRed` then styles from the button's own
        /// sprites instead.
        /// </summary>
        private Button backTemplate;
        /// <summary>
        /// Also may be null; `FooterButton` then falls back to a flat tint.
        /// </summary>
        private Button actionTemplate;
        private const int MaxPreviewRows = 3;
        /// <summary>
        /// The slot picker shows this many cards per page, and `Slots` also divides `index` by it
        /// to find which page to reopen.
        /// </summary>
        private const int LayoutsPerPage = 2;
        private BuildingCity source;
        private LayoutBook book;
        /// <summary>
        /// Selected position in `book.Slots`. It must stay in range while a slot screen is showing,
        /// which is why `ConfirmRemoval` clamps it after a removal.
        /// </summary>
        private int index;
        /// <summary>
        /// Replaced by each `Clear` call, so the screen built last decides what `Back` does.
        /// </summary>
        private Action backAction;
        /// <summary>
        /// Fixed rename suggestions. `Rename` appends the book's next generated name and filters
        /// out names already in use before cycling through them.
        /// </summary>
        private static readonly string[] Names = { LayoutBook.FirstDefaultName, LayoutBook.SecondDefaultName, "Harvest", "Construction", "Supplies", "Recovery" };
        private static readonly Color32 Gold = new Color32(255, 226, 149, 255);
        private static readonly Color32 Linen = new Color32(241, 222, 241, 255);
        private static readonly Color32 MutedLabel = new Color32(194, 174, 194, 255);
        /// <summary>
        /// Re-read on every access, so after `book.RemoveAt` the same `index` refers to a different
        /// layout.
        /// </summary>
        private Layout Slot => book.Slots[index];

        /// <summary>
        /// Rows shown per preview page, based on logical height: 400 gives 1, 500 gives 2, and 600
        /// or more gives 3.
        /// </summary>
        internal static int PreviewRows(float logicalHeight)
        {
            return logicalHeight < 420f ? 1 : logicalHeight < 580f ? 2 : MaxPreviewRows;
        }

        /// <summary>
        /// Takes 35% of the logical width, clamps it to 448–520, caps it at width minus 48, and
        /// never returns less than 1. At 1920 the result is 520; at 1000 it is 448; at 400 it is
        /// 352; at 40 it is 1.
        /// </summary>
        internal static float PanelWidth(float logicalWidth)
        {
            return Math.Max(1f, Math.Min(Math.Max(448f, Math.Min(520f, logicalWidth * .35f)), logicalWidth - 48f));
        }

        /// <summary>
        /// Converts screen pixels into logical units by dividing by the root canvas scale factor;
        /// `Clear` and `ShowPreview` depend on it, so the panel must sit under a canvas.
        /// </summary>
        private float Scale => GetComponentInParent<Canvas>().rootCanvas.scaleFactor;

        /// <summary>
        /// Clones the game's overlay button from Resources and adapts it. The label stretches to
        /// the button with 8px side insets and auto-sizes from 15 to 28pt. The button is 42 high
        /// and shares row width flexibly, and automatic navigation lets a gamepad move between the
        /// generated buttons.
        /// </summary>
        internal static Button Button(Transform parent, string title, Action action)
        {
            GameObject resource = Resources.Load<GameObject>("UI/OverlayElementButton");
            Button button = UnityEngine.Object.Instantiate(resource.transform.Find("Button").GetComponent<Button>(), parent, false);
            button.name = title;
            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            label.text = title;
            // Give the normal selected-button outset room without changing the visible panel.
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(8f, 1f);
            label.rectTransform.offsetMax = new Vector2(-8f, -1f);
            label.enableAutoSizing = true;
            label.fontSizeMin = 15f;
            label.fontSizeMax = 28f;
            LayoutElement size = button.gameObject.AddComponent<LayoutElement>();
            size.minHeight = size.preferredHeight = 42f;
            size.flexibleWidth = 1f;
            // A fresh event drops any listeners that came with the prefab copy, so only `action`
            // runs on click.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => action());
            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            button.navigation = navigation;
            button.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Always creates the full "Worker Presets" button in `panel`. If the worker row's Jobs
        /// text leaves room, the button moves into the row instead. Example: with a 500-wide row,
        /// Jobs text up to 262 wide fits, because 262 + 32 ≤ 500 − 206.
        /// </summary>
        internal static Button AddLauncher(Transform panel, RectTransform workerRow, BuildingCity source)
        {
            Button button = WithNativeFocus(Button(panel, "Worker Presets", () => Open(source)));
            // Without a Jobs label the button simply stays in `panel`.
            TextMeshProUGUI jobs = workerRow.Find("Jobs")?.GetComponent<TextMeshProUGUI>();
            if (jobs != null)
            {
                float padding = 16f + 16f;
                if (jobs.preferredWidth + padding <= workerRow.rect.width - 106f - 100f)
                {
                    RectTransform rect = (RectTransform)button.transform;
                    // Anchored to the right-middle of the row and 106 in from its edge, at 100×38.
                    // `ignoreLayout` keeps the row's layout group from repositioning it.
                    rect.SetParent(workerRow, false);
                    rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, .5f);
                    rect.anchoredPosition = new Vector2(-106f, 0f);
                    rect.sizeDelta = new Vector2(100f, 38f);
                    button.GetComponent<LayoutElement>().ignoreLayout = true;
                    // Only the visible text gets shorter; the object name stays "Worker Presets",
                    // which `Jobs` searches for when it restores focus.
                    button.GetComponentInChildren<TextMeshProUGUI>().text = "Presets";
                }
            }
            return button;
        }

        /// <summary>
        /// Returns without doing anything when there is no source building, no book, or no open
        /// overlay. Otherwise it closes the current overlay and opens an empty one titled Worker
        /// Presets. The panel's fields are assigned straight after `AddComponent`; Unity runs
        /// `Start` later, so `Start` already sees `source` and `book`.
        /// </summary>
        internal static void Open(BuildingCity source)
        {
            OverlayManager manager = OverlayManager.Instance;
            if (source == null || Plugin.Book == null || !manager.IsOpen()) { return; }
            manager.CloseOverlay(false);
            manager.OverlayVariable(null, new List<UIBuildingOverlayElement>(), "Worker Presets");
            GameObject panel = new GameObject("Worker Presets", typeof(RectTransform), typeof(VerticalLayoutGroup));
            panel.transform.SetParent(manager.GetOverlaySelection(), false);
            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            // Children are stretched to the panel width but keep their preferred heights, so
            // message lines and rows do not grow to fill the card.
            layout.childForceExpandWidth = layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 5f;
            layout.padding = new RectOffset(5, 5, 7, 0);
            PresetPanel presets = panel.AddComponent<PresetPanel>();
            presets.source = source;
            presets.book = Plugin.Book;
        }

        /// <summary>
        /// Expects the card to sit three levels above the panel. The backdrop is made its first
        /// sibling so it draws behind the card's content. `ignoreLayout` keeps it out of the card's
        /// layout, and `raycastTarget` off lets clicks pass through it.
        /// </summary>
        private void Start()
        {
            Transform card = transform.parent.parent.parent;
            GameObject ground = new GameObject("Worker Presets backdrop", typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            backdrop = (RectTransform)ground.transform;
            backdrop.SetParent(card, false);
            backdrop.SetAsFirstSibling();
            ground.GetComponent<LayoutElement>().ignoreLayout = true;
            Image image = ground.GetComponent<Image>();
            image.color = new Color32(15, 12, 22, 126);
            image.raycastTarget = false;
            // Both templates come from stock game UI through null-conditional lookups, so a
            // missing path leaves the field null instead of throwing.
            backTemplate = OverlayManager.Instance.GetMerchant()?.transform.Find("Panel/Buttons/Cancel/Button")?.GetComponent<Button>();
            actionTemplate = Resources.Load<GameObject>("UI/OverlayMessage")?.transform.Find("Buttons/BuyButton")?.GetComponent<Button>();
            Slots();
        }

        /// <summary>
        /// Maps the screen corners (0,0) and (width,height) into the parent's local space, then
        /// centres the backdrop between them and sizes it to match. With the centred default
        /// anchors of a new RectTransform, `sizeDelta` equals the full size.
        /// </summary>
        private void LateUpdate()
        {
            if (backdrop == null) { return; }

            RectTransform parent = (RectTransform)backdrop.parent;
            Canvas canvas = backdrop.GetComponentInParent<Canvas>().rootCanvas;
            // `RectTransformUtility` expects a null camera for screen-space-overlay canvases and
            // the canvas camera otherwise.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Vector2.zero, camera, out Vector2 lower);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(Screen.width, Screen.height), camera, out Vector2 upper);
            backdrop.localPosition = (lower + upper) * .5f;
            backdrop.sizeDelta = upper - lower;
        }

        private void HideBackdrop()
        {
            if (backdrop != null) { backdrop.gameObject.SetActive(false); }
        }

        /// <summary>
        /// The backdrop is not a child of this panel, so it would outlive the panel unless it is
        /// destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (backdrop != null) { Destroy(backdrop.gameObject); }
        }

        /// <summary>
        /// Starts a new screen. It sets the overlay header, recomputes the panel width from the
        /// current screen size and stores `back` for `Back`. It then removes the old children,
        /// deactivating each one first: `Destroy` only takes effect at the end of the frame, and
        /// deactivation hides them and takes them out of layout immediately.
        /// </summary>
        private void Clear(string header, Action back)
        {
            ((UIOverlayBase)GetComponentInParent<UIOverlayVariable>()).SetHeaderText(header);
            LayoutElement size = GetComponent<LayoutElement>() ?? gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = PanelWidth(Screen.width / Scale);
            backAction = back;
            foreach (Component child in transform)
            {
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Appends a centred, wrapping 28pt message line at the end of the panel. It returns the
        /// label so callers can recolour it.
        /// </summary>
        private TextMeshProUGUI Text(string value)
        {
            TextMeshProUGUI label = Label(transform);
            label.transform.localScale = Vector3.one;
            label.margin = new Vector4(4f, 0f, 4f, 0f);
            label.text = value;
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = 28f;
            label.enableAutoSizing = false;
            label.enableWordWrapping = true;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>
        /// Instantiates only the text component found inside the game's overlay text prefab, not
        /// the whole prefab.
        /// </summary>
        private static TextMeshProUGUI Label(Transform parent)
        {
            GameObject resource = Resources.Load<GameObject>("UI/OverlayElementText");
            return Instantiate(resource.GetComponentInChildren<TextMeshProUGUI>(true), parent, false);
        }

        /// <summary>
        /// Every panel button goes through this wrapper. A click runs `action` only while this
        /// panel is active and `Plugin.Book` is still the book the panel was opened with. The
        /// parent defaults to the panel itself.
        /// </summary>
        private Button ActionButton(string title, Action action, Transform parent = null)
        {
            return Button(parent ?? transform, title, () =>
            {
                if (book == Plugin.Book && isActiveAndEnabled)
                {
                    action();
                }
            });
        }

        private Button MenuButton(string title, Action action)
        {
            return WithNativeFocus(ActionButton(title, action));
        }

        /// <summary>
        /// Makes the selected state look the same as the normal face, and passes the prefab's
        /// original selected frame to a `PresetFocus` component added to the button.
        /// </summary>
        private static Button WithNativeFocus(Button button)
        {
            SpriteState sprites = button.spriteState;
            Sprite frame = sprites.selectedSprite;
            sprites.selectedSprite = button.image.sprite;
            button.spriteState = sprites;
            button.gameObject.AddComponent<PresetFocus>().Draw(frame);
            return button;
        }

        /// <summary>
        /// Forces a canvas update so the newly created buttons have valid layout, then hands
        /// `first` both to the game's gamepad manager and to the current EventSystem, if there is
        /// one.
        /// </summary>
        private void Focus(Button first)
        {
            // Immediately created controls must be addressable when the card opens.
            Canvas.ForceUpdateCanvases();
            GamepadManager.Instance.SetGameObjectToSelect(first.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        /// <summary>
        /// The backdrop is shown and hidden together with the panel; during `Open`'s `AddComponent`
        /// the backdrop does not exist yet, hence the null check.
        /// </summary>
        private void OnEnable()
        {
            if (backdrop != null) { backdrop.gameObject.SetActive(true); }
        }

        private void OnDisable() { HideBackdrop(); }

        /// <summary>
        /// Adds a horizontal row to the end of the panel. Widths are controlled but not
        /// force-expanded, so each child's own layout element decides how the row is shared.
        /// </summary>
        private Transform ButtonRow(string name, int gap = 10, TextAnchor alignment = TextAnchor.UpperLeft)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
            row.transform.SetParent(transform, false);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = gap;
            layout.childAlignment = alignment;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            return row.transform;
        }

        /// <summary>
        /// Gives a button the back-button look: the template image's type and pixel scale, with its
        /// highlighted sprite as the face. It uses a colour tint whose normal, highlighted and
        /// selected colours are the same, so the focus frame from `PresetFocus` is what marks
        /// selection.
        /// </summary>
        private void StyleRed(Button button, int height)
        {
            LayoutElement element = button.GetComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = height;
            // Without a merchant cancel button, the button's own sprites serve as the template.
            Button template = backTemplate != null ? backTemplate : button;
            Image image = button.image, shape = template.targetGraphic as Image;
            if (shape != null)
            {
                image.type = shape.type;
                image.pixelsPerUnitMultiplier = shape.pixelsPerUnitMultiplier;
            }
            Sprite face = template.spriteState.highlightedSprite;
            if (face != null) { image.sprite = face; }
            image.overrideSprite = null;
            image.color = Color.white;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock normal = ColorBlock.defaultColorBlock;
            normal.normalColor = new Color32(184, 191, 225, 255);
            normal.highlightedColor = normal.selectedColor = normal.normalColor;
            normal.pressedColor = new Color32(148, 153, 181, 255);
            normal.disabledColor = new Color32(169, 158, 205, 112);
            normal.fadeDuration = .075f;
            button.colors = normal;
            button.gameObject.AddComponent<PresetFocus>().Draw(template.spriteState.selectedSprite);
        }

        /// <summary>
        /// Back buttons get `StyleRed` at 36 high. Other buttons are 38 high and copy the message
        /// dialog's buy button: its highlighted sprite (or its base sprite) becomes the face, with
        /// the template colour scaled down and its alpha kept.
        /// </summary>
        private Button FooterButton(string title, Action action, Transform parent = null, bool back = false)
        {
            Button button = ActionButton(title, action, parent);
            Button template = back ? backTemplate : actionTemplate;
            if (back) { StyleRed(button, 36); }
            else
            {
                LayoutElement element = button.GetComponent<LayoutElement>();
                element.minHeight = element.preferredHeight = 38f;
                if (template?.targetGraphic is Image shape && shape.sprite != null)
                {
                    Image image = button.image;
                    image.overrideSprite = null;
                    SpriteState sprites = template.spriteState;
                    Sprite frame = sprites.selectedSprite;
                    Sprite face = sprites.highlightedSprite;
                    image.sprite = face != null ? face : shape.sprite;
                    image.type = shape.type;
                    image.pixelsPerUnitMultiplier = shape.pixelsPerUnitMultiplier;
                    Color tint = shape.color * .92156863f;
                    tint.a = shape.color.a;
                    image.color = tint;
                    button.transition = Selectable.Transition.SpriteSwap;
                    // Normal, highlighted and selected all show the same sprite, leaving the
                    // `PresetFocus` frame as the only sign of focus.
                    sprites.highlightedSprite = sprites.selectedSprite = image.sprite;
                    button.spriteState = sprites;
                    button.gameObject.AddComponent<PresetFocus>().Draw(frame);
                }
                else
                {
                    // Theme fallback if the game removes its stock dialog artwork.
                    button.image.color = new Color32(255, 203, 165, 255);
                    // This fallback returns early, so it keeps the prefab font and the default
                    // 15–28pt sizing set in `Button`.
                    return WithNativeFocus(button);
                }
            }
            TextMeshProUGUI newText = button.GetComponentInChildren<TextMeshProUGUI>();
            // The font and colour come from the template's Text child when it exists; back labels
            // are capped at 20pt and other labels at 25pt.
            TMP_Text oldText = template?.transform.Find("Text")?.GetComponent<TMP_Text>();
            if (oldText != null) { newText.font = oldText.font; newText.fontSharedMaterial = oldText.fontSharedMaterial; newText.color = oldText.color; }
            newText.alignment = TextAlignmentOptions.Center;
            newText.fontSizeMin = 14f;
            newText.fontSizeMax = back ? 20 : 25;
            return button;
        }

        /// <summary>
        /// Stretches `rect` across a vertical band between the `bottom` and `top` fractions of its
        /// parent, inset horizontally on both sides. For example, .48/.27 fills 27%–48% of the
        /// parent's height.
        /// </summary>
        private static void Place(RectTransform rect, float top, float bottom, float inset)
        {
            rect.anchorMin = new Vector2(0f, bottom);
            rect.anchorMax = new Vector2(1f, top);
            rect.offsetMin = new Vector2(inset, 0f);
            rect.offsetMax = new Vector2(-inset, 0f);
        }

        /// <summary>
        /// Builds one 142-high slot card: icon in the 49–94% band, layout name in 27–48%, summary
        /// in 9–27%. Even slots show a worker icon (an undead variant for that race) and odd slots
        /// show the working icon. A width of 1 plus flexible width lets two cards split a row
        /// evenly.
        /// </summary>
        private Button SlotButton(Transform row, int slot)
        {
            Layout layout = book.Slots[slot];
            // The closure captures this call's `slot`, so each card selects its own layout before
            // opening `Manage`.
            Button button = ActionButton(layout.Name, () => { index = slot; Manage(); }, row);
            LayoutElement element = button.GetComponent<LayoutElement>();
            element.minWidth = element.preferredWidth = 1f;
            bool workerIcon = slot % 2 == 0;
            StyleRed(button, 142);
            TextMeshProUGUI title = button.GetComponentInChildren<TextMeshProUGUI>();
            Place(title.rectTransform, .48f, .27f, 12f);
            title.fontSizeMax = 30;

            TextMeshProUGUI icon = Label(button.transform);
            string sprite = !workerIcon ? "IconWorking" : RaceManager.Instance.GetRace() == Races.Undead ? "IconWorkerUndead" : "IconWorkerBig";
            icon.text = $"<sprite name={sprite}>";
            icon.alignment = TextAlignmentOptions.Center;
            icon.fontSize = 54;
            icon.raycastTarget = false;
            Place(icon.rectTransform, .94f, .49f, 8f);

            TextMeshProUGUI summary = Label(button.transform);
            // Null entries mean the slot was never saved; otherwise it shows a count such as "1
            // building" or "4 buildings".
            summary.text = layout.Entries == null ? "Empty" : Count(layout.Entries.Count, "building");
            summary.color = Linen;
            summary.alignment = TextAlignmentOptions.Center;
            summary.fontSize = 22;
            summary.raycastTarget = false;
            Place(summary.rectTransform, .27f, .09f, 8f);
            return button;
        }

        /// <summary>
        /// Shows the picker page that holds `index` unless a page is requested, clamped to the last
        /// page. Example: 5 layouts give 3 pages; with `index` 4 the page is 2, with one card and a
        /// spacer. Focus goes to the card for `index` if it is the second card, otherwise to the
        /// first card, and to "Add layout" when the book is empty.
        /// </summary>
        private void Slots(string message = null, int? requestedPage = null)
        {
            Clear("Worker Presets", Jobs);
            if (message != null) { Text(message); }
            int count = book.Slots.Length;
            Button first = null;
            if (count == 0) { Text("No layouts yet."); }
            else
            {
                // `count` is at least 1 in this branch, so `pageCount` is at least 1.
                int pageCount = (count - 1) / LayoutsPerPage + 1;
                int page = Math.Min(requestedPage ?? index / LayoutsPerPage, pageCount - 1), left = page * LayoutsPerPage;
                Transform row = ButtonRow("Layout slots", 12);
                first = SlotButton(row, left);
                // Preserve the two-card grid even on the final odd page.
                if (left + 1 < count) { Button second = SlotButton(row, left + 1); if (index == left + 1) { first = second; } }
                else
                {
                    GameObject space = new GameObject("Empty card space", typeof(RectTransform), typeof(LayoutElement));
                    space.transform.SetParent(row, false);
                    LayoutElement element = space.GetComponent<LayoutElement>();
                    element.preferredWidth = element.flexibleWidth = 1f;
                    element.minWidth = 1f;
                }
                // Paging rebuilds this screen with the target page while leaving the selected
                // `index` unchanged.
                if (pageCount > 1) { PageButtons(page, pageCount, next => Slots(null, next)); }
            }
            Transform actions = ButtonRow("Picker actions", 10, TextAnchor.MiddleLeft);
            FooterButton("Back to jobs", Jobs, actions, true);
            // `book.Add` returns the new slot's position, and that slot is opened straight away.
            Button add = FooterButton("Add layout", () => { index = book.Add(); Manage(); }, actions);
            Focus(first ?? add);
        }

        /// <summary>
        /// Returns false without acting when no screen has set a back target, the book has changed
        /// or the panel is inactive; otherwise it runs the current screen's back target and returns
        /// true.
        /// </summary>
        internal bool Back()
        {
            if (backAction == null || book != Plugin.Book || !isActiveAndEnabled) { return false; }
            backAction();
            return true;
        }

        /// <summary>
        /// Hides the backdrop first, then reopens the source building's own overlay, or cancels the
        /// overlay if that building overlay is gone. It then re-selects the launcher by its "Worker
        /// Presets" object name.
        /// </summary>
        private void Jobs()
        {
            HideBackdrop();
            UIBuildingOverlay host = source != null ? source.GetComponent<UIBuildingOverlay>() : null;
            if (host == null) { OverlayManager.Instance.Cancel(true); return; }
            host.Open(true, "");
            Button option = OverlayManager.Instance.GetOverlaySelection().GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Worker Presets");
            if (option != null) { GamepadManager.Instance.SetGameObjectToSelect(option.gameObject, true); }
        }

        /// <summary>
        /// Actions for the selected layout. "Preview layout" appears only when the layout has saved
        /// entries, and focus lands on it, or on the save button when it is absent. Back returns to
        /// the picker page holding this slot.
        /// </summary>
        private void Manage(string message = null)
        {
            Clear(Slot.Name, () => Slots());
            if (message != null) { Text(message); }
            Button show = null;
            if (Slot.Entries != null)
            {
                // Plans freshly from the current city each time, starting at the first preview
                // page.
                show = MenuButton("Preview layout", () => { ShowPreview(new CityStaffing().Plan(Slot), 0); });
            }
            Button save = MenuButton("Save current staffing", () =>
            {
                // An empty slot is saved at once; a slot that already has entries asks for
                // confirmation before it is replaced.
                if (Slot.Entries == null) { Save(); return; }
                Clear(Slot.Name, () => Manage());
                Text("Replace this layout with the current staffing?");
                Button keepReplace = FooterButton("Keep saved layout", () => Manage(), back: true);
                FooterButton("Replace layout", Save);
                Focus(keepReplace);
            });
            MenuButton("Rename", Rename);
            MenuButton("Remove layout", ConfirmRemoval);
            FooterButton("Back", () => Slots(), back: true);
            Focus(show ?? save);
        }

        /// <summary>
        /// Asks before removing. The name is captured before `RemoveAt`, because `Slot` then refers
        /// to another entry. Example: removing index 2 of 3 leaves length 2, so `index` becomes 1;
        /// removing the only layout gives 0, and `Slots` shows the empty message.
        /// </summary>
        private void ConfirmRemoval()
        {
            Clear(Slot.Name, () => Manage());
            Text("Remove this layout?");
            Button keep = FooterButton("Keep layout", () => Manage(), back: true);
            FooterButton("Confirm removal", () =>
            {
                string name = Slot.Name;
                book.RemoveAt(index);
                index = Math.Min(index, Math.Max(0, book.Slots.Length - 1));
                Slots(name + " removed");
            });
            Focus(keep);
        }

        /// <summary>
        /// Captures the city's current staffing. An empty capture keeps the old entries and stays
        /// on the manage screen with a message; otherwise it stores the entries and returns to the
        /// picker with a count.
        /// </summary>
        private void Save()
        {
            List<Entry> entries = new CityStaffing().Capture();
            if (entries.Count == 0) { Manage("No staffing controls are available."); return; }
            Slot.Entries = entries;
            Slots(Slot.Name + " saved, " + Count(entries.Count, "building"));
        }

        /// <summary>
        /// Clones the game's rename input field when one exists, with fresh events so none of its
        /// original handlers fire, a 20-character limit and a single line. Without that field, the
        /// "Choose name" button's own label shows the draft name.
        /// </summary>
        private void Rename()
        {
            Clear("Rename layout", () => Manage());
            TMP_InputField template = OverlayManager.Instance.GetComponentInChildren<UIRename>(true)?.GetComponentInChildren<TMP_InputField>(true);
            TMP_InputField field = null;
            if (template != null)
            {
                field = Instantiate(template, transform);
                field.onValueChanged = new TMP_InputField.OnChangeEvent();
                field.onEndEdit = new TMP_InputField.SubmitEvent();
                field.onSubmit = new TMP_InputField.SubmitEvent();
                field.characterLimit = 20;
                field.lineType = TMP_InputField.LineType.SingleLine;
                field.SetTextWithoutNotify(Slot.Name);
                LayoutElement size = field.GetComponent<LayoutElement>() ?? field.gameObject.AddComponent<LayoutElement>();
                size.minHeight = size.preferredHeight = 46f;
                field.gameObject.SetActive(true);
            }
            string draft = Slot.Name;
            // Suggestions are the fixed names plus the book's next generated name, minus those
            // `NameInUse` reports for this slot, deduplicated without regard to case.
            string[] suggestions = Names.Append(book.NextLayoutName(index + 1)).Where(name => !book.NameInUse(name, index)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            Button cycle = MenuButton("Choose name", () => { });
            cycle.onClick.RemoveAllListeners();
            cycle.onClick.AddListener(() =>
            {
                // Advances to the next suggestion and wraps around. A draft that is not in the
                // list gives index −1, so the first click picks the first suggestion; with 3
                // suggestions, index 2 wraps to 0.
                draft = suggestions[(Array.IndexOf(suggestions, draft) + 1) % suggestions.Length];
                if (field != null) { field.SetTextWithoutNotify(draft); }
                else { cycle.GetComponentInChildren<TextMeshProUGUI>().text = draft; }
            });
            FooterButton("Save name", () =>
            {
                string value = field != null ? field.text : draft;
                // Removes control characters and angle brackets, which TextMeshPro reads as
                // rich-text tags, keeps at most 20 characters and trims. Example: "  <b>Farm  "
                // becomes "bFarm".
                value = new string(value.Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(20).ToArray()).Trim();
                // A rejected name leaves the layout unchanged and returns to the manage screen
                // with the message.
                if (value.Length == 0 || book.NameInUse(value, index)) { Manage("Choose a distinct, non-empty name."); return; }
                Slot.Name = value;
                Manage();
            });
            FooterButton("Back", () => Manage(), back: true);
            Focus(cycle);
        }

        /// <summary>
        /// Shows what applying the layout would do. Changed and skipped rows come first; the sort
        /// is on a boolean with true first, and the original order is kept within each group. Rows
        /// are paged by logical height. Example: 7 rows at 2 per page give 4 pages, and page 3
        /// shows only the last row.
        /// </summary>
        private void ShowPreview(Preview plan, int page, string message = null, int pageDirection = 0)
        {
            Clear(Slot.Name + " - Preview", () => Manage());
            int changes = plan.Rows.Count(row => row.Changes), missing = plan.Rows.Count(row => row.Building == null);
            if (message != null) { Text(message); }
            if (changes > 0)
            {
                string status = Count(changes, "building") + " will change";
                if (missing > 0) { status += "  |  " + missing + " skipped"; }
                Text(status).color = Linen;
            }
            List<string> shortages = new List<string>();
            if (plan.WorkersShort > 0) { shortages.Add(Count(plan.WorkersShort, "worker")); }
            if (plan.CarriersShort > 0) { shortages.Add(Count(plan.CarriersShort, "carrier")); }
            // Lists worker and carrier shortages together, for example "Short 2 workers and 1
            // carrier".
            if (shortages.Count > 0) { Text("<sprite name=IconWorking> Short " + string.Join(" and ", shortages)).color = Gold; }
            Change[] rows = plan.Rows.OrderByDescending(row => row.Changes || row.Building == null).ToArray();
            // When a building name appears on more than one row, those rows show their plot so
            // they can be told apart.
            HashSet<string> duplicates = rows.GroupBy(row => row.BuildingName).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
            int rowsPerPage = PreviewRows(Screen.height / Scale), pages = Math.Max(1, (rows.Length + rowsPerPage - 1) / rowsPerPage);
            page = Math.Max(0, Math.Min(page, pages - 1));
            TableRow("Building", "Now", "After", null, true);
            foreach (Change row in rows.Skip(page * rowsPerPage).Take(rowsPerPage))
            {
                string detail = duplicates.Contains(row.BuildingName) ? "Plot " + row.Plot : "";
                // "Skipped" marks a saved building that no longer exists; "Limited" marks one
                // whose planned target differs from the saved amount.
                if (row.Building == null) { detail = JoinDetail(detail, "Skipped"); }
                else if (row.Target != row.Saved.Amount) { detail = JoinDetail(detail, "Limited"); }
                TableRow(row.BuildingName, row.Building?.AmountText(row.Building.Current) ?? "-", row.Building?.AmountText(row.Target) ?? "-", detail, false, row.Changes);
            }
            Button nextFocus = null;
            if (pages > 1)
            {
                (Button previous, Button next) = PageButtons(page, pages, target => ShowPreview(plan, target, null, Math.Sign(target - page)));
                // After paging, focus stays on the button in the direction of travel, or moves to
                // the other one when that button is disabled at the end. For example, stepping
                // Next onto the last page focuses Previous.
                if (pageDirection != 0) { nextFocus = next.interactable && (pageDirection > 0 || !previous.interactable) ? next : previous; }
            }
            if (changes == 0) { Text(UnavailableReason(plan.Rows)).color = Linen; }
            Transform actions = ButtonRow("Preview actions", 10, TextAnchor.MiddleLeft);
            Button back = FooterButton("Back", () => Manage(), actions, true);
            LayoutElement backSize = back.GetComponent<LayoutElement>();
            backSize.minWidth = backSize.preferredWidth = 112f;
            backSize.flexibleWidth = 0f;
            // The previewed plan is passed on, so `Confirm` can tell whether the city changed
            // since the player looked. Apply is disabled when nothing would change.
            Button apply = FooterButton(changes == 0 ? "Apply" : "Apply " + Count(changes, "change"), () => Confirm(plan), actions);
            apply.interactable = changes > 0;
            Focus(nextFocus ?? back);
        }

        /// <summary>
        /// Explains why nothing will change; the first matching case wins. For example, rows whose
        /// buildings all exist with targets equal to the saved amounts give "Staffing already
        /// matches this layout."
        /// </summary>
        internal static string UnavailableReason(IReadOnlyList<Change> rows)
        {
            if (rows.Count == 0) { return "This layout has no saved jobs."; }
            if (rows.All(row => row.Building == null)) { return "All saved buildings are unavailable."; }
            if (rows.Any(row => row.Building != null && row.Target != row.Saved.Amount)) { return "Current job limits prevent further changes."; }
            if (!rows.Any(row => row.Building == null)) { return "Staffing already matches this layout."; }
            return "Available jobs already match. Missing buildings skipped.";
        }

        /// <summary>
        /// Builds a row with Previous, a "page / pages" label and Next. The ends are disabled with
        /// muted text, and a disabled Unity button ignores clicks, so `open` is never given a page
        /// outside the range. Both buttons are returned for focus handling.
        /// </summary>
        private (Button, Button) PageButtons(int page, int pages, Action<int> open)
        {
            Transform bar = ButtonRow("Pages", 8);
            Button previous = ActionButton("Previous", () => open(page - 1), bar);
            PageNumber(bar, page, pages);
            Button next = ActionButton("Next", () => open(page + 1), bar);
            previous.interactable = page > 0;
            next.interactable = page + 1 < pages;
            foreach (Button button in new[] { previous, next })
            {
                StyleRed(button, 34);
                if (!button.interactable) { button.GetComponentInChildren<TextMeshProUGUI>().color = MutedLabel; }
                LayoutElement element = button.GetComponent<LayoutElement>();
                element.minWidth = element.preferredWidth = 80f;
            }
            return (previous, next);
        }

        private static void PageNumber(Transform bar, int page, int pages)
        {
            TextMeshProUGUI label = Label(bar);
            label.text = string.Format("{0} / {1}", page + 1, pages);
            label.fontSize = 23f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Linen;
            label.raycastTarget = false;
            LayoutElement size = label.gameObject.AddComponent<LayoutElement>();
            size.minWidth = size.preferredWidth = 78f;
            size.flexibleWidth = 0f;
        }

        /// <summary>
        /// Naive plural: 1 gives "1 building", while 0 or 2 give "0 buildings" and "2 buildings".
        /// </summary>
        private static string Count(int n, string noun) { return n + " " + noun + (n == 1 ? "" : "s"); }
        /// <summary>
        /// Example: "Plot 3" with "Skipped" gives "Plot 3  |  Skipped", and "" with "Limited" gives
        /// "Limited".
        /// </summary>
        private static string JoinDetail(string a, string b) { return a.Length == 0 ? b : a + "  |  " + b; }

        /// <summary>
        /// One table row in three columns: name 0–62%, now 62–81%, after 81–100%. Heights are 30
        /// for the header, 34 for plain rows and 54 when a detail line is added. Changed rows get a
        /// 3px gold bar on the left and a gold After value.
        /// </summary>
        private void TableRow(string title, string current, string target, string detail, bool header, bool changes = false)
        {
            GameObject row = new GameObject("Staffing row", typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            row.transform.SetParent(transform, false);
            LayoutElement size = row.GetComponent<LayoutElement>();
            size.preferredHeight = size.minHeight = header ? 30 : string.IsNullOrEmpty(detail) ? 34 : 54;
            Image background = row.GetComponent<Image>();
            background.raycastTarget = false;
            background.color = header ? new Color32(62, 35, 68, 255) : new Color32(91, 54, 99, 255);
            if (changes)
            {
                GameObject markerObject = new GameObject("Changed assignment", typeof(RectTransform), typeof(Image));
                markerObject.transform.SetParent(row.transform, false);
                Image marker = markerObject.GetComponent<Image>();
                marker.raycastTarget = false;
                marker.color = Gold;
                RectTransform rect = marker.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.up;
                rect.offsetMin = new Vector2(0f, 3f);
                rect.offsetMax = new Vector2(3f, -3f);
            }
            if (!string.IsNullOrEmpty(detail)) { title += "\n<size=84%><color=#E7D4E9>" + detail + "</color></size>"; }
            Cell(title, 0f, .62f, TextAlignmentOptions.MidlineLeft);
            Cell(current, .62f, .81f, TextAlignmentOptions.Center);
            Cell(target, .81f, 1f, TextAlignmentOptions.Center, changes);

            // A local function that reads `row` and `header` from the enclosing call; header and
            // accented cells are gold, all others white.
            void Cell(string value, float left, float right, TextAlignmentOptions alignment, bool accent = false)
            {
                TextMeshProUGUI label = Label(row.transform);
                label.transform.localScale = Vector3.one;
                RectTransform cell = label.rectTransform;
                cell.anchorMin = new Vector2(left, 0f);
                cell.anchorMax = new Vector2(right, 1f);
                cell.offsetMin = new Vector2(left == 0f ? 12f : 8f, 0f);
                cell.offsetMax = new Vector2(-8f, 0f);
                label.margin = Vector4.zero;
                label.text = value;
                label.alignment = alignment;
                label.enableAutoSizing = true;
                label.fontSizeMax = header ? 26 : 30;
                label.fontSizeMin = 15f;
                label.enableWordWrapping = true;
                label.color = header || accent ? Gold : new Color32(255, 255, 255, 255);
                label.raycastTarget = false;
            }
        }

        /// <summary>
        /// Re-plans before applying. If the new plan does not match the one previewed, it shows the
        /// new plan instead of applying. An exception during apply is logged and the remaining
        /// changes are previewed. Afterwards it plans once more: any leftover changes are shown,
        /// otherwise it returns to the manage screen with the number of rows changed.
        /// </summary>
        private void Confirm(Preview seen)
        {
            CityStaffing staffing = new CityStaffing();
            Preview plan = staffing.Plan(Slot);
            if (!seen.Matches(plan)) { ShowPreview(plan, 0, "Staffing changed. Review again."); return; }
            try { staffing.Apply(plan); }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("Worker Presets stopped applying: " + ex);
                ShowPreview(new CityStaffing().Plan(Slot), 0, "Apply stopped. Review remaining changes.");
                return;
            }
            Preview remaining = new CityStaffing().Plan(Slot);
            if (remaining.Rows.Any(r => r.Changes)) { ShowPreview(remaining, 0, "Some assignments are still limited."); return; }
            Manage("Layout applied, " + plan.Rows.Count(r => r.Changes) + " changed");
        }

    }
}

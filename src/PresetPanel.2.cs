/*
 * Builds a panel inside the game's building overlay for two saved staffing layouts: the slot list,
 * a per-slot menu, save, rename, a paged preview and apply. Open clears the overlay and adds the
 * panel object, and Start then draws the slot list. Every screen starts with Clear, which sets the
 * header, width and Back target and removes old children. It then adds texts and buttons and ends
 * with Focus, which adds the prompt line and selects a button. Applying plans again, checks the
 * result against what the player saw, and plans once more to report anything left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace WorkerPresets {
    sealed class PresetPanel : MonoBehaviour {
        const int MaxPreviewRows = 3;
        /// <summary>
        /// Names cycled by the Choose name button in Rename; a draft that is not in this list has
        /// IndexOf -1, so the next pick is the first entry.
        /// </summary>
        static readonly string[] Names = { "Day Shift", "Night Shift", "Harvest", "Construction", "Supplies", "Recovery" };
        BuildingCity source;
        LayoutBook book;
        /// <summary>
        /// Read through index on every access, so it always follows the slot chosen last on the
        /// slot list.
        /// </summary>
        Layout Slot => book.Slots[index];
        /// <summary>
        /// Only slots 0 and 1 are listed, and Rename compares against slot 1 - index, so this stays
        /// 0 or 1.
        /// </summary>
        int index;
        TextMeshProUGUI hints;
        /// <summary>
        /// Set by each Clear and run by Back; hints is likewise reset by Clear and recreated by
        /// Focus.
        /// </summary>
        Action backAction;

        /// <summary>
        /// Maps canvas height to rows per preview page, e.g. 400 gives 1, 500 gives 2, 600 gives 3.
        /// </summary>
        internal static int PreviewRows(float logicalHeight) =>
            logicalHeight >= 420f ? logicalHeight >= 580f ? 3 : 2 : 1;

        /// <summary>
        /// Aims for 35% of the width clamped to 448..520, then keeps 24 units free on each side and
        /// at least 1. E.g. 1920 gives 672, clamped to 520; 400 gives 448, then 352.
        /// </summary>
        internal static float PanelWidth(float logicalWidth) {
            var wanted = Math.Max(448f, Math.Min(520f, logicalWidth * 0.35f));
            return Math.Max(1f, Math.Min(wanted, logicalWidth - 48f));
        }

        /// <summary>
        /// Divides screen pixels into canvas units; needs a Canvas above the panel.
        /// </summary>
        float Scale => GetComponentInParent<Canvas>().rootCanvas.scaleFactor;
        /// <summary>
        /// Tries the game's "$action$" icon replacement first; if the token comes back unchanged,
        /// it uses the sprite of the first bound control on the active device type, else the
        /// caption alone.
        /// </summary>
        internal static string InputPrompt(string action, string caption) {
            var token = "$" + action + "$";
            var icon = Helper.Instance.ReplaceStringWithInputIcon(token);
            if (icon != token) return icon + " " + caption;
            var manager = GamepadManager.Instance;
            var input = manager.GetPlayerInput()?.actions.FindAction(action);
            if (input != null) foreach (var control in input.controls) {
                var scheme = control.device is Gamepad ? "Gamepad" : control.device is Keyboard ? "Keyboard" : null;
                // Gamepad controls count only while a gamepad is in use and keyboard controls only
                // while it is not; other devices are skipped.
                if (scheme != null && (scheme == "Gamepad") == manager.IsGamepadInUse()) {
                    var sprite = manager.GetButtonPrompt($"<{scheme}>/{control.name}", false);
                    if (sprite != null) return "<sprite name=" + sprite.name + "> " + caption;
                }
            }
            return caption;
        }
        /// <summary>
        /// Passed by ref to AddCell so the three cells of a row share one template, parent and
        /// header flag.
        /// </summary>
        struct RowCells {
            public TextMeshProUGUI template;
            public GameObject row;
            public bool header;
        }
        /// <summary>
        /// Stretches a cell between the left and right fractions of the row at full height, inset 8
        /// units per side; header and accented cells are gold, the rest white.
        /// </summary>
        static void AddCell(string value, float left, float right, TextAlignmentOptions alignment, bool accent, ref RowCells cells) {
            var text = Instantiate(cells.template, cells.row.transform, false);
            text.transform.localScale = Vector3.one;
            var rect = text.rectTransform;
            rect.anchorMin = new Vector2(left, 0f); rect.anchorMax = new Vector2(right, 1f);
            rect.offsetMin = new Vector2(8f, 0f); rect.offsetMax = new Vector2(-8f, 0f);
            text.margin = Vector4.zero; text.text = value; text.alignment = alignment;
            text.enableAutoSizing = true; text.fontSizeMax = cells.header ? 26 : 30; text.fontSizeMin = 15f;
            text.enableWordWrapping = true;
            text.color = cells.header || accent ? new Color32(0xff, 0xe2, 0x95, 0xff) : new Color32(0xff, 0xff, 0xff, 0xff);
            text.raycastTarget = false;
        }

        /// <summary>
        /// Clones the Button child of the OverlayElementButton resource as a 42-unit row that fills
        /// the width; navigation is explicit, with no neighbours set here.
        /// </summary>
        internal static Button Button(Transform parent, string title, Action action) {
            var holder = Resources.Load<GameObject>("UI/OverlayElementButton");
            var button = Instantiate(holder.transform.Find("Button").GetComponent<Button>(), parent, false);
            button.name = title;
            var label = button.GetComponentInChildren<TextMeshProUGUI>(true); label.text = title;
            label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = new Vector2(8f, 1f); label.rectTransform.offsetMax = new Vector2(-8f, -1f);
            label.enableAutoSizing = true; label.fontSizeMin = 15f; label.fontSizeMax = 28f;
            var layout = button.gameObject.AddComponent<LayoutElement>(); layout.minHeight = layout.preferredHeight = 42f; layout.flexibleWidth = 1f;
            // A fresh event drops any listeners copied from the prefab, so only action runs.
            button.onClick = new Button.ButtonClickedEvent(); button.onClick.AddListener(() => action());
            var navigation = button.navigation; navigation.mode = Navigation.Mode.Explicit; button.navigation = navigation;
            button.gameObject.SetActive(true); return button;
        }

        /// <summary>
        /// Adds a full-width launcher to the panel, then moves it into the worker row as a 100x38
        /// "Presets" button on the right if the Jobs text still fits. The GameObject name stays
        /// "Worker Presets", which Jobs looks up later.
        /// </summary>
        internal static Button AddLauncher(Transform panel, RectTransform workerRow, BuildingCity source) {
            var button = Button(panel, "Worker Presets", () => Open(source));
            var skills = workerRow.Find("Jobs")
                ?.GetComponent<TextMeshProUGUI>();
            // 106 is the right offset plus the 100-unit button; e.g. a 500-wide row leaves 294, so
            // Jobs text of 250 (282 with padding) fits.
            if (skills != null && skills.preferredWidth + 32f <= workerRow.rect.width - 106f - 100f) {
                var rect = (RectTransform)button.transform;
                rect.SetParent(workerRow, false);
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, .5f);
                rect.anchoredPosition = new Vector2(-106f, 0f);
                rect.sizeDelta = new Vector2(100f, 38f);
                button.GetComponent<LayoutElement>().ignoreLayout = true;
                button.GetComponentInChildren<TextMeshProUGUI>().text = "Presets";
            }
            return button;
        }

        /// <summary>
        /// Does nothing without a source, a loaded book or an open overlay. Otherwise it swaps the
        /// current overlay for an empty variable one and hangs the panel under its selection area.
        /// </summary>
        internal static void Open(BuildingCity source) {
            var manager = OverlayManager.Instance;
            if (source == null || Plugin.Book == null || !manager.IsOpen()) return;
            manager.CloseOverlay(false);
            manager.OverlayVariable(null, new List<UIBuildingOverlayElement>(), "Worker Presets");
            var go = new GameObject("Worker Presets", typeof(RectTransform), typeof(VerticalLayoutGroup));
            go.transform.SetParent(manager.GetOverlaySelection(), false);
            var g = go.GetComponent<VerticalLayoutGroup>();
            g.childControlWidth = g.childForceExpandWidth = g.childControlHeight = true;
            g.childForceExpandHeight = false; g.spacing = 4f;
            var panel = go.AddComponent<PresetPanel>(); panel.source = source; panel.book = Plugin.Book;
        }

        void Start() => Slots();

        /// <summary>
        /// Width is recomputed on every screen from the current screen size. Children are
        /// deactivated before Destroy because Destroy only completes at frame end, and they would
        /// otherwise still show and take layout space for that frame.
        /// </summary>
        void Clear(string header, Action back) {
            GetComponentInParent<UIOverlayVariable>().SetHeaderText(header);
            var layout = GetComponent<LayoutElement>() ?? gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = PanelWidth(Screen.width / Scale);
            backAction = back;
            // The old prompt text is being destroyed, so Prompts stays idle until Focus makes a
            // new one.
            hints = null;
            foreach (Transform child in transform) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
        }

        /// <summary>
        /// Clones the text from the OverlayElementText resource at a fixed 28 and appends it below
        /// whatever the screen has added so far.
        /// </summary>
        TextMeshProUGUI Text(string value) {
            var holder = Resources.Load<GameObject>("UI/OverlayElementText");
            var text = Instantiate(holder.GetComponentInChildren<TextMeshProUGUI>(true), transform, false);
            text.transform.localScale = Vector3.one; text.margin = new Vector4(4f, 0f, 4f, 0f);
            text.text = value; text.alignment = TextAlignmentOptions.Center; text.fontSize = 28f;
            text.enableAutoSizing = false; text.enableWordWrapping = true; text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Clicks are ignored once Plugin.Book has been replaced since Open or while the panel is
        /// inactive.
        /// </summary>
        Button ActionButton(string title, Action action) =>
            Button(transform, title, () => { if (book == Plugin.Book && isActiveAndEnabled) action(); });

        /// <summary>
        /// The prompt line is added last so it sits under the buttons; canvases are forced to lay
        /// out before selection, which goes through both GamepadManager and the EventSystem.
        /// </summary>
        void Focus(Button first) {
            hints = Text(""); Prompts(); Canvas.ForceUpdateCanvases();
            GamepadManager.Instance.SetGameObjectToSelect(first.gameObject, true);
            EventSystem.current?.SetSelectedGameObject(first.gameObject);
        }

        /// <summary>
        /// Listens only while enabled, so prompt icons follow a switch between gamepad and
        /// keyboard.
        /// </summary>
        void OnEnable() => GamepadManager.OnControlSchemeChanged += SchemeChanged;
        void OnDisable() => GamepadManager.OnControlSchemeChanged -= SchemeChanged;
        void SchemeChanged(string current, string previous) => Prompts();
        void Prompts() {
            if (hints == null) return;
            hints.text = InputPrompt("UI/Submit", "Select") + "     " + InputPrompt("UI/Cancel", "Back");
        }

        /// <summary>
        /// Back from here returns to the building's jobs. Each slot button shows the name,
        /// "(Empty)" when Entries is null, or the building count; focus starts on the slot chosen
        /// last.
        /// </summary>
        void Slots(string message = null) {
            Clear("Worker Presets", Jobs);
            if (message != null) Text(message);
            Button first = null;
            for (var slot = 0; slot < 2; slot++) {
                // Copied so each click handler keeps its own slot; the for variable is shared by
                // every iteration.
                var i = slot;
                var layout = book.Slots[slot];
                var button = ActionButton(layout.Name + (layout.Entries == null ? "  (Empty)" : "  |  " + Count(layout.Entries.Count, "building")), () => {
                    index = i; Manage();
                });
                if (i == index) first = button;
            }
            ActionButton("Back to jobs", Jobs); Focus(first);
        }

        /// <summary>
        /// Returns false when there is nothing to go back to, so the caller can handle Cancel
        /// itself.
        /// </summary>
        internal bool Back() {
            if (backAction == null || book != Plugin.Book || !isActiveAndEnabled) return false;
            backAction(); return true;
        }

        /// <summary>
        /// Reopens the source building's overlay, or cancels the overlay if the building or its
        /// overlay is gone, then reselects the launcher by its name.
        /// </summary>
        void Jobs() {
            var overlay = source != null ? source.GetComponent<UIBuildingOverlay>() : null;
            if (overlay == null) { OverlayManager.Instance.Cancel(true); return; }
            overlay.Open(true, "");
            var button = OverlayManager.Instance.GetOverlaySelection().GetComponentsInChildren<Button>()
                .FirstOrDefault(b => b.name == "Worker Presets");
            if (button != null) GamepadManager.Instance.SetGameObjectToSelect(button.gameObject, true);
        }

        /// <summary>
        /// Preview is offered only for a saved slot, so focus falls to Save on an empty one.
        /// </summary>
        void Manage(string message = null) {
            Clear(Slot.Name, () => Slots());
            if (message != null) Text(message);
            // Each click plans again from the live city, so the preview is current when it opens.
            var seenPlan = Slot.Entries == null ? (Button)null : ActionButton("Preview layout", () => ShowPreview(new CityStaffing().Plan(Slot), 0));
            var save = ActionButton("Save current staffing", () => {
                // Only an empty slot saves at once; a filled one first asks to replace, with focus
                // on keeping it.
                if (Slot.Entries == null) { Save(); return; }
                Clear(Slot.Name, () => Manage());
                Text("Replace this layout with the current staffing?");
                var cancel = ActionButton("Keep saved layout", () => Manage());
                ActionButton("Replace layout", Save);
                Focus(cancel);
            });
            ActionButton("Rename", Rename);
            ActionButton("Back", () => Slots());
            Focus(seenPlan ?? save);
        }

        /// <summary>
        /// An empty capture leaves the slot untouched and reports it; a capture with entries
        /// replaces them and returns to the slot list.
        /// </summary>
        void Save() {
            var entries = new CityStaffing().Capture();
            if (entries.Count == 0) { Manage("No staffing controls are available."); return; }
            Slot.Entries = entries; Slots(Slot.Name + " saved, " + entries.Count + " buildings");
        }

        /// <summary>
        /// Clones the game's rename input if one exists, with fresh events so its own handlers
        /// never fire, limited to 20 characters on one line.
        /// </summary>
        void Rename() {
            Clear("Rename layout", () => Manage());
            var template = OverlayManager.Instance.GetComponentInChildren<UIRename>(true)?.GetComponentInChildren<TMP_InputField>(true);
            TMP_InputField field = null;
            if (template != null) {
                field = Instantiate(template, transform);
                field.onValueChanged = new TMP_InputField.OnChangeEvent();
                field.onEndEdit = new TMP_InputField.SubmitEvent();
                field.onSubmit = new TMP_InputField.SubmitEvent();
                field.characterLimit = 20; field.lineType = TMP_InputField.LineType.SingleLine;
                field.SetTextWithoutNotify(Slot.Name);
                var size = field.GetComponent<LayoutElement>() ?? field.gameObject.AddComponent<LayoutElement>();
                size.minHeight = size.preferredHeight = 46f; field.gameObject.SetActive(true);
            }
            var draft = Slot.Name;
            // The cycle listener is attached after creation because it must refer to cycle itself;
            // RemoveAllListeners drops the empty placeholder.
            var cycle = ActionButton("Choose name", () => { });
            cycle.onClick.RemoveAllListeners();
            cycle.onClick.AddListener(() => {
                // E.g. "Harvest" becomes "Construction", "Recovery" wraps to "Day Shift", and a
                // custom name starts at "Day Shift".
                draft = Names[(Array.IndexOf(Names, draft) + 1) % Names.Length];
                if (field != null) field.SetTextWithoutNotify(draft);
                else cycle.GetComponentInChildren<TextMeshProUGUI>().text = draft;
            });
            ActionButton("Save name", () => {
                // With a field, the typed text wins; cycling only fills that field.
                var name = field != null ? field.text : draft;
                // Drops control characters and angle brackets so no rich-text tags reach labels,
                // keeps 20 characters, then trims; "  <b>Farm</b> " becomes "bFarm/b".
                name = new string(name.Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(20).ToArray()).Trim();
                // Must be non-empty and differ, ignoring case, from the other slot's name; a
                // rejected name is discarded.
                if (name.Length == 0 || string.Equals(name, book.Slots[1 - index].Name, StringComparison.OrdinalIgnoreCase)) {
                    Manage("Choose a distinct, non-empty name."); return;
                }
                Slot.Name = name; Manage();
            });
            ActionButton("Back", () => Manage());
            Focus(cycle);
        }

        /// <summary>
        /// Skipped rows are those with no building. pageDirection is only set by the paging
        /// buttons, so focus can stay on them.
        /// </summary>
        void ShowPreview(Preview plan, int page, string message = null, int pageDirection = 0) {
            Clear(Slot.Name + " - Preview", () => Manage());
            var changes = plan.Rows.Count(row => row.Changes);
            var skipped = plan.Rows.Count(row => row.Building == null);
            if (message != null) Text(message);
            Text(changes == 0 ? "No assignments to change" : Count(changes, "building") + " will change" + (skipped > 0 ? "  |  " + skipped + " skipped" : ""));
            var shortages = new List<string>();
            if (plan.WorkersShort > 0) shortages.Add(Count(plan.WorkersShort, "worker"));
            if (plan.CarriersShort > 0) shortages.Add(Count(plan.CarriersShort, "carrier"));
            if (shortages.Count > 0) Text("<color=#FFE295><sprite name=IconWorking> Short " + string.Join(" and ", shortages) + "</color>");

            // Changing and skipped rows sort first; OrderByDescending is stable, so plan order
            // holds within each group.
            var rows = plan.Rows.OrderByDescending(row => row.Changes || row.Building == null).ToArray();
            // Building names that occur more than once get their plot shown to tell rows apart.
            var reused = rows.GroupBy(r => r.BuildingName).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
            var rowsPerPage = PreviewRows(Screen.height / Scale);
            // Ceiling division with at least one page; e.g. 7 rows at 2 per page gives 4 pages,
            // and a page of 5 is clamped to 3, showing row 7 only.
            var pages = Math.Max(1, (rows.Length + rowsPerPage - 1) / rowsPerPage);
            page = Math.Max(0, Math.Min(page, pages - 1));
            TableRow("Building", "Now", "After", null, true);
            foreach (var row in rows.Skip(page * rowsPerPage).Take(rowsPerPage)) {
                var detail = reused.Contains(row.BuildingName) ? "Plot " + row.Plot : "";
                if (row.Building == null) detail = JoinDetail(detail, "Skipped");
                else if (row.Target != row.Saved.Amount) detail = JoinDetail(detail, "Limited");
                TableRow(row.BuildingName,
                    row.Building?.AmountText(row.Building.Current) ?? "-",
                    row.Building?.AmountText(row.Target) ?? "-",
                    detail, false, row.Changes);
            }
            Button pageButton = null;
            if (pages > 1) {
                var holder = new GameObject("Pages", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                holder.transform.SetParent(transform, false);
                holder.GetComponent<HorizontalLayoutGroup>().spacing = 6f;
                var previous = Button(holder.transform, "Previous", () => ShowPreview(plan, page - 1, null, -1));
                var next = Button(holder.transform, string.Format("{0}/{1}  Next", page + 1, pages), () => ShowPreview(plan, page + 1, null, 1));
                previous.interactable = page > 0; next.interactable = page + 1 < pages;
                // After Next, focus stays on Next unless it is now disabled; after Previous, it
                // stays on Previous unless that is disabled, as on the first page.
                if (pageDirection != 0) pageButton = next.interactable && (pageDirection > 0 || !previous.interactable) ? next : previous;
            }
            var back = ActionButton("Back", () => Manage());
            // Apply is offered only when some row would change.
            if (changes > 0) ActionButton("Apply " + Count(changes, "change"), () => Confirm(plan));
            Focus(pageButton ?? back);
        }

        /// <summary>
        /// E.g. 1 gives "1 building", 0 and 2 give "0 buildings" and "2 buildings".
        /// </summary>
        static string Count(int n, string noun) => n + " " + noun + (n == 1 ? "" : "s");
        static string JoinDetail(string a, string b) => a.Length == 0 ? b : a + "  |  " + b;
        /// <summary>
        /// Rows are 30 high for the header, 34 plain and 54 with a detail line, which is appended
        /// in smaller type under the title. Columns take 62%, 19% and 19%.
        /// </summary>
        void TableRow(string title, string current, string target, string detail,
            bool header, bool changes = false) {
            var cells = new RowCells();
            cells.header = header;
            cells.row = new GameObject("Staffing row", typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            cells.row.transform.SetParent(transform, false);
            var layout = cells.row.GetComponent<LayoutElement>();
            layout.preferredHeight = layout.minHeight = header ? 30 : string.IsNullOrEmpty(detail) ? 34 : 54;
            var image = cells.row.GetComponent<Image>();
            image.raycastTarget = false;
            image.color = header ? new Color32(0x3e, 0x23, 0x44, 0xff) : new Color32(0x5b, 0x36, 0x63, 0xff);

            cells.template = Resources.Load<GameObject>("UI/OverlayElementText").GetComponentInChildren<TextMeshProUGUI>(true);
            if (!string.IsNullOrEmpty(detail)) title += "\n<size=84%><color=#E7D4E9>" + detail + "</color></size>";
            AddCell(title, 0f, .62f, TextAlignmentOptions.MidlineLeft, false, ref cells);
            AddCell(current, .62f, .81f, TextAlignmentOptions.Center, false, ref cells);
            AddCell(target, .81f, 1f, TextAlignmentOptions.Center, changes, ref cells);
        }

        /// <summary>
        /// Plans again and applies only if the result Matches the plan the player reviewed;
        /// otherwise the new plan is shown for review.
        /// </summary>
        void Confirm(Preview seen) {
            var staffing = new CityStaffing(); var fresh = staffing.Plan(Slot);
            if (!seen.Matches(fresh)) { ShowPreview(fresh, 0, "Staffing changed. Review again."); return; }
            try { staffing.Apply(fresh); }
            catch (Exception ex) {
                // A failure is logged and a new plan shows whatever is still left to change.
                Debug.LogWarning("Worker Presets stopped applying: " + ex);
                ShowPreview(new CityStaffing().Plan(Slot), 0, "Apply stopped. Review remaining changes.");
                return;
            }
            // A third plan checks the result; rows still changing are shown instead of a success
            // message.
            var after = new CityStaffing().Plan(Slot);
            if (after.Rows.Any(r => r.Changes)) {
                ShowPreview(after, 0, "Some assignments are still limited.");
                return;
            }
            Manage("Layout applied, " + fresh.Rows.Count(r => r.Changes) + " changed");
        }
    }

}

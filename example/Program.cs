// The example start: does the host's part. It builds the stand-in game scene, loads the plug-in as the loader does,
// starts a run, then reads one command a line from standard input, runs a frame after each and prints the screen.
// Usage: dotnet run --project example -- [--version 0.8.071] [--saves FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WorkerPresets;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Holds the Plugin component as the loader's object would. "unload" queues it for
        /// destruction, which Engine.Frame carries out at the end of that command's frame, sending
        /// OnDestroy to any of its behaviours that were awoken.
        /// </summary>
        private static GameObject loader;
        /// <summary>
        /// The last button given pointer-enter by "hover". The next hover first sends this one
        /// pointer-exit, so a highlight moves instead of piling up. A destroyed button compares
        /// equal to null and gets no exit.
        /// </summary>
        private static Button hovered;
        /// <summary>
        /// Objects made by "build camp". They are never handed to CityManager, so Find does not see
        /// them; "open" falls back to this list and matches by object name.
        /// </summary>
        private static readonly List<GameObject> camps = new List<GameObject>();
        /// <summary>
        /// Shared output buffer: Command clears it, Print fills it after the frame, and Command
        /// returns its text.
        /// </summary>
        private static readonly StringBuilder screen = new StringBuilder();

        /// <summary>
        /// Without --saves every run gets a fresh folder under the temp path, so no earlier save is
        /// found. Input ends at end of stream or at a line that is exactly "quit" once trimmed.
        /// Blank lines and lines starting with # are skipped, so piped scripts may hold remarks.
        /// Each accepted line is echoed after "&gt; ".
        /// </summary>
        private static void Main(string[] args)
        {
            string saves = Option(args, "--saves") ?? Path.Combine(Path.GetTempPath(), "worker-presets-" + Guid.NewGuid().ToString("N"));
            Start(Option(args, "--version") ?? "0.8.071", saves);
            Console.WriteLine("Saves in " + saves + ". Type commands; 'help' lists them.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                {
                    Console.WriteLine("> " + line.Trim());
                    Console.Write(Command(line));
                }
            }
        }

        // The host's part: the game scene, the plug-in loaded as the loader does, and a run started.
        internal static void Start(string version, string saves)
        {
            // The version is set before the scene loads and the plug-in is added, so any version
            // check made during their setup reads the chosen value.
            Application.version = version;
            GameScene.Load(saves);
            // camps and hovered are static; without this reset a repeated Start would keep objects
            // that belong to the previous scene.
            camps.Clear();
            hovered = null;
            loader = new GameObject("BepInEx");
            // If the plug-in is a behaviour, its Awake and OnEnable run inside AddComponent,
            // because the object is active. It therefore finds the scene that GameScene.Load has
            // just built.
            loader.AddComponent<Plugin>();
            StartRun();
        }

        // Runs one command and a frame, and returns what the screen then shows.
        internal static string Command(string line)
        {
            // Run returns null when the command took effect and a message when it was refused.
            // Only a null result runs a frame and prints the screen. Example: for "workers 3 x",
            // Workers is already 3 when parsing "x" throws FormatException. The message becomes
            // "Not a number in: workers 3 x", and no frame runs.
            screen.Clear();
            // Runs of spaces collapse, and the rest is re-joined with single spaces, so "open  Big
            // Farm" looks for "Big Farm".
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string refused;
            try
            {
                // words is empty only for a blank or all-space line, and Main never passes one.
                refused = words.Length == 0 ? "Unknown command: " + line : Run(words[0], words.Skip(1).ToArray(), string.Join(" ", words.Skip(1)));
            }
            catch (FormatException)
            {
                refused = "Not a number in: " + line.Trim();
            }
            if (refused != null)
            {
                return refused + "\n";
            }
            // One frame per accepted command: Start for new behaviours, then LateUpdate, then
            // queued destructions. The printed screen therefore shows the command's effects after
            // they settle.
            Engine.Frame();
            Print();
            return screen.ToString();
        }

        private static string Option(string[] args, string name)
        {
            // Takes the value after the first occurrence of the flag. A missing flag, or a flag
            // with nothing after it, gives null, and the caller's default applies.
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        // As the game starts a run: position the world from the save, then load.
        private static void StartRun()
        {
            GameDataManager.Instance.PositionWorldBuildings();
            GameDataManager.Instance.Load();
        }

        /// <summary>
        /// The when guards check argument counts. A case whose guard fails drops to default, so
        /// "workers 3" gives "Unknown command or missing argument: workers 3". Number parsing
        /// throws FormatException, which Command turns into its message.
        /// </summary>
        private static string Run(string command, string[] words, string rest)
        {
            switch (command)
            {
                case "help":
                    return Help;
                // Four fixed arguments. Any further words go to Build, either as key=value numbers
                // or as title words.
                case "build" when words.Length >= 4:
                    Build(words);
                    return null;
                case "workers" when words.Length == 2:
                    JobManager.Instance.Workers = int.Parse(words[0]);
                    JobManager.Instance.Carriers = int.Parse(words[1]);
                    return null;
                case "open":
                    // City buildings and outposts are matched by title first. Camps are matched
                    // only by object name, and only when no building has that title.
                    UIBuildingOverlay overlay = Find(rest)?.GetComponent<UIBuildingOverlay>() ?? camps.FirstOrDefault(c => c.name == rest)?.GetComponent<UIBuildingOverlay>();
                    overlay?.Open(true, "");
                    return overlay == null ? "No building \"" + rest + "\"." : null;
                case "click":
                    // Only the Button's own click handler gets the event. Contrast submit, which
                    // calls every submit handler on the object.
                    return OnShown(rest, button => button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }));
                case "type":
                    // The first input field, depth first, among active objects under the open
                    // overlay. Its text is assigned in one step.
                    TMP_InputField field = Visible<TMP_InputField>().FirstOrDefault();
                    if (field == null)
                    {
                        return "No input field on screen.";
                    }
                    field.text = rest;
                    return null;
                case "hover":
                    return OnShown(rest, Hover);
                case "select":
                    // As the arrow keys or the stick move it: directional navigation sends an axis event.
                    return OnShown(rest, button => EventSystem.current.SetSelectedGameObject(button.gameObject, new AxisEventData(EventSystem.current)));
                case "submit":
                    // Submit takes no label: it acts on whatever the EventSystem has selected, for
                    // example after "select".
                    GameObject selected = EventSystem.current.currentSelectedGameObject;
                    if (selected == null)
                    {
                        return "Nothing is selected.";
                    }
                    // As Enter or the confirm button: every submit handler on the selected object, the button's and the outline's.
                    foreach (ISubmitHandler handler in selected.GetComponents<ISubmitHandler>())
                    {
                        handler.OnSubmit(new BaseEventData(EventSystem.current));
                    }
                    return null;
                case "gamepad" when words.Length == 1:
                    // Any word but "on" means off, so "gamepad yes" turns gamepad use off.
                    GamepadManager.Instance.GamepadInUse = words[0] == "on";
                    return null;
                case "back":
                    // A context marked performed, as a pressed back action would deliver it.
                    GameInputManager.Instance.CloseOverlay(new InputAction.CallbackContext { performed = true });
                    return null;
                case "pause" when words.Length == 1:
                    // As with gamepad, any word but "on" closes the pause menu.
                    PauseMenuManger.Instance.Open = words[0] == "on";
                    return null;
                case "demolish":
                    // Only city buildings and outposts are found by title; camps cannot be
                    // demolished this way.
                    BuildingCity doomed = Find(rest);
                    if (doomed == null)
                    {
                        return "No building \"" + rest + "\".";
                    }
                    CityManager.Instance.Demolish(doomed);
                    return null;
                case "save":
                    GameDataManager.Instance.Save();
                    return null;
                case "load":
                    // Repeats the run start: world positions from the save, then Load.
                    StartRun();
                    return null;
                case "tavern" when words.Length == 1 && words[0] == "save":
                    TavernSaveManager.Instance.Save();
                    return null;
                case "tavern" when words.Length == 1 && words[0] == "load":
                    // The tavern data is loaded first, and the run is then started from the game
                    // data it holds.
                    TavernSaveManager.Instance.Load();
                    GameDataManager.Instance.StartFrom(TavernSaveManager.Instance.GetGameData());
                    return null;
                case "screen" when words.Length >= 2:
                    // Example "screen 1280 720 1.5": the screen becomes 1280 by 720, the safe area
                    // covers all of it, and the first active Canvas gets scale 1.5. Leaving out
                    // the scale sets it back to 1.
                    Screen.width = int.Parse(words[0]);
                    Screen.height = int.Parse(words[1]);
                    Screen.safeArea = new Rect(0f, 0f, Screen.width, Screen.height);
                    UnityEngine.Object.FindObjectOfType<Canvas>().scaleFactor = words.Length > 2 ? float.Parse(words[2]) : 1f;
                    return null;
                case "frame":
                    // "frame" changes nothing itself; its null result makes Command run one frame
                    // and print.
                    return null;
                case "unload":
                    // Destroy only queues the object; it is removed at the end of the frame
                    // Command runs next.
                    UnityEngine.Object.Destroy(loader);
                    return null;
                default:
                    return "Unknown command or missing argument: " + string.Join(" ", words.Prepend(command));
            }
        }

        private const string Help = "Commands:\n"
            + "  build KIND PREFAB X Y [max=N] [amount=N] [crew=N] [working=N] [TITLE]   KIND: worker, carrier, individual, upgrade, elves, vein, water, outpost, camp\n"
            + "  workers WORKERS CARRIERS | open TITLE | demolish TITLE\n"
            + "  click LABEL | type TEXT | hover LABEL | select LABEL | submit | gamepad on|off | back | pause on|off\n"
            + "  save | load | tavern save | tavern load | screen WIDTH HEIGHT [SCALE] | frame | unload | quit";

        /// <summary>
        /// Example "build worker Farm 10 20 max=6 Big Farm": values holds {max: 6} and the title is
        /// "Big Farm". The result is MaxWorkers 6, WorkerIncrement 1, PossibleWorkers 0 and
        /// CurrentlyWorking 0. A word with "=" must carry an integer ("max=x" throws
        /// FormatException), and a key given twice makes ToDictionary throw ArgumentException.
        /// </summary>
        private static void Build(string[] words)
        {
            string kind = words[0], prefab = words[1];
            float x = float.Parse(words[2]), y = float.Parse(words[3]);
            Dictionary<string, int> values = words.Skip(4).Where(w => w.Contains('=')).ToDictionary(w => w.Split('=')[0], w => int.Parse(w.Split('=')[1]));
            string title = string.Join(" ", words.Skip(4).Where(w => !w.Contains('=')));
            int Value(string key, int fallback) => values.TryGetValue(key, out int value) ? value : fallback;
            if (kind == "camp")
            {
                // Not a city building: its worker row keeps the stock panel.
                GameObject camp = new GameObject(prefab + "(Clone)", typeof(Building), typeof(UIBuildingOverlay)) { name = title.Length > 0 ? title : prefab };
                camp.GetComponent<UIBuildingOverlay>().buttons.Add(new UIBuildingOverlayElementWorker());
                camps.Add(camp);
                return;
            }
            // vein and water put their own element before the worker row; every other kind gets
            // the worker row alone.
            UIBuildingOverlayElement first = kind == "vein" ? new UIBuildingOverlayElementVein() : kind == "water" ? new UIBuildingOverlayElementWaterExpedition() : null;
            UIBuildingOverlayElement[] elements = first == null ? new UIBuildingOverlayElement[] { new UIBuildingOverlayElementWorker() }
                : new UIBuildingOverlayElement[] { first, new UIBuildingOverlayElementWorker() };
            CityManager city = CityManager.Instance;
            // The title falls back to the prefab name, and the bool argument is true only for
            // outpost.
            BuildingCity building = kind == "elves"
                ? city.Build<BuildingGeneratingElves>(prefab, title.Length > 0 ? title : prefab, x, y, false, elements)
                : city.Build<BuildingCity>(prefab, title.Length > 0 ? title : prefab, x, y, kind == "outpost", elements);
            // Defaults: max 4 (0 for upgrade), crew 1, amount 0, and working equal to amount.
            // CurrentlyWorking reads PossibleWorkers, so it must be set after it. Example "build
            // upgrade Mill 0 0 amount=1" gives MaxWorkers 0, PossibleWorkers 1, CurrentlyWorking
            // 1, size Small and UpgradeActive true.
            building.MaxWorkers = Value("max", kind == "upgrade" ? 0 : 4);
            building.WorkerIncrement = Value("crew", 1);
            building.PossibleWorkers = Value("amount", 0);
            building.CurrentlyWorking = Value("working", building.PossibleWorkers);
            // Both flags come only from the kind, so at most one is true; worker and the other
            // kinds leave both false.
            building.Carrier = kind == "carrier";
            building.Individual = kind == "individual";
            if (kind == "upgrade")
            {
                building.Size = BuildingSize.Small;
                building.UpgradeCanBeActivated = true;
                building.UpgradeActive = Value("amount", 0) > 0;
            }
        }

        private static BuildingCity Find(string title)
        {
            // Buildings are searched before outposts. The null test also skips destroyed ones,
            // since a destroyed object compares equal to null. When titles repeat, the first match
            // wins.
            return CityManager.Instance.GetBuildings().Concat(CityManager.Instance.GetOutposts()).FirstOrDefault(b => b != null && b.GetTitle() == title);
        }

        /// <summary>
        /// Hovering the same button again sends it exit and then enter. Handlers are taken from the
        /// button's own object only, not its children.
        /// </summary>
        private static void Hover(Button button)
        {
            PointerEventData pointer = new PointerEventData(EventSystem.current);
            if (hovered != null)
            {
                foreach (IPointerExitHandler handler in hovered.GetComponents<IPointerExitHandler>())
                {
                    handler.OnPointerExit(pointer);
                }
            }
            hovered = button;
            foreach (IPointerEnterHandler handler in button.GetComponents<IPointerEnterHandler>())
            {
                handler.OnPointerEnter(pointer);
            }
        }

        /// <summary>
        /// Empty while no overlay is open. Otherwise it yields components on active objects under
        /// the overlay's selection, depth first, parents before children.
        /// </summary>
        private static IEnumerable<T> Visible<T>()
        {
            OverlayManager overlays = OverlayManager.Instance;
            return overlays.IsOpen() ? overlays.GetOverlaySelection().GetComponentsInChildren<T>() : Enumerable.Empty<T>();
        }

        // Runs the input on a visible button, or says there is none.
        private static string OnShown(string label, Action<Button> input)
        {
            Button button = Shown(label);
            if (button == null)
            {
                return "No button \"" + label + "\" on screen.";
            }
            input(button);
            return null;
        }

        // A visible button by its label, or by its object's name (the compact launcher reads "Presets").
        private static Button Shown(string label) => Visible<Button>().FirstOrDefault(b => Label(b) == label || b.name == label);

        /// <summary>
        /// Uses the first active text in the button's tree, made plain. A button with no text gives
        /// "" and can then be matched only by its object name.
        /// </summary>
        private static string Label(Button button) => Plain(button.GetComponentInChildren<TextMeshProUGUI>()?.text ?? "");

        // Rich-text tags are markup, not what the player reads; sprites show as their name.
        private static string Plain(string text)
        {
            // Example: "<b>Farm</b>\n<sprite name=coin> 5" becomes "Farm - [coin] 5". Sprites are
            // rewritten before the general tag strip, which would otherwise erase them.
            text = Regex.Replace(text, "<sprite name=([^>]*)>", "[$1]");
            return Regex.Replace(text, "<[^>]*>", "").Replace("\n", " - ").Trim();
        }

        private static void Print()
        {
            OverlayManager overlays = OverlayManager.Instance;
            if (!overlays.IsOpen())
            {
                screen.AppendLine("(no overlay open)");
                return;
            }
            // Prints the header and the selection's tree. The worker panel's card is added only
            // when scaled or shifted; scale 0.85 and shift -40 print "(worker panel scale 0.85,
            // shift -40)".
            screen.AppendLine("== " + overlays.Variable.Header.text + " ==");
            Print(overlays.GetOverlaySelection());
            RectTransform card = (RectTransform)overlays.Card.transform;
            if (card.localScale.x != 1f || card.anchoredPosition.y != 0f)
            {
                screen.AppendLine(string.Format("(worker panel scale {0:0.###}, shift {1:0.#})", card.localScale.x, card.anchoredPosition.y));
            }
        }

        /// <summary>
        /// Each active child prints as one line of the first kind that fits: button, input field,
        /// text, or table row. Only other children are descended into, so texts inside a button
        /// appear once, inside its brackets.
        /// </summary>
        private static void Print(Transform node)
        {
            foreach (Transform child in node)
            {
                if (!child.gameObject.activeInHierarchy)
                {
                    continue;
                }
                Button button = child.GetComponent<Button>();
                TextMeshProUGUI text = child.GetComponent<TextMeshProUGUI>();
                TMP_InputField field = child.GetComponent<TMP_InputField>();
                // Only direct children that carry a text and are themselves active count as cells.
                List<TextMeshProUGUI> cells = child.Cast<Transform>().Select(c => c.GetComponent<TextMeshProUGUI>()).Where(c => c != null && c.gameObject.activeSelf).ToList();
                if (button != null)
                {
                    // Example line: "[Assign | 3] (selected) (outline)". The outline mark needs an
                    // active child named "Focus outline".
                    string marks = (button.interactable ? "" : " (disabled)")
                        + (EventSystem.current.currentSelectedGameObject == button.gameObject ? " (selected)" : "")
                        + (child.Find("Focus outline")?.gameObject.activeSelf == true ? " (outline)" : "");
                    screen.AppendLine("  [" + string.Join(" | ", button.GetComponentsInChildren<TextMeshProUGUI>().Select(t => Plain(t.text)).Where(t => t.Length > 0)) + "]" + marks);
                }
                else if (field != null)
                {
                    screen.AppendLine("  input: " + field.text);
                }
                else if (text != null)
                {
                    screen.AppendLine("  " + Plain(text.text));
                }
                else if (cells.Count > 1 && child.GetComponent<Image>() != null)
                {
                    // A table row: its cells, and a star when the row changes.
                    screen.AppendLine("  " + (child.Find("Changed assignment") != null ? "* " : "  ") + string.Join(" | ", cells.Select(c => Plain(c.text))));
                }
                else
                {
                    Print(child);
                }
            }
        }
    }
}

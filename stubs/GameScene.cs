// Stand-in for the game's scene and UI prefabs, built in code: the managers, the event system, the canvas with the
// resource counters, the overlay card, the rename field and the merchant panel, and the prefabs that Resources serves.
// Art is blank: each sprite is a named placeholder.
using System;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    public static class GameScene
    {
        // Builds the scene; saves go to saveFolder.
        public static void Load(string saveFolder)
        {
            SaveManager.Folder = saveFolder;
            Prefabs();
            new GameObject("EventSystem", typeof(EventSystem));
            new GameObject("Managers", typeof(CityManager), typeof(JobManager), typeof(PauseMenuManger), typeof(RaceManager),
                typeof(GamepadManager), typeof(GameInputManager), typeof(GameDataManager), typeof(TavernSaveManager));
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            // The resource counters sit at the top centre of the screen.
            RectTransform header = Node("Header", canvas.transform, typeof(UIHeader));
            Place(header, new Vector2(.5f, 1f), new Vector2(0f, -10f), new Vector2(700f, 60f));
            RectTransform counters = Node("PanelResources", header);
            Stretch(counters);
            string[] resources = { "Gold", "Wood", "Stone" };
            for (int i = 0; i < resources.Length; i++)
            {
                Place(Node(resources[i], counters, typeof(Image)), new Vector2(.5f, .5f), new Vector2(220f * (i - 1), 0f), new Vector2(200f, 60f));
            }

            RectTransform overlay = Node("Overlay", canvas.transform);
            Stretch(overlay);
            RectTransform card = Node("Card", overlay, typeof(UIOverlayVariable));
            Place(card, new Vector2(.5f, .5f), Vector2.zero, new Vector2(500f, 600f));
            // The header container stands on the card's top edge.
            RectTransform container = Node("HeaderContainer", card);
            container.anchorMin = new Vector2(0f, 1f);
            container.anchorMax = Vector2.one;
            container.pivot = new Vector2(.5f, 0f);
            container.sizeDelta = new Vector2(0f, 80f);
            container.anchoredPosition = Vector2.zero;
            RectTransform title = Node("Header", container);
            Stretch(title);
            card.GetComponent<UIOverlayVariable>().Header = Label("", title);
            RectTransform clip = Node("Clip", card);
            Stretch(clip);
            RectTransform selection = Node("Selection", clip, typeof(VerticalLayoutGroup));
            Stretch(selection);

            RectTransform rename = Node("Rename", overlay, typeof(UIRename));
            Node("InputField", rename, typeof(Image), typeof(TMP_InputField));
            rename.gameObject.SetActive(false);
            RectTransform merchant = Node("Merchant", overlay, typeof(UIMerchant));
            Transform cancel = Node("Buttons", Node("Panel", merchant));
            MakeButton("Button", Node("Cancel", cancel), "Cancel", "MerchantCancel");
            merchant.gameObject.SetActive(false);

            OverlayManager manager = overlay.gameObject.AddComponent<OverlayManager>();
            manager.Card = card.gameObject;
            manager.Selection = selection;
            manager.Variable = card.GetComponent<UIOverlayVariable>();
            manager.Merchant = merchant.GetComponent<UIMerchant>();
            card.gameObject.SetActive(false);
        }

        internal static TextMeshProUGUI Label(string text, Transform parent)
        {
            TextMeshProUGUI label = Node("Text", parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 24f;
            return label;
        }

        /// <summary>
        /// Unity's Resources has no way to register objects at runtime and loads prefab assets that
        /// sit outside the scene. These templates are plain GameObjects made at load, so they live
        /// in the active scene until they are handed over.
        /// </summary>
        private static void Prefabs()
        {
            GameObject button = Node("OverlayElementButton", null).gameObject;
            MakeButton("Button", button.transform, "", "Button");
            Resources.Add("UI/OverlayElementButton", button);

            Resources.Add("UI/OverlayElementText", Label("", null).gameObject);

            RectTransform row = Node("OverlayElementWorker", null);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = Vector2.one;
            row.pivot = new Vector2(.5f, 1f);
            row.sizeDelta = new Vector2(0f, 70f);
            Place((RectTransform)Label("", row).transform, new Vector2(0f, .5f), new Vector2(10f, 0f), new Vector2(260f, 40f));
            row.Find("Text").name = "Jobs";
            Place((RectTransform)MakeButton("Less", row, "-", "Stepper").transform, new Vector2(1f, .5f), new Vector2(-80f, 0f), new Vector2(40f, 40f));
            Place((RectTransform)MakeButton("More", row, "+", "Stepper").transform, new Vector2(1f, .5f), new Vector2(-30f, 0f), new Vector2(40f, 40f));
            Resources.Add("UI/OverlayElementWorker", row.gameObject);

            RectTransform message = Node("OverlayMessage", null);
            MakeButton("BuyButton", Node("Buttons", message), "Buy", "Buy");
            Resources.Add("UI/OverlayMessage", message.gameObject);
        }

        // A button with its face image, placeholder sprites for its states and a label below.
        private static Button MakeButton(string name, Transform parent, string text, string art)
        {
            RectTransform node = Node(name, parent, typeof(Image), typeof(Button));
            Image face = node.GetComponent<Image>();
            // Unity's Sprite has no public constructor and comes from Sprite.Create or an imported
            // asset; here a bare Sprite carries only the name.
            face.sprite = new Sprite { name = art };
            Button button = node.GetComponent<Button>();
            button.targetGraphic = face;
            button.spriteState = new SpriteState
            {
                highlightedSprite = new Sprite { name = art + "Highlighted" },
                selectedSprite = new Sprite { name = art + "Selected" },
            };
            Label(text, node);
            return button;
        }

        private static RectTransform Node(string name, Transform parent, params Type[] components)
        {
            Type[] types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            RectTransform node = (RectTransform)new GameObject(name, types).transform;
            if (parent != null)
            {
                node.SetParent(parent, false);
            }
            return node;
        }

        private static void Place(RectTransform node, Vector2 anchor, Vector2 position, Vector2 size)
        {
            node.anchorMin = node.anchorMax = node.pivot = anchor;
            node.anchoredPosition = position;
            node.sizeDelta = size;
        }

        private static void Stretch(RectTransform node)
        {
            node.anchorMin = Vector2.zero;
            node.anchorMax = Vector2.one;
            node.offsetMin = node.offsetMax = Vector2.zero;
        }
    }
}

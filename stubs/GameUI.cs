// Stand-in for the game's building overlay: the overlay card, its elements (the worker row with its steppers,
// vein and water expedition), the header with its resource counters, the rename field and the merchant panel.
// State and events only; the engine stand-in draws nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperFantasyKingdom.UI
{
    public class UIBuildingOverlayElement
    {
        public virtual void Draw(Building building)
        {
        }
    }

    public class UIBuildingOverlayElementVein : UIBuildingOverlayElement
    {
        public override void Draw(Building building) => GameScene.Label("Vein", OverlayManager.Instance.GetOverlaySelection());
    }

    public class UIBuildingOverlayElementWaterExpedition : UIBuildingOverlayElement
    {
        public override void Draw(Building building) => GameScene.Label("Water expedition", OverlayManager.Instance.GetOverlaySelection());
    }

    public class UIBuildingOverlayElementWorker : UIBuildingOverlayElement
    {
        private Transform m_OverlayElement;
        private BuildingCity m_Building;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Draw(Building building)
        {
            m_Building = building as BuildingCity;
            m_OverlayElement = Object.Instantiate(Resources.Load<GameObject>("UI/OverlayElementWorker"), OverlayManager.Instance.GetOverlaySelection(), false).transform;
            m_OverlayElement.Find("Less").GetComponent<Button>().onClick.AddListener(() => ChangeAmount(-1));
            m_OverlayElement.Find("More").GetComponent<Button>().onClick.AddListener(() => ChangeAmount(1));
            Show();
        }

        // One step of the stepper: a crew more or less within 0..max, or the upgrade on or off.
        public void ChangeAmount(int direction)
        {
            if (m_Building == null)
            {
                return;
            }
            if (m_Building.StaffedByUpgrade)
            {
                m_Building.UpgradeActive = direction > 0;
            }
            else
            {
                int amount = m_Building.PossibleWorkers + direction * m_Building.GetWorkerIncrementAmount();
                m_Building.PossibleWorkers = System.Math.Max(0, System.Math.Min(m_Building.GetMaxWorkers(), amount));
            }
            Show();
        }

        private void Show()
        {
            m_OverlayElement.Find("Jobs").GetComponent<TextMeshProUGUI>().text = m_Building == null ? "Workers"
                : m_Building.GetTitle() + " " + m_Building.GetPossibleJobs() + "/" + (m_Building.StaffedByUpgrade ? 1 : m_Building.GetMaxWorkers());
        }
    }

    // The building's overlay: the elements that its worker panel draws.
    public sealed class UIBuildingOverlay : MonoBehaviour
    {
        public List<UIBuildingOverlayElement> buttons = new List<UIBuildingOverlayElement>();

        public void Open(bool playSound, string tab)
        {
            Building building = GetComponent<Building>();
            OverlayManager.Instance.OverlayVariable(building, buttons, (building as BuildingCity)?.GetTitle() ?? name);
        }
    }

    public class UIOverlayBase : MonoBehaviour
    {
        public TextMeshProUGUI Header;

        public void SetHeaderText(string text) => Header.text = text;
    }

    public sealed class UIOverlayVariable : UIOverlayBase
    {
    }

    public sealed class UIHeader : MonoBehaviour
    {
    }

    public sealed class UIRename : MonoBehaviour
    {
    }

    public sealed class UIMerchant : MonoBehaviour
    {
    }

    // The overlay card: header, and the selection area inside its clip, where the elements draw.
    public sealed class OverlayManager : MonoBehaviour
    {
        public static OverlayManager Instance { get; private set; }
        public GameObject Card;
        public Transform Selection;
        public UIOverlayVariable Variable;
        public UIMerchant Merchant;
        private bool open;

        private void Awake() => Instance = this;

        public bool IsOpen() => open;

        public bool CanCloseOverlay() => open;

        public void CloseOverlay(bool playSound)
        {
            open = false;
            Empty();
            Card.SetActive(false);
        }

        public void Cancel(bool playSound) => CloseOverlay(playSound);

        public void OverlayVariable(Building building, List<UIBuildingOverlayElement> elements, string header)
        {
            Empty();
            Card.SetActive(true);
            open = true;
            Variable.SetHeaderText(header);
            foreach (UIBuildingOverlayElement element in elements)
            {
                element.Draw(building);
            }
        }

        public Transform GetOverlaySelection() => Selection;

        public UIMerchant GetMerchant() => Merchant;

        // Old elements leave the selection at once; the engine destroys them at the end of the frame.
        private void Empty()
        {
            foreach (Transform child in Selection)
            {
                child.gameObject.SetActive(false);
                Destroy(child.gameObject);
            }
            EventSystem.current?.SetSelectedGameObject(null);
        }
    }
}

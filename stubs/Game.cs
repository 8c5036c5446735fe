// Stand-in for the game's city, buildings, job totals, input, pause menu, race and gamepad managers.
// Plain state that the example start and the tests set; no simulation of workers or resources.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SuperFantasyKingdom
{
    public enum Races
    {
        Human,
        Undead
    }

    public sealed class CityManager : MonoBehaviour
    {
        public static CityManager Instance { get; private set; }

        // Raised while the demolished building still exists, so its position can still be read.
        public static event Action<BuildingCity, bool> OnBuildingRemoved;

        private readonly List<BuildingCity> buildings = new List<BuildingCity>();
        private readonly List<BuildingCity> outposts = new List<BuildingCity>();

        private void Awake() => Instance = this;

        public List<BuildingCity> GetBuildings() => buildings;

        public List<BuildingCity> GetOutposts() => outposts;

        // Places a building as the game does: a prefab copy named "<prefab>(Clone)" with its overlay elements.
        public T Build<T>(string prefab, string title, float x, float y, bool outpost, params UIBuildingOverlayElement[] elements) where T : BuildingCity
        {
            GameObject site = new GameObject(prefab + "(Clone)");
            site.transform.position = new Vector3(x, y, 0f);
            T building = site.AddComponent<T>();
            building.Title = title;
            site.AddComponent<UIBuildingOverlay>().buttons.AddRange(elements);
            (outpost ? outposts : buildings).Add(building);
            return building;
        }

        public void Demolish(BuildingCity building)
        {
            OnBuildingRemoved?.Invoke(building, true);
            buildings.Remove(building);
            outposts.Remove(building);
            Destroy(building.gameObject);
        }
    }

    public sealed class JobManager : MonoBehaviour
    {
        public static JobManager Instance { get; private set; }
        public int Workers, Carriers;

        private void Awake() => Instance = this;

        public int GetWorkerAmount() => Workers;

        public int GetCarrierAmount() => Carriers;
    }

    public sealed class PauseMenuManger : MonoBehaviour
    {
        public static PauseMenuManger Instance { get; private set; }
        public bool Open;

        private void Awake() => Instance = this;

        public bool InMenu() => Open;
    }

    public sealed class RaceManager : MonoBehaviour
    {
        public static RaceManager Instance { get; private set; }
        public Races Race;

        private void Awake() => Instance = this;

        public Races GetRace() => Race;
    }

    public sealed class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance { get; private set; }
        public bool GamepadInUse;

        private void Awake() => Instance = this;

        public bool IsGamepadInUse() => GamepadInUse;

        public void SetGameObjectToSelect(GameObject target, bool immediately)
        {
            EventSystem.current?.SetSelectedGameObject(target);
        }
    }

    public sealed class GameInputManager : MonoBehaviour
    {
        public static GameInputManager Instance { get; private set; }

        private void Awake() => Instance = this;

        // The back input.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CloseOverlay(InputAction.CallbackContext context)
        {
            OverlayManager overlays = OverlayManager.Instance;
            if (context.performed && overlays.IsOpen() && overlays.CanCloseOverlay())
            {
                overlays.CloseOverlay(true);
            }
        }
    }
}

namespace SuperFantasyKingdom.Buildings
{
    public enum BuildingSize
    {
        Small,
        Medium,
        Large
    }

    public class Building : MonoBehaviour
    {
    }

    public class BuildingCity : Building
    {
        public string Title;
        public int MaxWorkers, PossibleWorkers, CurrentlyWorking, WorkerIncrement = 1;
        public bool Carrier, Individual, UpgradeCanBeActivated, UpgradeActive, Removing;
        public BuildingSize Size = BuildingSize.Medium;

        public string GetTitle() => Title;

        public int GetMaxWorkers() => MaxWorkers;

        // The amount the worker stepper is set to.
        public int GetPossibleWorkers() => PossibleWorkers;

        public int GetCurrentlyWorking() => Math.Min(CurrentlyWorking, PossibleWorkers);

        // The jobs the building opens now: its stepper amount, or one while its upgrade is active.
        public int GetPossibleJobs() => StaffedByUpgrade ? (UpgradeActive ? 1 : 0) : PossibleWorkers;

        // A small building with an upgrade to activate is staffed by switching that upgrade.
        public bool StaffedByUpgrade => Size == BuildingSize.Small && UpgradeCanBeActivated;

        public int GetWorkerIncrementAmount() => WorkerIncrement;

        public bool CanCarrierWork() => Carrier;

        public bool AssignJobsIndividually() => Individual;

        public BuildingSize GetBuildingSize() => Size;

        public bool CanUpgradeBeActivated() => UpgradeCanBeActivated;

        public bool IsUpgradeActive() => UpgradeActive;

        public bool ShouldRemove() => Removing;
    }

    public class BuildingGeneratingElves : BuildingCity
    {
    }
}

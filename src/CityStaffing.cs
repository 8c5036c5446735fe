/*
 * Builds a snapshot of the city's staffable buildings, keyed by prefab name and position, and uses
 * it to plan and apply layouts. The constructor groups active buildings and outposts by key. A
 * building becomes a Workplace, with its live building kept in sources, only when its key is
 * unique, it shows a worker stepper, and it has worker capacity or is a specialist. Jobs of every
 * other building are tallied as other workers or carriers, so Plan can include them in the
 * shortage totals. Apply walks a Preview's changes and drives each building one step at a time
 * through a single hidden worker row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
namespace WorkerPresets
{
    // Scans the city's assignable buildings and, applying a layout, drives each one's worker stepper through a stand-in worker row.
    internal sealed class CityStaffing
    {
        /// <summary>
        /// Reflection handles to the worker row's private view and building fields, which let a row
        /// created here be pointed at a view and a building.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIBuildingOverlayElementWorker, Transform> RowView = AccessTools.FieldRefAccess<UIBuildingOverlayElementWorker, Transform>("m_OverlayElement");
        private static readonly AccessTools.FieldRef<UIBuildingOverlayElementWorker, BuildingCity> RowBuilding = AccessTools.FieldRefAccess<UIBuildingOverlayElementWorker, BuildingCity>("m_Building");
        /// <summary>
        /// Live building for each Workplace key; Apply looks buildings up here by the saved key.
        /// </summary>
        private readonly Dictionary<string, BuildingCity> sources = new Dictionary<string, BuildingCity>();
        internal readonly Dictionary<string, Workplace> Sites = new Dictionary<string, Workplace>();
        /// <summary>
        /// Job counts of buildings left out of Sites, added to Preview's demand totals.
        /// </summary>
        private int otherWorkers, otherCarriers;

        internal CityStaffing()
        {
            CityManager city = CityManager.Instance;
            // Distinct drops a building listed both as a building and as an outpost; grouping by
            // Key finds buildings that share a prefab and position, which a saved key cannot tell
            // apart.
            foreach (IGrouping<string, BuildingCity> group in city.GetBuildings().Concat(city.GetOutposts()).Where(b => b != null && b.isActiveAndEnabled && !b.ShouldRemove()).Distinct().GroupBy(Key))
            {
                foreach (BuildingCity building in group)
                {
                    bool specialist = Specialist(building);
                    // Buildings with a shared key, no worker stepper, or (for non-specialists) no
                    // worker slots count only toward the other demand totals.
                    if (group.Count() != 1 || !HasWorkerControl(building) || !specialist && building.GetMaxWorkers() < 1)
                    {
                        if (building.CanCarrierWork())
                        {
                            otherCarriers += building.GetPossibleJobs();
                        }
                        else
                        {
                            otherWorkers += building.GetPossibleJobs();
                        }
                        continue;
                    }
                    // Individually assigned buildings are capped at 9, which AmountText shows as
                    // ∞.
                    int max = specialist ? 1 : building.AssignJobsIndividually() ? 9 : building.GetMaxWorkers();
                    sources.Add(group.Key, building);
                    Vector3 position = building.transform.position;
                    Sites.Add(group.Key, new Workplace
                    {
                        Key = group.Key,
                        BuildingName = building.GetTitle(),
                        Title = string.Format("{0} ({1:0.##}, {2:0.##})", building.GetTitle(), position.x, position.y),
                        Current = Current(building),
                        Max = max,
                        Min = !specialist && building.AssignJobsIndividually() ? Math.Min(max, building.GetCurrentlyWorking()) : 0,
                        Carrier = building.CanCarrierWork(),
                        Individual = !specialist && building.AssignJobsIndividually(),
                        Specialist = specialist,
                        CrewSize = specialist ? 1 : building.GetWorkerIncrementAmount(),
                        JobCapacity = building is BuildingGeneratingElves ? 0 : specialist ? 1 : building.GetMaxWorkers()
                    });
                }
            }
        }

        /// <summary>
        /// Strips the "(Clone)" suffix that Unity adds to instantiated objects, then joins the name
        /// with the position through Workplace.Plot.
        /// </summary>
        internal static string Key(BuildingCity building)
        {
            Vector3 position = building.transform.position;
            return Workplace.Plot(building.name.Replace("(Clone)", "").Trim(), position.x, position.y);
        }

        /// <summary>
        /// The first relevant button decides: a worker element gives true, and a vein or water
        /// expedition element found before one gives false. No overlay, or no such button, also
        /// gives false.
        /// </summary>
        private static bool HasWorkerControl(BuildingCity building)
        {
            List<UIBuildingOverlayElement> buttons = building.GetComponent<UIBuildingOverlay>()?.buttons;
            if (buttons == null)
            {
                return false;
            }
            foreach (UIBuildingOverlayElement button in buttons)
            {
                if (button is UIBuildingOverlayElementWorker)
                {
                    return true;
                }
                if (button is UIBuildingOverlayElementVein || button is UIBuildingOverlayElementWaterExpedition)
                {
                    return false;
                }
            }
            return false;
        }

        internal List<Entry> Capture()
        {
            // Ordinal key order gives captured layouts the same entry order on each capture.
            return Sites.Values.OrderBy(b => b.Key, StringComparer.Ordinal).Select(b => b.Capture()).ToList();
        }

        internal Preview Plan(Layout layout)
        {
            return new Preview(layout, Sites, JobManager.Instance.GetWorkerAmount(), JobManager.Instance.GetCarrierAmount(), otherWorkers, otherCarriers);
        }

        internal void Apply(Preview plan)
        {
            // A copy of the worker element prefab, kept inactive, serves as the row's view; the
            // finally block destroys it even if applying throws.
            GameObject copy = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("UI/OverlayElementWorker"));
            try
            {
                copy.SetActive(false);
                UIBuildingOverlayElementWorker row = new UIBuildingOverlayElementWorker();
                RowView(row) = copy.transform;
                foreach (Change change in plan.InApplyOrder())
                {
                    BuildingCity building = sources[change.Saved.Key];
                    // Skips entries marked removed and buildings that are destroyed or flagged for
                    // removal.
                    if (!change.Saved.Removed && building != null && !building.ShouldRemove())
                    {
                        ApplyRow(row, building, change.Target);
                    }
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// Steps at most |target − current| times and stops early once the target is reached or a
        /// step fails to move the count in the requested direction. For example, current 2 and
        /// target 5 allow three ChangeAmount(+1) calls, but if the count is still 2 after the
        /// first, the loop stops.
        /// </summary>
        internal static void ApplyRow(UIBuildingOverlayElementWorker row, BuildingCity building, int target)
        {
            RowBuilding(row) = building;
            int previous = Current(building);
            int direction = Math.Sign(target - previous);
            for (int remaining = Math.Abs(target - previous); remaining > 0; remaining--)
            {
                row.ChangeAmount(direction);
                int now = Current(building);
                if (direction * (target - now) <= 0 || direction * (now - previous) <= 0)
                {
                    break;
                }
                previous = now;
            }
        }

        // A small building with an activatable upgrade is staffed through that upgrade: it counts 1 while the upgrade is active and 0 otherwise.
        private static bool Specialist(BuildingCity b) => b.GetBuildingSize() == BuildingSize.Small && b.CanUpgradeBeActivated();

        /// <summary>
        /// Specialists count 1 or 0 from their upgrade state; others use GetPossibleWorkers.
        /// </summary>
        private static int Current(BuildingCity b) => Specialist(b) ? (b.IsUpgradeActive() ? 1 : 0) : b.GetPossibleWorkers();
    }
}

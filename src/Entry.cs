/*
 * Holds the saved layout data and the planning logic over it. An Entry records one building's
 * saved amount under its position key, a Layout is a named list of entries, and LayoutBook manages
 * the slots, their names, removal marks and a structural check. Workplace describes a live
 * building as captured by CityStaffing. Preview pairs each saved entry with a matching Workplace,
 * clamps its target, and totals job demand against the available workers and carriers to report
 * shortages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace WorkerPresets
{
    /// <summary>
    /// Key is a Workplace.Plot string; Specialist must match the live building for the entry to
    /// apply.
    /// </summary>
    internal sealed class Entry
    {
        public string Key, Title;
        public int Amount;
        public bool Removed, Specialist;
    }

    internal sealed class Layout
    {
        public string Name;
        /// <summary>
        /// Null while the slot has never been captured.
        /// </summary>
        public List<Entry> Entries;
    }

    internal sealed class LayoutBook
    {
        public Layout[] Slots = new Layout[] { new Layout { Name = FirstDefaultName }, new Layout { Name = SecondDefaultName } };
        internal const string FirstDefaultName = "Layout 1", SecondDefaultName = "Layout 2";

        /// <summary>
        /// Appends a slot named with the first free "Layout n", starting from the new count. For
        /// example, with slots "Layout 1" and "Layout 3", it tries "Layout 3", then takes "Layout
        /// 4". Returns the new index.
        /// </summary>
        internal int Add()
        {
            int at = Slots.Length;
            string name = NextLayoutName(at + 1);
            Array.Resize(ref Slots, at + 1);
            Slots[at] = new Layout { Name = name };
            return at;
        }

        internal void RemoveAt(int index)
        {
            // An index out of range leaves an unchanged copy of the slots.
            Slots = Slots.Where((slot, position) => position != index).ToArray();
        }

        /// <summary>
        /// Compares case-insensitively; except skips one index, so a slot being renamed does not
        /// clash with its own name.
        /// </summary>
        internal bool NameInUse(string name, int except = -1)
        {
            for (int i = 0; i < Slots.Length; i++)
            {
                if (i != except && string.Equals(name, Slots[i].Name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal string NextLayoutName(int number)
        {
            string candidate;
            // Ends because only a finite number of slot names can be in use.
            do
            {
                candidate = "Layout " + number++;
            }
            while (NameInUse(candidate));
            return candidate;
        }

        // Marks a demolished site so its rows stop applying.
        internal void Remove(string key)
        {
            foreach (Layout slot in Slots)
            {
                if (slot.Entries == null)
                {
                    continue;
                }
                foreach (Entry entry in slot.Entries.Where(e => e.Key == key))
                {
                    // The mark stays set, and Preview then leaves these rows without a building.
                    entry.Removed = true;
                }
            }
        }

        /// <summary>
        /// Rejects null slots, blank names or names over 20 characters, null entries, empty keys or
        /// titles, negative amounts, and duplicate keys within one slot; a slot with null Entries
        /// passes.
        /// </summary>
        internal bool Valid()
        {
            return Slots != null && Slots.All(slot => slot != null && !string.IsNullOrWhiteSpace(slot.Name) && slot.Name.Length <= 20
                && (slot.Entries == null || (slot.Entries.All(e => e != null && !string.IsNullOrEmpty(e.Key) && !string.IsNullOrEmpty(e.Title) && e.Amount >= 0)
                    && slot.Entries.Select(e => e.Key).Distinct().Count() == slot.Entries.Count)));
        }
    }

    internal sealed class Workplace
    {
        public string Key, Title, BuildingName;
        public int Current, Min, Max, JobCapacity;
        public bool Carrier, Specialist, Individual;
        public int CrewSize = 1;

        internal static string Plot(string prefab, float x, float y)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}@{1:R},{2:R}", prefab, x, y);
        }

        internal Entry Capture()
        {
            return new Entry { Key = Key, Title = Title, Amount = Current, Specialist = Specialist };
        }

        internal string AmountText(int amount)
        {
            // 9 is the cap CityStaffing sets for individually assigned buildings.
            return Individual && amount == 9 ? "∞" : amount.ToString();
        }
    }

    internal sealed class Change
    {
        internal Entry Saved;
        internal Workplace Building;
        internal int Target;

        internal string Plot
        {
            get
            {
                // Returns the coordinates after the last '@' with a space after the comma, for
                // example "12.5, -3", or an empty string when there is no '@'.
                int cut = Saved.Key.LastIndexOf('@');
                return cut < 0 ? "" : Saved.Key.Substring(cut + 1).Replace(",", ", ");
            }
        }

        internal string BuildingName
        {
            get
            {
                if (!string.IsNullOrEmpty(Building?.BuildingName))
                {
                    return Building.BuildingName;
                }
                // Falls back to the saved title without its trailing " (x, y)" part, so "Farm (1,
                // 2)" becomes "Farm".
                string title = Saved.Title;
                int cut = title.LastIndexOf(" (", StringComparison.Ordinal);
                return cut > 0 && title.EndsWith(")") ? title.Substring(0, cut) : title;
            }
        }

        internal bool Changes
        {
            get
            {
                // False when no live building matched the entry.
                return Building != null && Building.Current != Target;
            }
        }
    }

    internal sealed class Preview
    {
        internal readonly List<Change> Rows = new List<Change>();
        internal readonly int WorkersShort, CarriersShort;

        /// <summary>
        /// An entry gets a building only if it is not removed, its key is present and its
        /// specialist flag agrees. Its target is clamped to [Min, Max]; for example, Min 2, Max 9
        /// and saved 12 give 9. targets.Add throws on a key repeated within one layout, which Valid
        /// rejects.
        /// </summary>
        internal Preview(Layout layout, IReadOnlyDictionary<string, Workplace> buildings, int workers, int carriers, int otherWorkerJobs = 0, int otherCarrierJobs = 0)
        {
            Dictionary<string, int> targets = new Dictionary<string, int>();
            foreach (Entry saved in layout.Entries)
            {
                Change row = new Change { Saved = saved };
                if (!saved.Removed && buildings.TryGetValue(saved.Key, out Workplace building) && building.Specialist == saved.Specialist)
                {
                    row.Building = building;
                    row.Target = Math.Max(building.Min, Math.Min(building.Max, saved.Amount));
                    targets.Add(building.Key, row.Target);
                }
                Rows.Add(row);
            }
            foreach (Workplace building in buildings.Values)
            {
                // Buildings absent from the layout count at their current amount.
                int amount = targets.TryGetValue(building.Key, out int target) ? target : building.Current;
                // Demand is limited to job capacity, and any staffed building counts at least one
                // full crew; for example, CrewSize 3 with target 1 counts 3.
                int jobs = Math.Min(building.JobCapacity, amount);
                if (jobs > 0)
                {
                    jobs = Math.Max(building.CrewSize, jobs);
                }
                if (building.Carrier)
                {
                    otherCarrierJobs += jobs;
                }
                else
                {
                    otherWorkerJobs += jobs;
                }
            }
            // Shortage is demand beyond what is available, floored at zero.
            WorkersShort = Math.Max(0, otherWorkerJobs - workers);
            CarriersShort = Math.Max(0, otherCarrierJobs - carriers);
        }

        /// <summary>
        /// Detects whether anything a shown preview reports has changed: shortages, row count, and
        /// each row's key, target and current amount, in order.
        /// </summary>
        internal bool Matches(Preview other)
        {
            return WorkersShort == other.WorkersShort && CarriersShort == other.CarriersShort && Rows.Count == other.Rows.Count
                && Rows.Zip(other.Rows, (a, b) => a.Saved.Key == b.Saved.Key && a.Target == b.Target && a.Building?.Current == b.Building?.Current).All(equal => equal);
        }

        // Shrinking rows first, then growing ones.
        internal IEnumerable<Change> InApplyOrder()
        {
            // Changes filters out rows without a building before Building.Current is read. OrderBy
            // is stable and sorts false before true, so shrinking rows keep their relative order
            // and run first, freeing workers before growing rows claim them.
            return Rows.Where(row => row.Changes).OrderBy(row => row.Target > row.Building.Current);
        }
    }
}

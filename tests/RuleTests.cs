/*
 * Checks the rules under the panel one branch at a time: layout naming and validation, preview
 * planning and apply order, the reason shown when nothing can be applied, panel sizing, plot and
 * name parsing, city capture, applying a single row, and loading saved layouts. Most tests build
 * Workplace and Layout values by hand; the rest set up a city with Session commands. Saved turns
 * (key, amount) pairs into a layout named "L" whose titles copy the keys, and Sites indexes
 * workplaces by key, as the preview expects.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using Xunit;

namespace WorkerPresets.Tests
{
    // The rules that the jobs rest on, each checked on its own branches.
    public sealed class RuleTests : Session
    {
        private static Layout Saved(params (string Key, int Amount)[] entries)
        {
            return new Layout { Name = "L", Entries = entries.Select(e => new Entry { Key = e.Key, Title = e.Key, Amount = e.Amount }).ToList() };
        }

        /// <summary>
        /// ToDictionary throws on a repeated key, so every site passed in needs a distinct Key.
        /// </summary>
        private static Dictionary<string, Workplace> Sites(params Workplace[] sites) => sites.ToDictionary(s => s.Key);

        [Fact]
        public void LayoutBookNamesRemovalAndValidity()
        {
            // A new book starts with two default slots; renaming slot 1 to "Layout 3" makes Add
            // skip ahead to Layout 4.
            LayoutBook book = new LayoutBook();
            book.Slots[1].Name = "Layout 3";
            int added = book.Add();
            Assert.Equal("Layout 4", book.Slots[added].Name);
            // Name checks ignore case, and the optional index leaves that slot out so a layout can
            // keep its own name.
            Assert.True(book.NameInUse("LAYOUT 1"));
            Assert.False(book.NameInUse("layout 1", 0));
            // An index past the end is ignored rather than thrown on.
            book.RemoveAt(7);
            Assert.Equal(3, book.Slots.Length);
            book.Slots[0] = Saved(("a", 1), ("b", 2));
            // Remove flags every entry with that key in place instead of deleting it.
            book.Remove("a");
            Assert.Equal(new[] { true, false }, book.Slots[0].Entries.Select(e => e.Removed));
            Assert.True(book.Valid());
            // Two entries sharing a key, a 21-character name, a negative amount, or no slot array
            // all make the book invalid.
            book.Slots[0].Entries[1].Key = "a";
            Assert.False(book.Valid());
            Assert.False(new LayoutBook { Slots = new[] { new Layout { Name = new string('x', 21) } } }.Valid());
            Assert.False(new LayoutBook { Slots = new[] { Saved(("a", -1)) } }.Valid());
            Assert.False(new LayoutBook { Slots = null }.Valid());
        }

        [Fact]
        public void PreviewClampsSkipsCountsShortagesAndOrdersShrinkingFirst()
        {
            Dictionary<string, Workplace> sites = Sites(
                new Workplace { Key = "big", Current = 1, Max = 9, JobCapacity = 9, CrewSize = 3 },
                new Workplace { Key = "min", Current = 5, Min = 3, Max = 9, JobCapacity = 9 },
                new Workplace { Key = "cart", Current = 2, Max = 4, JobCapacity = 4, Carrier = true },
                new Workplace { Key = "elves", Current = 4, Max = 4, JobCapacity = 0 },
                new Workplace { Key = "spec", Current = 0, Max = 1, JobCapacity = 1, Specialist = true });
            Layout layout = Saved(("big", 12), ("min", 1), ("cart", 0), ("gone", 2), ("spec", 1));
            // Pool arguments: 10 free workers, 0 free carriers, and 2 and 1 others already holding
            // jobs, as the trace below counts.
            Preview plan = new Preview(layout, sites, 10, 0, 2, 1);
            // big is capped from 12 to its Max of 9, min is raised from 1 to its Min of 3, and
            // rows with no matched building get 0.
            Assert.Equal(new[] { 9, 3, 0, 0, 0 }, plan.Rows.Select(r => r.Target));
            Assert.Null(plan.Rows[3].Building);
            // The saved entry was no specialist, so the specialist site at that key is left unmatched.
            Assert.Null(plan.Rows[4].Building);
            // Workers: 2 others + big 9 + min 3 = 14 for 10; carriers: 1 other + none = 1 for 0.
            Assert.Equal((4, 1), (plan.WorkersShort, plan.CarriersShort));
            // Shrinking rows come first so workers are freed before big grows: min 5→3, then cart
            // 2→0, then big 1→9.
            Assert.Equal(new[] { "min", "cart", "big" }, plan.InApplyOrder().Select(r => r.Saved.Key));
            Assert.True(plan.Matches(new Preview(layout, sites, 10, 0, 2, 1)));
            // Matches compares the pool too, so one free worker fewer makes an otherwise equal
            // plan differ.
            Assert.False(plan.Matches(new Preview(layout, sites, 9, 0, 2, 1)));
            layout.Entries[0].Removed = true;
            // A Removed entry is never matched to a site, even when one with its key exists.
            Assert.Null(new Preview(layout, sites, 10, 0).Rows[0].Building);

            // One worker on a crew of 3 claims 3 jobs; a changed current count no longer matches.
            Layout one = Saved(("a", 1));
            Preview crew = new Preview(one, Sites(new Workplace { Key = "a", Current = 2, Max = 9, JobCapacity = 9, CrewSize = 3 }), 2, 0);
            Assert.Equal(1, crew.WorkersShort);
            // Same layout and pool, but the current count moves from 2 to 4, which is enough to
            // break the match.
            Assert.False(crew.Matches(new Preview(one, Sites(new Workplace { Key = "a", Current = 4, Max = 9, JobCapacity = 9, CrewSize = 3 }), 2, 0)));
        }

        [Fact]
        public void HasSavedLayoutsOnlyForAChangedBook()
        {
            // A default book counts as unchanged; a rename, an empty but non-null entry list, an
            // extra slot or no slots at all each count as changed.
            Assert.False(Plugin.HasSavedLayouts(new LayoutBook()));
            LayoutBook renamed = new LayoutBook();
            renamed.Slots[1].Name = "Harvest";
            LayoutBook captured = new LayoutBook();
            captured.Slots[0].Entries = new List<Entry>();
            LayoutBook three = new LayoutBook();
            three.Add();
            Assert.All(new[] { renamed, captured, three, new LayoutBook { Slots = new Layout[0] } }, book => Assert.True(Plugin.HasSavedLayouts(book)));
        }

        [Fact]
        public void UnavailableReasonChecksInOrder()
        {
            Workplace site = new Workplace { Key = "a", Current = 2 };
            Change missing = new Change { Saved = new Entry { Key = "b", Amount = 1 } };
            Change limited = new Change { Saved = new Entry { Key = "a", Amount = 5 }, Building = site, Target = 2 };
            Change same = new Change { Saved = new Entry { Key = "a", Amount = 2 }, Building = site, Target = 2 };
            // Checks run in order: no rows, then no matched building, then a row held below its
            // saved amount, then all matched; missing buildings change the wording of the last
            // case.
            Assert.Equal("This layout has no saved jobs.", PresetPanel.UnavailableReason(new Change[0]));
            Assert.Equal("All saved buildings are unavailable.", PresetPanel.UnavailableReason(new[] { missing }));
            Assert.Equal("Current job limits prevent further changes.", PresetPanel.UnavailableReason(new[] { missing, limited }));
            Assert.Equal("Staffing already matches this layout.", PresetPanel.UnavailableReason(new[] { same }));
            Assert.Equal("Available jobs already match. Missing buildings skipped.", PresetPanel.UnavailableReason(new[] { same, missing }));
        }

        [Fact]
        public void PanelSizesFollowTheLogicalScreen()
        {
            // Visible preview rows step up at 420 and 580 logical pixels of height.
            Assert.Equal(new[] { 1, 2, 2, 3 }, new[] { 419f, 420f, 579f, 580f }.Select(PresetPanel.PreviewRows));
            // Panel width follows the logical screen width.
            Assert.Equal(new[] { 520f, 448f, 352f, 1f }, new[] { 1920f, 1280f, 400f, 10f }.Select(PresetPanel.PanelWidth));
        }

        [Fact]
        public void ChangeNamesThePlotAndTheBuilding()
        {
            // The plot is the part of the key after its last '@', and a matching trailing "(plot)"
            // is cut from the title.
            Change change = new Change { Saved = new Entry { Key = "Farm@a@1.5,-2", Title = "Big Farm (1.5, -2)" } };
            Assert.Equal("1.5, -2", change.Plot);
            Assert.Equal("Big Farm", change.BuildingName);
            // With no '@' in the key there is no plot, and a title that does not end in the
            // parenthesised plot stays whole.
            change.Saved = new Entry { Key = "Farm", Title = "Farm (north)x" };
            Assert.Equal("", change.Plot);
            Assert.Equal("Farm (north)x", change.BuildingName);
            // A matched building's live name wins over the saved title.
            change.Building = new Workplace { BuildingName = "Granary" };
            Assert.Equal("Granary", change.BuildingName);
            Assert.Equal("Farm@0.1,3", Workplace.Plot("Farm", 0.1f, 3f));
        }

        [Fact]
        public void CityStaffingListsOnlyBuildingsWithOneWorkerControlAndCountsTheRest()
        {
            // One building of each kind, two farms sharing one plot, a room with a cap of 0, and
            // one marked for removal.
            Do("build worker Farm 0 0 max=4 amount=2 Farm", "build worker Farm 0 0 max=4 amount=3 Twin",
                "build vein Mine 1 0 max=4 amount=2 Mine", "build worker Shed 2 0 max=0 Shed", "build carrier Cart 3 0 max=4 amount=1 Cart",
                "build individual Hut 4 0 max=4 amount=3 working=2 Hut", "build upgrade Shrine 5 0 amount=1 Shrine",
                "build elves Grove 6 0 max=4 amount=2 Grove", "build outpost Post 7 0 max=4 amount=1 Post", "build worker Old 8 0 max=4 amount=1 Old", "workers 10 1");
            Building("Old").Removing = true;
            CityStaffing city = new CityStaffing();
            // Captured keys come back sorted; the twin farms, the mine, the capped-at-zero shed
            // and the building being removed are all left out.
            Assert.Equal(new[] { "Cart@3,0", "Grove@6,0", "Hut@4,0", "Post@7,0", "Shrine@5,0" }, city.Capture().Select(e => e.Key));
            Workplace hut = city.Sites["Hut@4,0"], shrine = city.Sites["Shrine@5,0"];
            // The individual hut's minimum is its working count, and its amount text is ∞ at the
            // value given.
            Assert.Equal((2, 9, "∞"), (hut.Min, hut.Max, hut.AmountText(9)));
            Assert.Equal((1, 1, 1), (shrine.Current, shrine.Max, shrine.JobCapacity));
            Assert.Equal(0, city.Sites["Grove@6,0"].JobCapacity);
            // The twins (2 + 3) and the mine (2) count as other workers: 7 + Hut 3 + Post 1 + Shrine 1 = 12 for 10.
            Preview plan = city.Plan(new Layout { Entries = new List<Entry>() });
            Assert.Equal((2, 0), (plan.WorkersShort, plan.CarriersShort));
        }

        [Fact]
        public void ApplyRowStopsWhenAStepFails()
        {
            Do("build worker Farm 0 0 max=8 amount=6 crew=2 Farm");
            UIBuildingOverlayElementWorker row = new UIBuildingOverlayElementWorker();
            // ApplyRow drives the row's private overlay element, so the test fills it through
            // Harmony with a fresh copy of the worker prefab.
            AccessTools.FieldRefAccess<UIBuildingOverlayElementWorker, Transform>("m_OverlayElement")(row) = Object.Instantiate(Resources.Load<GameObject>("UI/OverlayElementWorker")).transform;
            // Asking for 12 on a farm capped at 8 stops once a step fails, leaving the cap.
            CityStaffing.ApplyRow(row, Building("Farm"), 12);
            Assert.Equal(8, Building("Farm").PossibleWorkers);
        }

        [Fact]
        public void SavedLayoutsComeBackOnlyFromAWellFormedMatchingEnvelope()
        {
            string run = Path.Combine(Saves, "run.json");
            GameDataManager.Instance.Save();
            // Dropping the closing braces lets the test append the workerPresetsV1 key to the
            // saved object and close it again.
            string data = File.ReadAllText(run).TrimEnd('}');
            string book = "{\"Slots\":[{\"Name\":\"Kept\"}]}";
            File.WriteAllText(run, data + ",\"workerPresetsV1\":" + book + "}");
            Do("load");
            Assert.Equal("Kept", Plugin.Book.Slots[0].Name);
            // A book of the wrong shape, and one that is not Valid, leave a fresh book.
            foreach (string broken in new[] { "\"oops\"", "{\"Slots\":[{\"Name\":\"\"}]}" })
            {
                // A value of the wrong JSON shape, or a book with an empty name, falls back to a
                // fresh book whose first slot is Layout 1.
                File.WriteAllText(run, data + ",\"workerPresetsV1\":" + broken + "}");
                Do("load");
                Assert.Equal("Layout 1", Plugin.Book.Slots[0].Name);
            }
        }
    }
}

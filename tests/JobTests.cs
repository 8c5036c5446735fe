/*
 * Drives the worker-presets mod end to end through text commands on a simulated game session. Each
 * test builds buildings, opens overlays and clicks buttons with Do, then checks the screen text it
 * returns and the state of Plugin.Book. The rendering marks selected, disabled and outlined
 * buttons in parentheses, so assertions match exact substrings of it, spacing and newlines
 * included. Restart, Do, Building, OpenPanel and Saves are inherited from Session, and every step
 * leans on the state earlier commands left, so the order of commands inside a test matters.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace WorkerPresets.Tests
{
    // One test a job of jobs.md, driven through the start's commands.
    public sealed class JobTests : Session
    {
        [Fact]
        public void LoadWarnsOnceForAnUntestedGameAndUnloadRemovesTheLauncher()
        {
            // Console output goes to a StringWriter so the warnings printed while restarting can
            // be counted; the finally block puts the real writer back even if a Restart throws, so
            // later tests never write into this buffer.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Restart("0.9.1");
                Restart("beta");
                Restart("0.8.071");
            }
            finally
            {
                Console.SetOut(console);
            }
            // Three restarts give exactly two warnings: each untested version warns once per load,
            // and one of the three versions passed draws no warning at all.
            Assert.Equal(2, Regex.Matches(log.ToString(), "is untested for this mod").Count);
            // The words after the kind, type, position and counts become the building's title,
            // which is what "open" and the launcher rows match on.
            Do("build worker Farm 0 0 max=4 amount=2 Farm");
            Assert.Contains("[Presets]", Do("open Farm"));
            // Unloading must drop the book to null and tear the launcher out of the farm's
            // overlay, not just stop responding to it.
            Do("back", "unload");
            Assert.Null(Plugin.Book);
            Assert.DoesNotContain("Presets", Do("open Farm"));
        }

        [Fact]
        public void LauncherSitsInTheRowWhenJobsLeaveRoomAndOnlyCityBuildingsGetIt()
        {
            // A short-titled farm, a long-titled mill and a camp, so one test covers both launcher
            // labels and a building kind that gets none.
            Do("build worker Farm 0 0 max=4 amount=2 Farm", "build worker Mill 5 0 max=4 Royal Lumber Mill of the North", "build camp Camp 9 9 Camp");
            // The launcher lands after the job buttons and takes the selection, so a gamepad user
            // reaches it straight away.
            Assert.Contains("  Farm 2/4\n  [-]\n  [+]\n  [Presets] (selected)\n", Do("open Farm"));
            // The long-titled mill still gets the launcher, under the fuller label, directly after
            // its [+] button.
            Assert.Contains("  [+]\n  [Worker Presets] (selected)\n", Do("open Royal Lumber Mill of the North"));
            Assert.DoesNotContain("Presets", Do("open Camp"));
        }

        [Fact]
        public void WorkerPanelShrinksIntoTheSafeAreaBelowTheCountersAndGoesBackWhenClosed()
        {
            // The logical screen is shrunk before opening so the worker card no longer fits under
            // the top counters.
            Do("build worker Farm 0 0 max=4 amount=2 Farm", "screen 1280 720");
            // On the small screen the card is scaled below 1 and moved down (a negative shift) to
            // clear the counters.
            Assert.Contains("(worker panel scale 0.932, shift -72.3)", Do("open Farm"));
            Do("back");
            // Closing must undo both the scale and the shift on the shared card, or every later
            // overlay would stay shrunk.
            RectTransform card = (RectTransform)OverlayManager.Instance.Card.transform;
            Assert.Equal(1f, card.localScale.x);
            Assert.Equal(0f, card.anchoredPosition.y);
        }

        [Fact]
        public void PanelShowsCardsTwoToAPageAndBackToJobsReselectsTheLauncher()
        {
            // OpenPanel leaves the picker open on the farm, with the two default layouts, both
            // empty.
            string picker = OpenPanel();
            Assert.Contains("== Worker Presets ==\n  [Layout 1 | [IconWorkerBig] | Empty] (selected)\n  [Layout 2 | [IconWorking] | Empty]\n  [Back to jobs]\n  [Add layout]\n", picker);
            // Adding straight through the book makes a third layout, which forces a second page of
            // cards.
            Plugin.Book.Add();
            // Back to jobs returns to the farm's rows and reselects the launcher, not the first
            // job button.
            Assert.Contains("  Farm 2/4\n  [-]\n  [+]\n  [Presets] (selected)\n", Do("click Back to jobs"));
            // On page one Previous is disabled and the counter reads 1 / 2, since cards show two
            // to a page.
            Assert.Contains("[Previous] (disabled)\n  1 / 2\n  [Next]", Do("click Worker Presets"));
            Assert.Contains("[Layout 3 | [IconWorkerBig] | Empty]", Do("click Next"));
        }

        [Fact]
        public void AddLayoutSkipsNamesInUse()
        {
            OpenPanel();
            // With "Layout 3" already taken by slot 1, the next free default name is Layout 4, and
            // the new layout opens at once.
            Plugin.Book.Slots[1].Name = "Layout 3";
            Assert.Contains("== Layout 4 ==", Do("click Add layout"));
            Assert.Equal(3, Plugin.Book.Slots.Length);
        }

        [Fact]
        public void SaveCapturesStaffingAsksBeforeReplacingAndKeepsItWithNoControls()
        {
            OpenPanel();
            Do("click Layout 1");
            // One building is captured, and its current amount of 2 is stored in the entry.
            Assert.Contains("Layout 1 saved, 1 building", Do("click Save current staffing"));
            Assert.Equal(2, Plugin.Book.Slots[0].Entries[0].Amount);
            // After demolishing the only workplace, saving over a layout that has entries asks
            // before replacing it.
            Do("demolish Farm", "click Layout 1");
            Assert.Contains("Replace this layout with the current staffing?", Do("click Save current staffing"));
            // Confirming with nothing to capture reports it and keeps the old single entry instead
            // of emptying the layout.
            Assert.Contains("No staffing controls are available.", Do("click Replace layout"));
            Assert.Single(Plugin.Book.Slots[0].Entries);
        }

        [Fact]
        public void RenameCleansTheNameAndRefusesEmptyOrDuplicateNames()
        {
            OpenPanel();
            Do("click Layout 1", "click Rename");
            // Choose name fills the input with a suggested name before anything is typed.
            Assert.Contains("input: Harvest", Do("click Choose name"));
            // The typed name holds angle brackets and a control character; saving strips them and
            // shortens the result, so the stored name is "Harvest fields of".
            Do("type Ha<r>vest \u0007fields of gold", "click Save name");
            Assert.Equal("Harvest fields of", Plugin.Book.Slots[0].Name);
            // "layout 2" differs from the existing "Layout 2" only in case, and is still refused
            // as a duplicate.
            Do("click Rename", "type layout 2");
            Assert.Contains("Choose a distinct, non-empty name.", Do("click Save name"));
            // "<>" cleans down to nothing, so it counts as empty and is refused; the previous name
            // stays.
            Do("click Rename", "type <>");
            Assert.Contains("Choose a distinct, non-empty name.", Do("click Save name"));
            Assert.Equal("Harvest fields of", Plugin.Book.Slots[0].Name);
        }

        [Fact]
        public void RemoveAsksFirst()
        {
            OpenPanel();
            // Removal goes through a confirmation screen; the layout is only dropped after Confirm
            // removal.
            Assert.Contains("Remove this layout?", Do("click Layout 2", "click Remove layout"));
            Assert.Contains("Layout 2 removed", Do("click Confirm removal"));
            Assert.Equal(new[] { "Layout 1" }, Array.ConvertAll(Plugin.Book.Slots, slot => slot.Name));
        }

        [Fact]
        public void PreviewListsChangedLimitedAndRepeatedBuildingsWithShortages()
        {
            // Two farms of one type at different plots, plus a carrier depot, with a small free
            // pool so the preview can report a shortage.
            Do("build worker Farm 0 0 max=4 amount=2 Farm", "build worker Farm 3 4 max=4 amount=3 Farm", "build carrier Depot 9 0 max=2 amount=1 Depot", "workers 3 10");
            // The layout is captured from the depot's overlay, yet it takes in every eligible
            // building, farms included.
            Do("open Depot", "click Worker Presets", "click Layout 1", "click Save current staffing", "click Layout 1");
            // After the save, the first farm is moved off its saved amount and the second farm's
            // cap is lowered below its saved 3.
            CityManager.Instance.GetBuildings()[0].PossibleWorkers = 4;
            CityManager.Instance.GetBuildings()[1].MaxWorkers = 2;
            string preview = Do("click Preview layout");
            // Farms sharing a title are told apart by plot; the capped farm is marked Limited and
            // planned at its cap of 2; the unchanged depot row carries no marker and is left out
            // of the apply count.
            Assert.Contains("== Layout 1 - Preview ==\n  2 buildings will change\n  [IconWorking] Short 1 worker\n"
                + "    Building | Now | After\n  * Farm - Plot 0, 0 | 4 | 2\n  * Farm - Plot 3, 4  |  Limited | 3 | 2\n    Depot | 1 | 1\n"
                + "  [Back] (selected)\n  [Apply 2 changes]\n", preview);
            CityManager.Instance.GetBuildings()[1].MaxWorkers = 4;
            // With the cap restored, the layout is saved again over itself, so the preview finds
            // nothing to do and disables Apply.
            Do("click Back", "click Save current staffing", "click Replace layout", "click Layout 1");
            Assert.Contains("Staffing already matches this layout.\n  [Back] (selected)\n  [Apply] (disabled)", Do("click Preview layout"));
        }

        [Fact]
        public void ApplyStepsToTheTargetsAndReplansWhenTheCityChanged()
        {
            // A crew size of 2 on the farm and a large pool, so neither assignment is held back by
            // free workers.
            Do("build worker Farm 0 0 max=8 amount=2 crew=2 Farm", "build worker Mill 3 0 max=4 amount=4 Mill", "workers 20 20");
            Do("open Farm", "click Worker Presets", "click Layout 1", "click Save current staffing", "click Layout 1");
            // Both buildings are moved off their saved amounts so applying has two changes to
            // make.
            Building("Farm").PossibleWorkers = 6;
            Building("Mill").PossibleWorkers = 1;
            Do("click Preview layout");
            Assert.Contains("Layout applied, 2 changed", Do("click Apply 2 changes"));
            Assert.Equal(new[] { 2, 4 }, new[] { Building("Farm").PossibleWorkers, Building("Mill").PossibleWorkers });

            // Editing the saved amount, then changing the mill after previewing, makes the shown
            // plan stale.
            Plugin.Book.Slots[0].Entries[0].Amount = 5;
            Do("click Preview layout");
            Building("Mill").PossibleWorkers = 3;
            // Apply rebuilds the plan and, because it no longer matches the one shown, refuses and
            // asks for another review with the new count.
            Assert.Contains("Staffing changed. Review again.", Do("click Apply 1 change"));
            // The refreshed plan is applied; the farm cannot land exactly on the saved 5 and ends
            // at 6, and the panel reports the limit it hit along with what is still left.
            Assert.Contains("Some assignments are still limited.\n  1 building will change", Do("click Apply 2 changes"));
            Assert.Equal(6, Building("Farm").PossibleWorkers);
        }

        [Fact]
        public void BackStepsBackInsideThePanelOnlyOutsideThePauseMenu()
        {
            OpenPanel();
            Do("click Layout 1");
            // Each back leaves one level: layout to picker, picker to the farm's jobs, then the
            // overlay closes.
            Assert.Contains("== Worker Presets ==", Do("back"));
            Assert.Contains("== Farm ==", Do("back"));
            Assert.Contains("(no overlay open)", Do("back"));
            // With the pause menu open, a single back closes the whole overlay instead of stepping
            // inside the panel.
            Do("open Farm", "click Worker Presets", "pause on");
            Assert.Contains("(no overlay open)", Do("back"));
        }

        [Fact]
        public void SavesCarryTheLayoutsIntoTheirOwnRunAndTheTavernKeepsItsOwn()
        {
            OpenPanel();
            // Saving the run writes the book into run.json under the workerPresetsV1 key, with
            // entries keyed by building type and plot.
            Do("click Layout 1", "click Save current staffing", "save");
            Assert.Contains("\"workerPresetsV1\":{\"Slots\":[{\"Name\":\"Layout 1\",\"Entries\":[{\"Key\":\"Farm@0,0\"", File.ReadAllText(Path.Combine(Saves, "run.json")));
            // A layout added after the save is not in the file, so loading brings the book back to
            // two slots.
            Plugin.Book.Add();
            Do("load");
            Assert.Equal(2, Plugin.Book.Slots.Length);
            Assert.Single(Plugin.Book.Slots[0].Entries);

            // The tavern checkpoint holds its own copy of the book, so removing a layout and
            // loading the checkpoint brings it back.
            Do("tavern save");
            Plugin.Book.RemoveAt(0);
            Do("tavern load");
            Assert.Equal("Layout 1", Plugin.Book.Slots[0].Name);
            Assert.Single(Plugin.Book.Slots[0].Entries);

            // A new run, with no save to load from, gets its layouts into the tavern checkpoint too.
            File.Delete(Path.Combine(Saves, "run.json"));
            // Loading with no run file starts a fresh run; a layout captured there must still
            // reach the tavern checkpoint.
            Do("load", "open Farm", "click Worker Presets", "click Layout 2", "click Save current staffing", "tavern save", "tavern load");
            Assert.Single(Plugin.Book.Slots[1].Entries);
        }

        [Fact]
        public void DemolishedBuildingsAreFlaggedAndSkipped()
        {
            Do("build worker Farm 0 0 max=4 amount=2 Farm", "build worker Mill 3 0 max=4 amount=1 Mill", "workers 10 10");
            Do("open Farm", "click Worker Presets", "click Layout 1", "click Save current staffing");
            Do("demolish Mill");
            // Demolition keeps the saved entry but flags it Removed, so the layout still remembers
            // the building.
            Assert.True(Plugin.Book.Slots[0].Entries.Find(e => e.Key == "Mill@3,0").Removed);
            Building("Farm").PossibleWorkers = 1;
            string preview = Do("click Layout 1", "click Preview layout");
            // The removed mill shows as skipped, with dashes for its counts, and is not counted
            // among the changes.
            Assert.Contains("1 building will change  |  1 skipped", preview);
            Assert.Contains("Mill - Skipped | - | -", preview);
        }

        [Fact]
        public void FocusOutlineFollowsHoverGamepadSelectionAndSubmit()
        {
            OpenPanel();
            // Hovering outlines a button without moving the selection.
            Assert.Contains("[Add layout] (outline)", Do("hover Add layout"));
            // Switching to gamepad puts the outline on the selected card, even though the pointer
            // hovers elsewhere.
            Assert.Contains("[Layout 1 | [IconWorkerBig] | Empty] (selected) (outline)", Do("hover Back to jobs", "gamepad on"));

            // Directional navigation puts the keyboard in charge: its selection wins over the pointer.
            Assert.Contains("[Back to jobs]\n  [Add layout] (selected) (outline)\n", Do("gamepad off", "select Add layout"));

            // A submit presses the button and outlines it for its fade time, at least 0.1 s. A command's frame
            // is 0.125 s, so the outline shows on the next screen only for a button that fades slower.
            Assert.Contains("[Choose name] (selected)\n", Do("submit", "click Rename"));
            // The Choose name button is selected now; its fade is slowed past one command frame so
            // the outline survives onto the next screen.
            Button cycle = EventSystem.current.currentSelectedGameObject.GetComponent<Button>();
            ColorBlock slow = cycle.colors;
            slow.fadeDuration = .2f;
            cycle.colors = slow;
            Assert.Contains("input: Harvest\n  [Choose name] (selected) (outline)\n", Do("submit"));
            // One more frame passes the 0.2 s fade, and the outline is gone while the button stays
            // selected.
            Assert.Contains("[Choose name] (selected)\n", Do("frame"));
        }
    }
}

/*
 * Two tests build a Game, change its menu, show the menu and run half a second, then check the tab
 * buttons, the shown window and the listed lines. The first test makes the menu's tabs array
 * longer than its buttons and checks that clicking still works. The second test removes the
 * content child that a window is expected to have.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StandInGame;
using UnityEngine;
using Xunit;

namespace UniversalCooldownUI.Tests
{
    // How the tab joins a menu whose lists can't take it.
    [Collection("Plugin")]
    public class TabRuleTests : Stage
    {
        [Fact]
        public void A_tabs_list_longer_than_the_buttons_gets_an_overlay()
        {
            Game game = new Game(0);
            Il2CppReferenceArray<RectTransform> tabs = game.Menu.Tabs;
            // The new array is two entries longer than the original, and each original tab keeps
            // its index.
            var longer = new Il2CppReferenceArray<RectTransform>(tabs.Length + 2);
            for (int i = 0; i < longer.Length; i++)
            {
                // For original indices extra is null, so the ?. on the next line skips SetParent,
                // and the ternary below takes the existing tab instead.
                GameObject extra = i < tabs.Length ? null : new GameObject("ExtraWindow" + i);
                extra?.transform.SetParent(tabs[0].parent, false);
                longer[i] = i < tabs.Length ? tabs[i] : (RectTransform)extra.transform;
            }
            game.Menu.Tabs = longer;
            game.ShowMenu(0);
            game.RunSeconds(0.5f);
            BuffsTab.OnRemotePayload("S|general\nR|shroud");

            Open(game);
            // The tabs array is longer than before, yet there are still four buttons, so the tab
            // was added as an overlay.
            Assert.Equal(4, game.Menu.TabButtons.Length);
            Assert.Equal(0, game.Menu.CurrentTab);
            Assert.Equal("BloodTab", game.ShownWindow().name);
            Assert.Equal(new[] { "General", "Blood shroud  enabled" }, game.ShownLines());

            // Clicking slot 1 has to switch to the game's own window, not the tab.
            game.Click(game.SlotCenter(1));
            Assert.Equal(1, game.Menu.CurrentTab);
            Assert.Equal("TabWindow1", game.ShownWindow().name);
        }

        [Fact]
        public void A_window_without_the_content_child_leaves_no_clones_behind()
        {
            Game game = new Game(0);
            Transform windows = game.Menu.Tabs[0].parent;
            // The first child of the fourth window is renamed, so the content child is no longer
            // found by its expected name.
            windows.GetChild(3).GetChild(0).name = "OtherContent";
            game.ShowMenu(0);
            game.RunSeconds(0.5f);

            // Four children remain, so no half-built clone was left under the windows parent.
            Assert.Equal(4, windows.childCount);
            Assert.Equal(4, game.Menu.TabButtons.Length);
        }
    }
}

using System.Linq;
using ProjectM.Network;
using ProjectM.UI;
using StandInGame;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace UniversalCooldownUI.Tests
{
    // One test for each job of shared/JOBS.md, through Plugin.Load, the hooks and the game.
    [Collection("Plugin")]
    public class JobTests : Stage
    {
        [Fact]
        public void Start_reads_the_settings_file_and_installs_the_hooks()
        {
            // These are the values the settings file is expected to give: polling every 30 s and
            // the Blood tab on.
            Assert.Equal(30, Plugin.PollSeconds.Value);
            Assert.True(Plugin.BloodTab.Value);
            string log = Log.ToString();
            Assert.Contains("[ChatSync] chat hooked", log);
            Assert.Contains("[Hooks] ProjectM.UI.InventorySubMenu.OnEnable hooked", log);
            Assert.Contains("[Hooks] ProjectM.UI.ClientUISystem.OnUpdate hooked", log);
        }

        [Fact]
        public void Blood_tab_is_built_as_the_games_own_last_tab()
        {
            Game game = NewGame();
            InventorySubMenu menu = game.Menu;

            // The game's menu has four tabs, so a fifth button and a fifth window mean the plug-in
            // added exactly one of each.
            Assert.Equal(5, menu.TabButtons.Length);
            Assert.Equal(5, menu.Tabs.Length);
            SimpleStunButton button = menu.TabButtons[4];
            Assert.Equal("BloodTabButton", button.name);
            // Being the fifth child of the strip makes the button the last tab.
            Assert.Same(button.transform, button.transform.parent.GetChild(4));
            Assert.Equal("Blood", button.GetComponentInChildren<TMP_Text>(true).text);
            // (600 px strip - 4 gaps of 10 px) / 5 tabs
            Assert.All(Enumerable.Range(0, 5), i => Assert.Equal(112f, menu.TabButtons[i].GetComponent<LayoutElement>().preferredWidth));
            // The window stays hidden until chosen. It carries a copy of the attributes content
            // with every CharacterAttributeSection removed.
            RectTransform window = menu.Tabs[4];
            Assert.Equal("BloodTab", window.name);
            Assert.False(window.gameObject.activeSelf);
            Assert.Contains(Enumerable.Range(0, window.childCount), i => window.GetChild(i).name == "AttributesTabContent");
            Assert.Empty(window.GetComponentsInChildren<CharacterAttributeSection>(true));
        }

        [Fact]
        public void Clicking_the_tab_opens_it_and_a_vanilla_tab_closes_it()
        {
            // The game opens on tab 3, and Open moves to tab 4, which shows only the loading line
            // while no data has arrived.
            Game game = NewGame(tab: 3);
            Open(game);
            Assert.Equal(4, game.Menu.CurrentTab);
            Assert.Equal(new[] { "Loading server data…" }, game.ShownLines());

            // Clicking the first slot must switch back to vanilla tab 0 and show its window.
            game.Click(game.SlotCenter(0));
            Assert.Equal(0, game.Menu.CurrentTab);
            Assert.Equal("TabWindow0", game.ShownWindow().name);

            // The file appears only after the first opening, so reopening must read it. 0.125 is
            // shown as +12.5%, a fraction turned into a percentage.
            WriteData(DataFile(), "S|general", "R|stat|MaxHealth|50", "R|stat|MovementSpeed|0.125");
            Open(game);
            Assert.Equal("BloodTab", game.ShownWindow().name);
            Assert.Equal(new[] { "General", "Max health  +50", "Movement speed  +12.5%" }, game.ShownLines());
            Transform window = game.ShownWindow();
            Assert.Single(window.GetComponentsInChildren<Transform>(true), t => t.name == "BuffsHeader");
            Assert.Single(window.GetComponentsInChildren<Transform>(true), t => t.name == "BuffsDivider");
            Assert.Equal(2, window.GetComponentsInChildren<GridLayoutGroup>(true).Single().constraintCount);
            // Values take the same green as the character sheet's "+25" on tab 3, while names do
            // not.
            Color sheetGreen = game.Menu.Tabs[3].GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "+25").color;
            Assert.True(window.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "+50").color == sheetGreen);
            Assert.False(window.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "Max health").color == sheetGreen);
        }

        [Fact]
        public void Data_file_is_reread_while_open_and_the_personal_file_wins_once_the_id_is_known()
        {
            WriteData(DataFile(), "V|3", "S|general", "R|stat|MaxHealth|50");
            Game game = NewGame();
            Open(game);
            Assert.Equal(new[] { "General", "Max health  +50" }, game.ShownLines());
            TMP_Text drawn = game.ShownWindow().GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "+50");

            // The same content is written again, so the old text object must survive because the
            // rows are not rebuilt.
            WriteData(DataFile(), "V|3", "S|general", "R|stat|MaxHealth|50");
            game.RunSeconds(1.1f);
            Assert.True(drawn != null, "unchanged content is not redrawn");

            // Changed content must be picked up within 1.1 s; rebuilding destroys the old text, so
            // it compares equal to null.
            WriteData(DataFile(), "S|general", "R|stat|MaxHealth|60");
            game.RunSeconds(1.1f);
            Assert.Equal(new[] { "General", "Max health  +60" }, game.ShownLines());
            Assert.True(drawn == null);

            // The personal file for 777 is ignored while no user has that PlatformId.
            WriteData(DataFile("_777"), "S|general", "R|stat|MaxHealth|70");
            game.RunSeconds(1.1f);
            Assert.Equal("Max health  +60", game.ShownLines()[1]);
            EntityManager em = game.World.EntityManager;
            // Setting the first User entity's PlatformId to 777 is expected to make the personal
            // file win within 6 s.
            Entity user = em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
            em.SetComponentData(user, new User { PlatformId = 777 });
            game.RunSeconds(6f);
            Assert.Equal("Max health  +70", game.ShownLines()[1]);
        }

        [Fact]
        public void Chat_sync_asks_the_server_and_shows_its_parts()
        {
            string reply = "S|general\nR|stat|MaxHealth|50\nR|stat|MovementSpeed|0.1\nR|stat|SpellPower|12\n" +
                "S|weapon|Axe\nR|stat|PhysicalCritChance|0.05\nR|stat|PhysicalCritDamage|0.2";
            Game game = NewGame(reply: reply);
            Open(game);
            // After one second the server must have received exactly one ".ucui d". Fractions
            // become percentages (0.1 gives +10%, 0.05 gives +5%), while SpellPower 12 stays a
            // plain +12.
            game.RunSeconds(1f);

            Assert.Equal(new[] { ".ucui d" }, game.ServerReceived);
            Assert.Equal(new[]
            {
                "General", "Max health  +50", "Movement speed  +10%", "Spell power  +12",
                "Weapon: Axe", "Physical crit chance  +5%", "Physical crit damage  +20%",
            }, game.ShownLines());
            // The reply must stay out of the chat window, and the log must count its two sections.
            Assert.Empty(game.ChatWindow);
            Assert.Contains("[BuffsTab] data received over chat (2 sections)", Log.ToString());
        }

        [Fact]
        public void Russian_shows_russian_titles_names_and_numbers()
        {
            Localization.Init("ru");
            try
            {
                // Russian uses a decimal comma (12,5% and ×1,5) and its own section and stat
                // names.
                Assert.Equal(new[]
                {
                    "Общие", "Шанс крит. удара (физ.)  +12,5%",
                    "Класс: Кровавый рыцарь (синергии)", "Сила магии  ×1,5",
                }, LinesFor("S|general\nR|stat|PhysicalCritChance|0.125\nS|class|BloodKnight\nR|synergy|SpellPower|1.5"));
            }
            finally
            {
                // Puts English back so that later tests see English lines.
                Localization.Init("en");
            }
        }

        [Fact]
        public void New_menu_takes_the_tab_and_a_new_world_starts_a_new_session()
        {
            Game old = NewGame();
            BuffsTab.OnRemotePayload("S|general\nR|shroud");
            Transform oldStrip = old.Menu.TabButtons[0].transform.parent;

            Game game = NewGame();
            // Once the new game's menu takes the tab, the old menu is back to four buttons, four
            // windows and four children in each container.
            Assert.Equal(4, old.Menu.TabButtons.Length);
            Assert.Equal(4, old.Menu.Tabs.Length);
            Assert.Equal(4, oldStrip.childCount);
            Assert.Equal(4, old.Menu.Tabs[0].parent.childCount);
            Assert.Equal(5, game.Menu.TabButtons.Length);
            // The payload given during the old game must not carry over, so the new tab shows the
            // loading line.
            Open(game);
            Assert.Equal(new[] { "Loading server data…" }, game.ShownLines());

            int before = Requests(game);
            // A new world starts a new session, which sends one more request on the next frame.
            game.NewWorld(0);
            game.Frame();
            Assert.Equal(before + 1, Requests(game));
        }

        [Fact]
        public void Off_switch_builds_nothing_and_sends_nothing()
        {
            Plugin.BloodTab.Value = false;
            try
            {
                Game game = NewGame();
                game.RunSeconds(2f);
                Assert.Equal(4, game.Menu.TabButtons.Length);
                // With the tab off, the strip keeps the game's four slots and nothing is sent to
                // the server in two seconds.
                Assert.Equal(4, game.SlotCount);
                Assert.Empty(game.ServerReceived);
            }
            finally
            {
                Plugin.BloodTab.Value = true;
            }
        }

        [Fact]
        public void Overwritten_texts_come_back_and_warm_up_returns_to_the_tab()
        {
            Game game = NewGame(tab: 1);
            // After the tab is built, the menu is still on the tab the game opened with, and the
            // character sheet on tab 3 already holds its cloned rows.
            Assert.Equal(1, game.Menu.CurrentTab);
            Assert.Contains(game.Menu.Tabs[3].GetComponentsInChildren<Transform>(true), t => t.name == "AttributeRow(Clone)");

            BuffsTab.OnRemotePayload("S|general\nR|stat|MaxHealth|50");
            Open(game);
            TMP_Text name = game.ShownWindow().GetComponentsInChildren<TMP_Text>(true).First(t => t.text == "Max health");
            // The row's name is overwritten from outside, and it must read "Max health" again
            // within 0.3 s.
            name.text = "Something else";
            game.RunSeconds(0.3f);
            Assert.Equal("Max health", name.text);
        }
    }
}

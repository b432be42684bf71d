/*
 * Feeds payloads to BuffsTab, directly or through the data file, and checks the lines the tab
 * shows, the three server rates a rates row sets, and that the file wins over chat data.
 */
using StandInGame;
using Xunit;

namespace UniversalCooldownUI.Tests
{
    // The rules of the data that the file and the chat replies carry.
    [Collection("Plugin")]
    public class DataRuleTests : Stage
    {
        /// <summary>
        /// Expected by these cases: a meta section and its rows never show; an unknown section
        /// title or row key is shown as written; an empty section shows its placeholder line; a row
        /// with a value it cannot read is dropped while a later valid row still shows.
        /// </summary>
        [Theory]
        [InlineData("S|meta|x\nR|stat|MaxHealth|5\nR|shroud\nS|general\nR|shroud", new[] { "General", "Blood shroud  enabled" })]
        [InlineData("S|Old server title\nR|Speed|fast", new[] { "Old server title", "Speed  fast" })]
        [InlineData("S|general\nS|class|none", new[] { "General", "No permanent buffs  —", "Class: none (synergies)", "No class selected  —" })]
        [InlineData("S|general\nR|shroud|x\nR|shroud", new[] { "General", "shroud  x", "Blood shroud  enabled" })]
        [InlineData("S|general\nR|prestige|Shard|x\nR|synergy|SpellPower|y\nR|stat|MaxHealth|z\nR|stat|MaxHealth|5",
            new[] { "General", "Max health  +5" })]
        public void Sections_and_rows(string payload, string[] lines)
        {
            Assert.Equal(lines, LinesFor(payload));
        }

        [Fact]
        public void Rates_set_the_server_values_and_a_bad_one_leaves_only_that_one()
        {
            NewGame();
            // The three rates fill ServerSpell, ServerWeapon and ServerUltimate in that order.
            BuffsTab.OnRemotePayload("R|rates|1.5|2|0.5\nS|general");
            Assert.Equal((1.5f, 2f, 0.5f), (Plugin.ServerSpell, Plugin.ServerWeapon, Plugin.ServerUltimate));
            // "bad" leaves the weapon rate at 2, while the other two still change to 3 and 4.
            BuffsTab.OnRemotePayload("R|rates|3|bad|4\nS|general");
            Assert.Equal((3f, 2f, 4f), (Plugin.ServerSpell, Plugin.ServerWeapon, Plugin.ServerUltimate));
        }

        [Fact]
        public void The_file_wins_over_chat_data()
        {
            // The file is written before the game starts, so the chat payload's Rogue section and
            // its value of 9 must not replace it.
            WriteData(DataFile(), "S|general", "R|stat|MaxHealth|50");
            Game game = NewGame();
            BuffsTab.OnRemotePayload("S|blood|Rogue\nR|stat|MaxHealth|9");
            Open(game);
            Assert.Equal(new[] { "General", "Max health  +50" }, game.ShownLines());
        }
    }
}

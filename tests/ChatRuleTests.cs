using StandInGame;
using Xunit;

namespace UniversalCooldownUI.Tests
{
    // The chat protocol: parts, what is ignored, what is left to the chat window, and timing.
    [Collection("Plugin")]
    public class ChatRuleTests : Stage
    {
        [Fact]
        public void Parts_are_joined_restarted_and_bad_ones_ignored()
        {
            Game game = NewGame();
            Open(game);
            // The stale first part is dropped once part 1 arrives again. The following junk is
            // ignored, and part 2 completes the message: "S|general~R|stat|Max" plus "Health|50"
            // joins into a general section with a MaxHealth row, with ~ ending a line.
            game.ServerSays("UCUI|1|2|S|Stale");
            game.ServerSays("UCUI|1|2|S|general~R|stat|Max");
            foreach (string bad in new[] { "UCUI|2|2", "UCUI|x|2|~R|shroud", "UCUI|2|0|~R|shroud", "UCUI|0|2|~R|shroud" })
            {
                game.ServerSays(bad);
            }
            game.ServerSays("UCUI|2|2|Health|50");
            game.Frame();
            Assert.Equal(new[] { "General", "Max health  +50" }, game.ShownLines());

            // The half-finished three-part message never shows. The next reply replaces what was
            // shown, and its weapon section has no rows, so only the placeholder line appears.
            game.ServerSays("UCUI|1|3|S|Stale");
            game.ServerSays("UCUI|2|1|S|weapon|Axe");
            game.Frame();
            Assert.Equal(new[] { "Weapon: Axe", "No weapon stats selected  —" }, game.ShownLines());
        }

        [Fact]
        public void Other_chat_is_left_to_the_chat_window()
        {
            Game game = NewGame();
            game.ServerSays("hello");
            // Only "hello" may reach the chat window; the echoed request is expected to stay out
            // even with a leading space and in capitals.
            game.ServerSays(" .UCUI d");
            game.ServerSays("UCUI|1|1|S|general");
            game.Frame();
            Assert.Equal(new[] { "hello" }, game.ChatWindow);
        }

        [Fact]
        public void A_second_request_inside_eight_seconds_is_dropped()
        {
            Game game = NewGame();
            Open(game);
            // Opening sends one request, and no other goes out until eight seconds have passed
            // since it, so the second shows up only between 6.5 s and 8.5 s.
            game.RunSeconds(6.5f);
            Assert.Equal(1, Requests(game));
            game.RunSeconds(2f);
            Assert.Equal(2, Requests(game));
        }

        [Fact]
        public void Poll_interval_is_clamped_and_zero_stops_polling_until_a_new_session()
        {
            try
            {
                Plugin.PollSeconds.Value = 1;
                Game game = NewGame();
                game.RunSeconds(84f);
                Assert.Equal(9, Requests(game)); // every 10 s: a poll after 5 s falls inside the 8 s

                // 1000 is expected to be clamped to 300 s: the new world adds one request at once
                // (10), and the next comes only after 300 s (11 at 301 s).
                Plugin.PollSeconds.Value = 1000;
                game.NewWorld(0);
                game.RunSeconds(299f);
                Assert.Equal(10, Requests(game));
                game.RunSeconds(2f);
                Assert.Equal(11, Requests(game));

                // With zero, even the new world's opening request is skipped, and raising the
                // value to 20 later sends nothing until another world starts.
                Plugin.PollSeconds.Value = 0;
                game.NewWorld(0);
                game.RunSeconds(30f);
                Plugin.PollSeconds.Value = 20;
                game.RunSeconds(30f);
                Assert.Equal(11, Requests(game));
                game.NewWorld(0);
                game.Frame();
                Assert.Equal(12, Requests(game));
            }
            finally
            {
                // Restores the default of 30, which other tests in the collection read.
                Plugin.PollSeconds.Value = 30;
            }
        }
    }
}

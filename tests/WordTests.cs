/*
 * Tests fix how Localization picks a language from a setting string or the UI culture, formats
 * stat numbers, and names unknown or empty values. Localization.Current is static, so every test
 * that switches language restores English in a finally block. This keeps a failed assert from
 * leaving Russian active for later tests.
 */
using System.Globalization;
using Xunit;

namespace UniversalCooldownUI.Tests
{
    // The words and numbers the tab shows.
    [Collection("Plugin")]
    public class WordTests : Stage
    {
        [Fact]
        public void Language_setting_is_trimmed_and_auto_follows_the_ui_culture()
        {
            // The culture is saved because the test changes a process-wide setting that other
            // tests read.
            CultureInfo culture = CultureInfo.CurrentUICulture;
            try
            {
                // Both case and the surrounding spaces are ignored: " RU " selects Russian.
                Localization.Init(" RU ");
                Assert.Equal(Localization.Lang.Russian, Localization.Current);
                Localization.Init("english");
                Assert.Equal(Localization.Lang.English, Localization.Current);
                // Under "auto", the culture ru-UA resolves to Russian, so the language part of the
                // culture decides the result, not the region.
                CultureInfo.CurrentUICulture = new CultureInfo("ru-UA");
                Localization.Init("auto");
                Assert.Equal(Localization.Lang.Russian, Localization.Current);
                CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
                // Null behaves like "auto", and de-DE falls back to English.
                Localization.Init(null);
                Assert.Equal(Localization.Lang.English, Localization.Current);
            }
            finally
            {
                CultureInfo.CurrentUICulture = culture;
                Localization.Init("en");
            }
        }

        [Fact]
        public void Percent_flat_and_multiplier_numbers_in_both_languages()
        {
            try
            {
                // MaxHealth is a flat stat, so 50 shows as "+50" with no percent. The unknown name
                // with 0.1234 becomes "+12.3%": multiplied by 100, one decimal.
                Assert.Equal("+50", Localization.FormatStat("MaxHealth", 50f));
                Assert.Equal("+12.3%", Localization.FormatStat("SomethingNew", 0.1234f));
                Assert.Equal("×1.5", Localization.FormatMultiplier(1.5f));
                Localization.Init("ru");
                // In Russian the decimal separator is a comma, so 0.125 becomes "+12,5%".
                Assert.Equal("+12,5%", Localization.FormatStat("MovementSpeed", 0.125f));
                Assert.Equal("+7,5", Localization.FormatStat("SpellPower", 7.5f));
                Assert.Equal("×1,25", Localization.FormatMultiplier(1.25f));
            }
            finally
            {
                Localization.Init("en");
            }
        }

        [Fact]
        public void Unknown_names_are_humanized_and_none_is_named_for_class_and_blood_only()
        {
            // An unknown stat name in PascalCase is split into words, while "VBlood" comes back
            // unchanged.
            Assert.Equal("Gate Boss Damage", Localization.Stat("GateBossDamage"));
            Assert.Equal("VBlood", Localization.Humanize("VBlood"));
            Assert.Equal("", Localization.Humanize(""));
            Assert.Equal("custom", Localization.SectionTitle("custom", "x"));
            Assert.Equal("No data", Localization.EmptyHint("custom"));
            try
            {
                Localization.Init("ru");
                // In Russian, "none" is translated for class and blood. A weapon named "none"
                // stays literal, and only an empty weapon name gives "нет".
                Assert.Equal("не выбран", Localization.ClassName("none"));
                Assert.Equal("нет", Localization.BloodName("none"));
                Assert.Equal("none", Localization.WeaponName("none"));
                Assert.Equal("нет", Localization.WeaponName(""));
                // An unknown prestige name is humanized even while Russian is active.
                Assert.Equal("Shard Bearer", Localization.PrestigeName("ShardBearer"));
            }
            finally
            {
                Localization.Init("en");
            }
        }
    }
}

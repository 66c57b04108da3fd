/*
 * Checks that starting the world loads Jotunn and this plugin, writes every setting to the config
 * and logs each fix exactly once as applied or hooked. A second test runs a separate host with
 * only two DLLs and one setting turned off, then reads that host's output for the disabled and
 * skipped messages. World.Start runs before each test through the constructor.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Xunit;

namespace ValsaNor.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Each label must appear in this plugin's log followed by ": applied" or ": hooked". The
        /// test only checks these 40 labels, so a new fix is not covered until its label is added
        /// here.
        /// </summary>
        public static readonly string[] Fixes =
        {
            "Kvist: drawers", "Kvist: coal stock", "Kvist: reserves", "Kvist: raid log spam", "Kvist: no world-wide scans",
            "Kvist: fast re-sort check", "Kvist: fast planting spot check", "Kvist: PoV categories", "Kvist: Runic Anvil/Chest stock",
            "PoV: Hugin overlay", "ShieldMeBruh: off-hand weapon", "ShieldMeBruh: keep off-hand during throws",
            "ShieldMeBruh: mark follows the item", "Gliders: wolf glider cold", "Carts: hammer removal", "Eggs: no roof needed",
            "ItemDrawers: ignore placed items", "PoV: lynx_removegraves command", "lynx_removepickables command", "lynx_profile command",
            "PoV: Portal crate for station-less portals", "XPortalNetworks: Portal crate settings", "PoV: no punch after crate placement",
            "Kvist: Any Soil planting", "PoV: treasure map pins", "SeneaL UI: PoV crafting-panel windows", "SeneaL UI: PoV belt lantern cell",
            "SeneaL UI: PoV cell item check", "SeneaL UI: locked slots after restart", "PoV: modded belt properties",
            "PoV: merge cooked food stacks", "PoV: dungeon vegvisirs mark halls", "TrueFlight: PoV thrown weapons", "PoV: bonus tree points",
            "PoV: lynx_povlevels command", "PoV: rename tamed animals", "PoV: fermented food keeps cook", "Vanilla: births through walls",
            "WiresForge: keep affixes on failed forging", "SeneaL UI: PoV skill board window",
        };

        /// <summary>
        /// xUnit builds a new instance for every test, so World.Start runs again before each one.
        /// </summary>
        public StartTests() => World.Start();

        [Fact]
        public void StartBindsEverySettingAndAppliesEveryFixOnce()
        {
            // Instance converts to bool through Unity's object check, so this fails if the plugin
            // object is null or destroyed.
            Assert.True(Chainloader.PluginInfos[Jotunn.Main.ModGuid].Instance);
            Assert.True(Chainloader.PluginInfos[Plugin.Guid].Instance);
            string cfg = World.Cfg();
            // In multiline mode this counts lines that start with a word and " = ", which are
            // setting entries; comment lines starting with "#" and "[section]" headers don't
            // match.
            Assert.Equal(41, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("FrostResistantGliders = Glider_BackPack_Ygg", cfg);
            Assert.Contains("SkillBoardKey = K", cfg);
            // Only lines tagged with this plugin's source name are kept, so messages from other
            // plugins can neither satisfy nor break the checks below.
            var own = World.Log().Where(l => l.Contains(":  ValsaNor] ")).ToArray();
            foreach (string fix in Fixes)
                Assert.Single(own, l => Regex.IsMatch(l, Regex.Escape("] " + fix + ": ") + "(applied|hooked)"));
            Assert.DoesNotContain(own, l => l.Contains("NOT applied"));
        }

        [Fact]
        public void SettingOffIsDisabledAndMissingAddOnIsSkipped()
        {
            // Only Jotunn and ValsaNor are loaded, so the add-ons that some fixes target are
            // absent. The config text turns RespectItemDrawers off.
            string output = World.RunHost(new[] { "Jotunn.dll", "ValsaNor.dll" }, "[Kvist]\nRespectItemDrawers = false\n");
            Assert.Contains("Kvist: drawers: disabled in config", output);
            Assert.Contains("Kvist: coal stock: mod not installed, skipped", output);
            Assert.Contains("Kvist: PoV categories: PoV not installed, skipped", output);
            // This fix doesn't depend on an add-on, so it still applies while others are skipped.
            Assert.Contains("Carts: hammer removal: applied", output);
        }
    }
}

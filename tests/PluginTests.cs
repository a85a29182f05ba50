/*
 * Tests the plugin's life cycle and its setting: the load message and patches, unloading back to
 * the game's limits, numbers typed into the settings drawer, and the French names and description
 * when the game language is French.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace ChestStacks.Tests
{
    public class PluginTests : PluginHost
    {
        [Fact]
        public void LoadsPatchesAndUnloadsBackToTheGameLimits()
        {
            Start();
            Assert.Contains("Chest Stacks loaded. 4 native stack limit reads patched.", Output.ToString());
            Assert.Equal(0, Setting.Value);
            // The default limit of 0 lets 30+50 share one stack of 80.
            Assert.Equal(new[] { 80 }, Stacks(Holding(Chest(), Wood(30), Wood(50))));

            Unload();
            // After unloading, no patched method lists the plugin's Harmony id as an owner, and
            // wood is back to its own 50.
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains("cyvania.cheststacks"));
            Assert.Equal(new[] { 50, 30 }, Stacks(Holding(Chest(), Wood(30), Wood(50))));
        }

        [Fact]
        public void DrawerTakesTypedNumbersAtLeastZero()
        {
            Start(25);
            // The drawer prints the current value and the accepted typed value, then stores the
            // typed value.
            Assert.Equal("[25] <- 40\n", Draw("40"));
            Assert.Equal(40, Setting.Value);
            // −5 is raised to 0, and text that is not a number leaves 7 as it was.
            Draw("-5");
            Assert.Equal(0, Setting.Value);
            Draw("7");
            Draw("many");
            Assert.Equal(7, Setting.Value);
        }

        [Fact]
        public void FrenchGameGetsFrenchSetting()
        {
            Localization.instance.m_language = "French";
            Start();
            Assert.StartsWith("Nombre maximal", Setting.Description.Description);
            object tag = Setting.Description.Tags[0];
            Assert.Equal("Piles", tag.GetType().GetField("Category").GetValue(tag));
            Assert.Equal("Limite par pile (0 = illimité)", tag.GetType().GetField("DispName").GetValue(tag));
        }
    }
}

/*
 * Binds the training dummy settings and hands them to DummySettings. Most values come from
 * FixedSettings under the TrainingDummy section; only the skill speed-up is a normal config entry,
 * under General Settings. The entries are passed on as entries rather than as values. Bind must
 * run before anything reads DummySettings, which also receives the log and the fixed texts here.
 */
using BepInEx.Configuration;
using ObriNia.Dummy;
using ImmersiveTrader.Components;
using ImmersiveTrader.Models;

namespace ImmersiveTrader.AfkTraining
{
    internal static class DummyConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MinReputation;
        internal static ConfigEntry<string> ItemMinutes;
        internal static ConfigEntry<float> SegmentMinutes;
        internal static ConfigEntry<float> SkillBonus;
        internal static ConfigEntry<float> LowStamina;
        internal static ConfigEntry<float> ResumeStamina;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<bool> PauseOnMove;

        private const string Section = "TrainingDummy";

        internal static void Bind(ConfigFile config)
        {
            new ConfigurationManagerAttributes { IsAdminOnly = true };
            Enabled = FixedSettings.Of(Section, "Enabled", true);
            MinReputation = FixedSettings.Of(Section, "MinReputation", 5);
            // The default is a comma-separated list of Name=number pairs, handed on below as
            // ItemMinutes.
            ItemMinutes = FixedSettings.Of(Section, "Materials",
                "SurtlingCore=2,Ectoplasm=3,Guck=3,Ruby=4,AmberPearl=4,FlametalNew=5,SilverNecklace=5,Eitr=6,BlackCore=7,MoltenCore=9");
            SegmentMinutes = FixedSettings.Of(Section, "SegmentMinutes", 10f);
            // AcceptableValueRange keeps the value between 1 and 5, so training is never slower
            // than a normal fight.
            SkillBonus = config.Bind("General Settings", "TrainingDummy skill", 1.5f,
                new ConfigDescription("How much faster a skill rises on the training dummy than in a normal fight "
                    + "(1.5 = 50% more).", new AcceptableValueRange<float>(1f, 5f),
                    ConfigLayout.Attr(80, true)));
            LowStamina = FixedSettings.Of(Section, "LowStamina", 0.10f);
            ResumeStamina = FixedSettings.Of(Section, "ResumeStamina", 0.70f);
            MaxDistance = FixedSettings.Of(Section, "MaxDistance", 3.2f);
            PauseOnMove = FixedSettings.Of(Section, "PauseWhenYouMove", true);
            DummySettings.Log = Plugin.Log;
            // Passing the ConfigEntry objects, not their values, lets later reads through them see
            // changed settings.
            DummySettings.ItemMinutes = ItemMinutes;
            DummySettings.SegmentMinutes = SegmentMinutes;
            DummySettings.SkillBonus = SkillBonus;
            DummySettings.LowStamina = LowStamina;
            DummySettings.ResumeStamina = ResumeStamina;
            DummySettings.PauseOnMove = PauseOnMove;
            DummySettings.Translate = Tr.T;
            // The texts are run through Tr.T once, here at bind time.
            DummySettings.Title = Tr.T("Trader Dummy");
            DummySettings.TitleCaps = Tr.T("TRADER DUMMY");
            DummySettings.HoverName = Tr.T("Training Dummy");
            DummySettings.NeedMaterials = Tr.T("Put your own materials into the dummy first (Add Fuel).");
            DummySettings.Stopped = Tr.T("Training stopped. The minutes that are left stay with you.");
            DummySettings.Full = Tr.T("You cannot carry more minutes.");
        }
    }
}

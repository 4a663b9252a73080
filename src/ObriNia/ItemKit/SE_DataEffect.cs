using System.Collections.Generic;

namespace ObriNia.ItemKit
{
	// A stat effect that can raise more skills than the two SE_Stats holds.
	public sealed class SE_DataEffect : SE_Stats
	{
		public readonly List<KeyValuePair<Skills.SkillType, float>> ExtraSkills = new List<KeyValuePair<Skills.SkillType, float>>();

		/// <summary>
		/// Skill value 999 is taken as every skill; with two entries for one skill, both bonuses
		/// are added.
		/// </summary>
		public override void ModifySkillLevel(Skills.SkillType skill, ref float value)
		{
			base.ModifySkillLevel(skill, ref value);
			foreach (var pair in ExtraSkills)
				if (pair.Key == skill || (int)pair.Key == 999) value += pair.Value; // 999 adds to every skill at once.
		}

		public override string GetTooltipString()
		{
			var text = base.GetTooltipString();
			foreach (var pair in ExtraSkills)
				text += Localization.instance.Localize("$skill_" + pair.Key.ToString().ToLower()) + " <color=orange>" + pair.Value.ToString("+0;-0") + "</color>\n";
			return text;
		}
	}
}

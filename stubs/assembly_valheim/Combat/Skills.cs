// Stand-in for the game (Valheim): plain. Skills, a player's skill levels.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Dodge,
        All
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;

        public Skill(SkillDef info)
        {
            m_info = info;
        }
    }

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            SkillDef info = new SkillDef();
            info.m_skill = skillType;
            skill = new Skill(info);
            m_skillData[skillType] = skill;
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    /// <summary>
    /// Min and max are both the plain skill factor here, so level 50 gives 0.5 and 0.5 with no
    /// spread, and GetRandomSkillFactor is not random; the game draws within a range around the
    /// factor.
    /// </summary>
    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        min = factor;
        max = factor;
    }

    public float GetRandomSkillFactor(SkillType skillType)
    {
        return GetSkillFactor(skillType);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType skillType in System.Enum.GetValues(typeof(SkillType)))
        {
            if (string.Equals(skillType.ToString(), name, System.StringComparison.OrdinalIgnoreCase))
            {
                Skill skill = GetSkill(skillType);
                skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            }
        }
    }
}

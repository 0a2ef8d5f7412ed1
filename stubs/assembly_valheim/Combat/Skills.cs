// Stand-in for the game (Valheim): plain.
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
    }

    public class Skill
    {
    }
}

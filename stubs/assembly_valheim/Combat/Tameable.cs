// Stand-in for the game (Valheim): plain. Tameable, a creature that can be tamed and commanded: a command makes it follow
// the user and keeps the game's follower rule (beyond the ZDO's max instances, the user's oldest followers of its kind
// are unsummoned).
using System.Collections.Generic;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public bool Command(Humanoid user, bool message = true)
    {
        GetComponent<MonsterAI>().m_follow = user.gameObject;
        int maxInstances = GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_maxInstances);
        if (maxInstances > 0)
        {
            UnsummonMaxInstances(maxInstances, user.gameObject);
        }
        return true;
    }

    private void UnsummonMaxInstances(int maxInstances, GameObject user)
    {
        string kind = GetComponent<Character>().m_name;
        // The characters are listed oldest first.
        var followers = new List<Character>();
        foreach (Character character in Character.GetAllCharacters())
        {
            MonsterAI ai = character.GetComponent<MonsterAI>();
            if (character.m_name == kind && ai != null && ai.m_follow == user)
            {
                followers.Add(character);
            }
        }
        for (int i = 0; i < followers.Count - maxInstances; i++)
        {
            followers[i].GetComponent<ZNetView>().Destroy();
        }
    }
}

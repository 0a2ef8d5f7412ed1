// Stand-in for the game (Valheim): plain. ZSyncAnimation, keeps a character's animator in step over the network.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public float m_animSpeed = 1f;
    public Animator m_animator;

    public void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetSpeed(float speed)
    {
        m_animSpeed = speed;
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(Animator.StringToHash(name), value);
        }
    }

    public void SetTrigger(string name)
    {
        RPC_SetTrigger(0L, name);
    }

    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(Animator.StringToHash(name));
        }
    }
}

// Stand-in for the game (Valheim): plain. CharacterAnimEvent, receives a character's animation events.
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;
    public float m_pauseSpeed = 1f;
    public bool m_chain;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
        }
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null)
        {
            m_animator.speed = speedScale;
        }
    }

    public void DodgeMortal()
    {
    }

    public bool CanChain()
    {
        return m_chain;
    }
}

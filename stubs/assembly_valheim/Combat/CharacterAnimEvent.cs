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

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
            if (m_pauseTimer <= 0f)
            {
                m_animator.speed = m_pauseSpeed;
            }
        }
    }

    /// <summary>Pauses the animator for the delay; it then goes on at the speed it had.</summary>
    public void FreezeFrame(float delay)
    {
        if (m_pauseTimer <= 0f)
        {
            m_pauseSpeed = m_animator.speed;
        }
        m_pauseTimer = delay;
        m_animator.speed = 0f;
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

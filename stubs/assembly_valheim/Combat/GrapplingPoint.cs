// Stand-in for the game (Valheim): plain. GrapplingPoint, where a grappling hook holds on.
using UnityEngine;

public class GrapplingPoint : MonoBehaviour
{
    public ItemDrop m_equipCheck;
    public float m_maxLength = 20f;
    public float m_pullForce = 1f;
    public float m_distanceForceMultiplier = 1f;

    public void Awake()
    {
    }
}

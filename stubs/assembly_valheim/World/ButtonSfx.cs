// Stand-in for the game (Valheim): plain. ButtonSfx, the sounds a menu button plays.
using UnityEngine;

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
    public GameObject m_selectSfxPrefab;
    public GameObject m_enterSfxPrefab;
}

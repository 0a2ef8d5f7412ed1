// Stand-in for the game (Valheim): plain. Game, the running world session: its rates and the player's profile; its frame
// runs the game's input (ZInput) each frame and each fixed step.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_staminaRegenRate = 1f;
    public static float m_eitrRate = 1f;
    public static float m_durabilityRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static int m_worldLevel;
    public static bool s_paused;

    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        ZInput.instance?.InternalUpdate(Time.deltaTime);
    }

    public void FixedUpdate()
    {
        ZInput.instance?.InternalUpdateFixed(Time.fixedDeltaTime);
    }

    public static void Pause()
    {
        s_paused = true;
    }

    public static void Unpause()
    {
        s_paused = false;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool ignoreGoblinKing = false)
    {
        m_playerProfile.IncrementStat(stat, amount);
    }

    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        return 1f;
    }

    public void UpdateRespawn(float dt)
    {
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
    }
}

// Stand-in for the game (Valheim): plain. Game, the running world session: its rates and the player's profile; its frame
// runs the game's input (ZInput) each frame and each fixed step, and the respawn: once the local player has died, after a
// short wait, a new local player spawns from the net scene's Player prefab with the profile loaded into it, at its full
// health (as the first one does). Logout shuts the network session down and, going to the start scene, destroys the
// session's ZNet and brings up the title screen.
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

    // The short wait, in seconds, from the local player's death to its respawn.
    private const float RespawnWait = 2f;

    public PlayerProfile m_playerProfile = new PlayerProfile();
    private float m_respawnTimer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        ZInput.instance?.InternalUpdate(Time.deltaTime);
        UpdateRespawn(Time.deltaTime);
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
        Player dead = Player.m_localPlayer;
        if (dead == null || !dead.IsDead())
        {
            m_respawnTimer = 0f;
            return;
        }
        m_respawnTimer += dt;
        if (m_respawnTimer >= RespawnWait)
        {
            m_respawnTimer = 0f;
            Destroy(dead.gameObject);
            SpawnPlayer(Vector3.zero);
        }
    }

    /// <summary>The local player, from the net scene's Player prefab, with the player's profile loaded into it, at its full
    /// health.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player player = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        // Its max health is its foods' total (its base health, with none eaten), and it starts with all of it.
        player.UpdateFood(0f, true);
        player.SetHealth(player.GetMaxHealth());
        return player;
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        ZNet.instance.Shutdown(save);
        if (changeToStartScene)
        {
            // Loading the start scene destroys the session's ZNet.
            Destroy(ZNet.instance.gameObject);
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
        }
    }
}

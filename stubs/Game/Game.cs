/*
 * Stand-in for the game's session object and its menu: the autosave timer, the character save,
 * logout, quit and shutdown as the game sequences them. Also the menu, the on-screen message hud
 * and the local player.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_saveInterval = 1800f;

    public float m_saveTimer;
    public PlayerProfile m_playerProfile;
    public List<int> PortalPrefabHash = new List<int>();
    private bool m_shuttingDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_saveTimer += Time.deltaTime;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(false);
        ZNet.instance.Save(false, false, false);
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public bool IsShuttingDown() => m_shuttingDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        m_saveTimer = 0f;
        if (Player.m_localPlayer)
        {
            m_playerProfile.SavePlayerData(Player.m_localPlayer);
            Minimap.instance?.SaveMapData();
            if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        }
        m_playerProfile.Save();
    }

    /// <summary>Host: the menu's Logout.</summary>
    public void Logout() => ContinueLogout(true, false, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueLogout(bool save, bool shouldExit, bool changeToStartScene)
    {
        Shutdown(save);
        if (shouldExit) Application.Quit();
        else if (changeToStartScene) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save)
        {
            SavePlayerProfile(true);
            ZNet.instance.SaveWorld(true);
        }
        ZNet.instance.StopAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApplicationQuit()
    {
        if (!m_shuttingDown) Shutdown();
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_logoutDialog;
    public Transform m_quitDialog;

    private void Awake()
    {
        instance = this;
        m_logoutDialog = new GameObject("LogoutDialog").transform;
        m_quitDialog = new GameObject("QuitDialog").transform;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitGame() => Application.Quit();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Only writes the message and its type to the console, whereas the game's hud shows the
    /// message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[HUD {type}] {text}");
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public float m_health = 100f;

    private void Awake() => m_localPlayer = this;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

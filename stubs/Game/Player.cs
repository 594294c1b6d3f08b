// Stand-in for the game's characters (Character, Humanoid, Player): only what Cartografo calls.
// Host controls: Player.m_localPlayer, m_playerName, m_hovering, m_dead, m_teleporting, m_inCutscene, m_messages.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    // Dungeon interiors are placed high above the world.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "Player";
    public GameObject m_hovering;
    public bool m_dead;
    public bool m_teleporting;
    public bool m_inCutscene;
    // Every message shown to this player.
    public readonly List<(MessageHud.MessageType type, string text, int amount, Sprite icon)> m_messages = new List<(MessageHud.MessageType, string, int, Sprite)>();

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public GameObject GetHoverObject() => m_hovering;
    public bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add((type, msg, amount, icon));
    }
}

// Stand-in for Valheim's player (global namespace): Humanoid, Player, Hoverable, Interactable, MessageHud.
// The two methods the Harmony patches hook are not inlined, so the patches always run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // Private in the game; public here so the host can aim and place.
    public GameObject m_placementGhost;
    public int m_placementStatus;
    public int m_placeRotation;
    /// <summary>Where the player's aim ray meets the world (the game casts it from the camera).</summary>
    public Vector3 m_aimPoint;

    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();

    /// <summary>Puts the placement ghost where the player aims, turned by the placement rotation (22.5° a step).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        m_placementGhost.transform.position = m_aimPoint;
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
    }

    /// <summary>Places the piece where the ghost stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        if (m_placementGhost == null || piece == null) return false;
        Transform ghost = m_placementGhost.transform;
        UnityEngine.Object.Instantiate(piece.gameObject, ghost.position, ghost.rotation);
        return true;
    }

    public void AddKnownPiece(Piece piece) => m_knownRecipes.Add(piece.m_name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    /// <summary>The game rebuilds its build menu here; the stand-in has no menu to rebuild.</summary>
    public void UpdateAvailablePiecesList() { }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine("[Message " + type + "] " + msg);

    public Ship GetStandingOnShip()
    {
        foreach (Ship ship in Ship.Instances) if (ship.IsPlayerInBoat(this)) return ship;
        return null;
    }
}

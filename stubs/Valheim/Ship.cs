// Stand-in for Valheim's Ship (global namespace): the list of live ships and the players on board.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public static readonly List<Ship> Instances = new List<Ship>();

    /// <summary>Players on board (the game fills it from the deck's trigger).</summary>
    public readonly List<Player> m_players = new List<Player>();

    private void OnEnable() => Instances.Add(this);
    private void OnDisable() => Instances.Remove(this);

    public bool IsPlayerInBoat(Player player) => player != null && m_players.Contains(player);
}

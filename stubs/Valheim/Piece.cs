// Stand-in for Valheim's build pieces and items (global namespace): Piece, PieceTable, CraftingStation,
// WearNTear, ItemDrop, ObjectDB.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture, Max, All = 100 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public bool m_waterPiece;
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_clipGround;
    public bool m_noInWater;
    public bool m_noClipping;
    public int m_extraPlacementDistance;
    public bool m_canRotate = true;
    public bool m_canBeRemoved = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The game tints the ghost red while placement is invalid; nothing is drawn here.</summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear;
    public bool m_noSupportWear;

    private float m_damage;

    /// <summary>
    /// This stub keeps damage in a private field that ApplyDamage caps at m_health, and derives the
    /// percentage from it; the game reads the current health from the piece's networked ZDO.
    /// </summary>
    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01((m_health - m_damage) / m_health) : 0f;

    /// <summary>What the sea and the enemies do to a hull.</summary>
    public void ApplyDamage(float damage) => m_damage = Mathf.Min(m_health, m_damage + damage);

    public bool Repair()
    {
        if (m_damage <= 0f) return false;
        m_damage = 0f;
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item != null && item.name == name);
}

// Stand-in for Jotunn (Jotunn, Jotunn.Managers, Jotunn.Configs, Jotunn.Entities, Jotunn.Utils, Jotunn.Extensions):
// its logger, the prefab and piece managers, and the two events the host fires once the game is ready.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine("[Info   :Jotunn] " + data);
        public static void LogWarning(object data) => Console.WriteLine("[Warning:Jotunn] " + data);
        public static void LogError(object data) => Console.WriteLine("[Error  :Jotunn] " + data);
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public bool Enabled { get; set; } = true;
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public PieceConfig Config { get; }

        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig;
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private GameObject m_container;

        /// <summary>Fired by the host once the game's prefabs are loaded.</summary>
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>A copy of a prefab, kept under an inactive holder so the copy itself never wakes.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (m_container == null)
            {
                m_container = new GameObject("PrefabContainer");
                m_container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, m_container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Makes the prefab known to ZNetScene.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (ZNetScene.instance != null && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();
        private readonly Dictionary<string, PieceTable> m_tables = new Dictionary<string, PieceTable>();
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        /// <summary>Fired by the host once the piece tables are ready.</summary>
        public static void InvokeOnPiecesRegistered() => OnPiecesRegistered?.Invoke();

        /// <summary>A new category after the game's own, the same one for the same name.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.TryGetValue(name, out Piece.PieceCategory category))
                m_categories[name] = category = Piece.PieceCategory.Max + m_categories.Count;
            return category;
        }

        public PieceTable GetPieceTable(string name)
        {
            if (!m_tables.TryGetValue(name, out PieceTable table)) m_tables[name] = table = new PieceTable();
            return table;
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (m_pieces.Contains(customPiece)) return false;
            m_pieces.Add(customPiece);
            if (customPiece.Config != null && customPiece.Config.Enabled && !string.IsNullOrEmpty(customPiece.Config.PieceTable))
                RegisterPieceInPieceTable(customPiece.PiecePrefab, customPiece.Config.PieceTable, customPiece.Config.Category);
            return true;
        }

        /// <summary>Puts the piece in the table, under the category.</summary>
        public void RegisterPieceInPieceTable(GameObject prefab, string pieceTable, string category = null)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && !string.IsNullOrEmpty(category)) piece.m_category = AddPieceCategory(category);
            PieceTable table = GetPieceTable(pieceTable);
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
        }
    }
}

namespace Jotunn.Utils
{
    /// <summary>The plug-in names this namespace and calls nothing in it.</summary>
    internal static class UtilsNamespace { }
}

namespace Jotunn.Extensions
{
    /// <summary>The plug-in names this namespace and calls nothing in it.</summary>
    internal static class ExtensionsNamespace { }
}

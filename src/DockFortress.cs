using BepInEx;
using BepInEx.Configuration;
using Config = BepInEx.Configuration.ConfigFile;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DockFortress
{
    /// <summary>
    /// Player UpdatePlacementGhost Postfix:
    /// Shifts the Dock Fortress Water Gate placement ghost so that its landing pad sits on the aimed point,
    /// snaps it to the ocean surface and clears placement statuses that would block it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    public static class PlayerUpdatePlacementGhostPatch
    {
        private const int StatusValid = 0;
        private const int StatusInvalid = 1;
        private const int StatusMoreSpace = 5;
        private const int StatusNoRayHits = 12;

        private static readonly AccessTools.FieldRef<Player, GameObject> s_placementGhostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, int> s_placementStatusRef =
            AccessTools.FieldRefAccess<Player, int>("m_placementStatus");

        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // The postfix fires for every Player instance, so anything but the local player is
            // ignored.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            GameObject ghost = s_placementGhostRef(__instance);
            if (ghost == null) return;

            Piece piece = ghost.GetComponent<Piece>();
            // A ghost whose piece name differs is still handled when it has a DockGateModel child;
            // in that path piece may be null.
            if (piece == null || piece.m_name != DockFortressPlugin.PieceDisplayName)
            {
                // Fallback detection by checking if the custom child model is present.
                if (ghost.transform.Find("DockGateModel") == null) return;
            }

            Vector3 currentPos = ghost.transform.position;
            Transform landingPad = ghost.transform.Find("LandingPad");
            // Without a LandingPad child, the configured pad X and Z are used instead.
            Vector3 relativePadPos = landingPad != null ? landingPad.localPosition : new Vector3(DockFortressPlugin.LandingPadPosX.Value, 0f, DockFortressPlugin.LandingPadPosZ.Value);
            // Height is dropped so the shift is horizontal only; Y comes from the water below.
            // Example: a ghost yawed 90° with the pad at local (0, 0, 20) gives a world offset of
            // (20, 0, 0), so aiming at x = 100 puts the origin at x = 80.
            relativePadPos.y = 0f;

            // Calculate the horizontal offset of the landing pad relative to the model origin
            Vector3 worldOffset = ghost.transform.rotation * relativePadPos;
            
            // Shift the ghost origin back by this offset so that the landing pad lands on the aimed point.
            Vector3 newPos = currentPos - worldOffset;
            // 30 is the fallback when no ZoneSystem exists.
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            
            // Query the liquid level at the target gate XZ coordinate
            float exactWater = Floating.GetLiquidLevel(newPos, 1f, LiquidType.All);
            // A level at or below -1000 counts as no liquid found, which keeps the ZoneSystem or
            // fallback level. The level is sampled at the shifted origin, not at the aimed point.
            if (exactWater > -1000f)
            {
                waterLevel = exactWater;
            }
            newPos.y = waterLevel;
            
            ghost.transform.position = newPos;

            int status = s_placementStatusRef(__instance);
            // Only these statuses are forced to valid so the gate can be placed over open water;
            // any other status stays as set.
            if (status == StatusInvalid || status == StatusMoreSpace ||
                status == StatusNoRayHits)
            {
                s_placementStatusRef(__instance) = StatusValid;
                if (piece != null) piece.SetInvalidPlacementHeightlight(false);
            }
        }
    }

    /// <summary>
    /// Player PlacePiece Prefix:
    /// Snaps the Dock Fortress Water Gate placement ghost to the water surface right before the piece is placed.
    /// </summary>
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    public static class PlayerPlacePiecePatch
    {
        private static readonly AccessTools.FieldRef<Player, GameObject> s_placementGhostRef =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        [HarmonyPrefix]
        public static void Prefix(Player __instance, Piece piece)
        {
            // Only the piece name is matched here, unlike the ghost postfix, which also accepts a
            // DockGateModel child.
            if (__instance == null || piece == null || piece.m_name != DockFortressPlugin.PieceDisplayName) return;

            GameObject ghost = s_placementGhostRef(__instance);
            if (ghost == null) return;

            // Re-apply the water surface height
            Vector3 actual = ghost.transform.position;
            float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // Same sampling and -1000 cutoff as the ghost postfix; X and Z are kept, so only the
            // height changes.
            float exactWater = Floating.GetLiquidLevel(actual, 1f, LiquidType.All);
            if (exactWater > -1000f)
            {
                waterLevel = exactWater;
            }
            actual.y = waterLevel;
            ghost.transform.position = actual;
        }
    }
}

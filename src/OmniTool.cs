using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OmniTool
{
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake
    {
        /// <summary>
        /// Low priority runs this after other mods' postfixes on the same method, and any error is
        /// only logged so ObjectDB setup still finishes.
        /// </summary>
        [HarmonyPriority(Priority.Low)]public static void Postfix(ObjectDB __instance)
        { try { OmniToolPlugin.Register(__instance); } catch (Exception e) { OmniToolPlugin.Log.LogError(e); } }
    }
    /// <summary>
    /// CopyOtherDB fills a database too, so the tool is registered there as well.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public static class ObjectDB_Copy
    {
        [HarmonyPriority(Priority.Low)]public static void Postfix(ObjectDB __instance)
        { try { OmniToolPlugin.Register(__instance); } catch (Exception e) { OmniToolPlugin.Log.LogError(e); } }
    }

    // While the tool is held, a fresh press of attack, secondary attack or block triggers its actions.
    [HarmonyPatch(typeof(Player), "SetControls")]
    public static class Controls_Patch
    {
        internal static bool _attack, _secondary, _block; // what is currently held
        public static void Prefix(Player __instance, bool attackHold, bool secondaryAttackHold, bool blockHold)
        {
            // Only the local player's input is tracked; other players would overwrite the held
            // state.
            if (__instance != Player.m_localPlayer) return;
            bool attack = attackHold && !_attack, secondary = secondaryAttackHold && !_secondary, block = blockHold && !_block;
            // Held state is stored before the early returns, so a button already down when the
            // overlay closes or the tool is drawn does not fire.
            _attack = attackHold; _secondary = secondaryAttackHold; _block = blockHold;
            if (!(attack || secondary || block) || OmniUI.Busy) return;
            if (!OmniToolPlugin.Holding(__instance)) return;
            try
            {
                // When several presses start in the same frame, secondary attack wins over attack,
                // and attack over block.
                if (secondary) OmniToolPlugin.ModeButton();
                else if (attack) OmniToolPlugin.Primary();
                else OmniToolPlugin.Secondary();
            }
            catch (Exception ex) { OmniToolPlugin.Log.LogWarning("Omni Tool: " + ex); }
        }
    }

    // While our own overlay blocks input, keep the cursor free and visible.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class Menu_Cursor
    {
        public static void Postfix()
        {
            if (OmniUI.Blocking) { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
        }
    }
    // While our overlay is open the game's menu does not update.
    [HarmonyPatch(typeof(Menu), "Update")]
    public static class Menu_Esc
    {
        /// <summary>
        /// Returning false skips Menu.Update entirely.
        /// </summary>
        public static bool Prefix() { return !OmniUI.Blocking; }
    }
    // ...and the player takes no input meanwhile.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    public static class Menu_PC_TakeInput
    {
        public static void Postfix(ref bool __result) { if (OmniUI.Blocking) __result = false; }
    }
    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class Menu_Player_TakeInput
    {
        public static void Postfix(ref bool __result) { if (OmniUI.Blocking) __result = false; }
    }
    // With AutoApply on, the Assistant's rules run after each item the local player picks up, tool held or not.
    [HarmonyPatch(typeof(Player), "Pickup")]
    public static class Pickup_Assistant
    {
        public static void Postfix(Player __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer && OmniToolPlugin.AutoApply.Value) Assistant.Run(__instance, true);
        }
    }
}

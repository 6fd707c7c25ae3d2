namespace PeldeBex.BountyBoard.Patches;

using System;
using HarmonyLib;

// The board sign: shows the bounties, hovers the board's text and takes items. ClientView answers null
// or false for any other sign, which then behaves as the game's.
internal static class SignPatches
{
    public static readonly Type[] All = { typeof(UpdateTextPatch), typeof(HoverPatch), typeof(UseItemPatch) };

    [HarmonyPatch(typeof(Sign), nameof(Sign.UpdateText))]
    private static class UpdateTextPatch
    {
        private static void Postfix(Sign __instance)
        {
            var text = ClientView.RenderSign(__instance.GetText());
            if (text != null) __instance.m_currentText = text;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    private static class HoverPatch
    {
        private static bool Prefix(Sign __instance, ref string __result)
        {
            var text = ClientView.HoverText(__instance.GetText());
            if (text == null) return true;
            __result = text;
            return false;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.UseItem))]
    private static class UseItemPatch
    {
        private static bool Prefix(Sign __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!SignText.IsTag(__instance.GetText()) || !ClientView.UseOnSign(user, item)) return true;
            __result = true;
            return false;
        }
    }
}

/*
 * Harmony prefixes that pick out objects carrying a DropCrateController and change game behaviour
 * only for them; every other Container or WearNTear runs its original method unchanged. For
 * crates, the configured size is applied before Container.Awake runs. WearNTear's wear update,
 * damage and destroy are skipped, and its support queries report fixed values. Each prefix looks
 * up the controller with GetComponent on every call.
 */
using HarmonyLib;
using UnityEngine;

namespace DropCrate
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class DropCrateContainerAwakePatch
    {
        /// <summary>
        /// Running before the original Awake puts the configured size on the container first; the
        /// inventory may not exist yet, and PresizeContainer tolerates that.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                DropCrateController.PresizeContainer(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear))]
    internal static class DropCrateWearNTearPatches
    {
        /// <summary>
        /// Returning false skips the original, so a crate's wear update never runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("UpdateWear")]
        private static bool PrefixUpdateWear(WearNTear __instance)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the result to true and skips the original support check.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("HaveSupport")]
        private static bool PrefixHaveSupport(WearNTear __instance, ref bool __result)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                __result = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a fixed support value of 1500 without running the original.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("GetSupport")]
        private static bool PrefixGetSupport(WearNTear __instance, ref float __result)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                __result = 1500f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips WearNTear's own destroy for crates; DestroyCrate removes them through ZNetScene
        /// instead.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("Destroy")]
        private static bool PrefixDestroy(WearNTear __instance)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Drops damage to a crate before the original method runs.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch("ApplyDamage")]
        private static bool PrefixApplyDamage(WearNTear __instance)
        {
            if (__instance != null && __instance.GetComponent<DropCrateController>() != null)
            {
                return false;
            }
            return true;
        }
    }
}

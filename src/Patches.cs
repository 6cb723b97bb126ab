/*
 * Installs Harmony prefixes that, while the mod's state is active, change NPC damage, silence the
 * game's reactions for NPCs the mod holds, block their contracts and add a bonus to contract
 * payments. Apply resolves each target with AccessTools and asks SafePatch whether to hook it.
 * Refusals go into a shared counter that is reported once. Every prefix checks On first and leaves
 * the game's behaviour alone when the mod is inactive or anything throws. The prefixes read
 * People's records, so each NPC registered there changes which calls they suppress.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace EndOfTheWorld;

internal static class Patches
{
    /// <summary>
    /// Counts targets SafePatch turned down, from both Try and TryDeclared; it is never reset, so a
    /// second Apply would add to the earlier total.
    /// </summary>
    private static int _skipped;

    public static void Apply(Harmony h)
    {
        Try(h, typeof(NPCHealth), "TakeDamage", nameof(TakeDamagePrefix));
        Try(h, typeof(NPCHealth), "NotifyAttackedByPlayer", nameof(AttackedPrefix));
        // Every subclass that declares a response method, the base included,
        // gets its own declaration patched.
        var subs = SafePatch.WithSubclasses(typeof(NPCResponses));
        // DeclaredMethod is used per type so each override gets its own prefix; an override that
        // never calls the base would escape a hook placed only on the base.
        foreach (var meth in new[] {
            "RespondToFirstNonLethalAttack", "RespondToRepeatedNonLethalAttack",
            "RespondToLethalAttack", "RespondToAnnoyingImpact",
            "NoticedViolatingCurfew", "NoticePlayerBrandishingWeapon",
            "NoticePlayerDischargingWeapon", "GunshotHeard", "AimedAtByPlayer",
            "RespondToAimedAt", "NoticedPettyCrime", "NoticedVandalism",
            "NoticedSuspiciousPlayer", "NoticedWantedPlayer" })
        {
            foreach (var t in subs) TryDeclared(h, t, meth, nameof(ResponsePrefix));
        }
        // Runs before the contract hooks, so the figure covers only the health and response hooks.
        if (_skipped > 0) EotwCore.Msg($"Hooks: {_skipped} tiny game methods left alone (their real versions are hooked instead).");
        Try(h, typeof(Customer), "TryGenerateContract", nameof(GeneratePrefix));
        Try(h, typeof(Contract), "SubmitPayment", nameof(PaymentPrefix));
        // Fighter hooks are installed by FybLink with the same Harmony instance.
        FybLink.PatchFighters(h);
    }

    private static void Try(Harmony h, Type t, string method, string prefix)
    {
        try
        {
            // AccessTools.Method also searches base types and returns null when nothing matches,
            // which is reported as a warning.
            var m = AccessTools.Method(t, method);
            if (m == null) { EotwCore.Warn($"Hook {t.Name}.{method}: not found (skipped)."); return; }
            if (!SafePatch.Ok(m)) { _skipped++; return; }
            // The prefix is looked up by name on Patches, so the nameof passed in must name a
            // method in this class.
            h.Patch(m, prefix: new HarmonyMethod(typeof(Patches), prefix));
        }
        catch (Exception e) { EotwCore.Warn($"Hook {t.Name}.{method}: {e.Message}"); }
    }

    // On the exact type only, and skipped when the method is abstract.
    private static void TryDeclared(Harmony h, Type t, string method, string prefix)
    {
        try
        {
            var m = AccessTools.DeclaredMethod(t, method);
            // An abstract method has no body to hook, and a type that does not declare the method
            // is skipped silently.
            if (m == null || m.IsAbstract) return;
            if (!SafePatch.Ok(m)) { _skipped++; return; }
            h.Patch(m, prefix: new HarmonyMethod(typeof(Patches), prefix));
        }
        catch (Exception e) { EotwCore.Warn($"Hook {t.Name}.{method}: {e.Message}"); }
    }

    /// <summary>
    /// Read on every call, so switching the state takes effect without reinstalling any hook.
    /// </summary>
    private static bool On => State.S.Active;

    /// <summary>
    /// Returns nothing, so the game's TakeDamage always runs, with the adjusted damage and
    /// lethality. Every NPC hit while active goes into Touched, even one the mod does not hold, so
    /// ReviveTouched can heal it later.
    /// </summary>
    private static void TakeDamagePrefix(NPCHealth __instance, ref float damage, ref bool isLethal)
    {
        try
        {
            if (!On || __instance == null) return;
            var npc = __instance.GetComponent<NPC>();
            if (npc == null) return;
            People.Touched.Add(npc.Pointer);
            var a = People.Get(npc);
            // NoKill makes every hit non-lethal. Otherwise a lethal hit stays lethal only when
            // _canRevive is true, and it also stays lethal when that read throws.
            if (EotwCore.NoKill) isLethal = false;
            else if (isLethal)
            {
                // Someone who cannot be revived is only knocked out.
                bool canRevive = true;
                try { canRevive = __instance._canRevive; } catch { }
                if (!canRevive) isLethal = false;
            }
            if (a != null && a.Side == Side.Zombie)
            {
                // A 20-point hit on a Brute becomes 11 and on a Runner 24; other kinds and sides
                // take full damage.
                if (a.Kind == Kind.Brute) damage *= 0.55f;
                else if (a.Kind == Kind.Runner) damage *= 1.2f;
            }
        }
        catch { }
    }

    // A fired-upon NPC would otherwise run off or fight back.
    private static bool AttackedPrefix(NPCHealth __instance, Player player)
    {
        try
        {
            if (!On || __instance == null) return true;
            var a = People.Get(__instance.GetComponent<NPC>());
            if (a == null) return true;
            // The flag lets the Survivors or Gangs reaction fire only once per actor; Reuse clears
            // it.
            if (!a.AttackedByPlayer)
            {
                a.AttackedByPlayer = true;
                if (a.Side == Side.Survivor) Survivors.Raided(a);
                else if (a.Side == Side.Rioter || a.Side == Side.Killer) Gangs.Provoked(a);
            }
            // False skips the game's handler for every held NPC, not only on the first attack.
            return false;
        }
        catch { return true; }
    }

    /// <summary>
    /// The NPC is looked up in the parents because the responses component can sit below it; for
    /// held NPCs the game's reaction is skipped, and all others react normally.
    /// </summary>
    private static bool ResponsePrefix(NPCResponses __instance)
    {
        try
        {
            if (!On || __instance == null) return true;
            var npc = __instance.GetComponentInParent<NPC>();
            if (npc != null && People.IsOurs(npc)) return false;
            return true;
        }
        catch { return true; }
    }

    private static bool GeneratePrefix(Customer __instance, ref ContractInfo __result)
    {
        try
        {
            if (!On || __instance == null) return true;
            var npc = __instance.GetComponent<NPC>();
            // With a null result and false, TryGenerateContract reports no contract for a held
            // NPC.
            if (npc != null && People.IsOurs(npc)) { __result = null; return false; }
        }
        catch { }
        return true;
    }

    private static void PaymentPrefix(Contract __instance, ref float bonusTotal)
    {
        try
        {
            if (!On || __instance == null) return;
            // Stages not listed give 0, which adds nothing.
            float mult = Arc.Now switch
            {
                Stage.Warning   => 0.25f,
                Stage.Storm     => 0.5f,
                Stage.Riots     => 1.0f,
                Stage.Infection => 1.5f,
                Stage.Final     => 2.0f,
                _               => 0f
            };
            if (mult <= 0f) return;
            // A Payment of 300 in Infection gives a bonus of 450; a Payment of 1 in Warning gives
            // 0.25, which rounds to 0, so nothing is added.
            float bonus = Mathf.Round(__instance.Payment * mult);
            if (bonus <= 0f) return;
            bonusTotal += bonus;
            // The same bonus is passed to World.Desperate after being added to bonusTotal.
            World.Desperate(bonus);
        }
        catch { }
    }
}

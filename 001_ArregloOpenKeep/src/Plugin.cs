/*
 * Resolves ConnectPanel's Update method once in Awake, then every two seconds of unscaled time
 * reads that method's Harmony patch info and passes each of the four patch lists to Quitar. Quitar
 * unpatches any patch whose declaring type's full name appears in Tipos.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ArregloOpenKeep
{
    [BepInPlugin("modder.ArregloOpenKeep", "ArregloOpenKeep", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Matched against the full name, namespace included, of each patch method's declaring
        /// type.
        /// </summary>
        private static readonly string[] Tipos =
        {
            "OpenKeep.Blueprints.BlueprintRenameKeyPatch",
            "BlueprintShelf.ShelfHooks"
        };

        private MethodInfo original;
        private float proxima;

        private void Awake()
        {
            original = AccessTools.Method(typeof(ConnectPanel), "Update");
        }

        private void Update()
        {
            if (original == null || Time.unscaledTime < proxima) return;
            // Unscaled time keeps the two-second interval running even when the game's time scale
            // is zero.
            proxima = Time.unscaledTime + 2f;

            try
            {
                Patches info = Harmony.GetPatchInfo(original);
                if (info == null) return;

                Quitar(info.Prefixes);
                Quitar(info.Postfixes);
                Quitar(info.Transpilers);
                Quitar(info.Finalizers);
            }
            catch (Exception e)
            {
                Logger.LogWarning("ArregloOpenKeep: " + e.Message);
                // Unscaled time never reaches float.MaxValue, so one failure disables all later
                // checks.
                proxima = float.MaxValue;
            }
        }

        private void Quitar(System.Collections.ObjectModel.ReadOnlyCollection<Patch> lista)
        {
            if (lista == null) return;

            foreach (Patch p in lista)
            {
                Type dueno = p.PatchMethod.DeclaringType;
                if (dueno == null || Array.IndexOf(Tipos, dueno.FullName) < 0) continue;

                // Removes only this patch method from original, so other patches on it stay in
                // place.
                new Harmony(p.owner).Unpatch(original, p.PatchMethod);
                Logger.LogInfo("Quitado parche roto de OpenKeep: " +
                               dueno.Name + "." + p.PatchMethod.Name);
            }
        }
    }
}

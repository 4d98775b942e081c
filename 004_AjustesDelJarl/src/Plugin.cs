/*
 * Speeds up fermenters and multiplies their output, adds short hints under the crosshair text, and
 * removes one other mod's prefix from Character.GetHoverText. Awake binds the config entries and
 * loads the hints file into the pistas dictionary, writing a default file first if none exists. It
 * then applies only the Harmony patches declared in Parches. The crosshair postfix gets the
 * hovered object's hint from Pista and caches it, and the Fermenter postfix rescales each
 * fermenter as it wakes. Update polls a limited number of times for the other mod's prefix and
 * unpatches it when found.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AjustesDelJarl
{
    // AjustesDelJarl.
    // 1) Fermentador: más rápido (por defecto la mitad de tiempo) y cada
    //    barril/tonel/tanque da más pociones o bebidas de las que mete.
    // 2) Pistas de mods: al señalar un objeto o personaje con el crosshair
    //    se apunta debajo de su ayuda normal la mecánica que añade el mod que
    //    lo usa (p. ej. las mejoras de Smelter Upgrades). El texto sale de un
    //    archivo de configuración, que se puede editar sin instalar nada.
    [BepInPlugin(GUID, "AjustesDelJarl", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "norvenex.AjustesDelJarl";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> verPistas;
        internal static ConfigEntry<float> velFermentador;
        internal static ConfigEntry<int> multPociones;
        internal static ConfigEntry<bool> arreglarTexto;

        private static string archivo;
        /// <summary>
        /// Unscaled time of the next check; starting at 2 puts the first check about 2 s after
        /// start.
        /// </summary>
        private float revisar = 2f;
        /// <summary>
        /// Counts checks; polling stops once it passes 5, and setting it to 99 ends polling after a
        /// removal or an error.
        /// </summary>
        private int intentos;

        void Awake()
        {
            Log = Logger;
            verPistas = Config.Bind("Pistas", "Mostrar", true,
                "Muestra ayudas de las mecánicas de los mods al señalar objetos.");
            velFermentador = Config.Bind("Fermentador", "Velocidad", 2f,
                "Cuántas veces más rápido fermenta (2 = la mitad de tiempo).");
            multPociones = Config.Bind("Fermentador", "MultiplicadorPociones", 2,
                "Por cuánto se multiplican las pociones/bebidas que da cada barril.");
            arreglarTexto = Config.Bind("Compatibilidad", "RestaurarTextoDeAnimales", true,
                "Quita el parche de MonsterDB que rehace el texto al señalar criaturas, para " +
                "que salgan los avisos de DomaRapida, Valheim Cuisine, Wolf/Bear Riding, etc.");
            // The hints file sits in BepInEx's config folder and is read only at startup.
            archivo = System.IO.Path.Combine(Paths.ConfigPath, "AjustesDelJarl.pistas.txt");
            CargarPistas();
            // Patching comes after the binds and the load because both postfixes read these static
            // entries and the dictionary. Only Parches is patched, not the whole assembly.
            new Harmony(GUID).CreateClassProcessor(typeof(Parches)).Patch();
        }

        // Cada 3 s (hasta 6 veces) se mira si MonsterDB tiene un prefijo sobre
        // Character.GetHoverText (nombre interno MonsterDB.Character_GetHoverText_Patch)
        // y, si lo tiene, se le quita.
        void Update()
        {
            // This runs every frame, so it returns early when there is nothing to do. Checks fall
            // near 2, 5, 8, 11, 14 and 17 s, six in all.
            if (!arreglarTexto.Value || intentos > 5 || Time.unscaledTime < revisar) return;
            revisar = Time.unscaledTime + 3f;
            intentos++;
            try
            {
                var original = AccessTools.Method(typeof(Character), "GetHoverText");
                var inf = original != null ? Harmony.GetPatchInfo(original) : null;
                if (inf == null) return;
                foreach (var p in inf.Prefixes)
                {
                    var tipo = p.PatchMethod.DeclaringType;
                    // The match is on the full type name as a string, so no reference to
                    // MonsterDB's assembly is needed. Other prefixes stay in place.
                    if (tipo != null && tipo.FullName == "MonsterDB.Character_GetHoverText_Patch")
                    {
                        // A Harmony instance with the patch's own owner id is used so Unpatch
                        // removes just that prefix method.
                        new Harmony(p.owner).Unpatch(original, p.PatchMethod);
                        Log.LogInfo("Quitado el parche de MonsterDB sobre el texto de las " +
                            "criaturas (vuelven los avisos de doma y monturas).");
                        intentos = 99;
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("RestaurarTextoDeAnimales: " + e.Message); intentos = 99; }
        }

        // ---------------- pistas ----------------

        internal static readonly System.Collections.Generic.Dictionary<string, string> pistas =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private const string PorDefecto =
@"# Pistas que aparecen al señalar algo (debajo de su texto normal).
# Formato:   clave = texto        (usa | para saltar de línea)
# La clave puede ser: el nombre del prefab (smelter), el nombre de la pieza sin $ (piece_potato_trough)
# o el nombre de su componente (Fermenter). En animales solo sale si están domesticados.
# Las líneas que empiezan por # se ignoran. Los cambios se cargan al iniciar el juego.

# --- Smelter Upgrades (OverDrive)
charcoal_kiln = [N] Solo acepta un tipo de madera (vuelve a pulsar para cambiar)|Mejoras al lado: Respiraderos del horno y Estante de leña (más velocidad y capacidad)
smelter = [N] Solo acepta un tipo de mineral (vuelve a pulsar para cambiar)|Acepta núcleos de surtling: valen 4 carbones y duplican la velocidad|Mejoras al lado: Fuelles y Tolva de mineral (más velocidad y capacidad)
blastfurnace = [N] Solo acepta un tipo de mineral (vuelve a pulsar para cambiar)|Acepta núcleos de surtling: valen 4 carbones y duplican la velocidad|Mejoras al lado: Toberas y Rampa de carga (más velocidad, capacidad y la mitad de carbón)
smx_feeder_chest = Rellena solo los hornos y fundiciones cercanos (8 m) con el carbón y el mineral que guardes dentro|Si quitas el mod, vacíalo antes: desaparecería con todo dentro

# --- Valheim Cuisine (Xutz) / Wolf Riding y Bear Riding (ZAP)
Lox = Ordeñar: equipa el Cubo de ordeñar, apunta a la barriga y pulsa G (solo loxes que ya tuvieron una cría)
Wolf = Silla, alforjas o barda: apunta al lobo y pulsa la tecla de la barra (1-8) donde la tengas|[Shift+E] sobre la pieza puesta para quitarla
Bjorn = Silla, alforjas o barda: apunta al oso y pulsa la tecla de la barra (1-8) donde la tengas|[Shift+E] sobre la pieza puesta para quitarla|Montado: [F] rugido (enemigos a 10 m reciben +30% de daño durante 6 s)

# --- Potato Farmer (Potato Tweaks)
piece_potato_trough = Pulsa la tecla de la barra (1-8) de una comida para echar todo el montón (caben 100)|[Shift+E] Sacar la comida|Los animales domesticables a 25 m vienen a comer solos
piece_potato_cask = Pulsa la tecla de la barra (1-8) de una base de hidromiel para echar todas las que quepan|Necesita techo, como el fermentador
piece_potato_rack = Pulsa la tecla de la barra (1-8) de una carne para colgar todas las que quepan (cada una gasta 1 miel)
piece_potato_roost = Con un fuego cerca empolla los huevos solo (hasta 6 gallinas y pollitos)
piece_potato_lick = Los animales domesticados a 10 m tardan el doble en volver a tener hambre
piece_potato_post = Trae un animal que te siga y usa el poste para atarlo (hasta 4)
";

        /// <summary>
        /// Parses one entry per line and skips blank lines and lines starting with #. The key is
        /// the text before the first =, and the rest becomes the hint, with | turned into line
        /// breaks. For example, "smelter = A|B" maps smelter to "A\nB". A line with no = or
        /// starting with = is dropped. A later duplicate overwrites an earlier one, and keys ignore
        /// case.
        /// </summary>
        private static void CargarPistas()
        {
            // An I/O error is logged and keeps whatever entries were read before it, so the hints
            // may be partial or empty.
            try
            {
                if (!System.IO.File.Exists(archivo))
                    System.IO.File.WriteAllText(archivo, PorDefecto, new System.Text.UTF8Encoding(false));
                foreach (var linea in System.IO.File.ReadAllLines(archivo))
                {
                    string t = linea.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    int i = t.IndexOf('=');
                    if (i <= 0) continue;
                    string clave = t.Substring(0, i).Trim();
                    string txt = t.Substring(i + 1).Trim().Replace("|", "\n");
                    if (clave.Length > 0 && txt.Length > 0) pistas[clave] = txt;
                }
                Log.LogInfo("Pistas cargadas: " + pistas.Count);
            }
            catch (Exception e) { Log.LogWarning("Pistas: " + e.Message); }
        }

        /// <summary>
        /// Returns the hovered object's hint, or null if there is none. It first climbs to the
        /// object holding the ZNetView, or to the transform root if there is none, so a child
        /// collider resolves to the whole piece or creature. It then looks up the prefab name, then
        /// Piece.m_name without its $, then each component's type name, and the first match wins.
        /// </summary>
        internal static string Pista(GameObject go)
        {
            if (go == null || pistas.Count == 0) return null;
            ZNetView nv = go.GetComponentInParent<ZNetView>();
            GameObject root = nv != null ? nv.gameObject : go.transform.root.gameObject;
            Character c = root.GetComponent<Character>();
            // Creatures that are not tamed get no hint, even when their prefab has an entry such
            // as Wolf.
            if (c != null && !c.IsTamed()) return null;
            string t;
            if (pistas.TryGetValue(Utils.GetPrefabName(root), out t)) return t;
            Piece p = root.GetComponent<Piece>();
            if (p != null && !string.IsNullOrEmpty(p.m_name) &&
                pistas.TryGetValue(p.m_name.TrimStart('$'), out t)) return t;
            foreach (var comp in root.GetComponents<Component>())
                if (comp != null && pistas.TryGetValue(comp.GetType().Name, out t)) return t;
            return null;
        }

        [HarmonyPatch]
        static class Parches
        {
            /// <summary>
            /// Holds the last hovered object and its hint, so Pista runs only when the crosshair
            /// moves to a different object.
            /// </summary>
            static GameObject ultimo;
            static string ultimaPista;

            // Al final del mensaje de mira se añade la pista, en color azul y pequeña.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
            static void Cruz(Hud __instance, Player player)
            {
                // Any exception is swallowed so a failure here never breaks the crosshair update.
                try
                {
                    // A hint is added only to text the game already shows.
                    if (!verPistas.Value || player == null || __instance.m_hoverName == null) return;
                    string normal = __instance.m_hoverName.text;
                    if (string.IsNullOrEmpty(normal)) return;
                    GameObject go = player.GetHoverObject();
                    if (go != ultimo) { ultimo = go; ultimaPista = Pista(go); }
                    // The Contains test keeps the hint from being appended twice if the label
                    // still holds an earlier frame's text.
                    if (ultimaPista == null || normal.Contains(ultimaPista)) return;
                    __instance.m_hoverName.text =
                        normal + "\n<size=80%><color=#9fd0ff>" + ultimaPista + "</color></size>";
                }
                catch { }
            }

            // La duración de la fermentación se divide por la velocidad y lo que da
            // cada barril se multiplica por MultiplicadorPociones.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Fermenter), "Awake")]
            static void Fermentador(Fermenter __instance)
            {
                try
                {
                    // Speed is clamped to at least 0.01, so zero or a negative value cannot divide
                    // by zero. With 2, a 100 s duration becomes 50 s; with 0, it becomes 10000 s.
                    float vel = Mathf.Max(0.01f, velFermentador.Value);
                    __instance.m_fermentationDuration /= vel;
                    // A multiplier of 1 or less leaves output unchanged. With 2, a conversion
                    // producing 6 items now produces 12.
                    int mult = Mathf.Max(1, multPociones.Value);
                    if (mult > 1 && __instance.m_conversion != null)
                        foreach (var conv in __instance.m_conversion)
                            if (conv != null) conv.m_producedItems *= mult;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Fermentador: " + e.Message); }
            }
        }
    }
}

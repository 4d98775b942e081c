// The host's part, which the game and BepInEx play in the real world: it sets up the stand-in
// world, loads the plug-ins the way BepInEx's chainloader does, runs frames and carries out the
// typed commands.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Instances come from Iniciar, which fills Jugador and guarda; Ejecutar then acts on that
    /// world, mostly on whatever Jugador's crosshair points at, read through Señalado.
    /// </summary>
    public class Anfitrion
    {
        /// <summary>
        /// Program prints this once at start, and Ejecutar prints it again after every line it
        /// rejects, so the words here must match the cases in Ejecutar's switch.
        /// </summary>
        public const string Uso = "wait S | place PREFAB | tame | look | show | use [alt|altkey] | set KEY VALUE | " +
            "raid NAME PREFAB... | raid off | moon on|off | biome NAME | dead on|off | lang English|Spanish | " +
            "ward on|off | music | patches | quit";

        /// <summary>The other mods' stand-ins first, as the plug-ins depend on them, then the four.</summary>
        private static readonly string[] Dlls = { "Stubs", "ArregloOpenKeep", "EstandartesDelJarl", "MusicaDelJarl", "AjustesDelJarl" };

        public Player Jugador { get; private set; }
        /// <summary>
        /// Iniciar puts this ward at (0, 0, 4) and leaves it disabled until "ward on". Objects
        /// placed 2 m ahead of a player at the origin sit 2 m from it, well inside its 32 m radius.
        /// </summary>
        private PrivateArea guarda;

        /// <summary>A new world: whatever an earlier start left (objects, patches) is cleared.</summary>
        public static Anfitrion Iniciar(string carpetaConfig)
        {
            // With no id, UnpatchAll removes every Harmony patch of every owner, so the plug-ins
            // loaded again below do not stack patches on those of an earlier start.
            new Harmony("anfitrion").UnpatchAll();
            Bucle.Reiniciar();
            // This must come before the plug-ins are made, because BaseUnityPlugin's constructor
            // builds its <GUID>.cfg path from ConfigPath.
            Paths.ConfigPath = carpetaConfig;
            System.IO.Directory.CreateDirectory(carpetaConfig);
            // Localization, ZInput and the blood moon keep static state, so the language, held
            // keys and moon left by an earlier start are reset here.
            Localization.instance.SetLanguage("Spanish");
            ZInput.s_pulsadas.Clear();
            BloodMoon.Moon.Active = false;

            var a = new Anfitrion();
            // Each component's Awake stores it in its static instance field, which the commands
            // and plug-ins read, so these must exist before any plug-in loads.
            Nuevo<ZNetScene>("_NetScene");
            Nuevo<EnvMan>("_EnvMan");
            Nuevo<RandEventSystem>("_RandEventSystem");
            Nuevo<MusicMan>("_MusicMan");
            Nuevo<AudioMan>("_AudioMan");
            Nuevo<ConnectPanel>("ConnectPanel");
            var hud = new GameObject("Hud");
            hud.AddComponent<Hud>().m_hoverName = hud.AddComponent<TMP_Text>();
            a.Jugador = Nuevo<Player>("Player");
            a.Jugador.m_name = "Jugador";
            a.guarda = Nuevo<PrivateArea>("guard_stone");
            a.guarda.m_enabled = false;
            a.guarda.transform.position = new Vector3(0f, 0f, 4f);

            // BepInDependency is not read: plug-ins load in Dlls order and, within one assembly,
            // in GetTypes order. Types without BepInPlugin are skipped.
            foreach (string dll in Dlls)
                foreach (Type t in Assembly.Load(dll).GetTypes())
                    if (t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                    {
                        Console.WriteLine($"[Info:BepInEx] Loading [{meta.Name} {meta.Version}]");
                        new GameObject(meta.GUID).AddComponent(t);
                    }
            return a;
        }

        private static T Nuevo<T>(string nombre) where T : Component => new GameObject(nombre).AddComponent<T>();

        /// <summary>
        /// This is null when nothing is hovered or the hovered object was destroyed, since
        /// GetHoverObject tests m_hovering with Unity's object truth check.
        /// </summary>
        private GameObject Señalado => Jugador.GetHoverObject();

        /// <summary>Carries out one command line; false on quit.</summary>
        public bool Ejecutar(string linea)
        {
            // RemoveEmptyEntries makes runs of spaces count as one. A blank line gives an empty
            // array, which the switch sends to the default case.
            string[] p = linea.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string arg = p.Length > 1 ? p[1] : "";
            bool ok = true;
            switch (p.Length > 0 ? p[0] : "")
            {
                case "quit": return false;
                case "wait":
                    ok = float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && s >= 0f;
                    // Each frame is 0.02 s: wait 1 runs ceil(49.999) = 50 frames and wait 0.03
                    // runs ceil(1.499) = 2. The 0.001 keeps float error just above a whole number
                    // from adding a frame, and wait 0 runs no frame but still prints the time.
                    if (ok) for (int i = 0; i < Mathf.CeilToInt(s * 50f - 0.001f); i++) Bucle.Fotograma(0.02f);
                    if (ok) Console.WriteLine($"t = {Time.unscaledTime:0.00} s");
                    break;
                case "place": ok = Colocar(arg); break;
                case "tame": Domar(); break;
                case "look":
                    // Hud's Update, which writes the hovered Hoverable's text into m_hoverName, is
                    // run now so the printed text follows the latest place, tame or set.
                    Bucle.Llamar(Hud.instance, "Update");
                    Console.WriteLine("Mira: " + Hud.instance.m_hoverName.text.Replace("\n", "\n      "));
                    break;
                case "show": Mostrar(); break;
                case "use": ok = p.Length == 1 || arg == "alt" || arg == "altkey"; if (ok) Usar(arg); break;
                case "set": ok = p.Length == 3; if (ok) Escribir(p[1], p[2]); break;
                case "raid": ok = p.Length > 1; if (ok) Asalto(p); break;
                case "moon": ok = Interruptor(arg, v => BloodMoon.Moon.Active = v, "Luna de sangre"); break;
                case "dead": ok = Interruptor(arg, v => Jugador.m_dead = v, "Jugador muerto"); break;
                case "ward": ok = Interruptor(arg, v => guarda.m_enabled = v, "Guarda de otro jugador"); break;
                case "biome":
                    // Enum.TryParse ignores case and, as Biome is a Flags enum, also takes numbers
                    // and comma lists. So biome 3 would parse as Meadows and Swamp but is refused
                    // by the digit test, while biome Meadows,Swamp is taken as both.
                    ok = Enum.TryParse(arg, true, out Heightmap.Biome b) && arg.Length > 0 && !char.IsDigit(arg[0]);
                    if (ok) { EnvMan.instance.m_currentBiome = b; Console.WriteLine("Bioma: " + b); }
                    break;
                case "lang":
                    ok = arg == "English" || arg == "Spanish";
                    if (ok) { Localization.instance.SetLanguage(arg); Console.WriteLine("Idioma: " + arg); }
                    break;
                case "music": Musica(); break;
                case "patches":
                    Parches(AccessTools.Method(typeof(ConnectPanel), "Update"), "ConnectPanel.Update");
                    Parches(AccessTools.Method(typeof(Character), "GetHoverText"), "Character.GetHoverText");
                    break;
                default: ok = false; break;
            }
            if (!ok) Console.WriteLine("Uso: " + Uso);
            // Input is handled inside a frame, so its destroys take effect at that frame's end.
            Bucle.FinDeFotograma();
            return true;
        }

        private static bool Interruptor(string arg, Action<bool> poner, string que)
        {
            if (arg != "on" && arg != "off") return false;
            poner(arg == "on");
            Console.WriteLine($"{que}: {arg}");
            return true;
        }

        private bool Colocar(string nombre)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(nombre);
            // An unknown name is reported but still counts as valid input, so no usage line
            // follows; only a missing name returns false.
            if (prefab == null) { Console.WriteLine("No hay prefab " + nombre); return nombre.Length > 0; }
            // The prefab itself is active under the inactive holder, so its copy, made with no
            // parent, is active and wakes as a live object.
            GameObject go = Object.Instantiate(prefab);
            go.transform.position = Jugador.transform.position + Vector3.forward * 2f;
            // Pointing the crosshair at the new object lets the commands that follow act on it.
            Jugador.m_hovering = go;
            Console.WriteLine("Colocado " + go.name);
            return true;
        }

        private void Domar()
        {
            Character c = Señalado != null ? Señalado.GetComponentInParent<Character>() : null;
            if (c == null) { Console.WriteLine("No señalas ninguna criatura"); return; }
            // SetTamed writes the ZDO's tamed flag and does nothing when the creature has no valid
            // ZNetView.
            c.SetTamed(true);
            Console.WriteLine("Domesticado: " + c.name);
        }

        private void Usar(string modo)
        {
            Interactable it = Señalado != null ? Señalado.GetComponentInParent<Interactable>() : null;
            if (it == null) { Console.WriteLine("Nada que usar"); return; }
            // altkey holds LeftAlt in ZInput during Interact, while alt passes the alt argument
            // instead. The finally releases the key even if Interact throws.
            if (modo == "altkey") ZInput.s_pulsadas.Add(KeyCode.LeftAlt);
            try { Console.WriteLine("Usado: " + it.Interact(Jugador, false, modo == "alt")); }
            finally { ZInput.s_pulsadas.Remove(KeyCode.LeftAlt); }
        }

        private void Escribir(string clave, string valor)
        {
            ZNetView nv = Señalado != null ? Señalado.GetComponentInParent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) { Console.WriteLine("Nada señalado con datos de red"); return; }
            ZDO z = nv.GetZDO();
            // Owner 2 differs from ZDO.s_idLocal, so IsOwner is false afterwards, as for data
            // another player wrote. It stays so until something claims ownership.
            z.SetOwner(2);
            // Integer text is stored as int and all other text as string. So set x 5 stores 5,
            // while set tamed true stores a string, which GetBool passes over in favour of its
            // default.
            if (int.TryParse(valor, out int n)) z.Set(clave, n); else z.Set(clave, valor);
            Console.WriteLine($"Otro jugador escribe {clave} = {valor}");
        }

        private void Asalto(string[] p)
        {
            if (p[1] == "off") { RandEventSystem.instance.SetRandomEvent(null, Vector3.zero); Console.WriteLine("Asalto: ninguno"); return; }
            var ev = new RandomEvent { m_name = p[1] };
            foreach (string n in p.Skip(2))
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(n);
                // Unknown prefab names are reported and left out. An event whose names all failed
                // is still set, with no spawns.
                if (prefab == null) Console.WriteLine("No hay prefab " + n);
                else ev.m_spawn.Add(new SpawnSystem.SpawnData { m_prefab = prefab });
            }
            RandEventSystem.instance.SetRandomEvent(ev, Jugador.transform.position);
            Console.WriteLine($"Asalto: {ev.m_name} ({string.Join(", ", ev.m_spawn.Select(x => x.m_prefab.name))})");
        }

        private void Mostrar()
        {
            GameObject go = Señalado;
            if (go == null) { Console.WriteLine("No señalas nada"); return; }
            Console.WriteLine($"{go.name}: " + string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name)));
            // With the prefabs built by ZNetScene and nothing changed, this shows 2400 s and, for
            // example, MeadBaseHealthMinor -> MeadHealthMinor x6.
            if (go.GetComponent<Fermenter>() is Fermenter f)
            {
                Console.WriteLine($"  m_fermentationDuration = {f.m_fermentationDuration:0.##} s");
                foreach (var c in f.m_conversion) Console.WriteLine($"  {c.m_from.name} -> {c.m_to.name} x{c.m_producedItems}");
            }
            ZNetView nv = go.GetComponent<ZNetView>();
            // ZDO values and EJ_ children are shown only for objects that carry both
            // EstandartesDelJarl.Estandarte and a ZNetView; all other objects stop here.
            if (go.GetComponent<EstandartesDelJarl.Estandarte>() == null || nv == null) return;
            Console.WriteLine("  ZDO: " + string.Join(", ", nv.GetZDO().Valores.Select(kv => $"{kv.Key}={kv.Value}")));
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Transform t = go.transform.GetChild(i);
                if (!t.name.StartsWith("EJ_")) continue;
                string extra = t.GetComponent<BoxCollider>() is BoxCollider box ? " caja " + box.size : "";
                if (t.GetComponent<Cloth>() is Cloth cloth)
                {
                    var smr = t.GetComponent<SkinnedMeshRenderer>();
                    // In Cloth, a coefficient with maxDistance 0 cannot move, so this count gives
                    // the pinned vertices.
                    extra = $" malla {smr.sharedMesh.name}, {cloth.vertices.Length} vértices, {cloth.coefficients.Count(k => k.maxDistance == 0f)} fijos, " +
                            $"tamaño {smr.sharedMesh.bounds.size}, material {smr.sharedMaterial?.name}";
                }
                Console.WriteLine($"  {t.name}: escala {t.localScale}{extra}");
            }
            Console.WriteLine("  Visibles: " + string.Join(", ", go.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).Select(r => r.name)));
        }

        private static void Musica()
        {
            foreach (AudioSource a in Object.FindObjectsOfType<AudioSource>())
            {
                Console.WriteLine($"{a.name}: clip {(a.clip != null ? a.clip.name : "-")}, t {a.time:0.0} s, volumen {a.volume:0.00}, " +
                    $"{(a.isPlaying ? "sonando" : "parado")}, mezclador {(a.outputAudioMixerGroup != null ? a.outputAudioMixerGroup.name : "-")}" +
                    (a.disparos.Count > 0 ? ", disparos: " + string.Join(", ", a.disparos) : ""));
                // disparos is cleared after printing, so each music command lists only what was
                // added since the one before.
                a.disparos.Clear();
            }
        }

        private static void Parches(MethodBase m, string nombre)
        {
            Patches info = Harmony.GetPatchInfo(m);
            var todos = info == null ? Enumerable.Empty<(string, Patch)>() :
                info.Prefixes.Select(x => ("prefix", x)).Concat(info.Postfixes.Select(x => ("postfix", x)))
                    .Concat(info.Transpilers.Select(x => ("transpiler", x))).Concat(info.Finalizers.Select(x => ("finalizer", x)));
            Console.WriteLine(nombre + ":" + (todos.Any() ? "" : " sin parches"));
            foreach (var (tipo, x) in todos)
                Console.WriteLine($"  {tipo} {x.PatchMethod.DeclaringType.FullName}.{x.PatchMethod.Name} (de {x.owner})");
        }
    }
}

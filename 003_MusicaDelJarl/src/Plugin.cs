/*
 * Plays custom music instead of the game's own during raids and, when the optional BloodMoon mod
 * reports an active moon, during the blood moon. Update checks once per second which state should
 * play, and Cambiar either starts a raid intro coroutine (horn, a cry chosen from the raid's
 * creatures, then music) or starts the moon music directly. Two AudioSources take turns: near the
 * end of the loop range the idle one starts at the loop start while Update fades the other out.
 * The static Sonando flag tells a Harmony postfix to zero the game's music source. Clips load
 * asynchronously, so a state whose clip has not loaded stays silent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace MusicaDelJarl;

// Dos músicas propias en juego, en bucle sin cortes:
//   Asalto      -> cuerno + grito según las criaturas del asalto + tema del asalto
//   Luna de Sangre (BloodMoon) -> tema de la luna (la entrada solo suena la primera vez)
// El bucle se hace con dos AudioSource que se turnan y se funden entre sí,
// así no cortan nunca. La música del juego se silencia poniendo a 0 el volumen
// de su fuente cada frame, después del Update de MusicMan.
[BepInPlugin(GUID, "MusicaDelJarl", VERSION)]
[BepInDependency("com.burks.bloodmoon", DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id when patching in Awake.
    /// </summary>
    public const string GUID = "norvenex.MusicaDelJarl";
    public const string VERSION = "1.0.0";

    internal static ManualLogSource Log = null!;
    internal static Plugin Inst = null!;
    /// <summary>
    /// Read by the MusicMan postfix; Update sets it every frame and keeps it true for the whole
    /// raid or moon state, including the horn delay before the music starts.
    /// </summary>
    internal static bool Sonando;

    // ---------------- Configuración ----------------

    private ConfigEntry<float> volMusica = null!, volEfectos = null!;
    private ConfigEntry<float> fundido = null!, retrasoGrito = null!;
    private ConfigEntry<bool> activoAsalto = null!, activoLuna = null!;
    private ConfigEntry<string> criaturas = null!, nombresEventos = null!;
    private ConfigEntry<string> bucleAsalto = null!, bucleLuna = null!;

    // ---------------- Estado ----------------

    private string carpeta = null!;
    private AudioClip? cuerno;
    private AudioClip? musAsalto, musLuna;
    private readonly Dictionary<string, AudioClip> gritos = new();

    /// <summary>
    /// The two alternating music tracks, indexed by pistaActiva, so one can fade out while the
    /// other fades in.
    /// </summary>
    private readonly AudioSource[] pistas = new AudioSource[2];
    /// <summary>
    /// Target level (0 or 1) for each track; Update moves the real volume towards it times
    /// volMusica, so this array drives every fade.
    /// </summary>
    private float[] objetivo = new float[2];
    private AudioSource efectos = null!;

    private int pistaActiva;
    private Estado estado = Estado.Nada;
    private string eventoActual = "";
    private AudioClip? clipActual;
    /// <summary>
    /// Loop range in seconds set by Tramo on each state change; a bucleFin of 0 means the loop runs
    /// to the end of the clip.
    /// </summary>
    private float bucleIni, bucleFin;

    /// <summary>
    /// Unscaled time of the next state check, which limits Deseado to once per second.
    /// </summary>
    private float proximoChequeo;
    /// <summary>
    /// Stays null when BloodMoon is absent, which makes the moon state unreachable in Deseado.
    /// </summary>
    private Func<bool>? lunaActiva;

    private enum Estado { Nada, Asalto, Luna }

    // ---------------- Arranque ----------------

    private void Awake()
    {
        Log = Logger;
        Inst = this;
        carpeta = Path.Combine(Path.GetDirectoryName(Info.Location)!, "Audio");

        volMusica   = Config.Bind("Volumen", "Musica", 1f, "Volumen de las músicas (0 a 1). Además respeta el control de música del juego.");
        volEfectos  = Config.Bind("Volumen", "Efectos", 1f, "Volumen del cuerno y de los gritos (0 a 1). Respeta el control de efectos del juego.");
        fundido     = Config.Bind("General", "SegundosFundido", 3f, "Segundos de fundido al entrar, salir y al repetir el bucle.");
        retrasoGrito = Config.Bind("Asalto", "SegundosHastaGrito", 3.1f, "Segundos desde el cuerno hasta el grito y la música (cuando se apaga el cuerno).");
        activoAsalto = Config.Bind("Asalto", "Activo", true, "Cuerno, grito y música propia en los asaltos.");
        activoLuna   = Config.Bind("LunaDeSangre", "Activo", true, "Música propia durante la Luna de Sangre (mod BloodMoon).");
        criaturas    = Config.Bind("Asalto", "CriaturasPorBioma", "trolls=Troll; selva_negra=Greydwarf; pantano=Draugr,Blob,Skeleton,Surtling,Leech,Wraith,Abomination,Bonemass; montana=Wolf,Hatchling,Fenring,Bat,StoneGolem,Ulv,Cultist; llanuras=Goblin,Deathsquito,Lox; tierras_brumosas=Seeker,Gjall,Tick,Dverger; cenizas=Charred,Morgen,Valkyrie,Asksvin,Volture,BlobLava; norte_profundo=Frost,Ice,DeepNorth,Bjorn,Unbjorn; praderas=Boar,Neck,Eikthyr,Greyling",
            "Qué grito suena según las criaturas del asalto. Formato: grito=Criatura1,Criatura2; ... El grito es el nombre del archivo en Audio/asalto/gritos (sin .ogg). Si no hay archivo (praderas), no suena grito.");
        nombresEventos = Config.Bind("Asalto", "EventoAGrito", "foresttrolls=trolls; army_eikthyr=praderas",
            "Asaltos concretos con su grito (tiene prioridad sobre las criaturas). Formato: nombre_evento=grito; ...");
        bucleAsalto  = Config.Bind("Bucles", "Asalto", "8-0", "Tramo que se repite: inicio-fin en segundos (0 = hasta el final). La primera vez suena desde el principio.");
        bucleLuna    = Config.Bind("Bucles", "LunaDeSangre", "60-0", "Tramo que se repite tras la primera vez (la entrada lenta solo suena al principio).");

        // Sources are created here, before any coroutine or Update can use them; all are 2D and
        // start silent.
        efectos = gameObject.AddComponent<AudioSource>();
        efectos.playOnAwake = false;
        efectos.spatialBlend = 0f;    // 2D, el cuerno se oye por todo el mapa
        efectos.priority = 0;

        for (var i = 0; i < 2; i++)
        {
            pistas[i] = gameObject.AddComponent<AudioSource>();
            pistas[i].playOnAwake = false;
            pistas[i].spatialBlend = 0f;
            pistas[i].loop = false;
            pistas[i].priority = 0;
            pistas[i].volume = 0f;
        }

        // Runs before the loads start, so the moon getter is ready as soon as Update runs.
        PrepararLuna();
        new Harmony(GUID).CreateClassProcessor(typeof(Parches)).Patch();
        StartCoroutine(CargarTodo());
    }

    private void PrepararLuna()
    {
        try
        {
            // Looked up by name, so the plugin works without BloodMoon; a missing type or property
            // leaves lunaActiva null.
            var tipo = AccessTools.TypeByName("BloodMoon.Moon");
            var prop = tipo != null ? AccessTools.Property(tipo, "Active") : null;
            if (prop != null)
            {
                // Reads the static Active property on each call, and any exception counts as no
                // moon.
                lunaActiva = () => { try { return (bool)prop.GetValue(null, null); } catch { return false; } };
                Log.LogInfo("BloodMoon detectado");
            }
        }
        catch (Exception e) { Log.LogWarning("BloodMoon: " + e.Message); }
    }

    // ---------------- Lógica ----------------

    private static HashSet<string> Lista(string s)
        => new((s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses "key=value; key=value" case-insensitively and trims both sides. For example
    /// "foresttrolls=trolls; army_eikthyr=praderas" gives two entries, while pieces without '=' or
    /// starting with '=' are skipped and a later duplicate key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> Tabla(string s)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in (s ?? "").Split(';'))
        {
            var i = par.IndexOf('=');
            if (i > 0) d[par.Substring(0, i).Trim()] = par.Substring(i + 1).Trim();
        }
        return d;
    }

    // Evento actual; null si no hay o si el sistema falla.
    private RandomEvent? EventoLocal()
    {
        try { return RandEventSystem.instance != null ? RandEventSystem.instance.GetCurrentRandomEvent() : null; }
        catch { return null; }
    }

    private Estado Deseado(out RandomEvent? ev)
    {
        ev = null;
        // With no local player or a dead one, all custom music stops.
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return Estado.Nada;

        ev = EventoLocal();
        // A raid takes precedence over the moon, so a raid during a blood moon plays the raid
        // intro and music.
        if (ev != null && activoAsalto.Value) return Estado.Asalto;
        if (activoLuna.Value && lunaActiva != null && lunaActiva.Invoke()) return Estado.Luna;
        return Estado.Nada;
    }

    // Qué grito le toca a un asalto: mirando a qué prefabs de SpawnData apunta.
    private string GritoDe(RandomEvent ev)
    {
        // 1) Asaltos concretos: tienen prioridad sobre las criaturas.
        if (Tabla(nombresEventos.Value).TryGetValue(ev.m_name, out var asaltoConcreto))
            return asaltoConcreto;

        // Scoring: each spawn entry adds one to total, and it adds one point to a group for every
        // configured name found inside its prefab name. Matches are substring matches, so
        // "BlobLava" scores for both the "Blob" group and the "BlobLava" group.
        var grupos = Tabla(criaturas.Value);
        var puntos = new Dictionary<string, int>();
        int total = 0, enTrolls = 0;
        if (ev.m_spawn != null)
        {
            foreach (var sp in ev.m_spawn)
            {
                if (sp == null || sp.m_prefab == null) continue;
                var nombre = sp.m_prefab.name;
                total++;
                foreach (var grupo in grupos)
                    foreach (var parte in grupo.Value.Split(','))
                    {
                        var k = parte.Trim();
                        if (k.Length > 0 && nombre.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            puntos.TryGetValue(grupo.Key, out var n);
                            puntos[grupo.Key] = n + 1;
                            if (grupo.Key == "trolls") enTrolls++;
                        }
                    }
            }
        }

        // Trolls win only if every spawn matched the trolls group. For example, Troll plus two
        // Greydwarf gives trolls 1 and selva_negra 2, so this check fails and the code below picks
        // selva_negra.
        if (total > 0 && enTrolls == total) return "trolls";   // ej: ForestTrolls

        // Si los trolls van mezclados con otras criaturas, manda el grupo más votado del resto.
        puntos.Remove("trolls");
        // With no creature matches left, the player's current biome picks the cry, and an unlisted
        // biome or any error falls back to "pantano".
        if (puntos.Count > 0) return puntos.OrderByDescending(x => x.Value).First().Key;

        try
        {
            return EnvMan.instance.GetCurrentBiome() switch
            {
                Heightmap.Biome.Meadows    => "praderas",
                Heightmap.Biome.BlackForest => "selva_negra",
                Heightmap.Biome.Swamp      => "pantano",
                Heightmap.Biome.Mountain   => "montana",
                Heightmap.Biome.Plains     => "llanuras",
                Heightmap.Biome.Mistlands  => "tierras_brumosas",
                Heightmap.Biome.AshLands   => "cenizas",
                Heightmap.Biome.DeepNorth  => "norte_profundo",
                _                          => "pantano"
            };
        }
        catch { return "pantano"; }
    }

    private void Update()
    {
        var dt = Time.unscaledDeltaTime;
        // Fade speed in volume units per second: with SegundosFundido 3 a track goes from 0 to 1
        // in 3 s. The 0.1 floor avoids dividing by zero.
        var subir = 1f / Mathf.Max(0.1f, fundido.Value);
        for (var i = 0; i < 2; i++)
        {
            var fuente = pistas[i];
            var v = Mathf.MoveTowards(fuente.volume, objetivo[i] * volMusica.Value, subir * dt);
            fuente.volume = v;
            // A track is stopped only after it has faded out completely, so a loop handover never
            // cuts audibly.
            if (objetivo[i] <= 0f && v <= 0.001f && fuente.isPlaying) fuente.Stop();
        }
        Sonando = estado != Estado.Nada;
        // Called every frame because the game's mixer instances may not exist yet when the plugin
        // starts.
        ActualizarMezcladores();

        // Bucle: cuando la pista activa llega a su fin (o se ha acabado), repetir.
        var activa = pistas[pistaActiva];
        if (estado != Estado.Nada && clipActual != null)
        {
            if (activa.isPlaying && activa.clip == clipActual)
            {
                // The crossfade starts one fade length before the loop end. For example, with a
                // 120 s clip and "8-0", fin is 120, and at 117 s the other track starts at 8 s.
                var fin = bucleFin > 0f ? Mathf.Min(bucleFin, clipActual.length) : clipActual.length;
                if (activa.time >= fin - fundido.Value) Repetir();
            }
            else if (!activa.isPlaying)
            {
                // Also covers a clip that ended or was stopped, so the music resumes from the loop
                // start.
                Repetir();
            }
        }

        // Cambio entre Asalto/Luna/Nada, una vez por segundo.
        if (Time.unscaledTime < proximoChequeo) return;
        proximoChequeo = Time.unscaledTime + 1f;
        var n = Deseado(out var ev);
        var nombre = ev != null ? ev.m_name : "";
        // A switch from one raid to a differently named raid also restarts the intro, so the new
        // raid gets its own cry.
        if (n != estado || (n == Estado.Asalto && nombre != eventoActual))
            Cambiar(n, ev);
    }

    // Mueve nuestras pistas al mezclador de música del juego,
    // así el volumen de música que marca el jugador les afecta.
    // Los efectos (cuerno y gritos) van al mezclador de ambiente del juego.
    private void ActualizarMezcladores()
    {
        try
        {
            if (MusicMan.instance != null && MusicMan.instance.m_musicMixer != null)
                foreach (var p in pistas)
                    p.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
            if (AudioMan.instance != null && AudioMan.instance.m_ambientMixer != null)
                efectos.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
        }
        catch { /* si las instancias no están aún, suena al volumen normal hasta la próxima vez */ }
    }

    /// <summary>
    /// For example, "60-0" gives ini 60 and fin 0. A part that fails to parse leaves 0, because
    /// TryParse writes 0 on failure, and the invariant culture makes "7.5" read the same in every
    /// locale.
    /// </summary>
    private static void Tramo(string s, out float ini, out float fin)
    {
        ini = 0f; fin = 0f;
        var p = (s ?? "").Split('-');
        if (p.Length > 0) float.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ini);
        if (p.Length > 1) float.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out fin);
    }

    private void Cambiar(Estado nuevo, RandomEvent? ev)
    {
        Log.LogInfo($"Música: {estado} -> {nuevo}" + (ev != null ? $" ({ev.m_name})" : ""));
        estado = nuevo;
        eventoActual = ev != null ? ev.m_name : "";

        // Cancels a pending InicioAsalto, so an earlier horn sequence cannot start raid music
        // after the state has changed.
        StopAllCoroutines();
        // Only sets both targets to 0; Update then fades out and stops whatever was playing.
        Apagar();

        switch (nuevo)
        {
            case Estado.Asalto:
                Tramo(bucleAsalto.Value, out bucleIni, out bucleFin);
                // No clip during the horn delay, so Update does not restart the previous music.
                clipActual = null;
                // ev is non-null here because Deseado returns Asalto only when an event exists.
                StartCoroutine(InicioAsalto(GritoDe(ev!)));
                break;
            case Estado.Luna:
                Tramo(bucleLuna.Value, out bucleIni, out bucleFin);
                Empezar(musLuna, 0f);
                break;
            default:
                clipActual = null;
                break;
        }
    }

    private IEnumerator InicioAsalto(string grito)
    {
        // de momento a 1; si un día sale un control dentro del juego hay donde enchufarlo
        var sfx = 1f;
        try { if (AudioMan.instance != null) sfx = 1f; } catch { }

        if (cuerno != null) efectos.PlayOneShot(cuerno, volEfectos.Value * sfx);

        // Realtime wait, so pausing or time scaling does not stretch the gap; without a horn the
        // cry and music follow at once.
        yield return new WaitForSecondsRealtime(cuerno != null ? retrasoGrito.Value : 0f);

        // Cry keys were lowercased when loaded, so the name is lowercased to match. A group
        // without a file, such as praderas, plays no cry.
        if (!string.IsNullOrEmpty(grito) && gritos.TryGetValue(grito.ToLowerInvariant(), out var clip))
            efectos.PlayOneShot(clip, volEfectos.Value * sfx);

        Log.LogInfo($"Asalto '{eventoActual}': grito {(string.IsNullOrEmpty(grito) ? "-" : grito)}");
        Empezar(musAsalto, 0f);
    }

    private void Empezar(AudioClip? c, float desde)
    {
        clipActual = c;
        if (c == null) return;
        // A track still fading out the previous music is left to fade; the other one starts.
        if (pistas[pistaActiva].isPlaying) pistaActiva = 1 - pistaActiva;
        var p = pistas[pistaActiva];
        p.clip = c;
        // Clamping keeps the start point inside the clip even when desde is past its end.
        p.time = Mathf.Clamp(desde, 0f, c.length - 0.1f);
        p.volume = 0f;
        p.Play();
        // The source starts at volume 0, and this target makes Update fade it in over
        // SegundosFundido.
        objetivo[pistaActiva] = 1f;
    }

    private void Repetir()
    {
        if (clipActual == null) return;
        // The outgoing track only gets a zero target; Update fades it out and stops it, which
        // gives the crossfade.
        objetivo[pistaActiva] = 0f;
        pistaActiva = 1 - pistaActiva;
        var p = pistas[pistaActiva];
        p.Stop();
        p.clip = clipActual;
        // Later passes start at bucleIni, so with "60-0" the moon intro before 60 s is heard only
        // on the first pass.
        p.time = Mathf.Clamp(bucleIni, 0f, clipActual.length - 1f);
        p.volume = 0f;
        p.Play();
        objetivo[pistaActiva] = 1f;
    }

    private void Apagar() { objetivo[0] = 0f; objetivo[1] = 0f; }

    // ---------------------------------------------------------------
    // Música del juego: muteada mientras sonamos, sin tocar la
    // configuración de volumen del jugador.
    // ---------------------------------------------------------------

    [HarmonyPatch]
    private static class Parches
    {
        /// <summary>
        /// Private field read by reflection; if it is not found, campo is null and the game music
        /// is left as it is.
        /// </summary>
        private static readonly FieldInfo? campo =
            AccessTools.Field(typeof(MusicMan), "m_musicSource");

        private static AudioSource? fuente(MusicMan m) => campo?.GetValue(m) as AudioSource;

        // Tras cada Update de MusicMan, deja su fuente a volumen 0 mientras suena lo nuestro.
        [HarmonyPatch(typeof(MusicMan), "Update")]
        [HarmonyPostfix]
        private static void Silenciar(MusicMan __instance)
        {
            // Runs after MusicMan's own Update, so the volume it just set is overwritten before
            // the frame's audio uses it.
            if (!Sonando || __instance == null) return;
            var f = fuente(__instance);
            if (f != null) f.volume = 0f;
        }

    }

    // ---------------- Carga de audios ----------------

    private IEnumerator Cargar(string rel, Action<AudioClip?> listo)
    {
        var ruta = Path.Combine(carpeta, rel);
        // A missing file reports null without a warning, which is how optional sounds are left
        // out.
        if (!File.Exists(ruta)) { listo(null); yield break; }

        // The local path is turned into a file URI because UnityWebRequest loads clips by URI.
        using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(ruta).AbsoluteUri, AudioType.OGGVORBIS);
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
        {
            Log.LogWarning($"No pude cargar {rel}: {req.error}");
            listo(null);
            yield break;
        }
        var clip = DownloadHandlerAudioClip.GetContent(req);
        // The relative path becomes the clip name, which identifies it in Unity's logs.
        clip.name = rel;
        listo(clip);
    }

    private IEnumerator CargarTodo()
    {
        // Loads run one after another, and each callback fills its field once its clip is ready.
        yield return Cargar("asalto/cuerno.ogg",    c => cuerno = c);
        yield return Cargar("asalto/musica.ogg",    c => musAsalto = c);
        yield return Cargar("lunasangre/musica.ogg", c => musLuna = c);

        var dirGritos = Path.Combine(carpeta, "asalto/gritos");
        if (Directory.Exists(dirGritos))
            foreach (var f in Directory.GetFiles(dirGritos, "*.ogg"))
            {
                // The file name without extension, lowercased, is the key InicioAsalto looks up,
                // so "Trolls.ogg" serves the "trolls" cry.
                var nombre = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                yield return Cargar("asalto/gritos/" + Path.GetFileName(f),
                    c => { if (c != null) gritos[nombre] = c; });
            }

        // Summary of which clips were found, useful when a raid or moon plays nothing.
        Log.LogInfo($"Audios cargados: cuerno={cuerno != null} asalto={musAsalto != null} luna={musLuna != null} gritos={string.Join(",", gritos.Keys.ToArray())}");
    }
}

// Stand-ins for the game's own classes that the mods use (global namespace, as in the game): the
// game is not to be had here. Methods that a mod patches are kept out of inlining so the patch
// always takes effect.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>The networked key-value data of one object, in memory.</summary>
public class ZDO
{
    /// <summary>The id of this machine's player; another player's writes carry another id.</summary>
    public const long s_idLocal = 1;
    private readonly Dictionary<string, object> datos = new Dictionary<string, object>();
    private long propietario = s_idLocal;

    /// <summary>
    /// The local id is fixed at 1 here, while the game compares the owner with its network session
    /// id.
    /// </summary>
    public bool IsOwner() => propietario == s_idLocal;
    public void SetOwner(long uid) { propietario = uid; }
    public void Set(string name, int value) { datos[name] = value; }
    public void Set(string name, bool value) { datos[name] = value; }
    public void Set(string name, string value) { datos[name] = value; }
    public int GetInt(string name, int defaultValue = 0) => datos.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => datos.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public string GetString(string name, string defaultValue = "") => datos.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public IEnumerable<KeyValuePair<string, object>> Valores => datos;
}

public class ZNetView : MonoBehaviour
{
    [System.NonSerialized] private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { m_zdo?.SetOwner(ZDO.s_idLocal); }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public bool m_dead;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsDead() => m_dead;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed); }

    /// <summary>The creature's name, with the tame note once it is tamed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + (IsTamed() ? " ( $hud_tame )" : ""));
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    /// <summary>What the crosshair points at; the host points it.</summary>
    public GameObject m_hovering;

    protected override void Awake() { base.Awake(); m_localPlayer = this; }
    public GameObject GetHoverObject() => m_hovering ? m_hovering : null;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Fermenter : MonoBehaviour, Hoverable
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    /// <summary>
    /// This always gives the empty note, whatever the fermenter holds; the game's hover text
    /// follows its state.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(m_name + " ( $piece_fermenter_empty )");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

/// <summary>Smelters and kilns.</summary>
public class Smelter : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add");
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;

    private void Awake() { instance = this; }
    private void Update() { if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f); }

    /// <summary>Writes the hovered Hoverable's text under the crosshair.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject go = player.GetHoverObject();
        Hoverable h = go != null ? go.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData { public GameObject m_prefab; }
}

public class RandomEvent
{
    public string m_name = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private RandomEvent m_activeEvent;

    private void Awake() { instance = this; }
    /// <summary>
    /// pos is ignored here, whereas the game uses it as the place of the event.
    /// </summary>
    public void SetRandomEvent(RandomEvent ev, Vector3 pos) { m_activeEvent = ev; }
    public RandomEvent GetCurrentRandomEvent() => m_activeEvent;
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>The biome where the player stands; the host sets it.</summary>
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    private void Awake() { instance = this; }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
}

/// <summary>Plays the game's own music on a looping source.</summary>
public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    /// <summary>The player's music volume setting.</summary>
    public static float m_masterMusicVolume = 1f;
    public AudioMixerGroup m_musicMixer;
    private AudioSource m_musicSource;

    /// <summary>
    /// A single generated two-minute clip loops from the start here, while the game chooses and
    /// changes its music as play goes on.
    /// </summary>
    private void Awake()
    {
        instance = this;
        m_musicMixer = new AudioMixerGroup { name = "Music" };
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.clip = AudioClip.Create("musica_del_juego", 44100 * 120, 2, 44100, false);
        m_musicSource.loop = true;
        m_musicSource.outputAudioMixerGroup = m_musicMixer;
        m_musicSource.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_musicSource.volume = m_masterMusicVolume; }
}

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public AudioMixerGroup m_ambientMixer;

    private void Awake() { instance = this; m_ambientMixer = new AudioMixerGroup { name = "Ambient" }; }
}

public class GlobalWind : MonoBehaviour
{
    public float m_multiplier = 1f;
    public float m_clothRandomAccelerationFactor;
    public bool m_checkPlayerShelter, m_smoothUpdate = true, m_alignToWindDirection = true;
    public bool m_particleVelocity = true, m_particleForce, m_particleEmission;
}

/// <summary>The server list panel; its Update runs every frame while it exists.</summary>
public class ConnectPanel : MonoBehaviour
{
    public static ConnectPanel instance;
    private int m_frames;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { m_frames++; }
}

/// <summary>A ward; here every enabled ward belongs to another player.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;

    private void Awake() { m_allAreas.Add(this); }

    /// <summary>
    /// Here any enabled ward within reach denies access, and flash and wardCheck are ignored; the
    /// game's check lets a ward's owner and its permitted players through.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        m_allAreas.RemoveAll(a => a == null);
        foreach (var a in m_allAreas)
            if (a.m_enabled && (a.transform.position - point).magnitude <= a.m_radius + radius) return false;
        return true;
    }
}

/// <summary>Input; the host holds keys down.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> s_pulsadas = new HashSet<KeyCode>();
    /// <summary>
    /// logWarning is ignored here, and a key counts as held only while the host keeps it in
    /// s_pulsadas, unlike the game, which reads the player's input.
    /// </summary>
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_pulsadas.Contains(key);
}

public static class Utils
{
    /// <summary>The name without "(Clone)" or anything after a '('.</summary>
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf('(');
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string idioma = "Spanish";

    /// <summary>
    /// Only these tokens and two languages exist here; any language other than Spanish gets the
    /// English text.
    /// </summary>
    private static readonly Dictionary<string, string[]> textos = new Dictionary<string, string[]>
    {
        // token: { Spanish, English }
        ["KEY_Use"] = new[] { "E", "E" },
        ["KEY_AltPlace"] = new[] { "Mayús", "Shift" },
        ["hud_tame"] = new[] { "Domesticado", "Tame" },
        ["piece_banner01"] = new[] { "Estandarte azul", "Blue banner" },
        ["piece_banner02"] = new[] { "Estandarte rojo", "Red banner" },
        ["piece_fermenter"] = new[] { "Fermentador", "Fermenter" },
        ["piece_fermenter_empty"] = new[] { "Vacío", "Empty" },
        ["piece_smelter"] = new[] { "Fundidor", "Smelter" },
        ["piece_charcoalkiln"] = new[] { "Horno de carbón", "Charcoal kiln" },
        ["piece_smelter_add"] = new[] { "Añadir", "Add" },
        ["enemy_wolf"] = new[] { "Lobo", "Wolf" },
        ["enemy_lox"] = new[] { "Lox", "Lox" },
        ["enemy_troll"] = new[] { "Trol", "Troll" },
        ["enemy_greydwarf"] = new[] { "Enano gris", "Greydwarf" },
        ["enemy_draugr"] = new[] { "Draugr", "Draugr" },
        ["enemy_boar"] = new[] { "Jabalí", "Boar" },
    };

    public string GetSelectedLanguage() => idioma;
    public void SetLanguage(string language) { idioma = language; }

    /// <summary>Replaces each $token with its text in the selected language.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        textos.TryGetValue(m.Groups[1].Value, out var t) ? t[idioma == "Spanish" ? 0 : 1] : m.Value);
}

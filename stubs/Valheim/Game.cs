// Stand-ins for Valheim's pieces, terrain, build HUD, messages, zones, no-build locations, wards and
// localisation (assembly_valheim.dll can't be had here): only the members that the plug-in and the host call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_waterPiece;
    public bool m_noInWater;

    /// <summary>The piece's children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            if (transform.GetChild(i).CompareTag("snappoint"))
            {
                points.Add(transform.GetChild(i));
            }
        }
    }
}

/// <summary>Marks terrain: its colliders are what ZoneSystem.GetGroundHeight stands on.</summary>
public class Heightmap : MonoBehaviour
{
}

public class KeyHints : MonoBehaviour
{
    // Set from the HUD's prefab in the game, by the host here.
#pragma warning disable CS0649, CS0169
    private GameObject m_buildHints;
    private TextMeshProUGUI m_buildRotateKey;
#pragma warning restore CS0649, CS0169

    private void Update()
    {
        UpdateHints();
    }

    /// <summary>Shows the build hints while the local player holds a placement ghost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        m_buildHints.SetActive(Player.m_localPlayer != null && Player.m_localPlayer.InPlaceMode());
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Stand-in only: the centre message last shown.</summary>
    public string m_lastCenterMessage;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0)
    {
        if (type == MessageType.Center)
        {
            m_lastCenterMessage = text;
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>The height of the terrain under p (a ray down onto the terrain layer), else p.y.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        RaycastHit hit;
        if (Physics.Raycast(new Vector3(p.x, 6000f, p.z), Vector3.down, out hit, 10000f, LayerMask.GetMask("terrain")))
        {
            return hit.point.y;
        }

        return p.y;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            Vector3 offset = point - location.transform.position;
            if (location.m_noBuild && new Vector3(offset.x, 0f, offset.z).magnitude < location.m_exteriorRadius)
            {
                return true;
            }
        }

        return false;
    }
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>False for a point within a ward's radius (plus radius): the stand-in's wards let nobody in.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (Vector3.Distance(area.transform.position, point) < area.m_radius + radius)
            {
                return false;
            }
        }

        return true;
    }
}

public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
            }
            return s_instance;
        }
    }

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    /// <summary>Selects the language; its words come through AddWord, as there are no translation files here.</summary>
    public bool SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return true;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    /// <summary>Replaces each $token with its word, or [token] where the language has none.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match =>
        {
            string word;
            return m_translations.TryGetValue(match.Groups[1].Value, out word) ? word : "[" + match.Groups[1].Value + "]";
        });
    }
}

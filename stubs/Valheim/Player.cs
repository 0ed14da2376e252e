// Stand-in for Valheim's Player (assembly_valheim.dll can't be had here): only the build-mode placement that
// the plug-in patches and reads. UpdatePlacementGhost places the ghost where the camera's ray hits, turned by the
// rotation step, and gathers snap points as the game's own snapping does, without snapping.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Transform m_eye;
    public float m_placeRotationDegrees = 22.5f;
    /// <summary>How many rotation steps the ghost is turned (the mouse wheel in the game).</summary>
    public int m_placeRotation;

    private GameObject m_placementGhost;
    private bool m_placementGhostValid;
#pragma warning disable CS0414 // chosen with a key in the game; read by the plug-in
    private int m_manualSnapPoint = -1;
#pragma warning restore CS0414
    private List<Transform> m_tempSnapPoints1 = new List<Transform>();
    private List<Transform> m_tempSnapPoints2 = new List<Transform>();
    private List<Piece> m_tempPieces = new List<Piece>();
    private int m_placeRayMask;
    private int m_placeWaterRayMask;
    private readonly RaycastHit[] m_rayHits = new RaycastHit[32];
    private readonly Collider[] m_nearColliders = new Collider[64];

    private void Awake()
    {
        m_localPlayer = this;
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid", "terrain");
        m_placeWaterRayMask = m_placeRayMask | LayerMask.GetMask("Water");
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        UpdatePlacementGhost(false);
    }

    /// <summary>Stand-in only: the ghost of the piece that the build menu selected (null: no ghost).</summary>
    public void SetPlacementGhost(GameObject ghost)
    {
        m_placementGhost = ghost;
    }

    /// <summary>Stand-in only: whether the ghost was last marked valid.</summary>
    public bool IsPlacementGhostValid()
    {
        return m_placementGhostValid;
    }

    public bool InPlaceMode()
    {
        return m_placementGhost != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            return;
        }

        Piece ghostPiece = m_placementGhost.GetComponent<Piece>();
        Vector3 point;
        Vector3 normal;
        Piece piece;
        Heightmap heightmap;
        Collider waterSurface;
        if (!PieceRayTest(out point, out normal, out piece, out heightmap, out waterSurface, ghostPiece.m_waterPiece || ghostPiece.m_noInWater))
        {
            m_placementGhost.SetActive(false);
            return;
        }

        m_placementGhost.SetActive(true);
        m_placementGhost.transform.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        m_placementGhost.transform.position = point;

        m_tempSnapPoints1.Clear();
        ghostPiece.GetSnapPoints(m_tempSnapPoints1);
        m_tempPieces.Clear();
        int count = Physics.OverlapSphereNonAlloc(point, 10f, m_nearColliders, m_placeRayMask);
        for (int i = 0; i < count; i++)
        {
            Piece nearPiece = m_nearColliders[i].GetComponentInParent<Piece>();
            m_tempSnapPoints2.Clear();
            if (nearPiece != null && nearPiece.gameObject != m_placementGhost && !m_tempPieces.Contains(nearPiece))
            {
                nearPiece.GetSnapPoints(m_tempSnapPoints2);
                if (m_tempSnapPoints2.Count > 0)
                {
                    m_tempPieces.Add(nearPiece);
                }
            }
        }

        // The ghost is always marked valid here; the game's own method also judges the spot, such
        // as wards and no-build areas.
        SetPlacementGhostValid(true);
    }

    /// <summary>The nearest hit of a ray from the main camera (else the eye) that is not the ghost itself; water
    /// surfaces stop the ray only when water is set.</summary>
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        Transform view = Camera.main != null ? Camera.main.transform : m_eye;
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;

        int count = Physics.RaycastNonAlloc(view.position, view.forward, m_rayHits, 50f, water ? m_placeWaterRayMask : m_placeRayMask);
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = m_rayHits[i];
            bool isGhost = m_placementGhost != null && hit.collider.transform.IsChildOf(m_placementGhost.transform);
            if (!isGhost && hit.distance < nearest)
            {
                nearest = hit.distance;
                point = hit.point;
                normal = hit.normal;
                piece = hit.collider.GetComponentInParent<Piece>();
                heightmap = hit.collider.GetComponent<Heightmap>();
            }
        }

        return nearest < float.PositiveInfinity;
    }

    private void SetPlacementGhostValid(bool valid)
    {
        m_placementGhostValid = valid;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

// The plug-in and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimBuildGrid.Tests
{
    /// <summary>
    /// Starts the plug-in as the host does and builds a world through the stand-ins: flat terrain with its top at y = 0,
    /// a main camera that is also the player's eye, and the local player holding a 2 x 0.2 x 2 floor ghost.
    /// Dispose destroys it all, so the plug-in unpatches, deletes the config folder and puts back the starting state.
    /// </summary>
    internal sealed class TestWorld : IDisposable
    {
        private readonly List<GameObject> m_objects = new List<GameObject>();
        private GameObject m_hud;

        public readonly string ConfigFile;
        public readonly Player Player;
        public GameObject Manager;
        public GameObject Ghost;

        public TestWorld()
        {
            // Each world gets its own random folder, so a config written by one test is never read
            // by the next. It is set before Start, so the plug-in started there writes its config
            // here.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "ValheimBuildGrid.Tests", Guid.NewGuid().ToString("N"));
            ConfigFile = Path.Combine(Paths.ConfigPath, BuildGridPlugin.PluginGuid + ".cfg");
            Start();

            // Centred at y = -0.5 and 1 high, the box spans -1 to 0, so the terrain's top is at y
            // = 0.
            Box("Terrain", "terrain", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f)).AddComponent<Heightmap>();
            Track(new GameObject("_GameMain")).AddComponent<ZoneSystem>();
            Track(new GameObject("MessageHud")).AddComponent<MessageHud>();
            GameObject camera = Track(new GameObject("Main Camera"));
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            Player = Track(new GameObject("Player")).AddComponent<Player>();
            Player.m_eye = camera.transform;
            Ghost = Piece("wood_floor_2x2", Vector3.zero, new Vector3(2f, 0.2f, 2f), 0f);
            // Piece put the ghost on the piece layer; it is moved to the ghost layer here.
            Ghost.layer = LayerMask.NameToLayer("ghost");
            Player.SetPlacementGhost(Ghost);
        }

        public void Start()
        {
            Manager = Track(new GameObject("BepInEx_Manager"));
            Manager.AddComponent<BuildGridPlugin>();
        }

        public void Restart()
        {
            // The old manager stays tracked, and Dispose destroys it again with the rest.
            UnityEngine.Object.Destroy(Manager);
            Start();
        }

        public GameObject Track(GameObject gameObject)
        {
            m_objects.Add(gameObject);
            return gameObject;
        }

        public GameObject Box(string name, string layer, Vector3 position, Vector3 size)
        {
            GameObject box = Track(new GameObject(name));
            box.layer = LayerMask.NameToLayer(layer);
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        /// <summary>A box piece on the piece layer, turned by yaw degrees, whose Piece is named "$" + name.</summary>
        public GameObject Piece(string name, Vector3 position, Vector3 size, float yaw)
        {
            GameObject piece = Box(name, "piece", position, size);
            piece.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            piece.AddComponent<Piece>().m_name = "$" + name;
            return piece;
        }

        public static void AddSnapPoint(GameObject piece, Vector3 localPosition)
        {
            GameObject snapPoint = new GameObject("_snappoint");
            snapPoint.tag = "snappoint";
            snapPoint.transform.SetParent(piece.transform, false);
            snapPoint.transform.localPosition = localPosition;
        }

        /// <summary>The build HUD: BuildHints under a HUD root, with a rotate-key text, as the game's prefab sets them.</summary>
        public GameObject AddKeyHints()
        {
            m_hud = Track(new GameObject("KeyHints"));
            KeyHints keyHints = m_hud.AddComponent<KeyHints>();
            GameObject buildHints = new GameObject("BuildHints", typeof(RectTransform));
            buildHints.transform.SetParent(m_hud.transform);
            GameObject rotateKey = new GameObject("Rotate", typeof(RectTransform), typeof(TextMeshProUGUI));
            rotateKey.transform.SetParent(buildHints.transform);
            // These fields are set by reflection, as the game's prefab would set them.
            Traverse.Create(keyHints).Field("m_buildHints").SetValue(buildHints);
            Traverse.Create(keyHints).Field("m_buildRotateKey").SetValue(rotateKey.GetComponent<TextMeshProUGUI>());
            return buildHints;
        }

        /// <summary>One frame with the camera looking straight down from cameraPosition.</summary>
        public void Frame(Vector3 cameraPosition, params KeyCode[] keys)
        {
            // A pitch of 90 degrees turns the camera's forward axis from +z to -y.
            Frame(cameraPosition, Quaternion.Euler(90f, 0f, 0f), keys);
        }

        /// <summary>Presses the keys, then runs Update on the plug-in, the player and the HUD, as the game's frame does.</summary>
        public void Frame(Vector3 cameraPosition, Quaternion cameraRotation, params KeyCode[] keys)
        {
            Player.m_eye.position = cameraPosition;
            Player.m_eye.rotation = cameraRotation;
            // Keys are pressed before any Update, so every Update in this frame sees them.
            Input.PressKeys(keys);
            Manager.SendMessage("Update");
            Player.gameObject.SendMessage("Update");
            if (m_hud != null)
            {
                m_hud.SendMessage("Update");
            }
        }

        /// <summary>The drawn grid's mesh, or null while the grid is hidden.</summary>
        public static Mesh GridMesh()
        {
            GameObject visualizer = GameObject.Find("_BuildGridVisualizer");
            return visualizer != null ? visualizer.GetComponent<MeshFilter>().sharedMesh : null;
        }

        public static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // Positions match within 0.001 units.
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, "expected " + expected + ", was " + actual);
        }

        public void Dispose()
        {
            // Releases every key, so the next test starts with nothing held.
            Input.PressKeys();
            // Objects are destroyed newest first. The manager from the constructor's Start goes
            // after the world built later.
            for (int i = m_objects.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(m_objects[i]);
            }
            // The recursive delete also removes the .cfg file inside the folder.
            Directory.Delete(Paths.ConfigPath, true);
            // These statics outlive the destroyed objects, so they are set back to their starting
            // values for the next test.
            BuildGridPlugin.IsGridActive = false;
            BuildGridPlugin.CurrentGridSize = 1f;
            BuildGridPlugin.CurrentRotationDegrees = 22.5f;
            BuildGridPlugin.IsSnapToCenter = false;
            RugPlacementModule.IsRugModeActive = true;
            Localization.instance.SetLanguage("English");
        }
    }
}

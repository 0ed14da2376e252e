using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace ValheimBuildGrid.Host
{
    /// <summary>
    /// Plays the host's part: loads the plug-in as BepInEx would, builds a tiny world through the stand-ins
    /// as the game would, then runs a few frames and prints what a player would see.
    /// </summary>
    public static class Program
    {
        private static GameObject s_manager;
        private static Player s_player;
        private static GameObject s_ghost;
        private static GameObject s_hud;

        public static void Main()
        {
            // BepInEx: a manager object carries the plug-in; Awake binds the .cfg beside the program and patches.
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            s_manager = new GameObject("BepInEx_Manager");
            s_manager.AddComponent<BuildGridPlugin>();
            Console.WriteLine("Config: " + Path.Combine(Paths.ConfigPath, BuildGridPlugin.PluginGuid + ".cfg"));

            // The game: terrain, HUD, camera, the local player holding a 2x2 floor ghost, a floor with a rug on it.
            Localization.instance.AddWord("piece_rug", "Deer hide rug");
            Box("Terrain", LayerMask.NameToLayer("terrain"), new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f)).AddComponent<Heightmap>();
            new GameObject("_GameMain").AddComponent<ZoneSystem>();
            new GameObject("MessageHud").AddComponent<MessageHud>();

            GameObject camera = new GameObject("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            s_player = new GameObject("Player").AddComponent<Player>();
            s_player.m_eye = camera.transform;
            s_ghost = Box("wood_floor_2x2", LayerMask.NameToLayer("ghost"), Vector3.zero, new Vector3(2f, 0.2f, 2f));
            s_ghost.AddComponent<Piece>().m_name = "$piece_woodfloor";
            s_player.SetPlacementGhost(s_ghost);

            GameObject floor = Box("wood_floor_2x2", LayerMask.NameToLayer("piece"), new Vector3(8f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f));
            floor.AddComponent<Piece>().m_name = "$piece_woodfloor";
            floor.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            GameObject rug = Box("rug_deer", LayerMask.NameToLayer("piece"), new Vector3(8f, 0.21f, 0f), new Vector3(1.5f, 0.02f, 2f));
            rug.AddComponent<Piece>().m_name = "$piece_rug";

            s_hud = new GameObject("KeyHints");
            KeyHints keyHints = s_hud.AddComponent<KeyHints>();
            GameObject buildHints = new GameObject("BuildHints", typeof(RectTransform));
            buildHints.transform.SetParent(s_hud.transform);
            GameObject rotateKey = new GameObject("Rotate", typeof(RectTransform), typeof(TextMeshProUGUI));
            rotateKey.transform.SetParent(buildHints.transform);
            // Unity fills these serialized fields from the HUD prefab.
            AccessTools.Field(typeof(KeyHints), "m_buildHints").SetValue(keyHints, buildHints);
            AccessTools.Field(typeof(KeyHints), "m_buildRotateKey").SetValue(keyHints, rotateKey.GetComponent<TextMeshProUGUI>());

            // The frames: turn the grid on over the terrain, aim at the floor, then press each other hotkey once.
            s_player.m_placeRotation = 1;
            Frame(new Vector3(0.3f, 6f, 0.4f), KeyCode.G);
            Frame(new Vector3(8.3f, 6f, 0.4f));
            Frame(new Vector3(8.3f, 6f, 0.4f), KeyCode.H);
            Frame(new Vector3(8.3f, 6f, 0.4f), KeyCode.J);
            Frame(new Vector3(8.3f, 6f, 0.4f), KeyCode.K);
            Frame(new Vector3(8.3f, 6f, 0.4f), KeyCode.P);
            Frame(new Vector3(0.3f, 6f, 0.4f), KeyCode.L);

            UnityEngine.Object.Destroy(s_manager);
        }

        private static GameObject Box(string name, int layer, Vector3 position, Vector3 size)
        {
            GameObject box = new GameObject(name);
            box.layer = layer;
            box.transform.position = position;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        private static void Frame(Vector3 cameraPosition, params KeyCode[] keys)
        {
            Camera.main.transform.position = cameraPosition;
            Input.PressKeys(keys);
            s_manager.SendMessage("Update");
            s_player.gameObject.SendMessage("Update");
            s_hud.SendMessage("Update");

            Transform ghost = s_ghost.transform;
            GameObject hintBar = GameObject.Find("BuildGrid_KeyHintBar");
            GameObject grid = GameObject.Find("_BuildGridVisualizer");
            Console.WriteLine("Frame [{0}], aiming from {1}:", string.Join(" ", keys), cameraPosition);
            Console.WriteLine("  ghost at {0}, turned {1:0.#} degrees, {2}", ghost.position, Quaternion.Angle(Quaternion.identity, ghost.rotation),
                s_player.IsPlacementGhostValid() ? "valid" : "invalid");
            Console.WriteLine("  key hints: " + (hintBar != null ? hintBar.GetComponent<TextMeshProUGUI>().text : "(hidden)"));
            Console.WriteLine("  message: " + MessageHud.instance.m_lastCenterMessage);
            Console.WriteLine("  grid mesh: {0} vertices", grid != null ? grid.GetComponent<MeshFilter>().sharedMesh.vertices.Length : 0);
        }
    }
}

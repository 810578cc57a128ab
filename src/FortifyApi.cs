/*
 * Shared static helpers that keep process-wide state keyed by string id: a material cache, the set
 * of open menus, registered build areas and shelters, and the trees each clearing switched off.
 * Mat and Emissive build one Unity material per name and reuse it, and Part places primitives
 * under a parent. OpenMenu and CloseMenu free the cursor and freeze the player while any menu id
 * is in the set. Per-save data is one JSON file per key in the loaded save's folder, used only
 * while a save is loaded. The session helpers read the game's lobby and notification singletons,
 * and treat a missing lobby as the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace S2_CM.FybCommon
{
    /// <summary>
    /// The helpers the whole mod shares: materials and primitive parts, on-screen UI, keys and
    /// menus, per-save data, build areas and shelters, notifications, tree clearings, the
    /// session's role and the dev keys.
    /// </summary>
    internal static class FortifyApi
    {
        // ---------- materials and parts ---------------------------------------------------

        private static readonly Dictionary<string, Material> Mats = new();

        /// <summary>A lit material named exactly <paramref name="name"/>; made once, the same one after.</summary>
        public static Material Mat(string name, Color colour, float metal, float smooth)
        {
            // A destroyed cached material compares equal to null in Unity, so it is rebuilt under
            // the same name.
            if (Mats.TryGetValue(name, out var m) && m != null) return m;
            // The same fallback chain as Ground.Mat.
            m = new Material(Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                ?? Shader.Find("Standard"));
            // Each shader property is set only if the found shader has it. m.color also covers
            // shaders that read _Color.
            m.name = name;
            m.color = colour;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colour);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            // This keeps the material from being unloaded as unused while nothing references it,
            // so the cached entry stays valid.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Mats[name] = m;
            return m;
        }

        /// <summary>The same as Mat, glowing at <paramref name="emission"/>.</summary>
        public static Material Emissive(string name, Color colour, Color emission, float smooth)
        {
            // Checked before Mat, because Mat adds the entry. Only a newly made material gets
            // emission, and a later call with another emission colour returns the first one
            // unchanged.
            bool made = Mats.TryGetValue(name, out var had) && had != null;
            var m = Mat(name, colour, 0f, smooth);
            if (made) return m;
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        /// <summary>A primitive under parent, keeping its collider only when asked to.</summary>
        public static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 size, Material m,
            Vector3? euler = null, bool collider = false, string name = null)
        {
            var g = GameObject.CreatePrimitive(type);
            if (name != null) g.name = name;
            // Unity's Destroy is deferred, so the collider still exists until the end of this
            // frame.
            if (!collider) UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            // false keeps the local values, so pos, euler and size below are relative to parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = Quaternion.Euler(euler ?? Vector3.zero);
            g.transform.localScale = size;
            // A null material leaves the primitive's default.
            if (m != null) g.GetComponent<Renderer>().sharedMaterial = m;
            return g;
        }

        // ---------- keys and menus -------------------------------------------------------

        public static readonly KeyCode UseKey = KeyCode.E;

        /// <summary>
        /// True only in the frame the key goes down, so holding it doesn't repeat.
        /// </summary>
        public static bool KeyDown(KeyCode key) => Input.GetKeyDown(key);

        private static readonly HashSet<string> Menus = new();

        /// <summary>While any menu is open the cursor is free and the player can neither move nor look.</summary>
        public static void OpenMenu(string id)
        {
            // A set, so opening the same id twice counts once and one CloseMenu releases it.
            Menus.Add(id);
            Hold(true);
        }

        /// <summary>
        /// Remove returns false for an id that isn't open, so a stray close never frees the player
        /// while other menus are up.
        /// </summary>
        public static void CloseMenu(string id)
        {
            // Only closing the last open menu gives the player back.
            if (Menus.Remove(id) && Menus.Count == 0) Hold(false);
        }

        private static void Hold(bool held)
        {
            Cursor.visible = held;
            // Released means the cursor is locked again.
            Cursor.lockState = held ? CursorLockMode.None : CursorLockMode.Locked;
            // Either singleton may be absent, and each one found is set on its own.
            var pm = PlayerSingleton<PlayerMovement>.Instance;
            if (pm != null) pm.canMove = !held;
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null) cam.canLook = !held;
        }

        // ---------- on-screen UI (OnGUI) -------------------------------------------------

        public static void UiText(Rect r, string text, int size, Color colour, TextAnchor anchor, bool bold = false)
        {
            // Uses GUI.skin, so this must run inside OnGUI. A new style is made per call, and
            // richText lets tags in text render.
            var st = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = true, richText = true };
            st.normal.textColor = colour;
            GUI.Label(r, text, st);
        }

        public static void UiFill(Rect r, Color colour)
        {
            // GUI.color is restored, so later GUI calls aren't tinted.
            var was = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = was;
        }

        public static void UiFrame(Rect r, Color colour, float thickness)
        {
            // Four strips inside the rect's edges, top, bottom, left and right, overlapping at the
            // corners.
            UiFill(new Rect(r.x, r.y, r.width, thickness), colour);
            UiFill(new Rect(r.x, r.yMax - thickness, r.width, thickness), colour);
            UiFill(new Rect(r.x, r.y, thickness, r.height), colour);
            UiFill(new Rect(r.xMax - thickness, r.y, thickness, r.height), colour);
        }

        public static bool UiButton(Rect r, string text, bool enabled, bool highlighted, int size)
        {
            var st = new GUIStyle(GUI.skin.button) { fontSize = size, fontStyle = highlighted ? FontStyle.Bold : FontStyle.Normal };
            bool was = GUI.enabled;
            // GUI.enabled is restored after the button, and the result is a click only when the
            // button was enabled.
            GUI.enabled = enabled;
            bool hit = GUI.Button(r, text, st);
            GUI.enabled = was;
            return hit && enabled;
        }

        // ---------- per-save data --------------------------------------------------------

        private static Il2CppScheduleOne.Persistence.LoadManager Loader => Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;

        /// <summary>True while a save is loaded.</summary>
        public static bool DataReady => Loader != null && Loader.IsGameLoaded && !string.IsNullOrEmpty(Loader.LoadedGameFolderPath);

        /// <summary>One file a key in the loaded save's folder.</summary>
        private static string DataFile(string key) => Path.Combine(Loader.LoadedGameFolderPath, "CopperMesa_" + key + ".json");

        /// <summary>
        /// Null when no save is loaded or the key has no file. Key "a" reads CopperMesa_a.json in
        /// the save folder.
        /// </summary>
        public static string GetData(string key)
        {
            if (!DataReady) return null;
            var f = DataFile(key);
            return File.Exists(f) ? File.ReadAllText(f) : null;
        }

        public static void SetData(string key, string json)
        {
            if (!DataReady) return;
            // The folder is created in case it is missing, and WriteAllText replaces the whole
            // file.
            Directory.CreateDirectory(Loader.LoadedGameFolderPath);
            File.WriteAllText(DataFile(key), json);
        }

        // ---------- build areas and shelters ---------------------------------------------

        internal static readonly Dictionary<string, (Func<Vector3, bool> Inside, Transform Root)> BuildAreas = new();
        internal static readonly Dictionary<string, Func<Vector3, bool>> Shelters = new();

        /// <summary>
        /// Stored through the indexer, so re-adding an id replaces its entry instead of throwing.
        /// The same goes for AddShelter.
        /// </summary>
        public static void AddBuildArea(string id, Func<Vector3, bool> inside, Transform root) => BuildAreas[id] = (inside, root);
        public static void RemoveBuildArea(string id) => BuildAreas.Remove(id);
        public static void AddShelter(string id, Func<Vector3, bool> inside) => Shelters[id] = inside;
        public static void RemoveShelter(string id) => Shelters.Remove(id);

        /// <summary>Whether the Fortify Your Base mod is loaded.</summary>
        public static bool Linked
        {
            get
            {
                // Scans every loaded assembly on each read, comparing simple names.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "FortifyYourBase") return true;
                return false;
            }
        }

        // ---------- notifications and trees ----------------------------------------------

        public static void Notify(string title, string body)
        {
            var nm = Singleton<Il2CppScheduleOne.UI.NotificationsManager>.Instance;
            // Skipped silently when no notification manager exists.
            if (nm != null) nm.SendNotification(title, body, null, 5f, true);
        }

        private static readonly Dictionary<string, List<GameObject>> Clearings = new();

        /// <summary>Switches the game's trees within radius of centre off, until the clearing is removed.</summary>
        public static void AddTreeClearing(string id, Vector3 centre, float radius)
        {
            // Removing the id first turns its old trees back on, so re-adding doesn't strand them
            // off.
            RemoveTreeClearing(id);
            var off = new List<GameObject>();
            // FindObjectsOfType returns only active objects, so trees already off aren't captured.
            // Distance ignores height: with radius 10, a tree at (6, 30, 8) from centre (0, 0, 0)
            // is 10 away and goes off, since only more than radius is kept.
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GameObject>())
            {
                if (g == null || !g.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                var d = g.transform.position - centre; d.y = 0f;
                if (d.magnitude > radius) continue;
                g.SetActive(false);
                off.Add(g);
            }
            Clearings[id] = off;
        }

        public static void RemoveTreeClearing(string id)
        {
            if (!Clearings.TryGetValue(id, out var off)) return;
            // Trees destroyed since then are skipped.
            foreach (var g in off) if (g != null) g.SetActive(true);
            Clearings.Remove(id);
        }

        // ---------- the session ----------------------------------------------------------

        private static Il2CppScheduleOne.Networking.Lobby Lobby => Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;

        /// <summary>Not in a lobby counts as the host.</summary>
        public static bool IsHost => Lobby == null || !Lobby.IsInLobby || Lobby.IsHost;
        /// <summary>
        /// Simply the opposite of IsHost, so with no lobby nobody counts as a guest.
        /// </summary>
        public static bool IsGuest => !IsHost;

        /// <summary>The game was started with --copper-mesa-dev.</summary>
        public static bool DevKeys { get; internal set; } = Array.IndexOf(Environment.GetCommandLineArgs(), "--copper-mesa-dev") >= 0;
    }
}

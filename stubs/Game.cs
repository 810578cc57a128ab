// Stands in for the game (Il2CppScheduleOne.*): the members the mod calls, over a small Hyland
// Point level made when scene "Main" loads, and the world loop (World) through which the
// example and the tests play it: saves, frames, the player's actions and what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using MelonLoader;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.DevUtilities
{
    internal static class Live
    {
        // The cached object while it lives, else the first live one of its type (or null).
        public static T Get<T>(ref T cache) where T : UnityEngine.Object
        {
            if (cache == null)
            {
                var all = UnityEngine.Object.FindObjectsOfType<T>(true);
                cache = all.Length > 0 ? all[0] : null;
            }
            return cache;
        }
    }

    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _live;
        public static T Instance => Live.Get(ref _live);
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        private static T _live;
        public static T Instance => Live.Get(ref _live);
    }

    public static class NavMeshUtility
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int GetNavMeshAgentID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = NavMesh.GetSettingsNameFromID(0) == name ? 0 : -1;
            return id;
        }

        public static void ClearCache() => Ids.Clear();
    }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemInstance : Il2CppSystem.Object
    {
        public string Name;
    }

    public class WaterContainerDefinition
    {
        public float Capacity;
    }

    public class WaterContainerInstance : ItemInstance
    {
        public WaterContainerDefinition WaterContainerDefinition;
        public float CurrentFillAmount { get; private set; }
        public void SetFillAmount(float amount) => CurrentFillAmount = Mathf.Clamp(amount, 0f, WaterContainerDefinition.Capacity);
    }

    public class ItemSlot
    {
        public ItemInstance ItemInstance;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
        public PlayerHealth Health;
    }

    public class PlayerHealth : MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;
        public float CurrentHealth = 70f;
        public void RecoverHealth(float amount) => CurrentHealth = Mathf.Min(MAX_HEALTH, CurrentHealth + amount);
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool canMove = true;

        public void Teleport(Vector3 position, Quaternion rotation, bool settle)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }

    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public bool canLook = true;
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public ItemSlot equippedSlot;
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public string GUID;
        public string VehicleCode = "car";
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    public class PlayerData
    {
        public string PlayerCode;
        public Vector3 Position;
        public float Rotation;
        public bool IsCrouched;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerData(string playerCode, Vector3 playerPos, float playerRot, bool isCrouched)
        {
            PlayerCode = playerCode; Position = playerPos; Rotation = playerRot; IsCrouched = isCrouched;
        }
    }

    public class VehicleData
    {
        public string GUID, VehicleCode;
        public Vector3 Position;
        public Quaternion Rotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public VehicleData(string guid, string code, Vector3 pos, Quaternion rot)
        {
            GUID = guid; VehicleCode = code; Position = pos; Rotation = rot;
        }
    }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath;
        public bool IsGameLoaded;
    }

    // Writes the player and the parked cars into the loaded save's folder, and reads them back.
    public class SaveManager : Singleton<SaveManager>
    {
        internal const string FileName = "Game.json";

        public void Save()
        {
            var lm = Singleton<LoadManager>.Instance;
            if (lm == null || !lm.IsGameLoaded || Player.Local == null) return;
            var t = Player.Local.transform;
            var pd = new PlayerData("local", t.position, t.eulerAngles.y, false);
            var cars = new JsonArray();
            foreach (var v in FindObjectsOfType<LandVehicle>(true))
            {
                var vd = new VehicleData(v.GUID, v.VehicleCode, v.transform.position, v.transform.rotation);
                var q = vd.Rotation;
                cars.Add(new JsonObject
                {
                    ["guid"] = vd.GUID, ["code"] = vd.VehicleCode, ["position"] = Vec(vd.Position),
                    ["rotation"] = new JsonArray(q.x, q.y, q.z, q.w),
                });
            }
            var doc = new JsonObject
            {
                ["player"] = new JsonObject { ["code"] = pd.PlayerCode, ["position"] = Vec(pd.Position), ["rotation"] = pd.Rotation, ["crouched"] = pd.IsCrouched },
                ["vehicles"] = cars,
            };
            File.WriteAllText(Path.Combine(lm.LoadedGameFolderPath, FileName), doc.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }

        private static JsonObject Vec(Vector3 v) => new JsonObject { ["x"] = v.x, ["y"] = v.y, ["z"] = v.z };
        private static Vector3 Vec(JsonNode n) => new Vector3((float)n["x"], (float)n["y"], (float)n["z"]);

        // Puts the player and the cars back where the save in folder has them.
        internal static void Restore(string folder)
        {
            var file = Path.Combine(folder, FileName);
            if (!File.Exists(file)) return;
            var doc = JsonNode.Parse(File.ReadAllText(file));
            var p = doc["player"];
            if (p != null) Player.Local.transform.SetPositionAndRotation(Vec(p["position"]), Quaternion.Euler(0f, (float)p["rotation"], 0f));
            foreach (var c in doc["vehicles"]?.AsArray() ?? new JsonArray())
            {
                var r = c["rotation"].AsArray();
                World.Car((string)c["guid"], (string)c["code"], Vec(c["position"]), new Quaternion((float)r[0], (float)r[1], (float)r[2], (float)r[3]));
            }
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public class LoadingScreen : Singleton<LoadingScreen>
    {
        public bool IsOpen { get; private set; }
        public CanvasGroup Group;
        public TextMeshProUGUI LoadStatusLabel, LoadingMessageLabel;

        public void Open(bool loadingScreenOnly = false) { IsOpen = true; Group.alpha = 1f; }
        public void Close() { IsOpen = false; Group.alpha = 0f; }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        // "title: subtitle", oldest first; World.Screen shows and empties it.
        internal readonly List<string> Sent = new List<string>();

        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
            => Sent.Add(title + ": " + subtitle);
    }
}

namespace Il2CppScheduleOne.UI.Relations
{
    // A customer's ring in the contacts app; dark while the player doesn't know the NPC.
    public class RelationCircle : MonoBehaviour
    {
        public NPC AssignedNPC;
        public bool Blackout { get; private set; } = true;
        public void UpdateBlackout() => Blackout = AssignedNPC == null || AssignedNPC.RelationData == null || !AssignedNPC.RelationData.Unlocked;
    }
}

namespace Il2CppScheduleOne.Networking
{
    public class Lobby : Singleton<Lobby>
    {
        public bool IsInLobby;
        public bool IsHost = true;
    }
}

namespace Il2CppScheduleOne.Map
{
    // A marker on the map.
    public class POI : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Economy
{
    public class DeliveryLocation : MonoBehaviour
    {
        public string LocationName;
    }

    public class Contract { }

    public class Customer : MonoBehaviour
    {
        public Map.POI _potentialCustomerPoI_k__BackingField;
        public Contract CurrentContract;
        // Where this customer meets the player for a deal.
        public DeliveryLocation DefaultDeliveryLocation;
        public NPC NPC => GetComponent<NPC>();

        // The map marker of someone who could become a customer.
        public void SetupPoI()
        {
            var go = new GameObject("PotentialCustomerPoI");
            go.transform.SetParent(transform, false);
            _potentialCustomerPoI_k__BackingField = go.AddComponent<Map.POI>();
            UpdatePotentialCustomerPoI();
        }

        public void UpdatePotentialCustomerPoI()
        {
            if (_potentialCustomerPoI_k__BackingField != null)
                _potentialCustomerPoI_k__BackingField.enabled = NPC != null && !NPC.RelationData.Unlocked;
        }
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPC : MonoBehaviour
    {
        public string ID, FirstName, LastName, Region;
        public NPCMovement Movement;
        public NPCRelationData RelationData = new NPCRelationData();
    }

    public class NPCRelationData
    {
        public bool Unlocked;
        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new Il2CppSystem.Collections.Generic.List<NPC>();
    }

    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new Il2CppSystem.Collections.Generic.List<NPC>();

        // Makes go a game NPC (agent, movement, relations, a customer if asked) and registers it.
        internal static NPC Create(GameObject go, string id, string first, string last, string region, bool customer)
        {
            var mv = go.AddComponent<NPCMovement>();
            mv._agent = go.AddComponent<NavMeshAgent>();
            var npc = go.AddComponent<NPC>();
            npc.ID = id; npc.FirstName = first; npc.LastName = last; npc.Region = region; npc.Movement = mv;
            if (customer) go.AddComponent<Customer>();
            NPCRegistry.Add(npc);
            return npc;
        }
    }

    public class Ladder : MonoBehaviour { }

    public class NPCPathCache
    {
        // Routes by "from>to" (5 m cells): the points to walk through; three points are
        // a link's near end, its far end and the destination.
        public Il2CppSystem.Collections.Generic.Dictionary<string, Vector3[]> Paths = new Il2CppSystem.Collections.Generic.Dictionary<string, Vector3[]>();
    }

    // Walks the NPC's agent straight to its destination at walking speed; a route that a
    // NavMeshLink (a bus line) shortens goes to the link's near end, waits on the link until it
    // is completed (or, with autoTraverseOffMeshLink, crosses by itself after a second), then
    // walks on from the far end.
    public class NPCMovement : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<Vector3, Vector3> cachedClosestReachablePoints = new Il2CppSystem.Collections.Generic.Dictionary<Vector3, Vector3>();
        public static Il2CppSystem.Collections.Generic.List<Vector3> cachedClosestPointKeys = new Il2CppSystem.Collections.Generic.List<Vector3>();

        public NavMeshAgent _agent;
        public Ladder _currentLadder;
        public NPCPathCache _pathCache = new NPCPathCache();
        public float WalkSpeed = 1.3f;
        public Vector3 CurrentDestination { get; private set; }
        public bool IsMoving => _route.Count > 0;

        private readonly List<Vector3> _route = new List<Vector3>();
        private float _onLinkFor;

        public void SetDestination(Vector3 pos)
        {
            CurrentDestination = pos;
            if (!cachedClosestReachablePoints.TryGetValue(pos, out var goal))
            {
                goal = NavMesh.SamplePosition(pos, out var hit, 10f, NavMesh.AllAreas) ? hit.position : pos;
                cachedClosestReachablePoints[pos] = goal;
                cachedClosestPointKeys.Add(pos);
            }
            var from = _agent.transform.position;
            string key = Cell(from) + ">" + Cell(goal);
            if (!_pathCache.Paths.TryGetValue(key, out var path)) _pathCache.Paths[key] = path = Plan(from, goal);
            _route.Clear();
            _route.AddRange(path);
        }

        public void Stop() => _route.Clear();

        private static string Cell(Vector3 p) => Mathf.RoundToInt(p.x / 5f) + "," + Mathf.RoundToInt(p.z / 5f);

        // Straight there, or by the live link of this agent's type that makes the way shortest.
        private Vector3[] Plan(Vector3 from, Vector3 goal)
        {
            var best = new[] { goal };
            float bestLen = Vector3.Distance(from, goal);
            foreach (var link in FindObjectsOfType<NavMeshLink>())
            {
                if (!link.enabled || link.agentTypeID != _agent.agentTypeID) continue;
                Vector3 a = link.transform.TransformPoint(link.startPoint), b = link.transform.TransformPoint(link.endPoint);
                if (Vector3.Distance(from, b) < Vector3.Distance(from, a))
                {
                    if (!link.bidirectional) continue;
                    (a, b) = (b, a);
                }
                float len = Vector3.Distance(from, a) + Vector3.Distance(b, goal);
                if (len < bestLen) { bestLen = len; best = new[] { a, b, goal }; }
            }
            return best;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (_agent == null || !_agent.enabled) return;
            var t = _agent.transform;
            if (_agent.isOnOffMeshLink)
            {
                if (!_agent.autoTraverseOffMeshLink || (_onLinkFor += Time.deltaTime) < 1f) return;
                t.position = _agent.currentOffMeshLinkData.endPos + Vector3.up * _agent.baseOffset;
                _agent.CompleteOffMeshLink();
                return;
            }
            if (_route.Count == 0) return;
            Vector3 target = _route[0], to = target - t.position;
            float step = WalkSpeed * Time.deltaTime;
            if (to.magnitude > step)
            {
                t.position += to.normalized * step;
                to.y = 0f;
                if (to.sqrMagnitude > 1e-4f) t.rotation = Quaternion.LookRotation(to);
                return;
            }
            t.position = target;
            if (_route.Count == 3)
            {
                // at the link's near end: on the link until it is completed
                _agent.isOnOffMeshLink = true;
                _agent.currentOffMeshLinkData = new OffMeshLinkData { startPos = target, endPos = _route[1], valid = true };
                _onLinkFor = 0f;
            }
            _route.RemoveAt(0);
        }
    }
}

namespace Il2CppScheduleOne.Property
{
    // The game's property list: each place the player can own, by its code, with its footprint in
    // its root's space, its owner check and its dock.
    public sealed class Property
    {
        public string PropertyCode, PropertyName;
        public Func<Transform> RootOf;
        public Func<bool> OwnedOf;
        public Vector3 Centre, DockPosition;
        public float Width, Depth, Height, DockYaw;
        public bool IsBusiness, HasDock;
        // asked afresh every time; an owner check that fails counts as not owned
        public bool IsOwned { get { try { return OwnedOf != null && OwnedOf(); } catch { return false; } } }
    }

    public static class PropertyManager
    {
        public static readonly List<Property> Properties = new List<Property>();
        public static Property Find(string code) => Properties.Find(p => p.PropertyCode == code);
    }
}

namespace Il2CppScheduleOne
{
    // The world loop and the host's hands: the example and the tests play the game through these.
    public static class World
    {
        public static string SavesRoot { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "saves");

        private static GameObject _managers;
        private static bool _inSave;
        private static float _minute;
        private static int _cars;
        private static readonly Dictionary<Type, MethodInfo> UpdateOf = new Dictionary<Type, MethodInfo>();

        public static void Boot(Assembly mod)
        {
            Managers();
            Melons.Load(mod);
        }

        public static void NewSave(string name)
        {
            if (_inSave) Menu();
            var dir = Path.Combine(SavesRoot, name);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            LoadSave(name);
        }

        public static void LoadSave(string name)
        {
            if (_inSave) Menu();
            var dir = Path.Combine(SavesRoot, name);
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("no save called " + name + " in " + SavesRoot);
            ChangeScene(dir);
        }

        public static void Save()
        {
            if (!_inSave) throw new InvalidOperationException("no save is loaded");
            Singleton<SaveManager>.Instance.Save();
        }

        public static void Menu() => ChangeScene(null);

        // Into the save in folder dir (scene "Main", the level made), or with no folder to the menu.
        private static void ChangeScene(string dir)
        {
            Unload();
            Managers();
            if (dir != null) { MakeLevel(); SaveManager.Restore(dir); }
            var lm = Singleton<LoadManager>.Instance;
            lm.LoadedGameFolderPath = dir;
            lm.IsGameLoaded = _inSave = dir != null;
            int index = dir != null ? 1 : 0;
            string scene = dir != null ? "Main" : "Menu";
            Melons.SceneInitialized(index, scene);
        }

        // A scene change: everything but the game's managers goes.
        private static void Unload()
        {
            var roots = new List<GameObject>();
            foreach (var g in GameObject.Live) if (g.transform.parent == null && g != _managers) roots.Add(g);
            foreach (var g in roots) UnityEngine.Object.Destroy(g);
            NPCManager.NPCRegistry.Clear();
            Il2CppScheduleOne.Property.PropertyManager.Properties.Clear();
            Player.Local = null;
            Camera.ResetMain();
        }

        public static void Frame()
        {
            const float dt = 1f / 30f;
            Time.Advance(dt);
            // one game minute per real second
            for (_minute += dt; _minute >= 1f; _minute -= 1f)
            {
                int t = S1API.GameTime.TimeManager.CurrentTime + 1;
                if (t % 100 >= 60) t += 40;
                S1API.GameTime.TimeManager.CurrentTime = t % 2400;
            }
            NPCManager.NPCRegistry.RemoveAll(n => n == null);
            foreach (var (b, m) in Systems())
            {
                if (b == null || !b.isActiveAndEnabled) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.Out.WriteLine("[Game] [Error] " + b.GetType().Name + ".Update: " + e.InnerException); }
            }
            Melons.Update();
            MelonCoroutines.Step();
            Melons.LateUpdate();
            GUI.BeginFrame();
            Melons.Gui();
            Input.EndFrame();
        }

        // The game's own live components that have an Update().
        private static List<(Behaviour, MethodInfo)> Systems()
        {
            var list = new List<(Behaviour, MethodInfo)>();
            foreach (var b in UnityEngine.Object.FindObjectsOfType<Behaviour>())
            {
                var ty = b.GetType();
                if (ty.Assembly != typeof(World).Assembly) continue;
                if (!UpdateOf.TryGetValue(ty, out var m))
                    UpdateOf[ty] = m = ty.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) list.Add((b, m));
            }
            return list;
        }

        public static void Wait(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds * 30f); i < n; i++) Frame();
        }

        public static void Press(KeyCode k) => Input.Press(k);

        public static void Click(string text) => GUI.Click(text);

        public static void Go(Vector3 p) => Me().transform.position = p;

        public static void SetTime(int hhmm)
        {
            S1API.GameTime.TimeManager.CurrentTime = hhmm;
            _minute = 0f;
        }

        public static void SetMoney(float cash, float bank)
        {
            S1API.Money.Money.ChangeCashBalance(cash - S1API.Money.Money.GetCashBalance(), false, false);
            S1API.Money.Money.CreateOnlineTransaction("Balance", bank - S1API.Money.Money.GetOnlineBalance(), 1f, "set by the host");
        }

        public static void Hold(string what)
        {
            Me();
            var inv = PlayerSingleton<PlayerInventory>.Instance;
            WaterContainerInstance Water(string name, float cap)
                => new WaterContainerInstance { Name = name, WaterContainerDefinition = new WaterContainerDefinition { Capacity = cap } };
            inv.equippedSlot = what.ToLowerInvariant() switch
            {
                "wateringcan" => new ItemSlot { ItemInstance = Water("Watering Can", 15f) },
                "jug" => new ItemSlot { ItemInstance = Water("Water Jug", 10f) },
                "nothing" => null,
                _ => throw new ArgumentException("hold wateringcan, jug or nothing"),
            };
        }

        public static void Park()
        {
            var t = Me().transform;
            Car(Guid.NewGuid().ToString(), "car", t.position, t.rotation);
        }

        internal static void Car(string guid, string code, Vector3 pos, Quaternion rot)
        {
            var go = new GameObject("Car_" + ++_cars);
            go.transform.SetPositionAndRotation(pos, rot);
            var v = go.AddComponent<LandVehicle>();
            v.GUID = guid; v.VehicleCode = code;
            go.AddComponent<Rigidbody>();
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.75f, 0f);
            box.size = new Vector3(2f, 1.5f, 4.5f);
        }

        public static string Build(Vector3 p)
        {
            string problem = "";
            return new HoldTheFort.Building().Aim(ref p, ref problem) ? "accepted" : problem;
        }

        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var s in GUI.Drawn) sb.AppendLine(s);
            var ls = Singleton<LoadingScreen>.Instance;
            if (ls != null && ls.IsOpen)
            {
                sb.AppendLine("loading screen: " + ls.LoadingMessageLabel.text);
                sb.AppendLine("loading status: " + ls.LoadStatusLabel.text);
            }
            var nm = Singleton<NotificationsManager>.Instance;
            if (nm != null)
            {
                foreach (var n in nm.Sent) sb.AppendLine("notification: " + n);
                nm.Sent.Clear();
            }
            return sb.ToString().TrimEnd();
        }

        public static string Status()
        {
            var pl = Player.Local;
            var held = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot?.ItemInstance;
            int clock = S1API.GameTime.TimeManager.CurrentTime;
            var p = pl == null ? Vector3.zero : pl.transform.position;
            string where = pl == null ? "none (in the menu)" : FormattableString.Invariant($"({p.x:0.0}, {p.y:0.00}, {p.z:0.0})");
            string health = pl == null ? "-" : pl.Health.CurrentHealth.ToString("0", CultureInfo.InvariantCulture);
            string holding = held is WaterContainerInstance w
                ? FormattableString.Invariant($"{w.Name} {w.CurrentFillAmount:0.##}/{w.WaterContainerDefinition.Capacity:0.##}")
                : held?.Name ?? "nothing";
            return FormattableString.Invariant(
                $"position {where}; cash {S1API.Money.Money.GetCashBalance():0.00}; bank {S1API.Money.Money.GetOnlineBalance():0.00}; health {health}; clock {clock / 100:00}:{clock % 100:00}; holding {holding}");
        }

        public static void SetGuest(bool guest)
        {
            Managers();
            var lobby = Singleton<Lobby>.Instance;
            lobby.IsInLobby = guest;
            lobby.IsHost = !guest;
        }

        private static Player Me() => Player.Local ?? throw new InvalidOperationException("no player: load a save first");

        // The game's managers, made once and kept across scenes.
        private static void Managers()
        {
            if (_managers != null) return;
            _managers = new GameObject("GameManagers");
            UnityEngine.Object.DontDestroyOnLoad(_managers);
            _managers.AddComponent<SaveManager>();
            _managers.AddComponent<LoadManager>();
            _managers.AddComponent<NotificationsManager>();
            _managers.AddComponent<Lobby>();
            var ls = _managers.AddComponent<LoadingScreen>();
            ls.Group = _managers.AddComponent<CanvasGroup>();
            ls.Group.alpha = 0f;
            TextMeshProUGUI Label(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(_managers.transform, false);
                return go.AddComponent<TextMeshProUGUI>();
            }
            ls.LoadStatusLabel = Label("LoadStatus");
            ls.LoadingMessageLabel = Label("LoadingMessage");
        }

        // Hyland Point: ground, a road, two trees, the suburbs bus stop's deal spot, two locals
        // and the player.
        private static void MakeLevel()
        {
            var map = new GameObject("Map");
            GameObject Solid(string name, Vector3 at, Vector3 centre, Vector3 size)
            {
                var go = new GameObject(name);
                go.transform.SetParent(map.transform, false);
                go.transform.position = at;
                var box = go.AddComponent<BoxCollider>();
                box.center = centre;
                box.size = size;
                return go;
            }
            // ground topped at 4.1 over x 110..190, z -140..-70
            Solid("Terrain", new Vector3(150f, 4.1f, -105f), new Vector3(0f, -0.5f, 0f), new Vector3(80f, 1f, 70f));
            // a road along x at z -90 +- 4, topped at 4.12
            Solid("Road_Suburbs", new Vector3(150f, 4.1f, -90f), new Vector3(0f, 0.01f, 0f), new Vector3(70f, 0.02f, 8f));
            Solid("Tree_1", new Vector3(157.5f, 4.1f, -116.5f), new Vector3(0f, 3f, 0f), new Vector3(0.8f, 6f, 0.8f));
            Solid("Tree_2", new Vector3(149f, 4.1f, -117f), new Vector3(0f, 3f, 0f), new Vector3(0.8f, 6f, 0.8f));

            var spot = new GameObject("DeliveryLocation_SuburbsBusStop");
            spot.transform.SetParent(map.transform, false);
            spot.transform.position = new Vector3(140f, 4.1f, -96f);
            spot.AddComponent<DeliveryLocation>().LocationName = "Suburbs Bus Stop";

            // two locals, each with a ring in the (closed) contacts app
            var contacts = new GameObject("ContactsApp");
            contacts.SetActive(false);
            NPC Local(string id, string first, string last, Vector3 at)
            {
                var go = new GameObject(first + " " + last);
                go.transform.position = at;
                var npc = NPCManager.Create(go, id, first, last, "Suburbs", true);
                var ring = new GameObject("RelationCircle_" + first);
                ring.transform.SetParent(contacts.transform, false);
                ring.AddComponent<Il2CppScheduleOne.UI.Relations.RelationCircle>().AssignedNPC = npc;
                return npc;
            }
            var ada = Local("ada_ferris", "Ada", "Ferris", new Vector3(136f, 4.1f, -100f));
            var hal = Local("hal_brennan", "Hal", "Brennan", new Vector3(138f, 4.1f, -118f));
            ada.RelationData.Unlocked = true;
            ada.RelationData.Connections.Add(hal);
            hal.RelationData.Connections.Add(ada);

            var me = new GameObject("Player");
            me.transform.position = new Vector3(130f, 4.2f, -95f);
            var player = Player.Local = me.AddComponent<Player>();
            player.Health = me.AddComponent<PlayerHealth>();
            me.AddComponent<PlayerMovement>();
            me.AddComponent<PlayerCamera>();
            me.AddComponent<PlayerInventory>();
        }
    }
}

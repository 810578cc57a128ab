// Stands in for the S1API modding library: money, the game clock, map markers, the
// product and customer values, and custom NPCs built from a prefab builder.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Relations;
using S1API.Economy;
using S1API.GameTime;
using S1API.Products;
using S1API.Properties.Interfaces;
using GameNPC = Il2CppScheduleOne.NPCs.NPC;

namespace S1API.Money
{
    // The player's cash and online (bank) balance; the host sets them by difference.
    public static class Money
    {
        private static float _cash, _online;
        public static float GetCashBalance() => _cash;
        public static float GetOnlineBalance() => _online;
        public static void ChangeCashBalance(float amount, bool visualizeChange = true, bool playCashSound = false) => _cash += amount;
        public static void CreateOnlineTransaction(string name, float unitAmount, float quantity, string note) => _online += unitAmount * quantity;
    }
}

namespace S1API.GameTime
{
    public enum Day { Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday }

    // The game clock in HHMM; the world loop advances it.
    public static class TimeManager
    {
        public static int CurrentTime { get; set; } = 700;
        public static bool IsNight => CurrentTime >= 1800 || CurrentTime < 600;
    }
}

namespace S1API.Map
{
    public sealed class MapPOIBuilder
    {
        private readonly string _id;
        private string _label = "";
        private Vector3 _pos;
        public MapPOIBuilder(string id) { _id = id; }
        public MapPOIBuilder WithLabel(string label) { _label = label; return this; }
        public MapPOIBuilder WithPosition(Vector3 pos) { _pos = pos; return this; }
        public void Build() => MapPOIManager.All[_id] = (_label, _pos);
    }

    // The map's markers by id.
    public static class MapPOIManager
    {
        public static readonly Dictionary<string, (string Label, Vector3 Position)> All = new();
        public static void Remove(string id) => All.Remove(id);
    }
}

namespace S1API.Products
{
    public enum DrugType { Marijuana, Methamphetamine, Cocaine }
}

namespace S1API.Economy
{
    public enum CustomerStandard { Low, Moderate, High }
}

namespace S1API.Properties.Interfaces
{
    // A product property (an effect) by its name.
    public class PropertyBase
    {
        public string Name { get; }
        public PropertyBase(string name) { Name = name; }
        public override string ToString() => Name;
    }
}

namespace S1API.Properties
{
    public static class Property
    {
        public static readonly PropertyBase Calming = new("Calming"), Euphoric = new("Euphoric"), Sedating = new("Sedating"),
            Munchies = new("Munchies"), Energizing = new("Energizing"), Refreshing = new("Refreshing"), Focused = new("Focused"),
            Electrifying = new("Electrifying"), ThoughtProvoking = new("Thought-Provoking"), BrightEyed = new("Bright-Eyed"),
            Sneaky = new("Sneaky"), TropicThunder = new("Tropic Thunder");
    }
}

namespace S1API.Entities
{
    // What a custom NPC is made from: who, where, how they look, what they buy and their day plan.
    public sealed class NPCPrefabBuilder
    {
        public string Id, FirstName, LastName;
        public Vector3 SpawnPosition;
        public readonly AvatarDefaultsBuilder Avatar = new();
        public CustomerDefaults Customer;   // null: not a customer
        public readonly List<(int Time, Vector3 Spot)> Plan = new();

        public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName) { Id = id; FirstName = firstName; LastName = lastName; return this; }
        public NPCPrefabBuilder WithSpawnPosition(Vector3 pos) { SpawnPosition = pos; return this; }
        public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> set) { set(Avatar); return this; }
        public NPCPrefabBuilder WithCustomerDefaults(Action<CustomerDefaults> set) { Customer ??= new CustomerDefaults(); set(Customer); return this; }
        // At hhmm the NPC heads for spot.
        public NPCPrefabBuilder WithScheduleEntry(int hhmm, Vector3 spot) { Plan.Add((hhmm, spot)); return this; }

        // The avatar's settings, each layer a path and its colour.
        public sealed class AvatarDefaultsBuilder
        {
            public float Gender, Height = 1f, Weight = 0.5f, PupilDilation = 1f, EyebrowScale = 1f, EyebrowThickness = 1f;
            public Color SkinColor, LeftEyeLidColor, RightEyeLidColor, EyeBallTint = Color.white, HairColor;
            public string HairPath = "";
            public readonly List<(string Path, Color Color)> FaceLayers = new(), BodyLayers = new(), AccessoryLayers = new();
            public AvatarDefaultsBuilder WithFaceLayer(string path, Color color) { FaceLayers.Add((path, color)); return this; }
            public AvatarDefaultsBuilder WithBodyLayer(string path, Color color) { BodyLayers.Add((path, color)); return this; }
            public AvatarDefaultsBuilder WithAccessoryLayer(string path, Color color) { AccessoryLayers.Add((path, color)); return this; }
        }
    }

    // What a customer buys, how much and when.
    public sealed class CustomerDefaults
    {
        public PropertyBase[] Likes = Array.Empty<PropertyBase>();
        public (DrugType, float)[] Affinities = Array.Empty<(DrugType, float)>();
        public CustomerStandard Standards = CustomerStandard.Moderate;
        public float MinSpend, MaxSpend;
        public int MinOrders, MaxOrders;
        public Day OrderDay;
        public int OrderTime;
    }

    // A mod's own NPC: ConfigurePrefab fills the builder, Spawn makes the game NPC from it
    // (registered, a customer if given customer defaults, with a ring in the contacts app) and its day plan.
    public abstract class NPC
    {
        public GameObject gameObject { get; private set; }
        public NPCSchedule Schedule { get; private set; }
        // What ConfigurePrefab set: the avatar, the customer data, the plan.
        public NPCPrefabBuilder Prefab { get; private set; }
        private GameObject _ring;

        protected abstract void ConfigurePrefab(NPCPrefabBuilder b);

        protected void Spawn()
        {
            var b = Prefab = new NPCPrefabBuilder();
            ConfigurePrefab(b);
            var go = gameObject = new GameObject(b.FirstName + " " + b.LastName);
            go.transform.position = b.SpawnPosition;
            var npc = NPCManager.Create(go, b.Id, b.FirstName, b.LastName, null, b.Customer != null);
            _ring = new GameObject("RelationCircle_" + b.FirstName);
            var rings = UnityEngine.Object.FindObjectsOfType<RelationCircle>(true);
            if (rings.Length > 0) _ring.transform.SetParent(rings[0].transform.parent, false);
            _ring.AddComponent<RelationCircle>().AssignedNPC = npc;
            Schedule = go.AddComponent<NPCSchedule>();
            Schedule.Plan.AddRange(b.Plan);
            Schedule.Plan.Sort((x, y) => x.Time.CompareTo(y.Time));
        }

        // Takes the NPC out of the game.
        public void Destroy()
        {
            var npc = gameObject != null ? gameObject.GetComponent<GameNPC>() : null;
            if (npc != null) NPCManager.NPCRegistry.Remove(npc);
            if (gameObject != null) UnityEngine.Object.Destroy(gameObject);
            if (_ring != null) UnityEngine.Object.Destroy(_ring);
        }
    }

    // The day plan: while enabled, the NPC heads for the spot of the entry whose time the clock last
    // passed (the world loop runs Update for enabled ones only).
    public sealed class NPCSchedule : MonoBehaviour
    {
        public readonly List<(int Time, Vector3 Spot)> Plan = new();
        // The entry last acted on; -2: none yet (the first Update only notes the entry of the
        // moment), -1: head for the entry of the moment.
        private int _sent = -2;

        // Switched on again, it heads at once for the spot of the moment.
        public void Enable() { enabled = true; _sent = -1; }
        public void Disable() => enabled = false;

        public void Update()
        {
            if (Plan.Count == 0) return;
            // the latest entry at or before now; before the first one it is still last night's
            int now = TimeManager.CurrentTime, at = Plan.Count - 1;
            for (int i = 0; i < Plan.Count; i++) if (Plan[i].Time <= now) at = i;
            if (_sent == -2) _sent = at;
            if (at == _sent) return;
            _sent = at;
            GetComponent<GameNPC>()?.Movement?.SetDestination(Plan[at].Spot);
        }
    }
}

/*
 * Bakes walkable meshes around the town on the host, joins each to the game's mesh with a link at
 * the stop, and carries walkers across those links. Update drives all of it. Once OnLoaded has set
 * a start time, Update starts the asynchronous bakes from boxes built out of the town plan. It
 * then polls them until every one reports done or 120 seconds pass, and Finish places the links,
 * clears the game's cached routes and hands off to Residents. Walk rebuilds _near and _nearSet
 * from a scan every 0.3 seconds; Ride and the Harmony prefix both read these, so the game's
 * movement update is skipped only for walkers found by the latest scan.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.AI.Navigation;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.NPCs;
using S2_CM.FybCommon;
using UnityEngine;
using UnityEngine.AI;

namespace CopperMesaMod
{
    // the bus
    //
    // The town's walkways are baked at run time around Copper Mesa, one
    // NavMeshData per agent type the game uses.  Each is joined to the game's
    // own walkways at the Hyland Point stop by one NavMeshLink, so residents
    // can path between the two.
    // While a walker is on one of those links the hop is done here (Ride):
    // he is put down at the far end and the link is completed.  For that
    // frame the game's own NPCMovement.Update is skipped
    // (BeforeMovementUpdate), so it does not try to handle the link itself.
    //
    // The bakes are asynchronous so the game does not stop.
    internal static class Nav
    {
        /// <summary>
        /// One bus line per baked agent type. Here is the walkway point sampled by the Hyland Point
        /// stop and There is the one sampled at the town station; Go holds the NavMeshLink and is
        /// destroyed by Reset.
        /// </summary>
        internal sealed class Line
        {
            public int Agent;
            public string Kind;
            public Vector3 Here;
            public Vector3 There;
            public GameObject Go;
        }
        /// <summary>
        /// One asynchronous bake. Inst is the instance registered with NavMesh before the build
        /// starts, and Added tells Reset it has to be removed again.
        /// </summary>
        private sealed class Bake
        {
            public int Agent;
            public string Kind;
            public NavMeshData Data;
            public NavMeshDataInstance Inst;
            public AsyncOperation Op;
            public bool Added;
        }
        private struct Kind
        {
            public int Id;
            public string Name;
        }

        /// <summary>
        /// Filled only by Finish and read by Describe, NearALine and Match; Ok is true once it
        /// holds at least one line.
        /// </summary>
        public static readonly List<Line> Lines = new List<Line>();
        public static bool Ok;

        private static readonly List<Bake> Bakes = new List<Bake>();
        /// <summary>
        /// A negative value means no bake is pending; Update acts only when it is positive and has
        /// been reached.
        /// </summary>
        private static float _startAt = -1f;
        /// <summary>
        /// Real-time start of the current bakes, used both for the 120 second limit and for the
        /// milliseconds reported by Finish.
        /// </summary>
        private static float _bakeStarted;
        private static bool _baking;
        private static GameObject _linkRoot;
        /// <summary>
        /// Unscaled time at which the next Scan is due; it starts at zero, so the first Walk scans
        /// at once.
        /// </summary>
        private static float _scanAt;

        // only around the town
        private static readonly Vector3 BakeSize = new Vector3(330f, 30f, 270f);

        /// <summary>
        /// Reset runs first so that mesh instances and links from an earlier load are gone before a
        /// new bake is scheduled.
        /// </summary>
        public static void OnLoaded()
        {
            Reset();
            _startAt = Time.unscaledTime + 3f; // lets the game build the town first
        }

        /// <summary>
        /// Each removal is wrapped on its own, so one failing destroy does not stop the rest.
        /// Clearing _nearSet makes BeforeMovementUpdate let every walker through again straight
        /// away.
        /// </summary>
        public static void Reset()
        {
            Ok = false;
            _baking = false;
            _startAt = -1f;
            foreach (var b in Bakes)
            {
                try
                {
                    if (b.Added) b.Inst.Remove();
                }
                catch { }
            }
            Bakes.Clear();
            foreach (var l in Lines)
            {
                if (l.Go != null)
                {
                    try { UnityEngine.Object.Destroy(l.Go); } catch { }
                }
            }
            Lines.Clear();
            if (_linkRoot != null)
            {
                try { UnityEngine.Object.Destroy(_linkRoot); } catch { }
            }
            _linkRoot = null;
            _near.Clear();
            _nearSet.Clear();
        }

        /// <summary>
        /// Ok takes precedence over the baking state; otherwise the text depends on whether this
        /// machine is the host, since only the host bakes.
        /// </summary>
        public static string Describe()
        {
            if (Ok)
            {
                var s = new StringBuilder("bus lines: ");
                foreach (var l in Lines) s.Append($"{l.Kind} {Place.Fmt(l.Here)} to {Place.Fmt(l.There)}; ");
                return s.ToString();
            }
            if (_baking) return "town walkways still being worked out";
            return FortifyApi.IsHost ? "no bus lines (walkways not ready)" : "bus lines are the host's job";
        }

        // the agent types the game uses for its walkers
        private static List<Kind> Kinds()
        {
            var list = new List<Kind>();
            void Add(int agentId, string kindName)
            {
                if (agentId >= 0)
                {
                    // A duplicate id is dropped, so a type named in the list below and also used
                    // by a registered NPC is baked once, under the first name given.
                    foreach (var k in list) if (k.Id == agentId) return;
                    // one bake per agent type, and only for types that have
                    // settings of their own
                    try { if (NavMesh.GetSettingsByID(agentId).agentTypeID != agentId) return; }
                    catch { return; }
                    list.Add(new Kind { Id = agentId, Name = kindName });
                }
            }
            // the game's named agent types first, then whatever the registered
            // NPCs actually use
            foreach (var known in new[] { "Humanoid", "BigHumanoid", "IgnoreCosts" })
            {
                // A lookup that throws leaves -1, which Add's non-negative test then skips.
                var id = -1;
                try { id = NavMeshUtility.GetNavMeshAgentID(known); } catch { }
                Add(id, known);
            }
            try
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var ag = reg[i]?.Movement?._agent;
                    if (ag == null) continue;
                    var id = ag.agentTypeID;
                    // Fallback name such as "agent 7" if the settings name can't be read.
                    var name = "agent " + id;
                    try { name = NavMesh.GetSettingsNameFromID(id); } catch { }
                    Add(id, name);
                }
            }
            catch { }
            // If no type survives, agent type 0 is still tried so that a bake happens at all.
            if (list.Count == 0) list.Add(new Kind { Id = 0, Name = "Humanoid" });
            return list;
        }

        /// <summary>
        /// The filter covers all areas and is used for sampling and path queries on the one agent
        /// type.
        /// </summary>
        private static NavMeshQueryFilter Filter(int agent)
        {
            return new NavMeshQueryFilter { agentTypeID = agent, areaMask = NavMesh.AllAreas };
        }

        // ---- the bake --------------------------------------------------------

        private static Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> Sources()
        {
            // The plan must be loaded before Town.Lots is read below.
            Town.LoadPlan();
            var src = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            // the ground as one walkable box, plants, lamps and building
            // footprints as not-walkable boxes
            void Box(Vector3 worldCentre, Quaternion q, Vector3 size, int area)
            {
                src.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    size = size,
                    transform = Matrix4x4.TRS(worldCentre, q, Vector3.one),
                    area = area,
                });
            }
            // Ground box centred at local x -10, z 0, y -0.5 and one unit high, so its top is at
            // local y 0; it is 330 by 270 and matches the bake bounds.
            Box(Place.W(-10f, 0f, -0.5f), Quaternion.identity, new Vector3(BakeSize.x, 1f, BakeSize.z), 0);
            foreach (var l in Town.Lots)
            {
                // Lots whose centre lies more than 10 units beyond the ground's edge are skipped.
                // For example, the x limit is 330 * 0.5 + 10 = 175 from -10, so lots with X above
                // 165 or below -185 are left out; in z the limit is 145.
                if (Mathf.Abs(l.X + 10f) > BakeSize.x * 0.5f + 10f) continue;
                if (Mathf.Abs(l.Z) > BakeSize.z * 0.5f + 10f) continue;
                var rot = l.Rot;
                if (l.Kind == "plant")
                {
                    // Plant box of 0.9 by 2 by 0.9 times Scale, with the scale floored at 0.6; a
                    // plant of scale 0.3 still blocks 0.54 by 1.2 by 0.54.
                    Box(Place.W(l.X, l.Z, 1f), rot, new Vector3(0.9f, 2f, 0.9f) * Mathf.Max(0.6f, l.Scale), 1);
                }
                else if (l.Kind == "lamp")
                {
                    // Centred 2 units up with a height of 4, so the lamp blocks from the ground up
                    // to 4.
                    Box(Place.W(l.X, l.Z, 2f), rot, new Vector3(0.4f, 4f, 0.4f), 1);
                }
                else
                {
                    // In the lot's own axes from its centre, which is how the
                    // plan file describes the footprints.
                    foreach (var f in l.Footprints)
                    {
                        // Each footprint reads offset x and z from f[0] and f[1], width and depth
                        // from f[2] and f[3], and height from f[4]. The centre is raised by half
                        // the height so the box stands on the ground, and the offset is turned by
                        // the lot's rotation before being added to its local centre.
                        Box(Place.W(l.Local + rot * new Vector3(f[0], f[4] * 0.5f, f[1])), rot,
                            new Vector3(f[2], f[4], f[3]), 1);
                    }
                }
            }
            return src;
        }

        /// <summary>
        /// Every agent type is built from the same source list. The bounds are relative to the
        /// data's position at Place.Origin, so they cover local x -175 to 155, y -13 to 17 and z
        /// -135 to 135 around the ground box.
        /// </summary>
        private static void StartBake()
        {
            _baking = true;
            _bakeStarted = Time.realtimeSinceStartup;
            var src = Sources();
            var bounds = new Bounds(new Vector3(-10f, 2f, 0f), BakeSize);
            foreach (var k in Kinds())
            {
                try
                {
                    // The settings are a struct copy, so the overrides below affect only this
                    // bake.
                    var bs = NavMesh.GetSettingsByID(k.Id);
                    bs.overrideVoxelSize = true;
                    // The voxel is half the agent radius, clamped: a radius of 0.5 gives 0.25, 0.2
                    // gives 0.1 raised to 0.12, and 1.0 gives 0.5 lowered to 0.3.
                    bs.voxelSize = Mathf.Clamp(bs.agentRadius * 0.5f, 0.12f, 0.3f);
                    bs.overrideTileSize = true;
                    bs.tileSize = 128;
                    var data = new NavMeshData(k.Id) { position = Place.Origin, rotation = Quaternion.identity };
                    var bake = new Bake { Agent = k.Id, Kind = k.Name, Data = data };
                    // The data is registered before the build starts, so the built walkways appear
                    // as soon as the operation finishes, and Reset can remove the instance either
                    // way.
                    bake.Inst = NavMesh.AddNavMeshData(data);
                    bake.Added = true;
                    bake.Op = NavMeshBuilder.UpdateNavMeshDataAsync(data, bs, src, bounds);
                    Bakes.Add(bake);
                }
                catch (Exception e)
                {
                    // A failing type is logged and skipped; the other types still bake.
                    CopperMesaCore.Log.Warning(
                        $"Copper Mesa: walkways for {k.Name} walkers couldn't be worked out ({e.Message}).");
                }
            }
            // With nothing started, _baking is cleared so Update never calls Finish on an empty
            // list.
            if (Bakes.Count == 0)
            {
                _baking = false;
                CopperMesaCore.Log.Warning("Copper Mesa: no walkways for the town; residents will stay in Hyland Point.");
            }
        }

        public static void Update()
        {
            // _startAt is set back to -1 before the bake starts, so it is started once per load;
            // clients never bake, leaving Ok false and Walk idle.
            if (_startAt > 0f && Time.unscaledTime >= _startAt)
            {
                _startAt = -1f;
                if (FortifyApi.IsHost)
                {
                    try { StartBake(); }
                    catch (Exception e) { _baking = false; CopperMesaCore.Log.Warning("Copper Mesa: walkways (" + e.Message + ")."); }
                }
            }
            if (_baking)
            {
                bool done = true;
                // A bake without an operation counts as done.
                foreach (var b in Bakes) if (b.Op != null && !b.Op.isDone) { done = false; break; }
                if (done) { _baking = false; Finish(); }
                else if (Time.realtimeSinceStartup - _bakeStarted > 120f)
                {
                    // After 120 seconds Finish is never called, so no lines exist and Ok stays
                    // false, while the added mesh instances stay registered until Reset.
                    _baking = false;
                    CopperMesaCore.Log.Warning("Copper Mesa: the town's walkways took too long; residents will stay in Hyland Point.");
                }
            }
            // Walk runs on every call and returns at once unless lines exist on the host.
            Walk();
        }

        /// <summary>
        /// For each bake, Finish samples a walkway point near the stop within 5 units and one near
        /// the station within 3 units, both from 0.3 above the gate. A type missing either point
        /// gets no line, but the other types still do.
        /// </summary>
        private static void Finish()
        {
            var ms = (Time.realtimeSinceStartup - _bakeStarted) * 1000f;
            // All links hang under this root, and Reset destroys it along with each line's own
            // object.
            _linkRoot = new GameObject("CopperMesa_BusLines");
            var used = new StringBuilder();
            for (int i = 0; i < Bakes.Count; i++)
            {
                var b = Bakes[i];
                var filter = Filter(b.Agent);
                // the walkway by the game's stop and by the town's station
                if (!NavMesh.SamplePosition(Stop.NpcGate + Vector3.up * 0.3f, out var ga, 5f, filter))
                {
                    CopperMesaCore.Log.Msg("Copper Mesa: no " + b.Kind + " walkway by the Hyland Point stop.");
                    continue;
                }
                if (!NavMesh.SamplePosition(Place.NpcGate + Vector3.up * 0.3f, out var cg, 3f, filter))
                {
                    CopperMesaCore.Log.Msg("Copper Mesa: no " + b.Kind + " walkway at the Copper Mesa station.");
                    continue;
                }
                var go = new GameObject("BusLine_" + b.Kind);
                go.transform.SetParent(_linkRoot.transform, false);
                // One link per agent type, walkable both ways, 1.2 wide and in area 0. UpdateLink
                // applies the properties set above.
                var link = go.AddComponent<NavMeshLink>();
                link.agentTypeID = b.Agent;
                link.startPoint = ga.position;
                link.endPoint = cg.position;
                link.width = 1.2f;
                link.bidirectional = true;
                link.area = 0;
                link.UpdateLink();
                // Match later compares a walker's link ends against these sampled points.
                Lines.Add(new Line { Agent = b.Agent, Kind = b.Kind, Here = ga.position, There = cg.position, Go = go });
                used.Append(used.Length > 0 ? ", " : "").Append(b.Kind);
            }
            Ok = Lines.Count > 0;
            // Cached routes are cleared whether or not any line was made; Probe and
            // Residents.LinesReady run only on success.
            var forgot = ForgetOldRoutes();
            CopperMesaCore.Log.Msg(Ok
                ? $"Copper Mesa: the town's walkways are ready ({ms:0} ms in the background) and the bus runs for {used} walkers ({forgot} old route(s) forgotten)."
                : "Copper Mesa: the bus couldn't be joined up; residents will stay in Hyland Point.");
            if (Ok) { Probe(); Residents.LinesReady(); }
        }

        /// <summary>
        /// Diagnostic only. It logs, per line, the status of a path from a point 12 units west of
        /// the stop to local x -40, z 7.5, and back, for example "Humanoid
        /// PathComplete/PathComplete;", or "none" when no path could be worked out.
        /// </summary>
        private static void Probe()
        {
            try
            {
                var s = new StringBuilder("Copper Mesa: by bus from the Hyland Point stop to Main Street and back:");
                var fromStop = Stop.NpcGate + new Vector3(-12f, 0f, 0f);
                var toTown = Place.W(-40f, 7.5f, 0.1f);
                foreach (var l in Lines)
                {
                    var filter = Filter(l.Agent);
                    if (!NavMesh.SamplePosition(fromStop, out var a, 8f, filter) || !NavMesh.SamplePosition(toTown, out var b, 4f, filter))
                    {
                        s.Append(" ").Append(l.Kind).Append(" (no spot);"); continue;
                    }
                    var fwd = new NavMeshPath();
                    var bak = new NavMeshPath();
                    bool f = NavMesh.CalculatePath(a.position, b.position, filter, fwd);
                    bool g = NavMesh.CalculatePath(b.position, a.position, filter, bak);
                    s.Append(" ").Append(l.Kind).Append(" ").Append(f ? fwd.status.ToString() : "none").Append("/").Append(g ? bak.status.ToString() : "none").Append(";");
                }
                CopperMesaCore.Log.Msg(s.ToString());
            }
            catch (Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: route check (" + e.Message + ")."); }
        }

        // The game caches paths and closest reachable points, which do not
        // know about the new walkways; clear them so routes are worked out
        // again.  Returns how many cached NPC paths were dropped.
        public static int ForgetOldRoutes()
        {
            var n = 0;
            // Each cache is cleared inside its own try, so one failure does not stop the others;
            // only the per-NPC path maps add to the returned count.
            try { NavMeshUtility.ClearCache(); } catch { }
            try { NPCMovement.cachedClosestReachablePoints?.Clear(); NPCMovement.cachedClosestPointKeys?.Clear(); } catch { }
            try
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var map = reg[i]?.Movement?._pathCache?.Paths;
                    if (map == null || map.Count == 0) continue;
                    n += map.Count;
                    map.Clear();
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Scanning is limited to every 0.3 unscaled seconds, but Ride runs for watched walkers on
        /// every call, so the hop happens in the frame a walker reaches a bus link, even between
        /// scans. Walkers who move out of range stay watched until the next scan.
        /// </summary>
        private static void Walk()
        {
            if (!Ok || !FortifyApi.IsHost) return;
            if (Time.unscaledTime >= _scanAt)
            {
                _scanAt = Time.unscaledTime + 0.3f;
                Scan();
            }
            for (int i = 0; i < _near.Count; i++) Ride(_near[i]);
        }

        private static bool NearALine(Vector3 p, float r)
        {
            // flat distance to either end of any bus line
            float r2 = r * r;
            foreach (var l in Lines)
            {
                var a = p - l.Here; a.y = 0f;
                var b = p - l.There; b.y = 0f;
                if (a.sqrMagnitude < r2 || b.sqrMagnitude < r2) return true;
            }
            return false;
        }

        private sealed class Walker
        {
            /// <summary>
            /// The movement component's pointer, which is the same value BeforeMovementUpdate reads
            /// from __instance, so a scan and the prefix can recognise the same walker.
            /// </summary>
            public nint Key;
            public NavMeshAgent Agent;
            public string Name;
            public NPC Npc;
        }
        private static readonly List<Walker> _near = new List<Walker>();
        private static readonly HashSet<nint> _nearSet = new HashSet<nint>();

        private static void Scan()
        {
            // Both collections are rebuilt from scratch; an exception partway through leaves only
            // the walkers added so far.
            _near.Clear();
            _nearSet.Clear();
            try
            {
                foreach (var n in Schedule2.Npcs.All)
                {
                    var npc = n.Npc;
                    if (npc == null) continue;
                    var mv = n.Move;
                    var ag = n.Agent;
                    var tr = n.AgentTr;
                    if (ag == null || tr == null) continue;
                    // only walkers close to either end of a bus line are watched
                    if (!NearALine(tr.position, 25f)) continue;
                    _near.Add(new Walker { Key = mv.Pointer, Agent = ag, Name = npc.FirstName, Npc = npc });
                    _nearSet.Add(mv.Pointer);
                }
            }
            catch { }
        }

        // the bus line between the two ends, either way round
        private static Line Match(Vector3 start, Vector3 end)
        {
            // Both ends must lie within 3 units of a line's ends, in either direction, so a link
            // from stop to station and one from station to stop both match; the first matching
            // line is returned.
            foreach (var l in Lines)
            {
                if ((Vector3.Distance(start, l.Here) < 3f && Vector3.Distance(end, l.There) < 3f)
                    || (Vector3.Distance(start, l.There) < 3f && Vector3.Distance(end, l.Here) < 3f))
                    return l;
            }
            return null;
        }

        private static void Ride(Walker w)
        {
            try
            {
                var agent = w.Agent;
                // Only an enabled agent on the mesh and currently on an off-mesh link is handled;
                // any other state is left to the game.
                if (agent == null || !agent.enabled || !agent.isOnNavMesh || !agent.isOnOffMeshLink) return;
                var linkData = agent.currentOffMeshLinkData;
                var line = Match(linkData.startPos, linkData.endPos);
                if (line == null) return; // a game link
                // put him down at the far end and finish the link by hand
                var auto = agent.autoTraverseOffMeshLink;
                agent.autoTraverseOffMeshLink = false;
                var endMark = linkData.endPos;
                // baseOffset is added so the transform stands at the same height above the link's
                // end as it would on the mesh.
                agent.transform.position = endMark + Vector3.up * agent.baseOffset;
                agent.CompleteOffMeshLink();
                agent.autoTraverseOffMeshLink = auto;

                if (FortifyApi.DevKeys)
                    CopperMesaCore.Log.Msg($"Copper Mesa: {w.Name} rode the bus {(Place.InArea(endMark) ? "out to Copper Mesa" : "back to Hyland Point")}.");
            }
            catch { }
        }

        // While a watched walker is on one of our bus links, the game's own
        // NPCMovement.Update is skipped; Ride finishes the link instead.
        public static void Patch(Harmony h)
        {
            try
            {
                // If Update can't be found, nothing is patched and no warning is given.
                var update = AccessTools.Method(typeof(NPCMovement), "Update");
                if (update != null)
                    h.Patch(update, prefix: new HarmonyMethod(typeof(Nav), nameof(BeforeMovementUpdate)));
            }
            catch (Exception e)
            {
                CopperMesaCore.Log.Warning("Copper Mesa: people may wait at the bus stop for a long time (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Returning false skips the game's update for this frame. That happens only with lines
        /// ready, for a walker in the latest scan who is not on a ladder, is on an off-mesh link
        /// with no OffMeshLink component, and whose link ends match a bus line; any exception lets
        /// the game's update run.
        /// </summary>
        private static bool BeforeMovementUpdate(NPCMovement __instance)
        {
            if (!Ok || _nearSet.Count == 0) return true;
            try
            {
                if (!_nearSet.Contains(__instance.Pointer)) return true;
                if (__instance._currentLadder != null) return true;
                var agent = __instance._agent;
                if (agent == null || !agent.isOnOffMeshLink) return true;
                // Links made with NavMeshLink, as in Finish, carry no OffMeshLink component here,
                // so a non-null one marks some other link.
                if (agent.currentOffMeshLinkData.offMeshLink != null) return true; // a game link has its own finish
                var ld = agent.currentOffMeshLinkData;
                return Match(ld.startPos, ld.endPos) == null;
            }
            catch { return true; }
        }
    }
}

/*
 * Keeps the game's customer map markers and contact-card rings up to date for a given set of NPCs.
 * Update, called often, acts at most every 3 s. It now and then rescans the scene for
 * RelationCircle objects and stores them in Circles, keyed by NPC pointer. It then refreshes each
 * listed NPC, and after that each NPC they are connected to, visiting every pointer once per pass
 * through Done. With dev keys on it also logs up to two reports. Reset clears the caches and
 * timers for a new save.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using S2_CM.FybCommon;
using S2_CM.ZenroLix;
using UnityEngine;

namespace CopperMesaMod
{
    internal static class Marks
    {
        /// <summary>
        /// Setting _circlesAt to -100 forces a rescan on the next pass, and _reportAt -1 re-arms
        /// the report. _warned stays set, so a warning already logged is not repeated.
        /// </summary>
        public static void Reset()
        {
            Circles.Clear();
            Done.Clear();
            _circlesAt = -100f;
            _circlesFirst = -1f;
            _next = 0f;
            _reportAt = -1f;
            _reports = 0;
            _circlesSame = 0;
            _circleCount = 0;
        }

        private static float _next;
        private static bool _warned;
        private static float _reportAt = -1f;
        private static int _reports;
        private static float _circlesAt = -100f;

        // The ring of lights around a customer's head in the contacts app.
        private static readonly Dictionary<IntPtr, List<Il2CppScheduleOne.UI.Relations.RelationCircle>> Circles
            = new Dictionary<IntPtr, List<Il2CppScheduleOne.UI.Relations.RelationCircle>>();
        private static readonly HashSet<IntPtr> Done = new HashSet<IntPtr>();

        public static void Update(IList<Il2CppScheduleOne.NPCs.NPC> ours)
        {
            if (ours == null || ours.Count == 0 || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 3f;
            if (_reportAt < 0f) _reportAt = Time.unscaledTime + 25f;
            try
            {
                // The rings in each one's contact card: gathered again every so often.
                if (_circlesFirst < 0f) _circlesFirst = Time.unscaledTime;
                // Rescans every 30 s until the ring count comes out the same twice in a row, or
                // until 180 s have passed since the first scan; after that it rescans every 300 s.
                bool stillLooking = Time.unscaledTime - _circlesAt > (_circlesSame >= 2 || Time.unscaledTime - _circlesFirst > 180f ? 300f : 30f);   // less often once the count settles
                if (stillLooking)
                {
                    int before = _circleCount;
                    FindCircles();
                    _circleCount = 0;
                    foreach (var rings in Circles.Values) _circleCount += rings.Count;
                    // A count of zero never counts as settled, so an empty scene keeps being
                    // rescanned every 30 s until the 180 s limit.
                    _circlesSame = (_circleCount > 0 && _circleCount == before) ? _circlesSame + 1 : 0;
                }

                // Our own first.
                Done.Clear();
                // Done is cleared on each pass and shared by both loops, so an NPC that is both
                // ours and a connection is refreshed only once, as one of ours.
                foreach (var n in ours)
                {
                    if (n == null || !Done.Add(n.Pointer)) continue;
                    Refresh(n, true);
                }
                // Then the ones they are connected to.
                foreach (var n in ours)
                {
                    var list = n == null ? null : n.RelationData?.Connections;
                    if (list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var x = list[i];
                        if (x == null || !Done.Add(x.Pointer)) continue;
                        // Connections are refreshed with ours false, which updates an existing
                        // marker but never sets one up.
                        Refresh(x, false);
                    }
                }
                if (FortifyApi.DevKeys && Time.unscaledTime > _reportAt)
                {
                    // The first report comes 25 s after the first pass and the second 150 s later;
                    // after two, _reportAt becomes float.MaxValue and no more follow.
                    _reportAt = ++_reports < 2 ? Time.unscaledTime + 150f : float.MaxValue;
                    Report(ours);
                }
            }
            catch (Exception e)
            {
                // _warned is shared with Refresh, so only the first failure from either one is
                // logged.
                if (!_warned) { _warned = true; Kit.Log?.Warning("Copper Mesa: showing the customers on the map (" + e.Message + ")."); }
            }
        }

        private static float _circlesFirst = -1f;
        private static int _circleCount;
        private static int _circlesSame;
        private static void Refresh(Il2CppScheduleOne.NPCs.NPC n, bool ours)
        {
            try
            {
                var cust = n.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                // For one of ours whose Customer has no marker yet and has its NPC set, SetupPoI
                // runs before the update.
                if (cust != null && ours && cust._potentialCustomerPoI_k__BackingField == null && cust.NPC != null)
                    cust.SetupPoI();
                if (cust != null) cust.UpdatePotentialCustomerPoI();
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Kit.Log?.Warning("Copper Mesa: showing " + n?.FirstName + " on the map (" + e.Message + ")."); }
            }
            List<Il2CppScheduleOne.UI.Relations.RelationCircle> rc;
            // An NPC with no rings from the last scan stops here. If a ring update throws, the
            // exception is caught in Update.
            if (!Circles.TryGetValue(n.Pointer, out rc)) return;
            foreach (var c in rc)
                if (c != null) c.UpdateBlackout();
        }

        // Gathers the rings in the contact cards, by the customer each one shows.
        private static void FindCircles()
        {
            _circlesAt = Time.unscaledTime;
            Circles.Clear();
            // The true argument includes inactive objects, so rings on closed cards are found too.
            var all = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.UI.Relations.RelationCircle>(true);
            for (int i = 0; all != null && i < all.Length; i++)
            {
                var c = all[i];
                var npc = c ? c.AssignedNPC : null;
                if (npc == null) continue;
                List<Il2CppScheduleOne.UI.Relations.RelationCircle> l;
                // Several rings can show one NPC, so each pointer keeps a list.
                if (!Circles.TryGetValue(npc.Pointer, out l)) Circles[npc.Pointer] = l = new List<Il2CppScheduleOne.UI.Relations.RelationCircle>();
                l.Add(c);
            }
        }

        private static void Report(IList<Il2CppScheduleOne.NPCs.NPC> ours)
        {
            // A fresh look at the rings first.
            FindCircles();
            var sb = new System.Text.StringBuilder("Copper Mesa: customers on the map and in Contacts:");
            foreach (var n in ours)
            {
                if (n == null) continue;
                var rd = n.RelationData;
                var cust = n.GetComponent<Il2CppScheduleOne.Economy.Customer>();
                var poi = cust ? cust._potentialCustomerPoI_k__BackingField : null;
                List<Il2CppScheduleOne.UI.Relations.RelationCircle> rc;
                int rings = Circles.TryGetValue(n.Pointer, out rc) ? rc.Count : 0;
                // Who in the world this one already knows.
                var known = new List<string>();
                var conns = rd?.Connections;
                for (int i = 0; conns != null && i < conns.Count; i++)
                {
                    var m = conns[i];
                    if (m != null && m.RelationData != null && m.RelationData.Unlocked) known.Add(m.FirstName);
                }
                // An NPC already unlocked is reported as a customer. Otherwise the report lists
                // which of its connections the player has unlocked.
                string who = rd == null ? "?" : rd.Unlocked ? "a customer already" : known.Count > 0 ? ("knows " + string.Join(", ", known) + " (you know them)") : "knows nobody you know yet";
                sb.Append("\n  " + n.FirstName + " " + n.LastName + " [" + n.Region + "]: " + who + "; map marker " + (poi == null ? "none" : (poi.enabled ? "SHOWN" : "hidden")) + "; contact cards " + rings);
            }
            Kit.Log?.Msg(sb.ToString());
        }
    }
}

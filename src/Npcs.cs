using System.Collections.Generic;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace Schedule2
{
    // The game's NPCs, each with the parts that walk it.
    internal static class Npcs
    {
        internal sealed class Item
        {
            public NPC Npc;
            public NPCMovement Move;
            public NavMeshAgent Agent;
            public Transform AgentTr;
        }

        /// <summary>
        /// Read fresh from NPCManager.NPCRegistry on every enumeration; missing NPCs are skipped,
        /// and one without movement or agent comes with those left null.
        /// </summary>
        public static IEnumerable<Item> All
        {
            get
            {
                var reg = NPCManager.NPCRegistry;
                for (int i = 0; reg != null && i < reg.Count; i++)
                {
                    var n = reg[i];
                    if (n == null) continue;
                    var mv = n.Movement;
                    var ag = mv != null ? mv._agent : null;
                    yield return new Item { Npc = n, Move = mv, Agent = ag, AgentTr = ag != null ? ag.transform : null };
                }
            }
        }
    }
}

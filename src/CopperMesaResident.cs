using S1API.Entities;
using UnityEngine;

namespace CopperMesaMod
{
    // One of Residents.People as a game NPC: dressed by Residents.Dress, a customer, and on a
    // day plan (morning spot at 07:00, afternoon at 12:00, evening at 18:00, home at 22:00).
    internal sealed class CopperMesaResident : NPC
    {
        private readonly int _i;

        /// <summary>
        /// Spawns Residents.People[i] at Residents.Arrive(i).
        /// </summary>
        public CopperMesaResident(int i) { _i = i; Spawn(); }

        protected override void ConfigurePrefab(NPCPrefabBuilder b)
        {
            Person p = Residents.People[_i];
            // home, morning, afternoon, evening
            Vector3[] w = Residents.Walk(_i);
            b.WithIdentity(p.Id, p.First, p.Last)
             .WithSpawnPosition(Residents.Arrive(_i))
             .WithAppearanceDefaults(av => Residents.Dress(av, p))
             .WithCustomerDefaults(c =>
             {
                 c.Likes = p.Likes; c.Affinities = p.Affinities; c.Standards = p.Standards;
                 c.MinSpend = p.MinSpend; c.MaxSpend = p.MaxSpend; c.MinOrders = p.MinOrders; c.MaxOrders = p.MaxOrders;
                 c.OrderDay = p.OrderDay; c.OrderTime = p.OrderTime;
             })
             .WithScheduleEntry(700, w[1]).WithScheduleEntry(1200, w[2]).WithScheduleEntry(1800, w[3]).WithScheduleEntry(2200, w[0]);
        }
    }
}

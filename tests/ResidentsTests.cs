/*
 * These tests check the mod's six residents once a save is entered. They check that the residents
 * spawn as registered, dressed customers at their arrival points. They also check that the
 * residents rest until the ride out and then walk their day plan. The movement update must not
 * hold them on a bus-line link. Their deals must meet at the suburbs bench, and they must be kept
 * active and above ground. Every test starts with Play.Enter, and index i in Residents.Spawned
 * pairs with index i in Residents.People, which the assertions rely on throughout.
 */
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace CopperMesaMod.Tests
{
    public class ResidentsTests
    {
        /// <summary>
        /// The index is the same as in Residents.People, so Npc(0) is the first person, whom the
        /// tests call rosa.
        /// </summary>
        private static NPC Npc(int i) => Residents.Spawned[i].gameObject.GetComponent<NPC>();

        /// <summary>
        /// The distance comparison is strict, so with the default 0.01 two points exactly 0.01
        /// apart count as apart.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b, float d = 0.01f) => Vector3.Distance(a, b) < d;

        [Fact]
        public void EnteringASaveSpawnsTheSixDressedAsCustomersAtTheStopWithTheirMarkersShown()
        {
            Play.Enter();
            Assert.Equal(6, Residents.Spawned.Count);
            for (int i = 0; i < 6; i++)
            {
                Person p = Residents.People[i];
                NPC n = Npc(i);
                Assert.Equal(p.First, n.FirstName);
                // Each resident must start at its own arrival point, Residents.Arrive(i), not at a
                // shared spot.
                Assert.True(Near(n.transform.position, Residents.Arrive(i)));
                Assert.Contains(n, NPCManager.NPCRegistry);
                Assert.NotNull(n.GetComponent<Customer>());
                var c = Residents.Spawned[i].Prefab.Customer;
                // The prefab's customer data mirrors the Person entry: Likes by reference
                // (Assert.Same), and the five tuning values by value, compared as one tuple.
                Assert.Same(p.Likes, c.Likes);
                Assert.Equal((p.Standards, p.MinSpend, p.MaxSpend, p.OrderDay, p.OrderTime), (c.Standards, c.MinSpend, c.MaxSpend, c.OrderDay, c.OrderTime));
            }
            // Only the first resident's look is checked in detail: hair path, skin cast from
            // Person.Skin, the first body layer as a path-and-colour pair, and the apron among the
            // accessories.
            var rosa = Residents.Spawned[0].Prefab.Avatar;
            Person r = Residents.People[0];
            Assert.Equal("Avatar/Hair/longcurly/LongCurly", rosa.HairPath);
            Assert.Equal((Color)r.Skin, rosa.SkinColor);
            Assert.Equal(("Avatar/Layers/Top/V-Neck", r.TopCol), rosa.BodyLayers[0]);
            Assert.Contains(("Avatar/Accessories/Waist/Apron/Apron", r.WaistCol), rosa.AccessoryLayers);
            // The potential-customer marker appears later than the spawn, so this polls up to 4
            // seconds until all six have a non-null, enabled one.
            Assert.True(Play.Until(() => Enumerable.Range(0, 6).All(i =>
            {
                var poi = Npc(i).GetComponent<Customer>()._potentialCustomerPoI_k__BackingField;
                return poi != null && poi.enabled;
            }), 4f));
        }

        [Fact]
        public void WithTheTownOffTheyRestAndSwitchedOnTheyWalkTheirDayPlan()
        {
            Play.Enter();
            Play.Enter();   // the second save of a session rests its people as the first did
            World.SetTime(1150);
            World.Wait(15f);   // past 12:00, when the plan sends everyone to the afternoon spot
            for (int i = 0; i < 6; i++)
            {
                // With the town off, the Schedule component stays disabled, so the noon change
                // moves no one and each stays exactly at its arrival point.
                Assert.False(Residents.Spawned[i].Schedule.enabled);
                Assert.False(Npc(i).Movement.IsMoving);
                Assert.True(Near(Npc(i).transform.position, Residents.Arrive(i)));
            }
            Play.RideOut();
            // Within 3 s of the ride out, all six must be moving toward the third point of their
            // own walk list, Walk(i)[2].
            Assert.True(Play.Until(() => Enumerable.Range(0, 6).All(i =>
                Npc(i).Movement.IsMoving && Near(Npc(i).Movement.CurrentDestination, Residents.Walk(i)[2])), 3f));
        }

        [Fact]
        public void ARiderBoundForTownIsPutDownAtTheTownsEndOfTheBusLineTheFrameHeGetsOn()
        {
            Play.Enter();
            Play.RideOut();
            // Destinations are read only after Nav.Ok is true, which gets up to 10 s.
            Assert.True(Play.Until(() => Nav.Ok, 10f));
            NPC rosa = Npc(0);
            Assert.False(Place.InArea(rosa.transform.position));   // still in Hyland Point, bound for town
            Assert.True(Place.InArea(rosa.Movement.CurrentDestination));
            // The game's own update would stand him on the link for a second; the mod skips it and
            // puts him down at once, so no frame ends with him on it.
            bool seenOnLink = false;
            Assert.True(Play.Until(() =>
            {
                // The flag is OR-accumulated every polled frame, so even one frame spent on the
                // link fails the test. Polling stops once Rosa is within 0.5 of the first line's
                // town end.
                seenOnLink |= rosa.Movement._agent.isOnOffMeshLink;
                return Near(rosa.transform.position, Nav.Lines[0].There, 0.5f);
            }, 40f));
            Assert.False(seenOnLink);
        }

        [Fact]
        public void TheGamesMovementUpdateIsSkippedOnlyOnABusLine()
        {
            Play.Enter();
            Assert.True(Play.Until(() => Nav.Ok, 10f));
            World.Wait(0.5f);   // the watch list has picked up the residents resting by the stop
            var line = Nav.Lines[0];
            NPCMovement mv = Npc(0).Movement;
            NavMeshAgent ag = mv._agent;
            // The start point is kept so each call of Crosses resets the agent there, and no case
            // carries over into the next.
            Vector3 at = ag.transform.position;
            // Held on the link by the game's update (autoTraverse crosses after a second): 40 calls are 1.3 s.
            bool Crosses(Vector3 from, Vector3 to, OffMeshLink own = null)
            {
                ag.transform.position = at;
                ag.isOnOffMeshLink = true;
                ag.currentOffMeshLinkData = new OffMeshLinkData { startPos = from, endPos = to, offMeshLink = own, valid = true };
                for (int k = 0; k < 40; k++) mv.Update();
                return !ag.isOnOffMeshLink && Near(ag.transform.position, to);
            }
            // The bus line without its own link is not crossed by the game's update, and the agent
            // is left where it was.
            Assert.False(Crosses(line.Here, line.There));
            Assert.True(Near(ag.transform.position, at));
            Assert.False(Crosses(line.There, line.Here));   // the way back is a bus line too
            // Endpoints that match no bus line are crossed as usual.
            Assert.True(Crosses(at, at + new Vector3(0f, 0f, 5f)));   // a game link of its own
            var gameLink = new GameObject("GameLink").AddComponent<OffMeshLink>();
            // The same bus-line endpoints are crossed once an OffMeshLink component owns the data,
            // so the skip is expected only for linkless data on a line.
            Assert.True(Crosses(line.Here, line.There, gameLink));   // a game link has its own finish
        }

        [Fact]
        public void EveryResidentMeetsForDealsAtTheSuburbsBusStopBench()
        {
            Play.Enter();
            // Single throws unless exactly one delivery location bears that name.
            var bench = Object.FindObjectsOfType<DeliveryLocation>().Single(d => d.LocationName == "Suburbs Bus Stop");
            // Each resident's default location becomes the bench only after a delay, so this waits
            // up to 12 s. The override component must point at the same object.
            Assert.True(Play.Until(() => Enumerable.Range(0, 6).All(i => Npc(i).GetComponent<Customer>().DefaultDeliveryLocation == bench), 12f));
            for (int i = 0; i < 6; i++) Assert.Same(bench, Npc(i).GetComponent<OverrideCustomerDealLocation>().Location);
            // Ada is one of the game's own NPCs, used here as a control.
            var ada = NPCManager.NPCRegistry.ToArray().Single(n => n.FirstName == "Ada");
            Assert.Null(ada.GetComponent<Customer>().DefaultDeliveryLocation);   // the game's own people keep theirs
        }

        [Fact]
        public void LocalsKeepsResidentsOnInCopperMesaAndAboveGround()
        {
            Play.Enter();
            NPC n = Npc(1);
            Assert.Equal("Copper Mesa", n.Region);
            // Both the object and the component are switched off; one frame later both must be
            // back on.
            n.gameObject.SetActive(false);
            n.enabled = false;
            World.Frame();
            Assert.True(n.gameObject.activeSelf);
            Assert.True(n.enabled);
            Vector3 stood = n.transform.position;
            // A drop to y -25 counts as under the world, so one frame later the resident is back
            // at the exact previous spot.
            n.transform.position = new Vector3(stood.x, -25f, stood.z);
            World.Frame();
            Assert.True(Near(n.transform.position, stood));
            n.transform.position = stood + new Vector3(0f, -10f, 0f);   // low, but not through the world
            World.Frame();
            Assert.True(Near(n.transform.position, stood + new Vector3(0f, -10f, 0f)));
        }
    }
}

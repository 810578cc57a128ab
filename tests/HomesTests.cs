/*
 * Tests Copper Mesa's buyable homes and plots end to end: buying at a sign, the order money is
 * taken in, the build areas and shelters registered with FortifyApi under coppermesa_home_N and
 * coppermesa_plot_N, doors, night lighting, the one-time note and an owned home's exact bounds.
 * Each test enters its own save; points near a building are given in its local frame and turned
 * into world points by At.
 */
using System.Linq;
using Il2CppScheduleOne;
using S1API.Money;
using S2_CM.FybCommon;
using UnityEngine;
using Xunit;

namespace CopperMesaMod.Tests
{
    public class HomesTests
    {
        private static Vector3 At(Transform root, float x, float y, float z) => root.TransformPoint(new Vector3(x, y, z));

        [Fact]
        public void BuyingAHomeAtItsSignTakesSavingsThenCashAndOpensTheDoor()
        {
            Play.Enter();
            Play.RideOut();
            var h = Homes.All[0];
            // $24,000 against $10,000 savings and $20,000 cash: savings are emptied first, then
            // $14,000 comes from cash, leaving $6,000.
            World.SetMoney(20000f, 10000f);
            Play.At(h.Sign);
            Assert.Contains("[E] Buy " + h.Name + " in Copper Mesa ($24,000)", World.Screen());
            Play.Key(KeyCode.E);
            Assert.Equal(0f, Money.GetOnlineBalance());
            Assert.Equal(6000f, Money.GetCashBalance());
            Assert.True(Homes.Owned(0));
            Assert.False(h.SignRoot.activeSelf);
            Assert.True(FortifyApi.BuildAreas.ContainsKey("coppermesa_home_0"));
            Assert.True(FortifyApi.Shelters.ContainsKey("coppermesa_home_0"));
            Assert.False(FortifyApi.BuildAreas.ContainsKey("coppermesa_home_1"));

            // The owner walks up to the door: it swings 100 degrees within a second.
            Play.At(At(h.Root, -1.5f, 0.3f, 6f));
            World.Wait(1f);
            Assert.Equal(1f, h.Open);
            // A 100 degree swing leaves the hinge at 360 − 100 = 260 about y, checked to within
            // one degree.
            Assert.Equal(260f, h.Hinge.localRotation.eulerAngles.y, 1f);

            // Too little money: the hint says what you have and the key buys nothing.
            var poor = Homes.All[1];
            Play.At(poor.Sign);
            // The $6,000 left is below $32,000, so E must buy nothing.
            Assert.Contains(poor.Name + ": $32,000 (you have $6,000)", World.Screen());
            Play.Key(KeyCode.E);
            Assert.False(Homes.Owned(1));
            Assert.Equal(6000f, Money.GetCashBalance());
            // Another's door stays shut.
            Play.At(At(poor.Root, -1.5f, 0.3f, 6f));
            World.Wait(1f);
            Assert.Equal(0f, poor.Open);

            // A guest is sent to the host.
            World.SetGuest(true);
            World.SetMoney(100000f, 0f);
            Play.At(Homes.All[2].Sign);
            Assert.Contains("The host can buy it.", Homes.Hint);
            Play.Key(KeyCode.E);
            Assert.False(Homes.Owned(2));
            Assert.Equal(100000f, Money.GetCashBalance());
        }

        [Fact]
        public void OwnedHomesLightUpAtNightAndTheNoteComesOnceAfterThirtySeconds()
        {
            Play.Enter(cash: 30000f);
            Play.At(Stop.Sign);
            Play.Key(KeyCode.E);
            // The ride is played by hand so the note's clock starts as soon as the homes exist,
            // before the bus arrives.
            Assert.True(Play.Until(() => Homes.All.Count > 0));
            float start = Time.unscaledTime;
            Assert.True(Play.Until(() => Place.FlatDist(Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position, Place.Arrive) < 0.5f));
            Play.At(Homes.All[0].Sign);
            Play.Key(KeyCode.E);
            Assert.True(Homes.Owned(0));

            // Lit needs at least one light, every light on, and each lit renderer using the lamp
            // material if its name contains "Light", else the glass one.
            bool Lit(Homes.Home h) => h.Lights.Count > 0 && h.Lights.All(l => l.enabled)
                && h.Lit.All(r => r.sharedMaterial.name == (r.gameObject.name.Contains("Light") ? "cm_home_lampon" : "cm_home_glasslit"));
            bool Dark(Homes.Home h) => h.Lights.All(l => !l.enabled)
                && h.Lit.All(r => r.sharedMaterial.name != "cm_home_lampon" && r.sharedMaterial.name != "cm_home_glasslit");
            World.Wait(2.1f);
            // At midday, set by Play.Enter, even the owned home is dark; at 2100 only the owned
            // one lights.
            Assert.True(Dark(Homes.All[0]));
            World.SetTime(2100);
            World.Wait(2.1f);
            Assert.True(Lit(Homes.All[0]));
            Assert.True(Dark(Homes.All[1]) && Dark(Homes.All[2]));

            // The note: not before 30 s from the first look at the homes, then once.
            World.Wait(29.8f - (Time.unscaledTime - start));
            Assert.DoesNotContain("Homes for sale in Copper Mesa", World.Screen());
            Assert.False(Homes.State.Told);
            Assert.True(Play.Until(() => Homes.State.Told, 0.5f));
            World.Wait(5f);
            Assert.Single(World.Screen().Split('\n'), l => l.Contains("Homes for sale in Copper Mesa"));
        }

        [Fact]
        public void BuyingAPlotAtItsSignLetsHouseBuilderPlaceOnIt()
        {
            Play.Enter();
            Play.RideOut();
            var p = Plots.All[0];
            var pad = At(p.Root, 2f, 0.5f, 1f);
            Assert.Equal("Buy Mesa View Plot first ($15,000, sign at the front of the plot).", World.Build(pad));
            Assert.Equal("accepted", World.Build(Place.Arrive));

            // $15,000 against $9,000 savings and $10,000 cash leaves savings at zero and $4,000
            // cash.
            World.SetMoney(10000f, 9000f);
            Play.At(p.Sign);
            Assert.Contains("[E] Buy Mesa View Plot ($15,000)", Plots.Hint);
            Play.Key(KeyCode.E);
            World.Frame();
            Assert.True(Plots.Owned(0));
            Assert.Equal(0f, Money.GetOnlineBalance());
            Assert.Equal(4000f, Money.GetCashBalance());
            Assert.False(p.SignRoot.activeSelf);
            Assert.True(FortifyApi.BuildAreas.ContainsKey("coppermesa_plot_0"));
            Assert.Equal("accepted", World.Build(pad));
            // The other plot is still someone else's to buy.
            Assert.StartsWith("Buy Sunset Plot first", World.Build(At(Plots.All[1].Root, 0f, 0.5f, 0f)));
        }

        [Fact]
        public void AnOwnedHomesYardAndHouseHaveTheirBounds()
        {
            Play.Enter();
            // Marked owned before the ride, so the home's areas are expected once the town is in,
            // with no purchase.
            Homes.State.Owned.Add(0);
            Play.RideOut();
            var h = Homes.All[0];
            var yard = FortifyApi.BuildAreas["coppermesa_home_0"].Inside;
            var house = FortifyApi.Shelters["coppermesa_home_0"];
            bool Y(float x, float y, float z) => yard(At(h.Root, x, y, z));
            bool H(float x, float y, float z) => house(At(h.Root, x, y, z));
            float front = 4.25f + h.Front;
            // Points just inside and just outside bound the yard at about ±6.4 in x, -6.75 at the
            // back, 4.25 + h.Front at the front, and -1.5 to 7.75 in height.
            Assert.True(Y(6.38f, 1f, 0f) && Y(-6.38f, 1f, 0f) && Y(0f, 1f, -6.73f) && Y(0f, 1f, front - 0.02f));
            Assert.False(Y(6.42f, 1f, 0f) || Y(-6.42f, 1f, 0f) || Y(0f, 1f, -6.77f) || Y(0f, 1f, front + 0.02f));
            Assert.True(Y(0f, -1.45f, 0f) && Y(0f, 7.7f, 0f));
            Assert.False(Y(0f, -1.55f, 0f) || Y(0f, 7.8f, 0f));

            // The house is tighter: about ±4.85 in x, ±4.1 in z and 0 to 3.75 in height.
            Assert.True(H(4.83f, 1f, 0f) && H(-4.83f, 1f, 0f) && H(0f, 1f, 4.08f) && H(0f, 1f, -4.08f));
            Assert.False(H(4.87f, 1f, 0f) || H(0f, 1f, 4.12f) || H(0f, 1f, -4.12f));
            Assert.True(H(0f, 0.05f, 0f) && H(0f, 3.7f, 0f));
            Assert.False(H(0f, -0.05f, 0f) || H(0f, 3.8f, 0f));
            // The yard reaches beyond the house.
            Assert.True(Y(0f, 1f, 6f) && !H(0f, 1f, 6f));
        }
    }
}

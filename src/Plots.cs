/*
 * Lays out purchasable building plots, sells them and blocks House Builder placement on plots the
 * player does not own. Build makes the pad, stakes, sign, standpipe and tap for each entry in
 * Specs, registers each as a PropKit property and fills All. Update runs each frame: it applies
 * each plot's build area through FortifyApi, shows the sign only while unowned, sets Hint near a
 * sign and calls Buy on the use key. Ownership is the index list Homes.State.Plots, and Buy adds
 * to it and clears Applied so the next Update adds the build area. PatchHouseBuilder postfixes Aim
 * so AimPost refuses spots over unowned plots.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Schedule2.Game;
using S2_CM.FybCommon;
using Il2CppScheduleOne.PlayerScripts;

namespace CopperMesaMod
{
    /// <summary>
    /// Public building plots along Mesa Avenue. Each 18x16 pad has four corner
    /// stakes, a "For sale" sign with its price, and a standpipe with a tap by the
    /// back corner. Buying a plot makes it a build area for House Builder; until
    /// then placement on it is refused.
    /// </summary>
    internal static class Plots
    {
        /// <summary>
        /// Pad width along local x and depth along local z; bounds tests use half of each, so a
        /// point is on a pad when |x| &lt;= 9 and |z| &lt;= 8.
        /// </summary>
        const float W = 18f, D = 16f;

        // (name, x, z, facing deg, price) - west side at x -26, east at x +26
        static readonly (string Name, float X, float Z, float Rot, float Price)[] Specs = {
            ("Mesa View Plot", -26f, 110f, 90f, 15000f),
            ("Sunset Plot", 26f, -110f, -90f, 15000f),
        };

        /// <summary>
        /// Build adds one entry per spec in order, so each Plot.Index equals its Specs position and
        /// is the key for ownership and build-area ids.
        /// </summary>
        public static readonly List<Plot> All = new List<Plot>();
        internal sealed class Plot
        {
            public int Index;
            public string Name;
            public float Price;
            public Transform Root;
            /// <summary>
            /// World point 1 m above the sign's base, used for the 3 m proximity test in Update.
            /// </summary>
            public Vector3 Sign;
            public GameObject SignRoot;
            /// <summary>
            /// False means the next Update calls Apply to sync the build area with ownership.
            /// </summary>
            public bool Applied;
        }

        /// <summary>
        /// Prompt text for the plot sign nearest the player; reset to null at the start of every
        /// Update.
        /// </summary>
        public static string Hint;

        /// <summary>
        /// Created once on the first Build and reused by later rebuilds.
        /// </summary>
        static Material _dirt, _post, _sign, _band;
        /// <summary>
        /// Set by the first PatchHouseBuilder call so Aim is never patched twice.
        /// </summary>
        static bool _gated;

        static float Bank
        {
            // A throwing money API reads as zero funds rather than an error.
            get { try { return S1API.Money.Money.GetOnlineBalance(); } catch { return 0f; } }
        }
        static float Cash
        {
            get { try { return S1API.Money.Money.GetCashBalance(); } catch { return 0f; } }
        }

        /// <summary>
        /// Searches every loaded assembly for the full type name, ignoring assemblies that throw,
        /// and returns the first match or null.
        /// </summary>
        static Type FindType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = a.GetType(name, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// False while the saved state or its plot list has not been loaded.
        /// </summary>
        public static bool Owned(int i)
        {
            return Homes.State != null && Homes.State.Plots != null && Homes.State.Plots.Contains(i);
        }

        public static void Clear()
        {
            foreach (var p in All)
            {
                // Same id format as Apply, so each plot's area is removed; failures are ignored so
                // the list is still cleared.
                try { FortifyApi.RemoveBuildArea("coppermesa_plot_" + p.Index); }
                catch { }
            }
            All.Clear();
            Hint = null;
        }

        public static void Build(Transform parent)
        {
            // Clearing first keeps a rebuild from duplicating All entries or leaving stale build
            // areas.
            Clear();
            if (_dirt == null)
            {
                _dirt = Shapes.M("cm_plot_dirt", new Color(0.72f, 0.55f, 0.38f), 0.05f, 0f);
                _post = Shapes.M("cm_plot_post", new Color(0.35f, 0.24f, 0.14f), 0.20f, 0f);
                _sign = Shapes.M("cm_plot_sign", new Color(0.95f, 0.94f, 0.90f), 0.3f, 0f);
                _band = Shapes.M("cm_plot_band", new Color(0.72f, 0.36f, 0.16f), 0.3f, 0f);
            }
            for (int i = 0; i < Specs.Length; i++)
            {
                var (name, x, z, rot, price) = Specs[i];
                Transform root = Shapes.Obj(parent, "Plot_" + name.Replace(" ", "")).transform;
                root.localPosition = new Vector3(x, 0f, z);
                root.localRotation = Quaternion.Euler(0f, rot, 0f);

                var p = new Plot { Index = i, Name = name, Price = price, Root = root };
                Shapes.Box(root, new Vector3(0, 0.06f, 0), new Vector3(W, 0.12f, D), _dirt, 0f, true, "Pad");
                // Stakes sit at ±8.9, ±7.9, just inside the 9 by 8 half extents of the pad.
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sz in new[] { -1f, 1f })
                        Shapes.Box(root, new Vector3(sx * 8.9f, 0.5f, sz * 7.9f), new Vector3(0.14f, 1f, 0.14f), _post, 0f, false, "Stake");

                // For-sale sign at the street end
                var sp = new Vector3(5.4f, 0f, 9.2f);
                var sg = Shapes.Obj(root, "ForSaleSign").transform;
                p.SignRoot = sg.gameObject;
                Shapes.Box(sg, sp + new Vector3(0, 0.75f, 0), new Vector3(0.09f, 1.5f, 0.09f), _post, 0f, false, "SignPost");
                Shapes.Box(sg, sp + new Vector3(0, 1.15f, 0), new Vector3(1.4f, 0.8f, 0.05f), _sign, 0f, false, "SignBoard");
                Shapes.Box(sg, sp + new Vector3(0, 1.48f, 0.03f), new Vector3(1.4f, 0.14f, 0.01f), _band, 0f, false, "SignBand");
                p.Sign = root.TransformPoint(sp + new Vector3(0f, 1.0f, 0f));
                // "PLOT FOR SALE" strip across the head, and the price card under it
                Hangouts.Text(sg, "PLOT FOR SALE", sp + new Vector3(0, 1.48f, 0.04f), new Vector2(1.3f, 0.12f), Color.white);
                Hangouts.Text(sg, name + "\n$" + price.ToString("N0") + "\nBuild with House Builder", sp + new Vector3(0, 1.12f, 0.035f), new Vector2(1.25f, 0.6f), new Color(0.12f, 0.12f, 0.14f));

                // standpipe by the back corner
                Shapes.Box(root, new Vector3(-8.4f, 0.5f, -7.4f), new Vector3(0.12f, 1f, 0.12f), _post, 0f, false, "Standpipe");
                Hangouts.Tap(root, new Vector3(-8.4f, 0.9f, -7.33f), 0f);

                // register the plot as a property, usable once it is owned
                PropKit.Register("cm_plot" + i, "Copper Mesa - " + name, () => p.Root,
                    new Vector3(0, 0.13f, 0), 17.3f, 15.3f, () => Owned(p.Index), 12f, false);
                // Dock for the same id as the registration above; that registration's lambdas
                // capture p, so they read the current Root and ownership on every call.
                PropKit.SetDock("cm_plot" + i, new Vector3(-5.4f, 0.13f, 6f), 0f);
                All.Add(p);
            }
            CopperMesaCore.Log.Msg("Copper Mesa: " + All.Count + " building plots on Mesa Avenue.");
        }

        // ---- plot bounds ----

        /// <summary>True when the point is over any plot.</summary>
        public static bool InPlot(Vector3 p)
        {
            foreach (var pl in All)
            {
                if (pl.Root == null) continue;
                Vector3 l = pl.Root.InverseTransformPoint(p);
                // Local y must lie between -1.5 and 40, so points far below or above the pad do
                // not count; a point at local (9, 0, -8) is inside, (9.1, 0, 0) is not.
                if (Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f && l.y > -1.5f && l.y < 40f) return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as InPlot but returns the first matching plot, or null.
        /// </summary>
        static Plot PlotAt(Vector3 p)
        {
            foreach (var pl in All)
            {
                if (pl.Root == null) continue;
                Vector3 l = pl.Root.InverseTransformPoint(p);
                if (Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f && l.y > -1.5f && l.y < 40f) return pl;
            }
            return null;
        }

        // adds the plot's build area when owned, removes it otherwise
        static void Apply(Plot p)
        {
            // Set before the call, so a throwing FortifyApi call is not retried every frame.
            p.Applied = true;
            try
            {
                if (Owned(p.Index))
                {
                    // This area test checks only x and z, with no height band unlike PlotAt.
                    FortifyApi.AddBuildArea("coppermesa_plot_" + p.Index,
                        v => { var l = p.Root.InverseTransformPoint(v); return Mathf.Abs(l.x) <= W * 0.5f && Mathf.Abs(l.z) <= D * 0.5f; },
                        p.Root);
                }
                else FortifyApi.RemoveBuildArea("coppermesa_plot_" + p.Index);
            }
            catch { }
        }

        // ---- per frame ----
        public static void Update()
        {
            Hint = null;
            var pl = Player.Local;
            if (pl == null) return;
            Vector3 pp = pl.transform.position;
            foreach (var p in All)
            {
                if (p.Root == null) continue;
                // the for-sale sign is hidden once you own the plot
                if (!p.Applied) Apply(p);
                bool own = Owned(p.Index);
                // Calls SetActive only when the sign's state is wrong: active exactly while the
                // plot is unowned.
                if (p.SignRoot != null && p.SignRoot.activeSelf == own) p.SignRoot.SetActive(!own);
                // Only a plot whose sign is within 3 m produces a hint; the first such plot in All
                // decides.
                if (Vector3.Distance(pp, p.Sign) > 3f) continue;
                if (Owned(p.Index)) { Hint = p.Name + ": your plot. Build on it with House Builder."; return; }
                if (FortifyApi.IsGuest) { Hint = p.Name + ": $" + p.Price.ToString("N0") + ". The host can buy it."; return; }
                // Bank and cash are pooled: with 10000 in the bank and 6000 cash, 16000 covers a
                // 15000 plot and the buy prompt shows.
                float funds = Bank + Cash;
                Hint = funds >= p.Price ? "[" + FortifyApi.UseKey + "] Buy " + p.Name + " ($" + p.Price.ToString("N0") + "), then build on it with House Builder"
                    : p.Name + ": $" + p.Price.ToString("N0") + " (you have $" + funds.ToString("N0") + ")";
                if (funds >= p.Price && FortifyApi.KeyDown(FortifyApi.UseKey)) { Buy(p); return; }
                // Stops at the first nearby plot, so later plots in All skip Apply and sign
                // toggling this frame.
                break;
            }
        }

        // ---- buying ----
        internal static void Buy(Plot p)
        {
            // Takes the whole price from the bank if it covers it; otherwise empties the bank and
            // takes the rest in cash, relying on the caller's combined-funds check.
            float bank = Bank, price = p.Price;
            try
            {
                if (bank >= price) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -price, 1f, p.Name + " in Copper Mesa");
                else
                {
                    // Example: bank 10000 and price 15000 gives an online charge of 10000 and a
                    // cash charge of 5000.
                    if (bank > 0f) S1API.Money.Money.CreateOnlineTransaction("Copper Mesa Realty", -bank, 1f, p.Name + " in Copper Mesa");
                    S1API.Money.Money.ChangeCashBalance(-(price - bank), true, true);
                }
            }
            catch (Exception e) { CopperMesaCore.Log.Warning("Copper Mesa: the payment didn't go through (" + e.Message + ")."); return; }

            // Guard keeps a repeat purchase from adding a duplicate index.
            if (!Homes.State.Plots.Contains(p.Index)) Homes.State.Plots.Add(p.Index);
            p.Applied = false; // re-apply this plot's build area on the next update
            // Saved after the state change so ownership survives a reload.
            Homes.Save();
            FortifyApi.Notify(p.Name + " is yours", "Build on it with House Builder. Your items place on it like any property, deliveries come to its bay and the tap by the back corner fills watering cans.");
        }

        // ---- the placement rule, on House Builder ----
        public static void PatchHouseBuilder(Harmony h)
        {
            if (_gated) return;
            _gated = true;
            // Both builder type names are tried; a missing type is skipped and any other failure
            // is logged and skipped per name.
            foreach (string t in new[] { "HouseBuilder.Building", "HoldTheFort.Building" })
            {
                try
                {
                    Type type = FindType(t);
                    if (type == null) continue;
                    var aim = AccessTools.Method(type, "Aim");
                    // Postfix only: the original Aim runs first and AimPost adjusts its result.
                    if (aim != null) h.Patch(aim, null, new HarmonyMethod(typeof(Plots), "AimPost"), null, null);
                }
                catch (Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: " + t + " plot gate skipped (" + e.Message + ")."); }
            }
        }
        // refuse placement on a plot you don't own
        static void AimPost(ref bool __result, ref Vector3 pos, ref string problem)
        {
            // Only turns an accepted placement into a refusal, never accepts one Aim rejected, and
            // tests the pos Aim produced.
            try
            {
                if (!__result) return;
                var pl = PlotAt(pos);
                if (pl != null && !Owned(pl.Index)) { __result = false; problem = "Buy " + pl.Name + " first ($" + pl.Price.ToString("N0") + ", sign at the front of the plot)."; }
            }
            catch { }
        }

        /// <summary>
        /// Debug line listing each plot's ownership and sign position to one decimal.
        /// </summary>
        internal static string Dev()
        {
            var sb = new StringBuilder();
            foreach (var p in All) sb.Append(p.Name + " owned " + Owned(p.Index) + " sign " + p.Sign.ToString("F1") + " | ");
            return sb.ToString();
        }
    }
}

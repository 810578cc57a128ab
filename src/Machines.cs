/*
 * Runs small paid arcade games in a centred menu. Start picks a game and opens the menu. Update,
 * called each frame, advances a phase machine (0 ready, 1 running, 2 coasting, 3 showing a
 * result). Draw paints the panel for the game's kind: a lamp ring, a stopwatch or a claw. Each go
 * takes its cost from cash through PayFor, and winnings go back through Money. All state lives in
 * static fields, and Start refuses while a game is open, so only one game runs at a time;
 * StillHere lets the caller end it when the player leaves.
 */
using System;
using HarmonyLib;
using MelonLoader;
using S1API.Money;
using S2_CM.FybCommon;
using UnityEngine;

namespace CopperMesaMod
{
    internal static class Machines
    {
        private const string MenuName = "cm_game";
        public static bool Open { get; private set; }

        /// <summary>
        /// Checked on every Update; when set and returning false, the game closes as if Escape were
        /// pressed.
        /// </summary>
        public static System.Func<bool> StillHere;
        private static ArcadeGame _g;
        private static int _phase;
        private static float _t;
        private static float _pos;
        private static float _speed;
        private static float _coast;
        private static float _openedAt;
        private static string _result;
        private static Color _resultColor;
        private static readonly System.Random Rnd = new System.Random();

        // The four cabinets, in the row at the door. Cabinet n (0-based)
        // always has this game, so putting a game somewhere else never makes
        // it behave differently.
        private static readonly ArcadeGame[] Cabinets = new[]
        {
            new ArcadeGame { Name = "Lucky Lights",        Cost = 5,  Kind = 0, Color = new Color(1.0f, 0.25f, 0.65f) },
            new ArcadeGame { Name = "Stop the Clock",      Cost = 5,  Kind = 1, Color = new Color(0.2f, 0.85f, 1.0f) },
            new ArcadeGame { Name = "Lucky Lights Deluxe", Cost = 5,  Kind = 0, Color = new Color(1.0f, 0.8f, 0.15f) },
            new ArcadeGame { Name = "Stop the Clock Turbo",Cost = 5,  Kind = 1, Color = new Color(0.4f, 1.0f, 0.3f) },
        };

        public static readonly ArcadeGame Claw = new ArcadeGame { Name = "the claw", Cost = 10, Kind = 2, Color = new Color(1.0f, 0.3f, 0.7f) };

        /// <summary>
        /// Wraps the index, so cabinet 5 gets 5 % 4 = 1, Stop the Clock.
        /// </summary>
        public static ArcadeGame ForCabinet(int n) { return Cabinets[n % Cabinets.Length]; }

        /// <summary>
        /// Refuses without touching cash when the balance is below the cost, so a player with $4
        /// cannot start a $5 go.
        /// </summary>
        private static bool PayFor(float cost)
        {
            if (Money.GetCashBalance() < cost) return false;
            Money.ChangeCashBalance(-cost);
            return true;
        }

        /// <summary>
        /// Ignored while a game is open. Resets phase, result, time and position, and records the
        /// open time that Press checks.
        /// </summary>
        public static void Start(ArcadeGame g)
        {
            if (Open || g == null) return;
            _g = g; _phase = 0; _result = null; _t = 0; _pos = 0;
            _openedAt = UnityEngine.Time.unscaledTime;
            Open = true;
            FortifyApi.OpenMenu(MenuName);
        }
        public static void Close()
        {
            if (!Open) return;
            Open = false;
            FortifyApi.CloseMenu(MenuName);
        }

        // The prize on each of the sixteen lamps; the rest pay nothing.
        private const int Lamps = 16;
        /// <summary>
        /// Six of the sixteen lamps pay: lamp 0 pays $40, lamps 4 and 12 pay $10, and lamps 2, 7
        /// and 10 pay $5.
        /// </summary>
        private static float Prize(int lamp)
        {
            switch (lamp)
            {
                case 0:  return 40;   // the one you remember
                case 2:  case 7: case 10: return 5;
                case 4:  case 12: return 10;
                default: return 0;
            }
        }

        /// <summary>
        /// Space or Return count at once; the use key counts only 0.2 s after opening, so the press
        /// that opened the menu is not read as a go.
        /// </summary>
        private static bool Press()
        {
            return FortifyApi.KeyDown(KeyCode.Space) || (FortifyApi.KeyDown(FortifyApi.UseKey) && UnityEngine.Time.unscaledTime > _openedAt + 0.2f) || FortifyApi.KeyDown(KeyCode.Return);
        }

        public static void Update()
        {
            if (!Open) return;
            if ((StillHere != null && !StillHere()) || FortifyApi.KeyDown(KeyCode.Escape)) { Close(); return; }
            float dt = UnityEngine.Time.unscaledDeltaTime;
            switch (_phase)
            {
                case 0:   // ready: putting money in starts the reel
                case 3:
                    if (Press())
                    {
                        // A failed payment goes to phase 3 with a message, so the next press tries
                        // to pay again.
                        if (!PayFor(_g.Cost)) { _result = "Not enough money for a go."; _resultColor = new Color(1f, 0.5f, 0.4f); _phase = 3; return; }
                        _phase = 1; _t = 0; _result = null;
                        _pos = (float)Rnd.NextDouble() * Lamps;            // every coin drops at a random lamp
                        // Speeds are lamps per second for the ring (26 for Deluxe, 20 otherwise)
                        // and the PingPong rate for the claw.
                        _speed = _g.Kind == 2 ? 0.55f
                               : (_g.Name.Contains("Deluxe") ? 26f : 20f);
                    }
                    break;
                case 1:   // spinning / clock running / claw travelling
                    // Turbo runs its time 1.6 times faster, so its clock reaches 10.00 after 6.25
                    // real seconds.
                    _t += dt * (_g.Name.Contains("Turbo") ? 1.6f : 1f);
                    // The ring wraps at 16 lamps. The claw's PingPong of _t * 0.55 goes from 0 to
                    // 1 and back, one crossing about every 1.8 s.
                    if (_g.Kind == 0) _pos = (_pos + _speed * dt) % Lamps;
                    else if (_g.Kind == 2) _pos = UnityEngine.Mathf.PingPong(_t * _speed, 1f);
                    // A clock left running ends itself at 13 on its display, which is 3 s off and
                    // pays nothing.
                    if (_g.Kind == 1 && _t > 13f) { FinishClock(); return; }
                    if (Press())
                    {
                        if (_g.Kind == 1) { FinishClock(); return; }
                        // The ring and claw do not stop at once; phase 2 starts from the current
                        // speed.
                        _phase = 2; _coast = 0; _speedLeft = _speed;
                    }
                    break;
                case 2:   // the lamp coasts a little after you stop it, like the real thing
                    // The claw is judged after 1.2 s of coasting, while its position stays where
                    // it was stopped and Draw shows the drop.
                    _coast += dt;
                    if (_g.Kind == 0)
                    {
                        // It clearly slows on its way to a stop.
                        _speedLeft = Mathf.MoveTowards(_speedLeft, 0f, dt * (_speed / (1.1f + (float)Rnd.NextDouble() * 0.9f)));
                        // Deceleration is the start speed divided by a factor redrawn each frame
                        // between 1.1 and 2.0. From 20 lamps per second the light slows by roughly
                        // 10 to 18 per second and runs on for about 11 to 20 lamps.
                        _pos = (_pos + _speedLeft * dt) % Lamps;
                        if (_speedLeft <= 0.01f) { FinishRing(); return; }
                    }
                    else if (_coast > 1.2f) FinishClaw();
                    break;
            }
        }

        private static float _speedLeft;

        /// <summary>
        /// Always ends in phase 3 with the message shown. A win is credited to cash and shown in
        /// green; a loss is shown in orange. A failed credit is swallowed, but the win message
        /// still shows.
        /// </summary>
        private static void Pay(float won, string text)
        {
            _phase = 3;
            if (won > 0) { try { Money.ChangeCashBalance(won); } catch { } _result = text; _resultColor = new Color(0.5f, 1f, 0.5f); }
            else { _result = text; _resultColor = new Color(1f, 0.75f, 0.5f); }
        }

        /// <summary>
        /// The lamp under the light is the whole part of _pos, so 12.7 falls on lamp 12 and pays
        /// $10.
        /// </summary>
        private static void FinishRing() { float w = Prize(Mathf.FloorToInt(_pos) % Lamps); Pay(w, w >= 40 ? "JACKPOT! $40" : w > 0 ? "You win $" + w.ToString("0") : "So close. Again?"); }
        private static void FinishClock()
        {
            // Pays by distance from 10.00 s: within 0.02 s pays $50, within 0.06 s pays $15,
            // within 0.15 s pays $5. A stop at 10.05 is 0.05 off and wins $15.
            float d = Mathf.Abs(_t - 10f);
            float w = d <= 0.02f ? 50 : d <= 0.06f ? 15 : d <= 0.15f ? 5 : 0;
            Pay(w, _t.ToString("0.00") + " s.  " + (w >= 50 ? "PERFECT! $50" : w > 0 ? "You win $" + w.ToString("0") : "Not even close. Again?"));
        }
        private static void FinishClaw()
        {
            // Centre means within 0.12 of the middle, so _pos must lie between 0.38 and 0.62. Even
            // then the grab holds only 55% of the time, and a hold is paid as $20 cash.
            bool centre = Mathf.Abs(_pos - 0.5f) < 0.12f;
            if (centre && Rnd.NextDouble() < 0.55)
            {
                bool gave = false;
                _phase = 3; _result = gave ? "Got one! A plush bear for your collection." : "Got one, but your pockets are full. the attendant gives you $20 instead.";
                if (!gave) { try { Money.ChangeCashBalance(20f); } catch { } }
                _resultColor = new Color(0.5f, 1f, 0.5f);
            }
            else Pay(0, centre ? "It slipped right out of the claw!" : "The claw closes on nothing.");
        }

        private static string Rules()
        {
            switch (_g.Kind)
            {
                case 0:  return "Stop the light. It coasts on a little. Jackpot $40, gold $10, silver $5.";
                case 1:  return "Stop the clock on exactly 10.00 seconds. Spot on $50, close $15, near $5.";
                default: return "Drop the claw over the bear. If it grabs, the bear is yours.";
            }
        }

        public static void Draw()
        {
            if (!Open || _g == null) return;
            // The panel is a fixed 560 by 470 centred on screen; the ring and clock draw around a
            // point 230 px below its top.
            float w = 560f, h = 470f;
            Rect panel = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            FortifyApi.UiFill(panel, new Color(0.03f, 0.02f, 0.06f, 0.96f));
            FortifyApi.UiFrame(panel, _g.Color, 3f);
            FortifyApi.UiText(new Rect(panel.x, panel.y + 12, w, 40), _g.Name.ToUpperInvariant(), 28, _g.Color, TextAnchor.MiddleCenter, true);

            Vector2 c = new Vector2(panel.center.x, panel.y + 230);
            if (_g.Kind == 0) DrawRing(c);
            else if (_g.Kind == 1) DrawClock(c);
            else DrawClaw(panel);

            // While running, the hint names the stop key; while coasting it shows dots; otherwise
            // it shows the price, the way out and the current cash.
            string hint = _phase == 1
                ? (_g.Kind == 2 ? "Space: drop the claw" : "Space: STOP")
                : _phase == 2 ? "..." : "Space: play ($" + _g.Cost.ToString("0") + ")     Esc: walk away     Cash $" + Money.GetCashBalance().ToString("N0");
            if (_result != null && _phase == 3)
                FortifyApi.UiText(new Rect(panel.x, panel.yMax - 96, w, 36), _result, 22, _resultColor, TextAnchor.MiddleCenter, true);
            FortifyApi.UiText(new Rect(panel.x, panel.yMax - 50, w, 36), hint, 16, new Color(0.85f, 0.85f, 0.9f), TextAnchor.MiddleCenter, true);
            // The rules show only before the first go, because a result stays set from then on.
            if (_phase == 0 && _result == null)
                FortifyApi.UiText(new Rect(panel.x + 20, panel.y + 52, w - 40, 28), Rules(), 14, new Color(0.75f, 0.75f, 0.85f), TextAnchor.MiddleCenter, true);
        }
        private static void DrawRing(Vector2 c)
        {
            float R = 140f;
            int cur = Mathf.FloorToInt(_pos) % Lamps;
            for (int i = 0; i < Lamps; i++)
            {
                // Lamp 0 sits at the top and the numbers run clockwise on screen, since GUI y
                // grows downward; lamp 4 is at the right.
                float a = (i / (float)Lamps) * Mathf.PI * 2f - Mathf.PI / 2f;
                Vector2 p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * R;
                float pay = Prize(i);
                // Colour follows the prize: red for $40, gold for $10, silver for $5 and dark for
                // nothing.
                Color lit = pay >= 40 ? new Color(0.9f, 0.1f, 0.1f) : pay >= 10 ? new Color(0.85f, 0.65f, 0.1f) : pay > 0 ? new Color(0.6f, 0.65f, 0.75f) : new Color(0.2f, 0.18f, 0.28f);
                // No lamp is highlighted before the first go.
                bool here = (i == cur) && _phase != 0;
                float s = here ? 34f : 26f;
                Rect r = new Rect(p.x - s / 2, p.y - s / 2, s, s);
                FortifyApi.UiFill(r, here ? Color.white : lit * 0.8f);
                FortifyApi.UiFrame(r, lit, here ? 4 : 2);
                if (pay > 0) FortifyApi.UiText(new Rect(p.x - 30, p.y + 16, 60, 18), "$" + pay.ToString("0"), 12, lit, TextAnchor.MiddleCenter, true);
            }
            FortifyApi.UiText(new Rect(c.x - 100, c.y - 20, 200, 40), "LUCKY", 26, _g.Color, TextAnchor.MiddleCenter, true);
        }
        private static void DrawClock(Vector2 c)
        {
            // Once the time passes 3 s while running, it is hidden as ?.??, so the player must
            // count the rest; other phases show the real time.
            string t = (_t > 3 && _phase == 1 ? -1f : _t) < 0 ? "?.??" : _t.ToString("00.00");
            Rect face = new Rect(c.x - 170, c.y - 60, 340, 120);
            FortifyApi.UiFill(face, new Color(0f, 0f, 0f, 0.9f));
            FortifyApi.UiFrame(face, _g.Color, 3f);
            FortifyApi.UiText(face, t, 64, _phase == 3 ? _resultColor : _g.Color, TextAnchor.MiddleCenter, true);
            FortifyApi.UiText(new Rect(c.x - 200, c.y + 70, 400, 24), "target  10.00", 16, new Color(0.7f, 0.7f, 0.8f), TextAnchor.MiddleCenter, true);
        }
        private static void DrawClaw(Rect panel)
        {
            // Rail across the top, the gantry moving, the cable and the claw, and the prizes below.
            Rect bar = new Rect(panel.x + 60, panel.y + 90, panel.width - 120, 250);
            FortifyApi.UiFill(bar, new Color(0.1f, 0.12f, 0.2f, 0.9f));
            FortifyApi.UiFrame(bar, _g.Color, 2f);
            float target = bar.center.x;
            FortifyApi.UiFill(new Rect(target - 22, bar.yMax - 60, 44, 50), new Color(1f, 0.45f, 0.7f));   // the bear
            FortifyApi.UiText(new Rect(target - 40, bar.yMax - 82, 80, 20), "BEAR", 13, Color.white, TextAnchor.MiddleCenter, true);
            for (int i = 0; i < 6; i++)
            {
                // With a 440 px bar the six slots are 80 px apart. The two nearest the centre, 40
                // px off each side, are skipped, leaving four prizes around the bear.
                float cx = bar.x + 20 + i * ((bar.width - 40) / 5f);
                if (Mathf.Abs(cx - target) < 50f) continue;   // the bear is only the middle one
                FortifyApi.UiFill(new Rect(cx - 16, bar.yMax - 40, 32, 32), new Color(0.3f + 0.1f * i, 0.6f, 0.9f - 0.1f * i));
            }
            // _pos from 0 to 1 maps across the bar inside a 20 px margin, the same range as the
            // slots.
            float x = bar.x + 20 + _pos * (bar.width - 40);
            // During coasting the cable lowers 150 px over its first 0.6 s.
            float drop = _phase == 2 ? Mathf.Clamp01(_coast / 0.6f) * 150f : 0f;
            FortifyApi.UiFill(new Rect(x - 2, bar.y, 4, 40 + drop), new Color(0.8f, 0.8f, 0.85f));
            FortifyApi.UiFill(new Rect(x - 16, bar.y + 40 + drop, 32, 10), new Color(0.85f, 0.85f, 0.9f));
            FortifyApi.UiFill(new Rect(x - 16, bar.y + 50 + drop, 6, 16), new Color(0.85f, 0.85f, 0.9f));
            FortifyApi.UiFill(new Rect(x + 10, bar.y + 50 + drop, 6, 16), new Color(0.85f, 0.85f, 0.9f));
        }
    }
}

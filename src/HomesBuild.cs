/*
 * Keeps a loading screen up while the mod works, and defines two plain data types. LoadScreen
 * first tries to reopen the game's own LoadingScreen singleton; when that fails or the screen is
 * already open, it falls back to a full-screen overlay that fades in and out. Callers call Open,
 * feed Status while working, then call Close. LateUpdate must run each frame to fade the overlay
 * and copy text into the game's labels, and Draw must run each GUI pass to paint the overlay.
 * HomesSave holds two lists and a flag, and Lot describes a placement with position, yaw, scale
 * and footprints.
 */
using System;
using System.Collections.Generic;
using S2_CM.FybCommon;
using UnityEngine;

namespace CopperMesaMod
{
    /// <summary>
    /// Holds two integer lists and a flag; both lists start empty, so a freshly made instance never
    /// holds null.
    /// </summary>
    internal sealed class HomesSave
    {
        public List<int> Owned { get; set; } = new List<int>();
        public List<int> Plots { get; set; } = new List<int>();
        public bool Told { get; set; }
    }

    internal static class LoadScreen
    {
        // Draws our own screen if the game's loading screen cannot be reopened.

        private static bool _open;
        public static bool IsOpen { get { return _open; } }

        private static bool _game;
        /// <summary>
        /// True once the screen should be hiding the world. With the overlay, that needs it to be
        /// practically opaque. With the game's screen, either its canvas group reaches 0.99 alpha
        /// or 1.6 s have passed since Open, which also covers a group that cannot be read.
        /// </summary>
        public static bool Covered
        {
            get
            {
                if (!_open) return false;
                if (_overlay) return _alpha >= 0.999f;
                try
                {
                    if (_ls != null && _ls.Group != null && _ls.Group.alpha >= 0.99f) return true;
                }
                catch { }
                return Time.unscaledTime - _openedAt > 1.6f;
            }
        }
        private static float _openedAt;
        private static float _closedAt;
        /// <summary>
        /// Each call resets message, status and progress. If the game's screen is found already
        /// open, or fetching it throws, the overlay is used instead, starting at alpha 0 so it
        /// fades in.
        /// </summary>
        public static void Open(string message)
        {
            _open = true;
            _closing = false;
            _openedAt = Time.unscaledTime;
            _message = message ?? "";
            _status  = "";
            _progress = 0f;
            _game = false;
            _overlay = false;
            try
            {
                _ls = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.LoadingScreen>.Instance;
                if (_ls != null && !_ls.IsOpen) { _ls.Open(false); _game = true; }
            }
            catch (Exception e) { CopperMesaCore.Log.Msg("Copper Mesa: using its own loading screen (" + e.Message + ")."); _game = false; }
            if (!_game) { _overlay = true; _alpha = 0f; }
        }

        public static void Status(string status, float progress)
        {
            _status = status ?? "";
            // Progress is clamped to 0..1, so the bar and the percentage never run past their
            // ends; 1.3 becomes 1.
            _progress = Mathf.Clamp01(progress);
        }

        /// <summary>
        /// A second Close does nothing. The overlay is not hidden at once: _closing lets LateUpdate
        /// fade it to zero before switching it off.
        /// </summary>
        public static void Close()
        {
            if (!_open) return;
            _open = false;
            _closedAt = Time.unscaledTime;
            if (_game)
            {
                try { if (_ls != null) _ls.Close(); } catch { }
                _game = false;
            }
            if (_overlay) _closing = true;
        }

        public static void Reset()
        {
            // A new save: any screen still open closes first.
            if (_game) { try { if (_ls != null && _ls.IsOpen) _ls.Close(); } catch { } }
            // Unlike Close, the overlay is dropped at once with alpha 0, with no fade.
            _open = false; _game = false; _overlay = false; _closing = false; _alpha = 0f;
        }

        private static bool _overlay;
        private static bool _closing;
        private static float _alpha;
        private static float _progress;
        private static string _message = "";
        private static string _status = "";
        private static Il2CppScheduleOne.UI.LoadingScreen _ls;

        public static void LateUpdate()
        {
            if (_overlay)
            {
                float to = _open ? 1f : 0f;
                // Alpha moves at 3.5 per second, so a full fade in or out takes about 0.29 s.
                _alpha = Mathf.MoveTowards(_alpha, to, Time.unscaledDeltaTime * 3.5f);
                if (_closing && _alpha <= 0.001f) { _overlay = false; _closing = false; }
            }
            // Keep the game's own screen's words updated.
            if (!_open || !_game || _ls == null) return;
            try
            {
                // With status "Loading" and progress 0.453 the label reads "Loading  45%"; an
                // empty status gives an empty label. Each label is written only when its text
                // differs.
                string want = _status.Length > 0 ? _status + "  " + Mathf.RoundToInt(_progress * 100) + "%" : "";
                if (_ls.LoadStatusLabel != null && _ls.LoadStatusLabel.text != want) _ls.LoadStatusLabel.text = want;
                if (_ls.LoadingMessageLabel != null && _ls.LoadingMessageLabel.text != _message) _ls.LoadingMessageLabel.text = _message;
            }
            catch { }
        }

        public static void Draw()
        {
            // Nothing is painted while the overlay is fully faded out; every colour carries
            // _alpha, so the whole screen fades together.
            if (!_overlay || _alpha <= 0.001f) return;
            float w = Screen.width, h = Screen.height;
            FortifyApi.UiFill(new Rect(0, 0, w, h), new Color(0.09f, 0.055f, 0.04f, _alpha));
            FortifyApi.UiFill(new Rect(0, h * 0.36f, w, h * 0.20f), new Color(0.55f, 0.24f, 0.10f, _alpha * 0.85f));
            FortifyApi.UiFill(new Rect(0, h * 0.56f, w, h * 0.012f), new Color(0.95f, 0.60f, 0.25f, _alpha));
            Color c = new Color(1f, 0.95f, 0.88f, _alpha);
            FortifyApi.UiText(new Rect(0, h * 0.38f, w, h * 0.10f), "COPPER MESA", Mathf.RoundToInt(h * 0.07f), c, TextAnchor.MiddleCenter, true);
            FortifyApi.UiText(new Rect(0, h * 0.47f, w, h * 0.06f), _message, Mathf.RoundToInt(h * 0.024f), c, TextAnchor.MiddleCenter);
            // The bar spans the middle 40% of the width at 70% height and is at least 6 px tall.
            // Its fill is the bar width times progress, so 0.5 on a 1920-wide screen fills 384 of
            // 768 px.
            Rect bar = new Rect(w * 0.30f, h * 0.70f, w * 0.40f, Mathf.Max(6f, h * 0.008f));
            FortifyApi.UiFill(bar, new Color(1f, 1f, 1f, _alpha * 0.15f));
            FortifyApi.UiFill(new Rect(bar.x, bar.y, bar.width * _progress, bar.height), new Color(0.95f, 0.60f, 0.25f, _alpha));
            if (_status.Length > 0)
                FortifyApi.UiText(new Rect(0, bar.yMax + 8, w, 30), _status, Mathf.RoundToInt(h * 0.018f), new Color(1f, 1f, 1f, _alpha * 0.8f), TextAnchor.MiddleCenter);
        }
    }

    internal sealed class Lot
    {
        public string Model;
        public string Kind;
        public string Name;
        public float X, Z, Yaw;
        /// <summary>
        /// Local puts the lot on the ground plane (y 0) from X and Z; Rot turns it by Yaw degrees
        /// about the vertical axis.
        /// </summary>
        public UnityEngine.Vector3 Local { get { return new UnityEngine.Vector3(X, 0f, Z); } }
        public UnityEngine.Quaternion Rot { get { return UnityEngine.Quaternion.Euler(0f, Yaw, 0f); } }
        public float Scale = 1f;
        public float Yard = 6f;

        public List<float[]> Footprints = new List<float[]>();
    }
}

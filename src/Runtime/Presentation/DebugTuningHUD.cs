/*
 * Draws a debug overlay in IMGUI on each OnGUI pass, using a SandboxController and a GameConfig.
 * While a throw is charging, a charge bar appears near the bottom of the screen. When toggled on,
 * a boxed panel shows readouts, sliders, action buttons and a spin-offset plot. Slider results are
 * assigned straight back into the config's FlipTuning and SpinTuning fields each pass, and buttons
 * call sandbox methods or set Time.timeScale. Nothing is drawn unless both references are
 * assigned.
 */
using TorneRex.Data;
using TorneRex.Gameplay;
using UnityEngine;

namespace TorneRex.Presentation
{
    /// <summary>
    /// On-screen tuning panel (IMGUI — no UGUI setup needed). Toggled with the
    /// Hide/Show HUD button. Shows throw, spin and last-throw readouts, edits the
    /// FlipTuning and SpinTuning weights, and offers Auto Throw, Regenerate,
    /// Run Battery and time-scale buttons. The config is a shared
    /// ScriptableObject asset, so edits persist in the Editor for the play session.
    /// </summary>
    public sealed class DebugTuningHUD : MonoBehaviour
    {
        public SandboxController sandbox;
        public GameConfig config;
        /// <summary>
        /// Starts true, so the panel is visible by default; only the toggle button changes it, and
        /// the power meter ignores it.
        /// </summary>
        private bool _show = true;

        private void OnGUI()
        {
            if (config == null || sandbox == null) { return; }

            // Power meter is always visible while charging — it's gameplay-
            // critical feedback, not a tuning control.
            DrawPowerMeter();

            // The toggle is drawn before the early return so it stays clickable while the panel is
            // hidden.
            if (GUI.Button(new Rect(10, 10, 100, 26), _show ? "Hide HUD" : "Show HUD")) { _show = !_show; }
            if (!_show) { return; }

            // The area starts at y 44, just under the toggle, which ends at y 36; content taller
            // than 600 pixels is clipped.
            GUILayout.BeginArea(new Rect(10, 44, 330, 600), GUI.skin.box);
            GUILayout.Label("SlamLords — Physics Tuning");

            ThrowController tc = sandbox.Throw;
            // With no ThrowController this shows power 0, angle 0 and Charging False; the angle
            // format rounds to whole degrees.
            GUILayout.Label($"Power {(tc != null ? tc.Power : 0f):0.00}   Angle {(tc != null ? tc.AngleDeg : 0f):0.}° (Q/E)   Charging {(tc != null && tc.IsCharging)}");
            GUILayout.Label("Camera: = / - zoom · [ / ] rotate  (or scroll / middle-drag)");

            SpinInput spin = sandbox.Spin;
            if (spin != null)
            {
                GUILayout.Label($"Spin offset ({spin.ClickOffset.x:0.0},{spin.ClickOffset.y:0.0})  curl {spin.CurlInput:0.0}");
            }
            GUILayout.Label($"Last throw: won {sandbox.LastFaceUp}/{sandbox.LastTotal}  commits {sandbox.LastCommits}");
            // A null Pogs collection counts as 0 remaining.
            GUILayout.Label($"WON total: {sandbox.TotalWon}    pile remaining: {sandbox.Pogs?.Count ?? 0}");
            GUILayout.Label($"maxScore {sandbox.LastMaxScore:0.000} vs thr {sandbox.LastThreshold:0.000}  ({sandbox.LastSettleTime:0.0}s)");

            GUILayout.Space(6);
            FlipTuning f = config.flipTuning;
            if (f != null)
            {
                // Each slider returns the current value unless it is dragged, so the assignment
                // only changes the field when the user moves it.
                f.flipThreshold = Slider("flipThreshold", f.flipThreshold, 0f, 1f);
                f.assist = Slider("assist", f.assist, 0f, 1f);
                f.baseFlipOmega = Slider("baseFlipOmega", f.baseFlipOmega, 0f, 40f);
                f.flipGain = Slider("flipGain", f.flipGain, 0f, 30f);
                f.popImpulseScale = Slider("popImpulse", f.popImpulseScale, 0f, 6f);
                f.torqueWeight = Slider("torqueWeight", f.torqueWeight, 0f, 3f);
                f.leverWeight = Slider("leverWeight", f.leverWeight, 0f, 3f);
                f.energyWeight = Slider("energyWeight", f.energyWeight, 0f, 3f);
                f.upDotDeadzone = Slider("upDotDeadzone", f.upDotDeadzone, 0f, 0.9f);
            }

            SpinTuning s = config.spinTuning;
            if (s != null)
            {
                s.kCurl = Slider("kCurl", s.kCurl, 0f, 100f);
                s.kSpin = Slider("kSpin", s.kSpin, 0f, 100f);
            }

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            // GUILayout.Button returns true only on the pass that handles the click, so each
            // action runs once per click.
            if (GUILayout.Button("Auto Throw")) { sandbox.DebugAutoThrow(); }
            if (GUILayout.Button("Regenerate")) { sandbox.RegenerateNewSeed(); }
            if (GUILayout.Button("Run Battery")) { sandbox.RunScenarioBattery(); }
            if (GUILayout.Button("Stack Battery")) { sandbox.RunStackSizeBattery(); }
            GUILayout.EndHorizontal();

            // --- Time scale ---
            GUILayout.BeginHorizontal();
            GUILayout.Label($"time {Time.timeScale:0.00}", GUILayout.Width(70f));
            if (GUILayout.Button("1x")) { Time.timeScale = 1f; }
            if (GUILayout.Button("0.25x")) { Time.timeScale = 0.25f; }
            if (GUILayout.Button("Pause")) { Time.timeScale = 0f; }
            GUILayout.EndHorizontal();

            // --- Spin offset widget ---
            GUILayout.Space(6);
            GUILayout.Label("Spin (keyboard):  ←/→ side · ↑/↓ back · , / . curl");
            DrawSpinWidget();
            if (spin != null)
            {
                GUILayout.Label($"  curl {spin.CurlInput:0.00}");
            }
            // This pairs with BeginArea; every early return happens before BeginArea, so the two
            // calls stay balanced.
            GUILayout.EndArea();
        }

        /// <summary>
        /// Charge bar — only rendered while the throw is charging so it
        /// doesn't clutter the screen at rest. Gameplay-critical feedback (the
        /// player needs to see how hard they're going to throw before releasing).
        /// </summary>
        private void DrawPowerMeter()
        {
            ThrowController tc = sandbox.Throw;
            if (tc == null || !tc.IsCharging) { return; }

            // Clamped so the fill never exceeds the bar; for example, Power 1.3 draws a full bar.
            float p = Mathf.Clamp01(tc.Power);
            const float BarWidth = 360f, BarHeight = 30f;
            // The bar is centred horizontally; on a 1920-wide screen, x = (1920 - 360) / 2 = 780.
            // Its bottom edge sits 48 pixels above the screen bottom.
            float x = (Screen.width - BarWidth) * 0.5f;
            float y = Screen.height - BarHeight - 48f;
            Rect bgRect = new Rect(x, y, BarWidth, BarHeight);
            // GUI.color tints every later draw, so it is saved here and restored after the fill.
            Color prev = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.65f);
            GUI.DrawTexture(bgRect, Texture2D.whiteTexture);
            GUI.color = Color.Lerp(new Color(0.3f, 0.8f, 0.35f), new Color(0.9f, 0.3f, 0.2f), p);
            // The fill is inset 3 pixels on each side, and its width scales with p; at p = 0.5 it
            // is (360 - 6) * 0.5 = 177 pixels.
            GUI.DrawTexture(new Rect(x + 3f, y + 3f, (BarWidth - 6f) * p, BarHeight - 6f), Texture2D.whiteTexture);
            GUI.color = prev;

            GUIStyle s = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            GUI.Label(bgRect, $"POWER  {p:0.00}  —  release LMB to throw", s);
        }

        private static float Slider(string label, float val, float min, float max)
        {
            GUILayout.BeginHorizontal();
            // The fixed 160-pixel label shows the incoming value to two decimals, left of the
            // slider.
            GUILayout.Label($"{label} {val:0.00}", GUILayout.Width(160));
            val = GUILayout.HorizontalSlider(val, min, max);
            GUILayout.EndHorizontal();
            return val;
        }

        private void DrawSpinWidget()
        {
            // Reserves a 100 by 100 square in the current layout, below the preceding labels.
            Rect r = GUILayoutUtility.GetRect(100f, 100f, GUILayout.Width(100f), GUILayout.Height(100f));
            GUI.Box(r, GUIContent.none);
            SpinInput spin = sandbox.Spin;
            Vector2 c = r.center;
            // For a 100-pixel box the radius is 42, so an offset of length 1 lands just inside the
            // box edge.
            float rad = Mathf.Min(r.width, r.height) * 0.42f;
            GUI.Box(new Rect(c.x - 2, c.y - 2, 4, 4), GUIContent.none);
            if (spin != null)
            {
                // Y is negated because GUI coordinates grow downward, so a positive offset plots
                // above centre; an offset of (1, 0.5) maps to the centre plus (42, -21).
                Vector2 p = c + new Vector2(spin.ClickOffset.x, -spin.ClickOffset.y) * rad;
                GUI.Box(new Rect(p.x - 5, p.y - 5, 10, 10), GUIContent.none);
            }
        }
    }
}

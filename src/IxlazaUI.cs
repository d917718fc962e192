/*
 * Draws the mod's IMGUI overlay: a launch panel on the title and level-select screens, an in-game
 * HUD with a fog caption, tutorial and countdown hints and outpost arrival banners, plus a
 * load-error dialog. Draw lays everything out in a 1280x800 virtual space and restores GUI matrix,
 * enabled state and color on exit. Styles and rounded panel textures are built lazily by
 * EnsureStyles from the game's TextMeshPro source fonts. Static fields keep state between calls:
 * the new-run confirmation flag, the throttled caption and the set of announced outposts. Dispose
 * frees the textures and clears the styles so the next Draw rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Ixlaza
{
    internal static class IxlazaUI
    {
        static readonly Color Gold = new(0.86f, 0.69f, 0.45f, 1f);
        static readonly Color Text = new(0.96f, 0.87f, 0.70f, 1f);
        static readonly Color Subtle = new(0.82f, 0.75f, 0.60f, 1f);
        /// <summary>
        /// All null until EnsureStyles succeeds; a non-null title is the marker that every style is
        /// built.
        /// </summary>
        static GUIStyle title, body, caption, button, hudTitle, panelStyle;
        static Texture2D panel, hover, focus;
        /// <summary>
        /// Realtime timestamp before which the cached fogCaption is reused instead of being
        /// rebuilt.
        /// </summary>
        static float nextCaptionRefresh = 0f;
        /// <summary>
        /// Instance ID of the last MapBuilder.Root seen; a different ID means a new map and resets
        /// the arrival state.
        /// </summary>
        static int mapIdentity;
        static string fogCaption = "Scout the paths. Towers keep watch.";
        /// <summary>
        /// Outpost names already announced on the current map, so each name triggers its banner
        /// once per map.
        /// </summary>
        static readonly HashSet<string> visited = new();
        static string arrivalName, arrivalDescription;
        /// <summary>
        /// Unscaled time until which the arrival banner stays on screen.
        /// </summary>
        static float arrivalUntil;
        /// <summary>
        /// Set by the first "New run" click while a checkpoint exists; a second click confirms and
        /// the continue button turns into a cancel.
        /// </summary>
        static bool confirmNewRun;

        /// <summary>
        /// True only outside the game scene, with no active map, no native selection open and no
        /// scene transition, and then only when no frame is active or the active frame is the title
        /// or level-select frame, read from private fields through Harmony reflection.
        /// </summary>
        internal static bool MenuIsAvailable()
        {
            var manager = SceneTransitionManager.instance;
            if (!manager || Plugin.ActiveMap || (Plugin.Instance && Plugin.Instance.NativeSelectionOpen) || manager.SceneTransitionIsRunning) return false;
            if (manager.CurrentSceneState == SceneTransitionManager.SceneState.GameScene) return false;
            UIFrameManager frames = UIFrameManager.instance;
            // A missing frame manager or no active frame counts as a free menu.
            if (!frames || !frames.ActiveFrame) return true;
            UIFrame active = frames.ActiveFrame;
            return active == (UIFrame)AccessTools.Field(typeof(UIFrameManager), "titleFrame").GetValue(frames)
                || active == (UIFrame)AccessTools.Field(typeof(UIFrameManager), "levelSelectFrame").GetValue(frames);
        }

        static bool EnsureStyles()
        {
            // Returns false, leaving title null, when any of the three fonts is missing, so the
            // next call tries again.
            if (title != null) return true;
            // Reuse the game's installed TextMeshPro fonts for the IMGUI styles.
            TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            Font NativeFont(string name)
            {
                TMP_FontAsset font = fonts.FirstOrDefault(f => f.name == name);
                // A name with no matching asset gives null, which fails the check below.
                return font ? font.sourceFontFile : null;
            }
            Font runeFont = NativeFont("UnifrakturCook-Bold SDF");
            Font bodyFont = NativeFont("CormorantGaramond-Regular SDF");
            Font italic = NativeFont("CormorantGaramond-Italic SDF");
            if (!runeFont || !bodyFont || !italic) return false;
            GUIStyle Label(Font font, int size, Color color) => new(GUI.skin.label)
            {
                font = font, fontSize = size, normal = { textColor = color },
                padding = new RectOffset(0, 0, 0, 0), wordWrap = true,
                clipping = TextClipping.Clip
            };
            title = Label(runeFont, 33, Gold);
            hudTitle = Label(runeFont, 25, Gold);
            hudTitle.alignment = TextAnchor.UpperCenter;
            body = Label(bodyFont, 20, Text);
            caption = Label(bodyFont, 16, Subtle);

            panel = RoundedPanel(new Color(0.075f, 0.080f, 0.075f, 0.94f));
            // The 8-pixel border equals RoundedPanel's inset, so the corners stay unstretched when
            // the box is sliced to any size.
            panelStyle = new GUIStyle
            {
                normal = { background = panel },
                border = new RectOffset(8, 8, 8, 8)
            };
            hover = RoundedPanel(new Color(0.29f, 0.24f, 0.15f, 0.96f));
            focus = RoundedPanel(new Color(0.40f, 0.33f, 0.21f, 1f));
            // The plain panel texture doubles as the button's normal background; hover and focus
            // use the brighter variants.
            button = new GUIStyle(GUI.skin.button)
            {
                font = italic, fontSize = 24, alignment = TextAnchor.MiddleCenter,
                normal = { background = panel, textColor = Gold },
                hover = { background = hover, textColor = Text },
                active = { background = focus, textColor = Text },
                focused = { background = focus, textColor = Text },
                border = new RectOffset(12, 12, 12, 12),
                padding = new RectOffset(10, 10, 6, 6)
            };
            return true;
        }

        /// <summary>
        /// Builds a 32x32 texture whose alpha comes from each pixel's distance to the inner square
        /// from 8 to 24, giving solid edges and corners rounded with radius 8. Pixel (16,0) clamps
        /// to (16.5,8), distance 7.5, alpha 1; pixel (2,2) is about 7.78 from (8,8), alpha 0.72;
        /// pixel (0,0) is about 10.6 away, alpha 0.
        /// </summary>
        static Texture2D RoundedPanel(Color color)
        {
            const int Size = 32, Inset = 8;
            var pixels = new Color[Size * Size];
            for (int y = 0; y < Size; ++y)
            {
                for (int x = 0; x < Size; ++x)
                {
                    float cx = Mathf.Clamp(x + 0.5f, Inset, Size - Inset);
                    float cy = Mathf.Clamp(y + 0.5f, Inset, Size - Inset);
                    float alpha = Mathf.Clamp01(Inset + 0.5f - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)));
                    pixels[y * Size + x] = new Color(color.r, color.g, color.b, color.a * alpha);
                }
            }
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                name = "Ixlaza native HUD panel", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            texture.SetPixels(pixels);
            // No mipmaps, and the texture becomes non-readable, so the pixel data is dropped from
            // CPU memory once uploaded.
            texture.Apply(false, true);
            return texture;
        }

        static void Panel(Rect rect) => GUI.Box(rect, GUIContent.none, panelStyle);

        internal static void Draw(Plugin plugin)
        {
            // If the fonts are not loaded yet nothing is drawn this call.
            if (!SceneTransitionManager.instance || !EnsureStyles()) return;
            var oldMatrix = GUI.matrix;
            bool oldEnabled = GUI.enabled;
            Color oldColor = GUI.color;
            // The smaller ratio fits exactly: at 1920x1080 the scale is min(1.5, 1.35) = 1.35,
            // giving a virtual area of about 1422x800.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 800f);
            float width = Screen.width / scale, height = Screen.height / scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.color = Color.white;
            try
            {
                if (MenuIsAvailable())
                {
                    bool hasRun = CampaignResume.CanContinue;
                    // The warning only replaces the resume notice while a confirmation is pending
                    // and a checkpoint exists.
                    string launchNotice = confirmNewRun && hasRun
                        ? "Starting a new run replaces your checkpoint after you choose a loadout."
                        : CampaignResume.Notice;
                    // Measured at the label width of 274 plus 12 of padding, then added to the
                    // panel height below.
                    float noticeHeight = string.IsNullOrEmpty(launchNotice)
                        ? 0f : caption.CalcHeight(new GUIContent(launchNotice), 274f) + 12f;
                    Rect launch = new(width - 346f, 92f, 318f, (hasRun ? 186f : 132f) + noticeHeight);
                    Panel(launch);
                    const string Wordmark = "Ixlaza Modded";
                    // Falls back to the shorter wordmark when the full one is wider than the
                    // 274-wide label.
                    string mark = title.CalcSize(new GUIContent(Wordmark)).x <= 274f ? Wordmark : "Ixlaza Mod";
                    GUI.Label(new Rect(launch.x + 22f, launch.y + 17f, 274f, 45f),
                              mark, title);
                    // Buttons stay disabled while a launch is pending or either manager is
                    // missing; the prior state is restored after the panel.
                    GUI.enabled = !plugin.LaunchPending && PerkManager.instance && LevelProgressManager.instance;
                    float actionY = launch.y + 71f;
                    if (hasRun)
                    {
                        GUI.SetNextControlName("IxlazaContinue");
                        if (GUI.Button(new Rect(launch.x + 22f, actionY, 274f, 42f),
                                       confirmNewRun ? "Keep current run"
                                       : "Continue - Night " + (CampaignResume.Available.wave + 2), button))
                        {
                            // While confirming, this button only cancels the pending replacement.
                            if (confirmNewRun) confirmNewRun = false;
                            else plugin.ContinueCampaign();
                        }
                        actionY += 54f;
                    }
                    GUI.SetNextControlName("IxlazaPlay");
                    if (GUI.Button(new Rect(launch.x + 22f, actionY, 274f, 42f),
                                   hasRun ? (confirmNewRun ? "Replace run" : "New run")
                                          : "Play Ixlaza", button))
                    {
                        // With a checkpoint the first click arms confirmation and the second opens
                        // the loadout; without one the first click opens it.
                        if (hasRun && !confirmNewRun) confirmNewRun = true;
                        else { confirmNewRun = false; plugin.OpenNativeLoadout(); }
                    }
                    if (!string.IsNullOrEmpty(launchNotice))
                        GUI.Label(new Rect(launch.x + 22f, actionY + 52f, 274f, noticeHeight),
                                  launchNotice, caption);
                    GUI.enabled = oldEnabled;
                }

                if (Plugin.ActiveMap && Plugin.Ready && LocalGamestate.Instance
                    && LocalGamestate.Instance.CurrentState == LocalGamestate.State.InGame)
                {
                    // A rebuilt map root clears announced outposts and hides any banner still
                    // showing.
                    if (MapBuilder.Root && mapIdentity != MapBuilder.Root.GetInstanceID())
                    { mapIdentity = MapBuilder.Root.GetInstanceID(); visited.Clear(); arrivalUntil = 0f; }
                    // The caption is rebuilt at most every 0.30 seconds of real time.
                    if (Time.realtimeSinceStartup >= nextCaptionRefresh)
                    {
                        // Slow the one native HUD string enough to remain readable during rapid dawn cuts.
                        FogOfWar fog = FogOfWar.Instance;
                        // One building with VisibleFraction 0.456 gives "1 building  ·  46% in
                        // sight".
                        fogCaption = fog
                            ? fog.AliveBuildingCount + (fog.AliveBuildingCount == 1 ? " building  ·  " : " buildings  ·  ")
                              + Mathf.RoundToInt(fog.VisibleFraction * 100f) + "% in sight"
                            : "Scout the paths. Buildings keep watch.";
                        nextCaptionRefresh = Time.realtimeSinceStartup + 0.30f;
                    }
                    Rect panel = new((width - 318f) / 2f, 16f, 318f, 66f);
                    Panel(panel);
                    GUI.Label(new Rect(panel.x + 14f, panel.y + 7f, 290f, 32f), "Ixlaza", hudTitle);
                    // caption is shared with other labels, so its alignment is changed only for
                    // this label and put back.
                    var old = caption.alignment; caption.alignment = TextAnchor.MiddleCenter;
                    GUI.Label(new Rect(panel.x + 14f, panel.y + 36f, 290f, 24f), fogCaption, caption);
                    caption.alignment = old;

                    // A negative wave number is treated as the time before the first night, so the
                    // tutorial shows instead of the countdown.
                    if (EnemySpawner.instance.Wavenumber < 0)
                    {
                        Rect tutorial = new((width - 608f) / 2f, height - 74f, 608f, 49f);
                        Panel(tutorial);
                        var alignment = caption.alignment;
                        caption.alignment = TextAnchor.MiddleCenter;
                        GUI.Label(new Rect(tutorial.x + 18f, tutorial.y + 5f, 572f, 39f),
                                  CastleCenter.instance.IsCastleBuilt
                                      ? "The west is attacked first. Build defenses and invest in the village.\nCastle 2 and 3 open mountain sites. Hold Alt for build silhouettes."
                                      : "Build your castle, then invest in the sheltered village.\nBuildings reveal nearby paths. Hold Alt for build silhouettes.",
                                  caption);
                        caption.alignment = alignment;
                    }
                    else if (DayNightCycle.Instance.CurrentTimestate == DayNightCycle.Timestate.Day)
                    {
                        // Wavenumber 4 gives nextNight 5 and the text "Night 6 / 30"; once
                        // nextNight reaches the Nights table length the countdown is hidden.
                        int nextNight = EnemySpawner.instance.Wavenumber + 1;
                        if (nextNight < CampaignBalance.Nights.Length)
                        {
                            Rect countdown = new((width - 228f) / 2f, height - 62f, 228f, 37f);
                            Panel(countdown);
                            var alignment = caption.alignment;
                            caption.alignment = TextAnchor.MiddleCenter;
                            GUI.Label(new Rect(countdown.x + 14f, countdown.y + 5f, 200f, 27f),
                                      "Night " + (nextNight + 1) + " / 30", caption);
                            caption.alignment = alignment;
                        }
                    }

                    if (PlayerMovement.instance && !PlayerMovement.instance.Dead)
                    {
                        Vector3 p = PlayerMovement.instance.transform.position;
                        foreach (MapBuilder.Outpost post in MapBuilder.Outposts)
                        {
                            // An outpost triggers when the player is within 72% of its radius on
                            // the x/z plane and its name has not been announced.
                            if (visited.Contains(post.Name) || Vector2.Distance(new Vector2(p.x, p.z), post.Position) > post.Radius * 0.72f) continue;
                            visited.Add(post.Name); arrivalName = post.Name;
                            // Case-sensitive substring tests, first match wins, so a name
                            // containing both "watch" and "Lookout" gets the refuge text.
                            arrivalDescription = post.Name.Contains("Farm") || post.Name.Contains("watch") || post.Name.Contains("Sunstone")
                                ? "A high mountain refuge. Protect the harvest."
                                : post.Name.Contains("Lookout") ? "Watch the ridges. The valley depends on your warning."
                                : post.Name.Contains("Hold") ? "Heavy defenses belong on this exposed approach."
                                : "Hold this frontier to keep pressure off the gates.";
                            // The break limits announcements to one outpost per call; others still
                            // in range trigger on later calls.
                            arrivalUntil = Time.unscaledTime + 5f; break;
                        }
                    }
                    // Unscaled time keeps the banner up for five seconds even when the game's time
                    // scale is changed.
                    if (Time.unscaledTime < arrivalUntil)
                    {
                        Rect banner = new(28f, height - 165f, 330f, 76f); Panel(banner);
                        GUI.Label(new Rect(banner.x + 16f, banner.y + 7f, 298f, 32f), arrivalName, title);
                        GUI.Label(new Rect(banner.x + 16f, banner.y + 39f, 298f, 32f), arrivalDescription, caption);
                    }
                }

                // A load error takes precedence over the resume notice; only one of the two panels
                // is drawn.
                if (!string.IsNullOrEmpty(plugin.LoadError))
                {
                    Rect panel = new((width - 440f) / 2f, (height - 170f) / 2f, 440f, 170f);
                    Panel(panel);
                    GUI.Label(new Rect(panel.x + 24f, panel.y + 16f, 392f, 70f), plugin.LoadError, body);
                    GUI.enabled = !SceneTransitionManager.instance.SceneTransitionIsRunning;
                    // Returning right after ReturnToTitle skips the rest, while the finally block
                    // still restores the GUI state.
                    if (GUI.Button(new Rect(panel.x + 24f, panel.y + 105f, 392f, 42f), "Return to title", button)) { plugin.ReturnToTitle(); return; }
                }
                else if (Plugin.ActiveMap && !string.IsNullOrEmpty(CampaignResume.Notice))
                {
                    Rect panel = new(28f, 106f, 360f, 72f); Panel(panel);
                    GUI.Label(new Rect(panel.x + 16f, panel.y + 10f, 328f, 54f), CampaignResume.Notice, caption);
                }
            }
            finally { GUI.matrix = oldMatrix; GUI.enabled = oldEnabled; GUI.color = oldColor; }
        }

        /// <summary>
        /// Nulling title makes the next EnsureStyles call rebuild every style and texture.
        /// </summary>
        internal static void Dispose()
        {
            // Textures that were never built are null and skipped by the check.
            foreach (Texture2D texture in new[] { panel, hover, focus })
                if (texture) UnityEngine.Object.Destroy(texture);
            focus = hover = panel = null;
            panelStyle = null; hudTitle = button = caption = body = title = null;
        }
    }
}

/*
 * Draws immediate-mode GUI widgets with textures generated in code. The constructor builds a
 * tiling wood texture and several beveled textures pixel by pixel. GUIStyles are created lazily on
 * first use because they copy GUI.skin, which Unity only allows inside OnGUI. Every drawing method
 * must therefore run from OnGUI. Fill tints the engine's white texture through GUI.color and
 * restores the previous color, so panels and bars need no extra textures.
 */
using UnityEngine;

namespace Seldavan
{
    /// <summary>Procedural walnut-and-brass IMGUI kit.</summary>
    public sealed class SkeuoGui
    {
        private static readonly Color Cream = new Color(0.96f, 0.90f, 0.74f);
        private static readonly Color Gold = new Color(0.82f, 0.65f, 0.34f);

        private readonly Texture2D wood;
        private readonly Texture2D leather;
        private readonly Texture2D brass;
        private readonly Texture2D emerald;
        private readonly Texture2D brassActive;
        private readonly Texture2D emeraldActive;
        private readonly Texture2D darkButton;
        private GUIStyle brassStyle;
        private GUIStyle emeraldStyle;
        private GUIStyle darkStyle;
        private GUIStyle panelStyle;
        private GUIStyle labelStyle;

        /// <summary>
        /// Allocates seven textures once. Each takes the same gold rim, and the active variants
        /// swap the gradient ends so a pressed button looks sunken.
        /// </summary>
        public SkeuoGui()
        {
            wood = WoodTexture();
            leather = BevelTexture(new Color(0.16f, 0.12f, 0.09f), new Color(0.08f, 0.065f, 0.055f), Gold);
            brass = BevelTexture(new Color(0.84f, 0.70f, 0.40f), new Color(0.44f, 0.29f, 0.12f), Gold);
            brassActive = BevelTexture(new Color(0.45f, 0.30f, 0.13f), new Color(0.77f, 0.58f, 0.28f), Gold);
            emerald = BevelTexture(new Color(0.11f, 0.43f, 0.35f), new Color(0.025f, 0.20f, 0.17f), Gold);
            emeraldActive = BevelTexture(new Color(0.02f, 0.18f, 0.15f), new Color(0.11f, 0.35f, 0.29f), Gold);
            darkButton = BevelTexture(new Color(0.24f, 0.21f, 0.17f), new Color(0.10f, 0.09f, 0.08f), Gold);
        }

        /// <summary>
        /// Runs once; brassStyle serves as the built-in flag, so every style is set together.
        /// </summary>
        private void EnsureStyles()
        {
            if (brassStyle != null) return;
            brassStyle = ButtonStyle(brass, brassActive, new Color(0.13f, 0.09f, 0.05f));
            emeraldStyle = ButtonStyle(emerald, emeraldActive, Cream);
            darkStyle = ButtonStyle(darkButton, leather, Cream);
            panelStyle = new GUIStyle(GUI.skin.box)
            {
                border = new RectOffset(14, 14, 14, 14),
                padding = new RectOffset(0, 0, 0, 0)
            };
            panelStyle.normal.background = leather;
            labelStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14, fontStyle = FontStyle.Bold
            };
            labelStyle.normal.textColor = Cream;
        }

        /// <summary>
        /// Hover and focus reuse the normal texture, so only pressing changes the look. Text colour
        /// stays the same in every state.
        /// </summary>
        private static GUIStyle ButtonStyle(Texture2D normal, Texture2D active, Color text)
        {
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold,
                border = new RectOffset(14, 14, 14, 14), padding = new RectOffset(8, 8, 2, 2)
            };
            style.normal.background = normal; style.hover.background = normal; style.active.background = active; style.focused.background = normal;
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = text;
            return style;
        }

        public void WoodPanel(Rect rect)
        {
            GUI.color = Color.white;
            // Texture coordinates repeat the 256×128 wood once per that many screen pixels, with
            // at least one repeat. This relies on the texture's Repeat wrap mode.
            GUI.DrawTextureWithTexCoords(rect, wood, new Rect(0f, 0f, Mathf.Max(1f, rect.width / 256f), Mathf.Max(1f, rect.height / 128f)));
            Fill(new Rect(rect.x, rect.y, rect.width, 2f), Gold);
            Fill(new Rect(rect.x, rect.y + 2f, rect.width, 1f), new Color(0.95f, 0.82f, 0.49f, 0.65f));
            Fill(new Rect(rect.x, rect.yMax - 4f, rect.width, 4f), new Color(0.035f, 0.018f, 0.012f, 0.9f));
        }

        public void LeatherPanel(Rect rect)
        {
            // Shadow drawn first, offset 2 right and 3 down, so the box covers all but its
            // lower-right edge.
            Fill(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), new Color(0.015f, 0.01f, 0.008f, 0.55f));
            EnsureStyles();
            GUI.color = Color.white;
            GUI.Box(rect, GUIContent.none, panelStyle);
        }

        public bool Button(Rect rect, string caption, bool primary = false, bool selected = false)
        {
            EnsureStyles();
            // Primary takes precedence over selected: emerald, then brass, otherwise dark.
            GUIStyle style = primary ? emeraldStyle : selected ? brassStyle : darkStyle;
            return GUI.Button(rect, caption, style);
        }

        public void Timer(Rect rect, string time, bool urgent)
        {
            EnsureStyles(); LeatherPanel(rect);
            // GUI.color multiplies the cream label colour, so the urgent tint shows as orange-red.
            // It is reset afterwards so later widgets aren't tinted.
            GUI.color = urgent ? new Color(1f, 0.52f, 0.38f) : Cream;
            GUI.Label(rect, time, labelStyle); GUI.color = Color.white;
        }

        public void PowerTrack(Rect rect, float power)
        {
            LeatherPanel(rect);
            // Inset of 7 pixels keeps the bar inside the leather rim. For a 214-pixel-wide track,
            // the inner area is 200 wide and ticks fall every 20 pixels.
            Rect inner = new Rect(rect.x + 7f, rect.y + 7f, rect.width - 14f, rect.height - 14f);
            Fill(inner, new Color(0.025f, 0.06f, 0.052f));
            // Power is clamped, so values outside 0..1 show an empty or full bar.
            Fill(new Rect(inner.x + 2f, inner.y + 2f, (inner.width - 4f) * Mathf.Clamp01(power), inner.height - 4f), new Color(0.77f, 0.61f, 0.29f));
            // Nine ticks at each tenth; the ends are left to the frame.
            for (int division = 1; division < 10; division++)
                Fill(new Rect(inner.x + inner.width * division / 10f, inner.y + 3f, 1f, inner.height - 6f), new Color(0.12f, 0.08f, 0.035f, 0.8f));
        }

        public void TipRing(Rect rect)
        {
            GUI.color = Color.white; GUI.DrawTexture(rect, brass);
        }

        public void ActionFace(Rect rect, string caption, string detail)
        {
            EnsureStyles(); GUI.color = Color.white; GUI.Box(rect, GUIContent.none, emeraldStyle);
            // Caption sits in a band near the top and detail in a band 29 pixels up from the
            // bottom.
            GUI.Label(new Rect(rect.x + 6, rect.y + 10, rect.width - 12, 31), caption, labelStyle);
            GUI.Label(new Rect(rect.x + 6, rect.y + rect.height - 29, rect.width - 12, 20), detail, labelStyle);
        }

        public void TitleLine(Rect rect)
        {
            Fill(rect, Gold);
            Fill(new Rect(rect.x, rect.y + 1f, rect.width, 1f), new Color(1f, .88f, .58f, .35f));
        }

        private static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private static Texture2D WoodTexture()
        {
            Texture2D texture = new Texture2D(256, 128, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Two sine waves give wavy horizontal grain bands. Vignette darkens rows away
                    // from the middle, by 0.0175 at the top and bottom rows.
                    float grain = Mathf.Sin(y * 0.38f + Mathf.Sin(x * 0.025f) * 2f) * 0.022f +
                                  Mathf.Sin(y * 1.47f + x * 0.03f) * 0.011f;
                    float vignette = Mathf.Abs(y - 64) / 128f * 0.035f;
                    texture.SetPixel(x, y, new Color(0.16f + grain - vignette, 0.083f + grain * 0.55f - vignette * 0.5f, 0.047f + grain * 0.3f - vignette * 0.3f, 1f));
                }
            texture.Apply(); return texture;
        }

        private static Texture2D BevelTexture(Color upper, Color lower, Color rim)
        {
            // Vertical gradient runs from lower at row 0 to upper at row 63. Unity stores row 0 at
            // the bottom, so upper shows on top.
            Texture2D texture = new Texture2D(96, 64, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 96; x++)
                {
                    float edgeX = Mathf.Min(x, 95 - x), edgeY = Mathf.Min(y, 63 - y);
                    // Near a corner, the distance from a point 10 pixels in from both edges sets
                    // the rounding. Pixel (0,0) gives 14.1 and alpha 0, while points 10 or more
                    // pixels from both edges give alpha 1.
                    float corner = Mathf.Max(0f, 10f - edgeX), cornerY = Mathf.Max(0f, 10f - edgeY);
                    float rounded = Mathf.Sqrt(corner * corner + cornerY * cornerY);
                    float alpha = Mathf.Clamp01((10f - rounded) * 0.8f);
                    float gradation = y / 63f;
                    Color shade = Color.Lerp(lower, upper, gradation);
                    // A narrow Gaussian highlight peaking at 84% of the height adds up to 0.11
                    // brightness.
                    float sheen = Mathf.Exp(-Mathf.Pow((gradation - 0.84f) * 17f, 2f)) * 0.11f;
                    shade += new Color(sheen, sheen, sheen, 0f);
                    // Outer 3 pixels blend 72% toward the rim colour; the next 2 pixels are
                    // darkened to 72% to form a groove.
                    if (edgeX < 3 || edgeY < 3) shade = Color.Lerp(shade, rim, 0.72f);
                    else if (edgeX < 5 || edgeY < 5) shade *= 0.72f;
                    shade.a = alpha;
                    texture.SetPixel(x, y, shade);
                }
            texture.Apply(); return texture;
        }
    }
}

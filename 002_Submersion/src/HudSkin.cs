using UnityEngine;

namespace Submersion
{
    /// Cadre, bouton, champ et barre de défilement partagés entre le jeu et le menu —
    /// une seule esthétique : lignes nettes, fond noir translucide, voyant cyan.
    public static class HudSkin
    {
        static readonly Color Panel = new Color(0.025f, 0.05f, 0.065f, 0.78f);
        static readonly Color Edge = new Color(0.25f, 0.78f, 0.82f, 0.55f);
        static readonly Color Button = new Color(0.06f, 0.12f, 0.15f, 0.9f);
        static readonly Color ButtonHover = new Color(0.10f, 0.24f, 0.28f, 0.95f);
        static readonly Color ButtonOn = new Color(0.13f, 0.36f, 0.40f, 0.95f);
        static readonly Color Text = new Color(0.90f, 0.95f, 0.96f);
        static readonly Color Dim = new Color(0.72f, 0.82f, 0.84f);

        static GUISkin skin;

        public static void Use()
        {
            // The skin is built once and reused. Unity's null check also catches a destroyed skin
            // and rebuilds it.
            if (skin == null) skin = Build();
            GUI.skin = skin;
        }

        /// <summary>
        /// This makes a 16 × 16 frame with edge-coloured borders and transparent corners for a
        /// clipped look. Point filtering keeps the line crisp.
        /// </summary>
        static Texture2D Frame(Color fill, Color edge, int border = 1)
        {
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Point;
            // Marked HideAndDontSave, the texture is neither saved nor unloaded with scenes.
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    bool onEdge = x < border || y < border || x >= 16 - border || y >= 16 - border;
                    bool corner = (x == 0 || x == 15) && (y == 0 || y == 15);
                    t.SetPixel(x, y, corner ? Color.clear : onEdge ? edge : fill);
                }
            t.Apply();
            return t;
        }

        static GUISkin Build()
        {
            // This works on a copy so the current GUI.skin itself is never modified.
            var s = Object.Instantiate(GUI.skin);
            s.hideFlags = HideFlags.HideAndDontSave;

            // Police Barlow pour le texte courant, Barlow Condensed pour les titres et boutons.
            Font body = Resources.Load<Font>("UI/Fonts/Barlow-Medium") ?? Resources.Load<Font>("UI/Fonts/Barlow-Regular");
            Font display = Resources.Load<Font>("UI/Fonts/BarlowCondensed-SemiBold");
            if (body != null) s.font = body;

            Texture2D panel = Frame(Panel, Edge);
            // A 3-pixel slice border keeps the frame edges fixed while the centre stretches.
            RectOffset b = new RectOffset(3, 3, 3, 3);
            s.box.normal.background = panel; s.box.border = b;
            s.box.normal.textColor = Text;
            s.box.font = display != null ? display : body; s.box.fontSize = 15;
            s.box.padding = new RectOffset(12, 12, 8, 8);

            s.label.normal.textColor = Text; s.label.fontSize = 14;

            foreach (var st in new[] { s.button, s.toggle })
            {
                st.normal.background = Frame(Button, Edge);
                st.hover.background = Frame(ButtonHover, Edge);
                st.active.background = Frame(ButtonOn, Edge);
                st.onNormal.background = Frame(ButtonOn, Edge);
                // All three on-states share one texture.
                st.onHover.background = st.onNormal.background;
                st.onActive.background = st.onNormal.background;
                st.border = b;
                st.normal.textColor = Dim; st.hover.textColor = Text; st.active.textColor = Text;
                st.onNormal.textColor = Text; st.onHover.textColor = Text;
                st.font = display != null ? display : body; st.fontSize = 15;
            }
            // La case à cocher : le même voyant qu'un bouton — sans fond à l'état inactif.
            s.toggle.normal.background = null; s.toggle.hover.background = null;

            // Le champ : même encre, le cadre pleine lumière quand il a le focus.
            s.textField.normal.background = Frame(new Color(0, 0, 0, 0.55f), Edge);
            // The toggle loses its background only in the normal and hover states; pressed and on
            // states keep the button frames. A focused field gets a brighter edge and a darker
            // fill.
            s.textField.focused.background = Frame(new Color(0, 0, 0, 0.7f), new Color(0.3f, 0.9f, 0.95f, 0.8f));
            s.textField.border = b;
            s.textField.normal.textColor = Text; s.textField.focused.textColor = Text;

            // La barre de défilement : un filet clair dans le noir, frappé de cyan.
            s.verticalScrollbar.normal.background = Frame(new Color(0, 0, 0, 0.35f), new Color(0, 0, 0, 0));
            // A transparent edge colour means the scrollbar and thumb show no outline.
            s.verticalScrollbarThumb.normal.background = Frame(new Color(0.25f, 0.6f, 0.65f, 0.7f), new Color(0, 0, 0, 0));

            return s;
        }
    }
}

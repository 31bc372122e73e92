// Stands in for the game, its engine Monocle and FMOD: the screens that the mod hooks, the text
// renderer (every draw lands on ActiveFont.Drawn, with the colour it arrived with), the menu and
// the atlases.
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace FMOD.Studio {
    public class EventInstance { }
}

namespace Monocle {
    public class PixelFont { }
    public class VirtualRenderTarget { }

    public class MTexture {
        /// <summary>The image: the path that the texture was loaded from.</summary>
        public string AtlasPath;
    }

    public class Atlas {
        /// <summary>From the path inside the atlas to the texture.</summary>
        public readonly Dictionary<string, MTexture> Textures = new(StringComparer.OrdinalIgnoreCase);
    }
}

namespace Celeste {
    public static class GFX {
        public static Atlas Gui;
        public static Atlas Journal;
    }

    public static class ActiveFont {
        /// <summary>What was drawn, in order: the text and the colour it arrived with.</summary>
        public static readonly List<(string Text, Color Color)> Drawn = new();

        public static void Draw(string text, Vector2 position, Color color) => Drawn.Add((text, color));
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) => Drawn.Add((text, color));
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
                                float edgeDepth, Color edgeColor, float stroke, Color strokeColor) => Drawn.Add((text, color));
    }

    public class FancyText {
        public class Char {
            public int Character;
            public Color Color;

            /// <summary>
            /// Font, size, position, scale and alpha are ignored here, so the recorded colour is
            /// the char's own; the game's Char.Draw renders the glyph with them.
            /// </summary>
            public void Draw(PixelFont font, float baseSize, Vector2 position, Vector2 scale, float alpha)
                => ActiveFont.Drawn.Add((((char) Character).ToString(), Color));
        }
    }

    public class OuiFileSelectSlot {
        public string Name = "Madeline";

        /// <summary>
        /// The game's slot draws from its save data; this one always draws the same three lines: a
        /// black name, a grey time and black at 0.6 for deaths.
        /// </summary>
        public void Render() {
            ActiveFont.Draw(Name, new Vector2(960, 200), new Vector2(0.5f, 1f), Vector2.One, Color.Black);
            ActiveFont.Draw("0:42:17", new Vector2(960, 260), new Color(60, 60, 60));
            ActiveFont.Draw("Deaths 12", new Vector2(960, 300), Color.Black * 0.6f);
        }
    }

    public class AreaData {
        public string Name;
        public bool Interlude_Safe { get; set; }
    }

    public class OuiChapterPanel {
        public AreaData Data;

        public void Render() {
            ActiveFont.Draw("Chapter", new Vector2(650, 100), Color.Black * 0.8f);
            if (Data.Interlude_Safe) {
                ActiveFont.Draw(Data.Name, new Vector2(800, 180), new Vector2(0.5f, 0.5f), Vector2.One, Color.Black);
            }
            else {
                ActiveFont.Draw(Data.Name, new Vector2(650, 140), Vector2.Zero, Vector2.One * 1.5f, Color.Black * 0.9f);
            }
            ActiveFont.Draw("Strawberries", new Vector2(650, 260), Vector2.Zero, Vector2.One, new Color(60, 60, 60), 2f, Color.Black, 0f, Color.Black);
        }
    }

    public abstract class OuiJournalPage {
        public virtual void Redraw(VirtualRenderTarget buffer) { }
    }

    public class OuiJournalProgress : OuiJournalPage {
        public override void Redraw(VirtualRenderTarget buffer) {
            ActiveFont.Draw("Progress", new Vector2(80, 40), Vector2.Zero, Vector2.One, Color.Black);
        }
    }

    public class OuiJournalPoem : OuiJournalPage {
        public readonly FancyText.Char[] Chars = { new() { Character = 'O', Color = Color.Black }, new() { Character = 'h', Color = new Color(60, 60, 60) } };

        public override void Redraw(VirtualRenderTarget buffer) {
            foreach (FancyText.Char c in Chars) c.Draw(null, 48f, new Vector2(80, 120), Vector2.One, 1f);
        }
    }

    public class TextMenu {
        /// <summary>The items added, in order.</summary>
        public readonly List<Item> Items = new();

        public TextMenu Add(Item item) {
            Items.Add(item);
            return this;
        }

        public abstract class Item { }

        public class SubHeader : Item {
            public string Title;

            public SubHeader(string title) => Title = title;
        }

        public class Option<T> : Item {
            public string Label;
            public int Index;
            public readonly List<Tuple<string, T>> Values = new();
            public Action<T> OnValueChange;

            public Option(string label) => Label = label;

            /// <summary>The selected choice becomes the current one.</summary>
            public Option<T> Add(string label, T value, bool selected = false) {
                Values.Add(Tuple.Create(label, value));
                if (selected) Index = Values.Count - 1;
                return this;
            }

            public Option<T> Change(Action<T> action) {
                OnValueChange = action;
                return this;
            }

            public void LeftPressed() => Move(-1);
            public void RightPressed() => Move(1);

            private void Move(int by) {
                if (Index + by < 0 || Index + by >= Values.Count) return;
                Index += by;
                OnValueChange?.Invoke(Values[Index].Item2);
            }
        }
    }
}

// Stands in for the hook events that MonoMod generates for the game's methods: adding a handler
// hooks the method at once and removing it undoes that, through MonoMod.Detours.
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod;
using MonoMod.Cil;
using System.Reflection;

namespace On.Celeste {
    public static class ActiveFont {
        public delegate void orig_Draw_string_Vector2_Color(string text, Vector2 position, Color color);
        public delegate void hook_Draw_string_Vector2_Color(orig_Draw_string_Vector2_Color orig, string text, Vector2 position, Color color);
        public delegate void orig_Draw_string_Vector2_Vector2_Vector2_Color(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color);
        public delegate void hook_Draw_string_Vector2_Vector2_Vector2_Color(orig_Draw_string_Vector2_Vector2_Vector2_Color orig, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color);
        public delegate void orig_Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
                                                                                                    float edgeDepth, Color edgeColor, float stroke, Color strokeColor);
        public delegate void hook_Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color(orig_Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color orig,
                                                                                                    string text, Vector2 position, Vector2 justify, Vector2 scale, Color color,
                                                                                                    float edgeDepth, Color edgeColor, float stroke, Color strokeColor);

        private static MethodBase Draw(params System.Type[] types) => typeof(global::Celeste.ActiveFont).GetMethod("Draw", types);
        private static MethodBase DrawS => Draw(typeof(string), typeof(Vector2), typeof(Color));
        private static MethodBase DrawJ => Draw(typeof(string), typeof(Vector2), typeof(Vector2), typeof(Vector2), typeof(Color));
        private static MethodBase DrawE => Draw(typeof(string), typeof(Vector2), typeof(Vector2), typeof(Vector2), typeof(Color), typeof(float), typeof(Color), typeof(float), typeof(Color));

        public static event hook_Draw_string_Vector2_Color Draw_string_Vector2_Color {
            add => Detours.Add(DrawS, value);
            remove => Detours.Remove(DrawS, value);
        }
        public static event hook_Draw_string_Vector2_Vector2_Vector2_Color Draw_string_Vector2_Vector2_Vector2_Color {
            add => Detours.Add(DrawJ, value);
            remove => Detours.Remove(DrawJ, value);
        }
        public static event hook_Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color {
            add => Detours.Add(DrawE, value);
            remove => Detours.Remove(DrawE, value);
        }
    }

    public static class FancyText {
        public static class Char {
            public delegate void orig_Draw(global::Celeste.FancyText.Char self, PixelFont font, float baseSize, Vector2 position, Vector2 scale, float alpha);
            public delegate void hook_Draw(orig_Draw orig, global::Celeste.FancyText.Char self, PixelFont font, float baseSize, Vector2 position, Vector2 scale, float alpha);

            private static MethodBase DrawMethod => typeof(global::Celeste.FancyText.Char).GetMethod("Draw");

            public static event hook_Draw Draw {
                add => Detours.Add(DrawMethod, value);
                remove => Detours.Remove(DrawMethod, value);
            }
        }
    }
}

namespace IL.Celeste {
    public static class OuiFileSelectSlot {
        public static event ILContext.Manipulator Render {
            add => Detours.Add(typeof(global::Celeste.OuiFileSelectSlot).GetMethod("Render"), value);
            remove => Detours.Remove(typeof(global::Celeste.OuiFileSelectSlot).GetMethod("Render"), value);
        }
    }

    public static class OuiChapterPanel {
        public static event ILContext.Manipulator Render {
            add => Detours.Add(typeof(global::Celeste.OuiChapterPanel).GetMethod("Render"), value);
            remove => Detours.Remove(typeof(global::Celeste.OuiChapterPanel).GetMethod("Render"), value);
        }
    }
}

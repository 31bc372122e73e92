/*
 * Recolors UI text for dark themes by hooking the game's font and fancy-text draw calls and
 * passing each color through Fix, which changes colors only while HookDepth is positive. IL hooks
 * on the file-select slot and chapter-panel renders, and runtime hooks on each journal page's
 * Redraw override, raise HookDepth for those renders, so text drawn elsewhere keeps its color. The
 * chosen theme lives in the settings object: the menu and LoadContent pass it to SpriteSwapper,
 * while Fix reads it on every call.
 */
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using static Celeste.TextMenu;

namespace Celeste.Mod.DarkTheme;

public class DarkThemeModule : EverestModule {

    /// <summary>
    /// Set by the constructor; Settings and the logging helper reach the loaded module through it.
    /// </summary>
    public static DarkThemeModule Instance { get; private set; }
    public DarkThemeModule() {
        Instance = this;
    }

    /// <summary>
    /// Tells Everest which settings class to create, so the cast in Settings holds.
    /// </summary>
    public override Type SettingsType => typeof(DarkThemeSettings);

    public static DarkThemeSettings Settings => (DarkThemeSettings) Instance._Settings;

    /// <summary>
    /// Falls back to Light while no settings object exists, which makes Fix return every color
    /// unchanged.
    /// </summary>
    private static SpriteTheme CurrentTheme => Settings?.Theme ?? SpriteTheme.Light;
    /// <summary>
    /// Filled by Initialize with one hook per journal Redraw override and disposed in Unload.
    /// </summary>
    private static List<Hook> PageRedrawHooks;
    #region hookMethods

    // Prevents recoloring outside of the tracked renders
    private static int HookDepth = 0;

    private static void SetTargetUI() => HookDepth += 1;
    private static void UnsetTargetUI() => HookDepth -= 1;
    /// <summary>
    /// Raises HookDepth on entry and lowers it before every ret, so the patched render counts as
    /// tracked for its whole body whichever return it takes.
    /// </summary>
    private static void TrackRender(ILContext il) {
        ILCursor ild = new ILCursor(il);
        ild.EmitDelegate(SetTargetUI);
        // Allow early returns
        while(ild.TryGotoNext(MoveType.Before, instr => instr.MatchRet())) {
            // Moving after labels makes branches that jumped to this ret run the decrement too.
            ild.MoveAfterLabels();
            ild.EmitDelegate(UnsetTargetUI);
            // Steps past the ret so the next search doesn't find the same one again.
            ild.Index += 1;
        }
    }
    /// <summary>
    /// Passes the chapter panel's Color.Black * 0.8f, which is (0,0,0,204), through Fix with
    /// evenLowBrightness true, so this label is recolored under LowBrightness as well and becomes
    /// (204,204,204,204).
    /// </summary>
    private static void ForceRecolorCPUIlabel(ILContext il) {
        ILCursor ild = new ILCursor(il);
        if(ild.TryGotoNext(MoveType.After,
            instr => instr.MatchCall<Color>("get_Black"),
            instr => instr.MatchLdcR4(0.8f),
            instr => instr.MatchCall<Color>("op_Multiply")
        )) {
            ild.EmitLdcI4(1);
            ild.EmitDelegate<Func<Color, bool, Color>>(Fix);
        }
    }
    /// <summary>
    /// Lowers HookDepth just before the Interlude_Safe branch and raises it again where the
    /// branch's paths rejoin, so the title drawn on either path keeps its colors while the rest of
    /// the render stays tracked.
    /// </summary>
    private static void ProtectMapTitle(ILContext il) {
        ILCursor ild = new ILCursor(il);
        ILLabel brfalse = null;
        if(ild.TryGotoNext(MoveType.After,
            instr => instr.MatchLdfld<OuiChapterPanel>("Data"),
            instr => instr.MatchCallvirt<AreaData>("get_Interlude_Safe"),
            instr => instr.MatchBrfalse(out brfalse)
        )) {
            // Steps back in front of the brfalse; UnsetTargetUI takes and leaves nothing on the
            // stack, so the bool being tested is still there.
            ild.Index -= 1;
            ild.EmitDelegate(UnsetTargetUI);
            ild.Index += 1;
            ild.GotoLabel(brfalse, MoveType.After);
            // The unconditional br that ends the fall-through path jumps to where both paths meet;
            // placing SetTargetUI there after its labels makes both paths run it.
            if(ild.TryGotoPrev(instr => instr.MatchBr(out brfalse))) {
                ild.GotoLabel(brfalse, MoveType.Before);
                ild.MoveAfterLabels();
                ild.EmitDelegate(SetTargetUI);
            }
            else {
                // Without such a br, depth is restored right after the branch target's first
                // instruction.
                ild.EmitDelegate(SetTargetUI);
            }
        }
    }

    #region recolorMethodManipulators

    private static void DrawSV2C(On.Celeste.ActiveFont.orig_Draw_string_Vector2_Color orig, string text, Vector2 pos, Color col)          => orig(text, pos, Fix(col));
    private static void DrawSV2V2V2C(On.Celeste.ActiveFont.orig_Draw_string_Vector2_Vector2_Vector2_Color orig, string text, Vector2 pos, Vector2 justify, Vector2 scale, Color col)
                                                                               => orig(text, pos, justify, scale, Fix(col));
    /// <summary>
    /// Only the main color is passed through Fix; edge and stroke colors are drawn as given.
    /// </summary>
    private static void DrawSV2V2V2CFCFC(On.Celeste.ActiveFont.orig_Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color orig,
                                         string text, Vector2 pos, Vector2 justify, Vector2 scale, Color col,
                                         float edge, Color edgeCol, float stroke, Color strokeCol)
                                                                               => orig(text, pos, justify, scale, Fix(col), edge, edgeCol, stroke, strokeCol);
    /// <summary>
    /// The character's stored color is swapped only for this draw and then restored, so the altered
    /// color is never kept on the character.
    /// </summary>
    private static void CharDraw(On.Celeste.FancyText.Char.orig_Draw orig, FancyText.Char self, PixelFont font, float baseSize, Vector2 position, Vector2 scale, float alpha) {
        Color tmp = self.Color;
        self.Color = Fix(self.Color);
        orig(self, font, baseSize, position, scale, alpha);
        self.Color = tmp;
    }
    #endregion
    #region colorCalculation
    /// <summary>
    /// Reflects a color's lightness within its alpha: with L = max + min of the channels, adding A
    /// − L to each channel makes the new max + min equal 2A − L while keeping the gaps between
    /// channels, e.g. (50,20,10,255) gets 195 added and becomes (245,215,205,255). Transparent
    /// colors, colors with a channel above alpha and colors already light (max + min ≥ A) are
    /// returned as they are.
    /// </summary>
    private static Color Fix(Color c, bool evenLowBrightness = false) {
        if(CurrentTheme == SpriteTheme.Light)         return c;
        if(!evenLowBrightness && CurrentTheme == SpriteTheme.LowBrightness)
                                                      return c;
        // Outside any tracked render nothing changes.
        if(HookDepth == 0)                            return c;
        int lumMax = Math.Max(c.R, Math.Max(c.G, c.B));
        int lumMin = Math.Min(c.R, Math.Min(c.G, c.B));
        if(c.A == 0 || lumMax > c.A || lumMax + lumMin >= c.A) {
            return c;
        }
        int add = c.A - lumMax - lumMin;
        return new Color(c.R + add, c.G + add, c.B + add, c.A);
    }
    #endregion
    #endregion
    #region hooks
    public override void Load() {
        On.Celeste.ActiveFont.Draw_string_Vector2_Color += DrawSV2C;
        On.Celeste.ActiveFont.Draw_string_Vector2_Vector2_Vector2_Color += DrawSV2V2V2C;
        On.Celeste.ActiveFont.Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color += DrawSV2V2V2CFCFC;

        IL.Celeste.OuiFileSelectSlot.Render += TrackRender;

        // All three IL hooks patch the same Render method; ProtectMapTitle lowers HookDepth inside
        // the range TrackRender raises.
        IL.Celeste.OuiChapterPanel.Render += TrackRender;
        IL.Celeste.OuiChapterPanel.Render += ForceRecolorCPUIlabel;
        IL.Celeste.OuiChapterPanel.Render += ProtectMapTitle;

        On.Celeste.FancyText.Char.Draw += CharDraw;
    }

    public override void Unload() {
        On.Celeste.ActiveFont.Draw_string_Vector2_Color -= DrawSV2C;
        On.Celeste.ActiveFont.Draw_string_Vector2_Vector2_Vector2_Color -= DrawSV2V2V2C;
        On.Celeste.ActiveFont.Draw_string_Vector2_Vector2_Vector2_Color_float_Color_float_Color -= DrawSV2V2V2CFCFC;

        IL.Celeste.OuiFileSelectSlot.Render -= TrackRender;

        IL.Celeste.OuiChapterPanel.Render -= TrackRender;
        IL.Celeste.OuiChapterPanel.Render -= ForceRecolorCPUIlabel;
        IL.Celeste.OuiChapterPanel.Render -= ProtectMapTitle;

        On.Celeste.FancyText.Char.Draw -= CharDraw;

        // PageRedrawHooks stays null until Initialize runs, hence the null check.
        PageRedrawHooks?.ForEach(hook => hook.Dispose());
    }

    public override void Initialize() {

        // Hook every journal page type that overrides Redraw, so its rendering counts as tracked UI.
        PageRedrawHooks = new List<Hook>();
        var hooked = new HashSet<MethodInfo>();
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
            Type[] types;
            // If some types of an assembly fail to load, the ones that did load are still scanned.
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type t in types) {
                if(t.IsAbstract || !typeof(OuiJournalPage).IsAssignableFrom(t)) continue;
                MethodInfo redrawMethod = t.GetMethod("Redraw", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Skips pages that don't override Redraw and methods already hooked, so no Redraw
                // gets two wrappers.
                if(redrawMethod == null || redrawMethod.DeclaringType == typeof(OuiJournalPage) || !hooked.Add(redrawMethod)) continue;

                PageRedrawHooks.Add(new Hook(redrawMethod, void(Action<OuiJournalPage,VirtualRenderTarget> orig, OuiJournalPage self, VirtualRenderTarget buffer) => {
                    HookDepth += 1;
                    // The finally lowers HookDepth even if the page's Redraw throws, so recoloring
                    // doesn't carry into later draws.
                    try { orig(self, buffer); } finally { HookDepth -= 1; }
                }));
            }
        }
    }

    public override void LoadContent(bool firstLoad) {
        // Pristine holds the previous texture objects, which reloaded atlases no longer use, so it
        // is cleared before the theme is applied again.
        SpriteSwapper.Reset();
        SpriteSwapper.Apply(CurrentTheme);
    }
    #endregion
    #region themeModMenu
    public override void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot) {

        CreateModMenuSectionHeader(menu, inGame, snapshot);
        Option<SpriteTheme> themeOption = new Option<SpriteTheme>("Theme");
        themeOption.Add("Light theme",                    SpriteTheme.Light,         Settings.Theme == SpriteTheme.Light);
        themeOption.Add("Low brightness",                 SpriteTheme.LowBrightness, Settings.Theme == SpriteTheme.LowBrightness);
        themeOption.Add("Inverted theme",                 SpriteTheme.Inverted,      Settings.Theme == SpriteTheme.Inverted);
        themeOption.Add("Aurafarm",                       SpriteTheme.Aurafarm,      Settings.Theme == SpriteTheme.Aurafarm);
        // Stores the choice and swaps sprites at once; Fix follows on its next call because it
        // reads CurrentTheme each time.
        themeOption.Change(value => {
            Settings.Theme = value;
            SpriteSwapper.Apply(value);
        });
        menu.Add(themeOption);
    }

    #endregion
}

/*
 * Runs the DarkTheme module against the stub game. Each test class builds a fresh module over fake
 * atlases and picks a theme through the module's own menu option. It then renders stub screens and
 * compares the colours that land on ActiveFont.Drawn, or the image each atlas entry now holds.
 * Picking steps the option one press at a time, so every theme in between is applied too. Dispose
 * unloads the module before the next test starts on the same static state.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DarkTheme;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// The game's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkTheme.Tests;

/// <summary>
/// Starts the mod as Everest does, over the atlases that a test fills first.
/// </summary>
public abstract class ModTest : IDisposable {
    protected readonly DarkThemeModule Module = new() { Metadata = new EverestModuleMetadata { Name = "DarkTheme" } };
    protected readonly TextMenu.Option<SpriteTheme> ThemeOption;

    /// <summary>
    /// Textures named with a leading "Journal " go to GFX.Journal without that prefix and the rest
    /// go to GFX.Gui. Both are filled before the module starts, so LoadContent sees them.
    /// </summary>
    protected ModTest(params string[] textures) {
        GFX.Gui = Load(textures.Where(t => !t.StartsWith("Journal ")));
        GFX.Journal = Load(textures.Where(t => t.StartsWith("Journal ")).Select(t => t["Journal ".Length..]));
        Module.LoadSettings();
        Module.Load();
        Module.Initialize();
        Module.LoadContent(true);
        TextMenu menu = new();
        Module.CreateModMenuSection(menu, false, null);
        // Single() fails the constructor if the section holds no theme option, or more than one.
        ThemeOption = menu.Items.OfType<TextMenu.Option<SpriteTheme>>().Single();
        ActiveFont.Drawn.Clear();
    }

    private static Atlas Load(IEnumerable<string> paths) {
        Atlas atlas = new();
        // Each texture's AtlasPath is its own key, so after a swap an entry's AtlasPath tells
        // which image it now holds.
        foreach (string path in paths) atlas.Textures[path] = new MTexture { AtlasPath = path };
        return atlas;
    }

    /// <summary>
    /// Each press fires OnValueChange, so going from Light to Aurafarm applies LowBrightness and
    /// Inverted on the way. The values must be in ascending enum order with theme among them;
    /// otherwise a press at either end changes nothing and the loop never ends.
    /// </summary>
    protected void Pick(SpriteTheme theme) {
        while (ThemeOption.Values[ThemeOption.Index].Item2 < theme) ThemeOption.RightPressed();
        while (ThemeOption.Values[ThemeOption.Index].Item2 > theme) ThemeOption.LeftPressed();
    }

    public void Dispose() => Module.Unload();
}

public class MenuTests : ModTest {
    [Fact]
    public void ThemeOptionOffersTheFourThemesAndSetsTheOnePicked() {
        // Settings are static, so the new section reads this value as its selected choice.
        DarkThemeModule.Settings.Theme = SpriteTheme.Inverted;
        TextMenu menu = new();
        Module.CreateModMenuSection(menu, false, null);

        Assert.Equal("DarkTheme", Assert.IsType<TextMenu.SubHeader>(menu.Items[0]).Title);
        TextMenu.Option<SpriteTheme> option = Assert.IsType<TextMenu.Option<SpriteTheme>>(menu.Items[1]);
        Assert.Equal(new[] { "Light theme", "Low brightness", "Inverted theme", "Aurafarm" }, option.Values.Select(v => v.Item1));
        Assert.Equal(SpriteTheme.Inverted, option.Values[option.Index].Item2);
        option.RightPressed();
        Assert.Equal(SpriteTheme.Aurafarm, DarkThemeModule.Settings.Theme);
        option.LeftPressed();
        option.LeftPressed();
        Assert.Equal(SpriteTheme.LowBrightness, DarkThemeModule.Settings.Theme);
    }
}

/// <summary>A journal page of another mod's: draws the colours it is given, then throws if asked.</summary>
public class ModJournalPage : OuiJournalPage {
    public Color[] Colors = Array.Empty<Color>();
    public bool Throws;

    public override void Redraw(VirtualRenderTarget buffer) {
        foreach (Color color in Colors) ActiveFont.Draw("mod", Vector2.Zero, color);
        if (Throws) throw new InvalidOperationException();
    }
}

public class RecolourTests : ModTest {
    /// <summary>
    /// Light is Grey mirrored, 255 - 60 = 195 per channel, just as White is black mirrored.
    /// </summary>
    private static readonly Color Grey = new(60, 60, 60), Light = new(195, 195, 195), White = Color.White;

    private static Color[] Render(Action render) {
        ActiveFont.Drawn.Clear();
        render();
        return ActiveFont.Drawn.Select(d => d.Color).ToArray();
    }

    private static Color[] Panel(bool interlude) => Render(() => new OuiChapterPanel { Data = new AreaData { Name = "x", Interlude_Safe = interlude } }.Render());

    [Fact]
    public void DarkTextInTheScreensComesOutLight() {
        Pick(SpriteTheme.Inverted);
        // Premultiplied colours mirror within their alpha: Color.Black * 0.6f is (0,0,0,153), and
        // 153 - 0 gives (153,153,153,153).
        Assert.Equal(new[] { White, Light, new Color(153, 153, 153, 153) }, Render(() => new OuiFileSelectSlot().Render()));
        // The label (0,0,0,204) mirrors to (204,204,204,204) and the map name keeps Black * 0.9f.
        // The grey count, drawn through the longest Draw overload, becomes Light.
        Assert.Equal(new[] { new Color(204, 204, 204, 204), Color.Black * 0.9f, Light }, Panel(false));
        Assert.Equal(new[] { White }, Render(() => new OuiJournalProgress().Redraw(null)));
        OuiJournalPoem poem = new();
        Assert.Equal(new[] { White, Light }, Render(() => poem.Redraw(null)));
        // Only the drawn colour changes; the chars keep their stored colours.
        Assert.Equal(new[] { Color.Black, Grey }, poem.Chars.Select(c => c.Color));
        // A draw made outside any hooked screen or page keeps its colour.
        Assert.Equal(new[] { Grey }, Render(() => ActiveFont.Draw("outside", Vector2.Zero, Grey)));
    }

    [Fact]
    public void FixMirrorsOnlyDarkPremultipliedColoursOfAnyTrackedPage() {
        Pick(SpriteTheme.Aurafarm);
        Color[] kept = { new(200, 200, 200), new(0, 0, 0, 0), new(250, 0, 0, 100) };
        // Grey leads and (0,0,0,204) trails. The kept colours between them are light, fully
        // transparent, or red above its alpha of 100, so only the first and last change.
        ModJournalPage page = new() { Colors = kept.Prepend(Grey).Append(new Color(0, 0, 0, 204)).ToArray() };
        Assert.Equal(kept.Prepend(Light).Append(new Color(204, 204, 204, 204)), Render(() => page.Redraw(null)));
    }

    [Theory]
    [InlineData(SpriteTheme.Light, 0)]
    [InlineData(SpriteTheme.LowBrightness, 204)]
    public void LightAndLowBrightnessLeaveTextAloneButTheForcedLabel(SpriteTheme theme, int label) {
        Pick(theme);
        // The label comes out black at alpha 204 under Light and mirrored to 204 grey under
        // LowBrightness. Everything else keeps its colour.
        Assert.Equal(new[] { new Color(label, label, label, 204), Color.Black * 0.9f, Grey }, Panel(false));
        Assert.Equal(new[] { Color.Black, Grey, Color.Black * 0.6f }, Render(() => new OuiFileSelectSlot().Render()));
        Assert.Equal(new[] { Color.Black, Grey }, Render(() => new OuiJournalPoem().Redraw(null)));
    }

    [Fact]
    public void MapTitleKeepsItsColourInBothBranches() {
        Pick(SpriteTheme.Inverted);
        Assert.Equal(new[] { new Color(204, 204, 204, 204), Color.Black * 0.9f, Light }, Panel(false));
        Assert.Equal(new[] { new Color(204, 204, 204, 204), Color.Black, Light }, Panel(true));
    }

    [Fact]
    public void ThrowingRedrawLeavesLaterDrawingAlone() {
        Pick(SpriteTheme.Inverted);
        // The page throws mid-redraw, yet a later plain draw still keeps its grey.
        Assert.Throws<InvalidOperationException>(() => new ModJournalPage { Throws = true }.Redraw(null));
        Assert.Equal(new[] { Grey }, Render(() => ActiveFont.Draw("after", Vector2.Zero, Grey)));
    }

    [Fact]
    public void NothingIsRecolouredAfterUnload() {
        Pick(SpriteTheme.Inverted);
        Module.Unload();
        Assert.Equal(new[] { Color.Black * 0.8f, Color.Black * 0.9f, Grey }, Panel(false));
        Assert.Equal(new[] { Color.Black, Grey, Color.Black * 0.6f }, Render(() => new OuiFileSelectSlot().Render()));
        Assert.Equal(new[] { Grey }, Render(() => new ModJournalPage { Colors = new[] { Grey } }.Redraw(null)));
        Assert.Equal(new[] { Color.Black, Grey }, Render(() => new OuiJournalPoem().Redraw(null)));
    }
}

public class SpriteTests : ModTest {
    /// <summary>
    /// Prefixes lb_, inv_ and af_ mark the LowBrightness, Inverted and Aurafarm images.
    /// </summary>
    public SpriteTests() : base("card", "lb_card", "inv_card", "af_card", "menu/start", "menu/lb_start", "menu/inv_start",
                                "icons/heart", "themed/af_heart", "a/x", "b/x", "c/af_x", "af_logo", "Journal cover", "Journal lb_cover") { }

    /// <summary>
    /// The [8..] drops "Journal ", which is eight characters.
    /// </summary>
    private static string Shows(string path) => (path.StartsWith("Journal ") ? GFX.Journal.Textures[path[8..]] : GFX.Gui.Textures[path]).AtlasPath;

    private static void AssertShows(params string[] images)
        => Assert.Equal(images, new[] { "card", "menu/start", "icons/heart", "Journal cover" }.Select(Shows));

    [Fact]
    public void PickingAThemeSwapsTheImagesAndLightPutsThemBack() {
        Pick(SpriteTheme.Inverted);
        AssertShows("inv_card", "menu/inv_start", "icons/heart", "lb_cover");
        Pick(SpriteTheme.Light);
        AssertShows("card", "menu/start", "icons/heart", "cover");
    }

    [Fact]
    public void EachThemeFallsBackByItsPriorityInAnyOrder() {
        Pick(SpriteTheme.Aurafarm);
        // Aurafarm falls back from af_ to inv_ to lb_. There is no af_start, so the menu shows
        // inv_start, and the cover has only lb_cover. Passing through LowBrightness and back gives
        // the same images.
        AssertShows("af_card", "menu/inv_start", "themed/af_heart", "lb_cover");
        Pick(SpriteTheme.LowBrightness);
        AssertShows("lb_card", "menu/lb_start", "icons/heart", "lb_cover");
        Pick(SpriteTheme.Aurafarm);
        AssertShows("af_card", "menu/inv_start", "themed/af_heart", "lb_cover");
    }

    [Fact]
    public void OnlyAUniqueOriginalInAnotherFolderIsPaired() {
        Pick(SpriteTheme.Aurafarm);
        // af_heart sits in themed/, not icons/, yet pairs with the only original named heart.
        // c/af_x has two originals named x, so neither changes.
        Assert.Equal("themed/af_heart", Shows("icons/heart"));
        Assert.Equal(new[] { "a/x", "b/x" }, new[] { Shows("a/x"), Shows("b/x") });
    }

    [Fact]
    public void ReloadedTexturesAreClonedAfresh() {
        Pick(SpriteTheme.Inverted);
        // Each entry gets its key plus "@2", as a reload would bring new images.
        // LoadContent(false) takes these as the originals, so Inverted shows inv_card@2 and Light
        // puts back card@2.
        foreach ((string path, MTexture texture) in GFX.Gui.Textures) texture.AtlasPath = path + "@2";
        Module.LoadContent(false);
        Assert.Equal("inv_card@2", Shows("card"));
        Pick(SpriteTheme.Light);
        Assert.Equal("card@2", Shows("card"));
    }
}

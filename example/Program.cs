// The host's part, as Everest and the game would play it: loads the mod that everest.yaml names,
// builds its options menu, moves its Theme option to each theme named, and draws the screens.
// Usage: Example <textures file> <theme>...
using Celeste;
using Celeste.Mod;
using Celeste.Mod.DarkTheme;
using Monocle;
using System.Reflection;

string[] yaml = File.ReadAllLines("everest.yaml");
// Field reads everest.yaml as plain lines. It trims each line and drops a leading list dash, then
// returns the trimmed text after the key and colon on the first line that starts with them. For
// example, "- Name: Foo" with key Name gives "Foo".
string Field(string name) => yaml.Select(line => line.Trim().TrimStart('-').Trim()).First(line => line.StartsWith(name + ":"))[(name.Length + 1)..].Trim();

// The textures that the game and the installed mods would have loaded: the atlas, then the path inside it.
GFX.Gui = new Atlas();
GFX.Journal = new Atlas();
// Each non-blank line is split at its first space only. So "Journal a/b c" stores path "a/b c" in
// the Journal atlas, and any other first word puts the path in Gui.
foreach (string[] texture in File.ReadLines(args[0]).Where(line => line.Trim() != "").Select(line => line.Trim().Split(' ', 2))) {
    (texture[0] == "Journal" ? GFX.Journal : GFX.Gui).Textures[texture[1]] = new MTexture { AtlasPath = texture[1] };
}

Assembly mod = Assembly.Load(Path.GetFileNameWithoutExtension(Field("DLL")));
// The assembly is named by the DLL file name without its extension. The first type in it that
// derives from EverestModule is created through its parameterless constructor.
EverestModule module = (EverestModule) Activator.CreateInstance(mod.GetTypes().First(type => type.IsSubclassOf(typeof(EverestModule))));
module.Metadata = new EverestModuleMetadata { Name = Field("Name") };
// LoadSettings runs first, so _Settings is set before Load, Initialize, LoadContent and the menu
// run.
module.LoadSettings();
module.Load();
module.Initialize();
module.LoadContent(true);

TextMenu menu = new();
module.CreateModMenuSection(menu, false, null);
TextMenu.Option<SpriteTheme> themeOption = null;
foreach (TextMenu.Item item in menu.Items) {
    if (item is TextMenu.SubHeader header) Console.WriteLine($"[{header.Title}]");
    if (item is TextMenu.Option<SpriteTheme> option) {
        themeOption = option;
        Console.WriteLine(option.Label + ": " + string.Join(" | ", option.Values.Select((choice, i) => i == option.Index ? $"> {choice.Item1} <" : choice.Item1)));
    }
}

foreach (string name in args.Skip(1)) {
    // A theme argument is matched against the enum value's ToString, not the label shown. The
    // option is then stepped one press at a time, as a player would move it.
    int wanted = themeOption.Values.FindIndex(choice => choice.Item2.ToString() == name);
    if (wanted < 0) {
        Console.WriteLine($"'{name}' is no theme; skipped.");
        continue;
    }
    while (themeOption.Index > wanted) themeOption.LeftPressed();
    while (themeOption.Index < wanted) themeOption.RightPressed();
    Console.WriteLine($"Settings.Theme: {DarkThemeModule.Settings.Theme}");
    ShowImages();
    Render();
}

module.Unload();
Console.WriteLine("After Unload:");
Render();

// Each original that has variants, and the image it shows now.
void ShowImages() {
    string[] prefixes = { "lb_", "inv_", "af_" };
    foreach ((string atlasName, Atlas atlas) in new[] { ("Gui", GFX.Gui), ("Journal", GFX.Journal) }) {
        string Leaf(string path) => path[(path.LastIndexOf('/') + 1)..];
        // A leaf that starts with lb_, inv_ or af_ marks the rest of its name as varied. For
        // example, "menu/lb_heart" marks "heart", so "menu/heart" is listed with its current
        // AtlasPath.
        HashSet<string> varied = atlas.Textures.Keys.Select(Leaf).SelectMany(leaf => prefixes.Where(leaf.StartsWith).Select(p => leaf[p.Length..])).ToHashSet();
        foreach ((string path, MTexture texture) in atlas.Textures.Where(t => varied.Contains(Leaf(t.Key)))) {
            Console.WriteLine($"  {atlasName} {path} shows {texture.AtlasPath}");
        }
    }
}

void Render() {
    Show("file select slot", () => new OuiFileSelectSlot().Render());
    Show("chapter panel", () => new OuiChapterPanel { Data = new AreaData { Name = "Forsaken City" } }.Render());
    Show("interlude panel", () => new OuiChapterPanel { Data = new AreaData { Name = "Prologue", Interlude_Safe = true } }.Render());
    Show("journal progress", () => new OuiJournalProgress().Redraw(null));
    Show("journal poem", () => new OuiJournalPoem().Redraw(null));
}

void Show(string screen, Action render) {
    // Drawn is cleared first, so each screen lists only the text and colours its own render drew.
    ActiveFont.Drawn.Clear();
    render();
    foreach ((string text, Microsoft.Xna.Framework.Color color) in ActiveFont.Drawn) {
        Console.WriteLine($"  {screen,-16} {text,-14} {color}");
    }
}

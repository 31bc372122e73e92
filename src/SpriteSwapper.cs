using Monocle;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod.DarkTheme;

/// <summary>
/// Light has no prefix, so PriorityFor gives it an empty list and Apply restores every original.
/// Inverted falls back to lb_, and Aurafarm falls back to inv_ then lb_.
/// </summary>
public enum SpriteTheme {
    Light,
    LowBrightness,
    Inverted,
    Aurafarm
}

/// <summary>
/// Runtime sprite swap for the dark theme.
///
/// Pairing:
/// For each texture we own whose name starts with one of our prefixes, we
/// look for a texture with the same name <i>minus</i> that prefix, in the
/// same directory, in the same atlas. That's the <b>original</b>; the
/// prefixed one is its <b>variant</b>. If there is none, the single texture
/// with that name anywhere in the atlas is used instead.
///
/// <see cref="Atlas.Textures"/> is already a flat dictionary from
/// path-inside-atlas to <see cref="MTexture"/>, so "find the counterpart"
/// is one dictionary lookup.
/// </summary>
internal static class SpriteSwapper {
    // Prefixes in priority order.
    private static readonly string[] AllPrefixes = { "af_", "inv_", "lb_" };

    // Which variant to prefer when more than one exists for the same texture.
    private static string[] PriorityFor(SpriteTheme theme) => theme switch {
        SpriteTheme.LowBrightness  => new[] { "lb_" },
        SpriteTheme.Inverted       => new[] { "inv_", "lb_" },
        SpriteTheme.Aurafarm       => new[] { "af_", "inv_", "lb_" },
        _                          => Array.Empty<string>(),
    };

    /// <summary>Number of original textures we currently have variants for.</summary>
    public static int PairCount { get; private set; }

    /// <summary>
    /// Pristine single-sprite copies, keyed by the ORIGINAL texture object.
    ///
    /// Applying is <b>idempotent</b> because these are never themselves swapped into an atlas, so
    /// re-applying a different theme always starts from the real original instead of compounding
    /// on top of the previous swap.
    /// </summary>
    private static readonly Dictionary<MTexture, MTexture> Pristine = new();
    /// <summary>
    /// MemberwiseClone is protected, so it is reached by reflection. The copy is shallow and shares
    /// the original's reference fields.
    /// </summary>
    private static readonly MethodInfo MemberwiseCloneMethod =
        typeof(MTexture).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>The atlases whose textures get paired and swapped, as the game has them now.</summary>
    private static List<Atlas> Atlases => new() { GFX.Gui, GFX.Journal };

    /// <summary>
    /// Run at LoadContent before <see cref="Apply"/>
    /// because <see cref="Pristine"/> holds references into the old textures.
    /// </summary>
    public static void Reset() {
        // After clearing, the next Apply clones the reloaded originals afresh.
        Pristine.Clear();
        PairCount = 0;
    }

    /// <summary>The textures' fields in declaration order.</summary>
    private static IEnumerable<FieldInfo> MTexFields;

    /// <summary>
    /// Copies every field of <paramref name="src"/> onto <paramref name="dst"/>,
    /// so every reference to <paramref name="dst"/> sees <paramref name="src"/>'s pixels.
    /// </summary>
    private static void CopyState(MTexture src, MTexture dst) {
        // The field list is fetched once and reused for every copy.
        if (MTexFields == null) {
            MTexFields = typeof(MTexture).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
        foreach (var f in MTexFields) {
            // Reference fields are copied as references, so orig ends up sharing the chosen
            // texture's underlying data.
            f.SetValue(dst, f.GetValue(src));
        }
    }

    /// <summary>Result of pairing one atlas's textures.</summary>
    private struct ThemedSprite {
        public string Key;
        public string Dir;
        public string BaseLeaf;
        public string Prefix;
    }

    /// <summary>
    /// The prefix a leaf filename carries, or <c>null</c>.
    /// </summary>
    internal static string PrefixOf(string leaf) {
        // The first match in AllPrefixes wins and case is ignored: "AF_x" counts as af_, and
        // "af_lb_x" is an af_ variant of "lb_x".
        foreach (var p in AllPrefixes) {
            if (leaf.StartsWith(p, StringComparison.OrdinalIgnoreCase)) {
                return p;
            }
        }
        return null;
    }

    public static void Apply(SpriteTheme theme) {
        int pairs = 0;
        int swaps = 0;

        string[] priority = PriorityFor(theme);

        foreach (Atlas atlas in Atlases) {
            if(atlas == null) continue;
            Dictionary<string, MTexture> map = atlas.Textures;

            // Index the whole atlas ONCE by leaf name (case-insensitive)
            // so base-name lookup doesn't become O(n^2).
            Dictionary<string, List<string>> byLeaf = new(StringComparer.OrdinalIgnoreCase);
            List<ThemedSprite> themed = new();
            // A key with no '/' gives n = -1, so the leaf is the whole key and Dir is "".
            foreach (string key in map.Keys) {
                // Path inside the atlas, not on disk.
                // The separator that puts the final directory name next to leaf name.
                int n = key.LastIndexOf('/');
                string leaf = key.Substring(n + 1);

                string prefix = PrefixOf(leaf);
                if (prefix != null) {
                    themed.Add(new ThemedSprite {
                        Key      = key,
                        Dir      = n >= 0 ? key[..(n + 1)] : "",
                        BaseLeaf = leaf[prefix.Length..],
                        Prefix   = prefix,
                    });
                } else {
                    // Only unprefixed textures go into byLeaf, so the fallback search never picks
                    // a variant as an original.
                    if(!byLeaf.TryGetValue(leaf, out var inner)) byLeaf[leaf] = inner = new List<string>();
                    inner.Add(key);
                }
            }

            // Pair each themed texture with its original in the same atlas:
            // same folder first, else the only texture with that name anywhere in the atlas.
            Dictionary<string /*key to base*/,
                       Dictionary<string /*prefix*/, MTexture /*variant*/>> variantsOf = new();
            foreach (ThemedSprite ts in themed) {
                   bool found = false;
                   string into = "";
                   // The same-folder match always wins; the atlas-wide search runs only without
                   // it.
                   if (map.ContainsKey(ts.Dir + ts.BaseLeaf)) {
                       // Same folder, same name without the prefix.
                       found = true;
                       into  = ts.Dir + ts.BaseLeaf;
                   }
                   else {
                       if (byLeaf.TryGetValue(ts.BaseLeaf, out var keys)) {

                                // With several candidates nothing is guessed, and this variant is
                                // left unpaired.
                                if (keys.Count == 1) {
                                    found = true;
                                    into  = keys[0];
                                    Logging.Warn(
                                        $"'{ts.Key}' is not next to its original; " +
                                        $"using '{into}'.");
                                } else {
                                    Logging.Warn(
                                        $"'{ts.Key}' matches several originals ({string.Join(", ", keys)}). " +
                                        $"Move it into the folder of the one you want.");
                                }
                            } else {
                                Logging.Warn($"'{ts.Key}' has no original named '{ts.BaseLeaf}' anywhere in this atlas.");
                            }
                        }

                        if (found) {
                            if (!variantsOf.TryGetValue(into, out var dict))
                                variantsOf[into] = dict = new();
                            // A later variant with the same prefix for the same original replaces
                            // an earlier one.
                            dict[ts.Prefix] = map[ts.Key];
                        }
                    }

                // For each original, pick the variant matching the theme,
                // and write it into the ORIGINAL's object in place, so
                // every sprite (including already-created ones) picks it up.
                foreach (var (baseKey, variants) in variantsOf) {
                    MTexture orig = map[baseKey];
                    // pairs counts originals with at least one variant; swaps counts those given a
                    // variant by this theme.
                    pairs++;

                    // First time we see this original: remember its real pixels.
                    if (!Pristine.TryGetValue(orig, out MTexture pure)) {
                        // The clone is taken only the first time, while orig still holds its own
                        // fields. Later calls reuse it, because by then orig may hold a variant's
                        // state.
                        pure = (MTexture)MemberwiseCloneMethod.Invoke(orig, null);
                        Pristine[orig] = pure;
                    }

                    MTexture chosen = pure;
                    foreach (string p in priority) {
                        // A null variant is skipped so the next prefix in priority can apply.
                        if (variants.TryGetValue(p, out MTexture v) && v != null) {
                            chosen = v;
                            swaps++;
                            break;
                        }
                    }

                    // Nothing for this theme → chosen == pure, so this
                    // also puts the original back, and switching between
                    // themes works in either direction.
                    CopyState(chosen, orig);
                }
            }

            // The total covers all atlases, not only the last one.
            PairCount = pairs;
            Logging.Log($"Theme {theme}: {pairs} sprite(s) have themed variants, {swaps} swapped in.");
        }
}

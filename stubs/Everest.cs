// Stands in for Everest, the mod loader: the module base class that it creates and calls, the
// settings, save data and session bases, the setting attribute and the logger.
using FMOD.Studio;
using System;

namespace Celeste.Mod;

public class EverestModuleMetadata {
    /// <summary>Name= in everest.yaml.</summary>
    public string Name;
}

public abstract class EverestModule {
    public EverestModuleMetadata Metadata { get; set; }
    public EverestModuleSettings _Settings { get; set; }
    public virtual Type SettingsType => null;

    /// <summary>
    /// Creates the settings from SettingsType; Everest calls it before Load.
    /// </summary>
    public virtual void LoadSettings() => _Settings = SettingsType == null ? null : (EverestModuleSettings) Activator.CreateInstance(SettingsType);

    public abstract void Load();
    public virtual void Initialize() { }
    public virtual void LoadContent(bool firstLoad) { }
    public abstract void Unload();
    public virtual void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot) { }

    protected void CreateModMenuSectionHeader(TextMenu menu, bool inGame, EventInstance snapshot) => menu.Add(new TextMenu.SubHeader(Metadata.Name));
}

public abstract class EverestModuleSettings { }
public abstract class EverestModuleSaveData { }
public abstract class EverestModuleSession { }

/// <summary>Everest builds no menu entry of its own for a setting that carries it.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SettingIgnoreAttribute : Attribute { }

public static class Logger {
    public static void Info(string tag, string message) => Log("Info", tag, message);
    public static void Warn(string tag, string message) => Log("Warn", tag, message);
    public static void Error(string tag, string message) => Log("Error", tag, message);

    private static void Log(string level, string tag, string message) => Console.WriteLine($"[{level}] [{tag}] {message}");
}

using System;
using System.IO;
using System.Text.Json;

namespace CosmicSaver {
    // user settings from settings.json beside the executable; no file gives the defaults
    internal class Settings {
        public float DensityScale { get; set; } = 1f;
        public float SceneSeconds { get; set; } = 30f;   // longer than Choreo's 4.5 s crossfade
        public bool Hdr { get; set; }
        public float PeakNits { get; set; } = 1000f;

        public static Settings Load(string path = null) {
            path = path ?? Path.Combine(AppContext.BaseDirectory, "settings.json");
            if (!File.Exists(path)) return new Settings();
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path));
        }
    }
}

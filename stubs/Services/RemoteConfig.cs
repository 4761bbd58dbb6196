// Stand-in for Unity Remote Config: a small local replacement. FetchConfigsAsync reads a flat JSON object
// of settings from the file named by ALBEFEN_REMOTE_CONFIG, else remote-config.json beside the program;
// with no file there are no settings and every getter returns its default.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Unity.Services.RemoteConfig
{
    public sealed class RemoteConfigService
    {
        public static RemoteConfigService Instance { get; } = new RemoteConfigService();

        public Task<RuntimeConfig> FetchConfigsAsync<TUser, TApp>(TUser userAttributes, TApp appAttributes)
        {
            var path = Environment.GetEnvironmentVariable("ALBEFEN_REMOTE_CONFIG");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(AppContext.BaseDirectory, "remote-config.json");
            var settings = new Dictionary<string, JsonElement>();
            if (File.Exists(path))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var property in document.RootElement.EnumerateObject())
                    settings[property.Name] = property.Value.Clone();
            }
            return Task.FromResult(new RuntimeConfig(settings));
        }
    }

    public sealed class RuntimeConfig
    {
        readonly Dictionary<string, JsonElement> settings;

        internal RuntimeConfig(Dictionary<string, JsonElement> settings) { this.settings = settings; }

        public bool GetBool(string key, bool defaultValue = false) =>
            settings.TryGetValue(key, out var value) && (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                ? value.GetBoolean()
                : defaultValue;
    }
}

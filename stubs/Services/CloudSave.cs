// Stand-in for Unity Cloud Save: a small local replacement. Each signed-in player's key/value data is kept
// as one JSON file per player id under $ALBEFEN_CLOUD (default $ALBEFEN_HOME/cloud, ~/.albefen/cloud).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace Unity.Services.CloudSave
{
    public sealed class CloudSaveService
    {
        public static CloudSaveService Instance { get; } = new CloudSaveService();
        public DataService Data { get; } = new DataService();
    }

    public sealed class DataService
    {
        public PlayerDataService Player { get; } = new PlayerDataService();
    }

    public sealed class PlayerDataService
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        static string FileOf()
        {
            var auth = AuthenticationService.Instance;
            if (!auth.IsSignedIn) throw new InvalidOperationException("the player is not signed in");
            var folder = Environment.GetEnvironmentVariable("ALBEFEN_CLOUD");
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(UnityServices.Home, "cloud");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, auth.PlayerId + ".json");
        }

        static JsonObject Read(string file) =>
            File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();

        public Task<Dictionary<string, string>> SaveAsync(IDictionary<string, object> data)
        {
            var file = FileOf();
            var stored = Read(file);
            var written = new Dictionary<string, string>();
            foreach (var pair in data)
            {
                stored[pair.Key] = JsonSerializer.SerializeToNode(pair.Value, Options);
                // The value returned for each key is the current UTC tick count, whereas Unity's
                // service returns a write lock string for it.
                written[pair.Key] = DateTime.UtcNow.Ticks.ToString();
            }
            File.WriteAllText(file, stored.ToJsonString());
            return Task.FromResult(written);
        }

        public Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys)
        {
            var stored = Read(FileOf());
            var found = new Dictionary<string, Item>();
            foreach (var key in keys)
                if (stored.TryGetPropertyValue(key, out var node))
                    found[key] = new Item(key, new ItemValue(node?.ToJsonString() ?? "null"));
            return Task.FromResult(found);
        }
    }

    public sealed class Item
    {
        public Item(string key, ItemValue value) { Key = key; Value = value; }
        public string Key { get; }
        public ItemValue Value { get; }
    }

    public sealed class ItemValue
    {
        readonly string json;

        public ItemValue(string json) { this.json = json; }

        public T GetAs<T>() => JsonSerializer.Deserialize<T>(json, PlayerDataService.Options);
    }
}

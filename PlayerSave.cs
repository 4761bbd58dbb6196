/*
 * Wraps Cloud Save player data in two save overloads and two load overloads. Both saves and the
 * keyed load catch any exception, so callers get a bool or their own fallback instead of a throw.
 * The keyless save and load both use SlotKey, and the keyless load calls the keyed one. Each call
 * first awaits the sign-in check, then sends a single key to the service.
 */
using System;
using System.Threading.Tasks;
using Unity.Services.CloudSave;
using UnityEngine;

/// <summary>
/// Thin wrapper around Cloud Save so the game scripts stay decoupled from
/// the platform APIs. Everything is "fail soft" — if the network or the
/// service call fails we just log and fall back to the local default, so
/// gameplay never blocks on a save.
///
/// Data is stored per-player, keyed by <see cref="SlotKey"/> or by a
/// caller-supplied key. The value can be any serializable type.
/// </summary>
public static class PlayerSave
{
    /// <summary>
    /// Shared by the keyless SaveAsync and LoadAsync, so both write and read the same stored entry.
    /// </summary>
    public const string SlotKey = "progress";

    /// <summary>
    /// Saves <paramref name="data"/> under <see cref="SlotKey"/> for the
    /// currently signed-in player. Returns true on success.
    /// </summary>
    public static async Task<bool> SaveAsync<T>(T data)
    {
        try
        {
            // The sign-in check sits inside the try, so if awaiting it throws, the method still
            // logs and returns false.
            if (!await PlayerAuthentication.SignedIn) return false;

            var player = CloudSaveService.Instance.Data.Player;
            // A one-entry dictionary means only this key is sent in the call.
            var items = new System.Collections.Generic.Dictionary<string, object>
            {
                { SlotKey, data }
            };
            await player.SaveAsync(items);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Cloud Save failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Saves <paramref name="data"/> under <paramref name="key"/> for the
    /// currently signed-in player. Returns true on success.
    /// </summary>
    public static async Task<bool> SaveAsync<T>(string key, T data)
    {
        try
        {
            if (!await PlayerAuthentication.SignedIn) return false;

            var player = CloudSaveService.Instance.Data.Player;
            // If key equals SlotKey, this writes the same entry as the keyless overload.
            var items = new System.Collections.Generic.Dictionary<string, object>
            {
                { key, data }
            };
            await player.SaveAsync(items);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Cloud Save failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Loads the value saved under <paramref name="key"/>, or returns
    /// <paramref name="fallback"/> if there is no save or the call failed.
    /// </summary>
    public static async Task<T> LoadAsync<T>(string key, T fallback)
    {
        try
        {
            if (!await PlayerAuthentication.SignedIn) return fallback;

            var player = CloudSaveService.Instance.Data.Player;
            // Only this key is requested, and the TryGetValue check below covers the case where it
            // is absent from the results.
            var results = await player.LoadAsync(new System.Collections.Generic.HashSet<string> { key });
            if (results.TryGetValue(key, out var item))
            {
                // If the stored value cannot be read as T and GetAs throws, the catch returns
                // fallback.
                return item.Value.GetAs<T>();
            }
            return fallback;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Cloud Save load failed: " + e.Message);
            return fallback;
        }
    }

    /// <summary>
    /// Convenience version that loads the main progress slot.
    /// </summary>
    public static async Task<T> LoadAsync<T>(T fallback = default) => await LoadAsync(SlotKey, fallback);
}

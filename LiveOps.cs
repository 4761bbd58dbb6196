using System;
using System.Threading.Tasks;
using Unity.Services.RemoteConfig;
using UnityEngine;

public static partial class LiveOps
{
    public const string EnabledKey = "liveops_enabled";

    public static async Task<bool> IsEnabledAsync()
    {
        try
        {
            if (!await PlayerAuthentication.SignedIn) return true;
            var config = await RemoteConfigService.Instance.FetchConfigsAsync<UserAttributes, AppAttributes>(
                default(UserAttributes), default(AppAttributes));
            return config.GetBool(EnabledKey, true);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Remote Config fetch failed, live features stay on: " + e.Message);
            return true;
        }
    }
}

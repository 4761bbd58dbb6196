/*
 * Signs the player in anonymously once per play session and exposes the outcome as a bool task. A
 * fresh completion source is created first, then the startup sign-in completes it, and any failure
 * becomes false rather than an exception.
 */
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Core;
using Unity.Services.Authentication;

// Handles anonymous sign-in with Unity Authentication at runtime startup.
// Unity's Authentication SDK tracks the signed-in state globally per application,
// so we sign in once the moment the game boots.
public static class PlayerAuthentication
{
    // Completes once the startup sign-in attempt has finished (success or failure).
    public static Task<bool> SignedIn => signedIn.Task;

    static TaskCompletionSource<bool> signedIn = new TaskCompletionSource<bool>();

    // With domain reload disabled, static fields survive between play sessions,
    // so SubsystemRegistration's RuntimeInitializeOnLoadMethod resets this.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetForPlaySession()
    {
        signedIn = new TaskCompletionSource<bool>();
    }

    /// <summary>
    /// Unity runs BeforeSceneLoad after SubsystemRegistration, so this completes the source that
    /// ResetForPlaySession has just created.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static async void SignInAtStartup()
    {
        // Capturing the source before the await ties the result to this session's source, even if
        // the field is replaced meanwhile.
        var signInTask = signedIn;
        signInTask.TrySetResult(await SignInAsync());
    }

    static async Task<bool> SignInAsync()
    {
        try
        {
            // Each step is skipped when already done, so services are not reinitialized and the
            // player is not signed in twice.
            if (UnityServices.State != ServicesInitializationState.Initialized)
                await UnityServices.InitializeAsync();

            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();

            Debug.Log($"Signed in anonymously as player {AuthenticationService.Instance.PlayerId}");
            return true;
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"Anonymous sign-in failed: {e.Message}");
            return false;
        }
    }
}

/*
 * Background music loops through two looping AudioSources that swap roles, so a new clip fades in
 * on one while the old clip fades out on the other. A third, non-looping source plays jingles over
 * the top. Play swaps the roles and starts the new clip at zero volume. Update then moves both
 * volumes toward their targets each frame on unscaled time. Jingle pauses the music and stores a
 * resume time that Update checks. Awake creates all three sources, so it has to run before Play or
 * Jingle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Albefen
{
    /// <summary>Background music for the valley. Plays a clip from Resources/ValPesio/Music and
    /// crossfades to the next one; Jingle plays over the top and puts the music back where it left
    /// off. A single static Level scales the whole soundtrack up or down.</summary>
    internal sealed class ValleyMusic : MonoBehaviour
    {
        private const string Folder = "ValPesio/Music/";
        /// <summary>
        /// Seconds a fade from silence to full volume takes: Update moves each volume by
        /// Volume/Fade per second, or at Level 1's pace when Level is zero.
        /// </summary>
        private const float Fade = 0.8f;

        /// <summary>
        /// Read on every Update and Jingle, so a change takes effect through the same gradual
        /// volume steps as a crossfade.
        /// </summary>
        public static float Level = 1f;

        /// <summary>
        /// A failed load is cached as null too, so a missing clip name is not looked up in
        /// Resources again.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private AudioSource playing;
        private AudioSource fading;
        private AudioSource jingle;
        private string current;
        /// <summary>
        /// Zero means no jingle is waiting to hand back to the music.
        /// </summary>
        private float resumeAt;

        private static float Volume => 0.45f * Level;

        private void Awake()
        {
            playing = NewSource(true);
            fading = NewSource(true);
            jingle = NewSource(false);
        }

        private AudioSource NewSource(bool loop)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.volume = 0f;
            return source;
        }

        private AudioClip Clip(string name)
        {
            if (!clips.TryGetValue(name, out var clip))
            {
                clips[name] = clip = Resources.Load<AudioClip>(Folder + name);
            }

            return clip;
        }

        /// <summary>Starts the named clip, crossfading from whatever is playing. Asking for the
        /// clip that already plays is a no-op, so repeated calls never restart it from the top.</summary>
        public void Play(string name)
        {
            if (string.IsNullOrEmpty(name) || name == current)
            {
                return;
            }

            var clip = Clip(name);
            if (clip == null)
            {
                return;
            }

            current = name;
            // The source that was playing becomes the fading one and fades from its current
            // volume. If Play is called again during a crossfade, the still-fading clip's source
            // is reused for the new clip and cut off at once.
            var swap = fading;
            fading = playing;
            playing = swap;
            playing.clip = clip;
            playing.volume = 0f;
            playing.Play();
        }

        /// <summary>Plays a short one-shot over the music and puts the background music back
        /// where it was when the jingle ends.</summary>
        public void Jingle(string name)
        {
            var clip = Clip(name);
            if (clip == null)
            {
                return;
            }

            jingle.clip = clip;
            jingle.volume = Volume;
            jingle.Play();
            // The music comes back once the clip's length has passed in unscaled seconds.
            resumeAt = Time.unscaledTime + clip.length;
            // Pause keeps the playback position, so UnPause in Update carries on from the same
            // point.
            playing.Pause();
        }

        private void Update()
        {
            if (resumeAt != 0f && Time.unscaledTime >= resumeAt)
            {
                resumeAt = 0f;
                playing.UnPause();
            }

            // With Level 1 at 60 fps, the step is about 0.0167 × 0.45 / 0.8 ≈ 0.0094, so a fade
            // takes about 48 frames. A muted soundtrack fades out at Level 1's pace.
            var step = Time.unscaledDeltaTime * (Level > 0f ? Volume : 0.45f) / Fade;
            playing.volume = Mathf.MoveTowards(playing.volume, Volume, step);
            fading.volume = Mathf.MoveTowards(fading.volume, 0f, step);
            // A faded source is looping, so without Stop it would keep playing silently.
            if (fading.isPlaying && fading.volume == 0f)
            {
                fading.Stop();
            }
        }
    }
}

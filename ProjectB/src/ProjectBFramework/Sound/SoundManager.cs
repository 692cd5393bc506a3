/*
 * Plays named sounds through MonoGame's SoundEffect API, keeping each started instance as a Voice
 * in one list guarded by a lock on that list. Play resolves the name, may reuse a matching voice,
 * loads and caches the effect, then creates and starts an instance. Update, called every frame,
 * counts down fades, drops stopped voices, and recomputes volume, pan and pitch from the listener
 * set by UpdatePositional and the two category volumes. The setters and StopSound change voice
 * fields under the same lock, so volume and pitch changes reach the instance at the next Update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
    /// <summary>
    /// Plays sounds by name. Each sound is Content/Sounds/&lt;name&gt;.wav next to the executable;
    /// a missing file, or a machine without audio, plays nothing.
    /// </summary>
    public class SoundManager
    {
        /// <summary>Distance argument for sounds heard without attenuation.</summary>
        public readonly float VOLUME_2D = -1f;

        /// <summary>
        /// Range used when a positional sound is played with distance 0: a sound 100 units away
        /// then plays at 1 - 100/250 = 0.6 of its volume, and at 250 units or more it is silent.
        /// </summary>
        private const float DefaultDistance = 250f;
        /// <summary>
        /// Cap on live voices; once the list holds this many, Play drops the new sound rather than
        /// stopping an older one.
        /// </summary>
        private const int MaxVoices = 48;

        // Sounds that loop until stopped (their callers request them again every frame).
        private static readonly HashSet<string> Looped = new HashSet<string>
        {
            "snd_music", "snd_ambient_sea", "snd_ambient_ship", "snd_wind", "snd_rain_loop", "snd_splash_run", "snd_market"
        };

        private static readonly string SoundFolder = Path.Combine(AppContext.BaseDirectory, "Content", "Sounds");

        /// <summary>
        /// State of one started instance; Play fills it in and Apply turns it into instance volume,
        /// pan and pitch on each Update.
        /// </summary>
        private class Voice
        {
            public uint Id;
            public SoundEffectInstance Instance;
            /// <summary>
            /// When set, the sound follows this object's current Position instead of the fixed
            /// Position below.
            /// </summary>
            public Spatial Spatial;
            public bool Positional;
            public Vector3 Position;
            /// <summary>
            /// Audible range; a negative value (as VOLUME_2D) turns off attenuation and pan, and
            /// zero means DefaultDistance.
            /// </summary>
            public float Distance;
            public float Volume;
            /// <summary>
            /// Semitones, turned into instance pitch by Apply; stays 0 unless SetVolumeAndPitch
            /// changes it.
            /// </summary>
            public float Pitch;
            /// <summary>
            /// Set by Play from the name; it makes Apply use VolumeMusic instead of VolumeEffects
            /// as the category factor.
            /// </summary>
            public bool Music;
            /// <summary>
            /// Seconds left of a fade-out, or -1 while not fading; FadeLength holds the full length
            /// so Apply can scale volume by the fraction left.
            /// </summary>
            public float Fade = -1f;
            public float FadeLength;
        }

        private StringManager m_strings;
        private bool m_enabled;
        /// <summary>
        /// Effect cache by handle ID, filled by Load; it holds null for names with no usable file,
        /// so the disk is checked once per sound. It is only touched inside the lock on m_voices.
        /// </summary>
        private Dictionary<uint, SoundEffect> m_effects = new Dictionary<uint, SoundEffect>();
        /// <summary>
        /// Also the lock object for every method that reads or changes voices or the listener.
        /// </summary>
        private List<Voice> m_voices = new List<Voice>(MaxVoices);
        /// <summary>
        /// Measures the time between Update calls; the first interval runs from construction.
        /// </summary>
        private Stopwatch m_clock = Stopwatch.StartNew();
        private Vector3 m_listenerPosition;
        /// <summary>
        /// Defaults to +X so pan works before the first UpdatePositional.
        /// </summary>
        private Vector3 m_listenerRight = Vector3.UnitX;
        private float m_volumeMusic = 0.5f;
        private float m_volumeEffects = 0.5f;

        public SoundManager(StringManager strings)
        {
            m_strings = strings;
            try
            {
                // Probe: building a tiny effect (two bytes, one 16-bit mono sample) throws where
                // no audio device exists, and then every Play returns at once.
                new SoundEffect(new byte[2], 22050, AudioChannels.Mono).Dispose();
                m_enabled = true;
            }
            catch (Exception)
            {
                // NoAudioHardwareException (or no OpenAL at all): stay silent.
                m_enabled = false;
            }
        }

        /// <summary>
        /// Neither category volume is clamped here; Apply multiplies it in and clamps only the
        /// final product, and a change reaches playing voices at the next Update.
        /// </summary>
        public float VolumeMusic
        {
            get { return m_volumeMusic; }
            set { m_volumeMusic = value; }
        }

        public float VolumeEffects
        {
            get { return m_volumeEffects; }
            set { m_volumeEffects = value; }
        }

        /// <summary>
        /// Overloads without a distance pass 0 and no position, so unless a Spatial is given the
        /// sound plays unattenuated and centred.
        /// </summary>
        public void PlaySound(Handle<string> sound)
        {
            Play(sound, 0f, false, null, false, Vector3.Zero, 1f, null);
        }

        public void PlaySound(Handle<string> sound, float volume)
        {
            Play(sound, 0f, false, null, false, Vector3.Zero, volume, null);
        }

        public void PlaySound(Handle<string> sound, float distance, bool unique)
        {
            Play(sound, distance, unique, null, false, Vector3.Zero, 1f, null);
        }

        public void PlaySound(Handle<string> sound, float distance, bool unique, Spatial spatial)
        {
            Play(sound, distance, unique, spatial, false, Vector3.Zero, 1f, null);
        }

        public void PlaySound(Handle<string> sound, float distance, bool unique, Spatial spatial, float volume)
        {
            Play(sound, distance, unique, spatial, false, Vector3.Zero, volume, null);
        }

        public void PlaySound(Handle<string> sound, float distance, bool unique, Vector3 position)
        {
            Play(sound, distance, unique, null, true, position, 1f, null);
        }

        public void PlaySound(Handle<string> sound, float distance, bool unique, Vector3 position, float volume)
        {
            Play(sound, distance, unique, null, true, position, volume, null);
        }

        /// <summary>Plays a sound tracked by the cue; unique keeps the cue's sound if it still plays.</summary>
        public void PlaySound(Handle<string> sound, float distance, bool unique, ref CueHandle cue)
        {
            // The cue is filled in, not replaced, so the caller must create it first; a null cue
            // plays untracked. With unique set, a match is the cue's own instance, whatever sound
            // it plays.
            Play(sound, distance, unique, null, false, Vector3.Zero, 1f, cue);
        }

        public void PlaySound(string sound, float distance, bool unique, Vector3 position, float volume)
        {
            Play(new Handle<string>(sound), distance, unique, null, true, position, volume, null);
        }

        public void PlaySound(string sound, float distance, bool unique, Spatial spatial)
        {
            Play(new Handle<string>(sound), distance, unique, spatial, false, Vector3.Zero, 1f, null);
        }

        private void Play(Handle<string> sound, float distance, bool unique, Spatial spatial, bool positional,
            Vector3 position, float volume, CueHandle cue)
        {
            // With no audio, nothing is looked up, cached or tracked.
            if (!m_enabled)
            {
                return;
            }
            string name = m_strings.Get(sound);
            lock (m_voices)
            {
                // A unique request that matches a live, non-fading voice only refreshes that
                // voice's volume and position, so callers repeating it every frame keep one
                // instance instead of stacking copies.
                if (unique)
                {
                    Voice playing = null;
                    for (int i = 0; i < m_voices.Count && playing == null; i++)
                    {
                        Voice v = m_voices[i];
                        // Without a cue, a match needs the same sound and the same Spatial, so one
                        // sound bound to two objects plays twice, and a null Spatial matches the
                        // other unbound voices of that sound.
                        bool same = cue != null ? v.Instance == cue.Instance : v.Id == sound.ID && v.Spatial == spatial;
                        // Fading voices are skipped, so asking again during a fade starts a fresh
                        // voice alongside the fading one.
                        if (same && v.Fade < 0f && v.Instance.State != SoundState.Stopped)
                        {
                            playing = v;
                        }
                    }
                    if (playing != null)
                    {
                        playing.Volume = volume;
                        playing.Position = position;
                        return;
                    }
                }

                // The effect is loaded before the voice cap is checked, so a sound refused at the
                // cap is still cached for next time.
                SoundEffect effect = Load(sound.ID, name);
                // A null effect means the file is missing or unreadable, and the request is
                // dropped silently.
                if (effect == null || m_voices.Count >= MaxVoices)
                {
                    return;
                }
                Voice voice = new Voice();
                voice.Id = sound.ID;
                voice.Spatial = spatial;
                // A Spatial makes the voice positional even though the Spatial overloads pass
                // positional false.
                voice.Positional = positional || spatial != null;
                voice.Position = position;
                voice.Distance = distance;
                voice.Volume = volume;
                // name is non-null here, because a null name yields no effect and Play has already
                // returned.
                voice.Music = name.Contains("music");
                try
                {
                    voice.Instance = effect.CreateInstance();
                    // Only the names in Looped repeat; every other sound ends on its own and
                    // Update reaps it.
                    voice.Instance.IsLooped = Looped.Contains(name);
                    // Volume, pan and pitch are set before Play so the first samples don't sound
                    // at full volume from the centre.
                    Apply(voice);
                    voice.Instance.Play();
                }
                catch (Exception)
                {
                    // InstancePlayLimitException and friends: skip this sound.
                    if (voice.Instance != null)
                    {
                        // A voice that failed to start is disposed and never listed, and the cue
                        // keeps its previous instance.
                        voice.Instance.Dispose();
                    }
                    return;
                }
                m_voices.Add(voice);
                if (cue != null)
                {
                    // This is set only after the voice is listed, so CueHandle.Cue reports the new
                    // instance until it stops.
                    cue.Instance = voice.Instance;
                }
            }
        }

        private SoundEffect Load(uint id, string name)
        {
            SoundEffect effect;
            if (!m_effects.TryGetValue(id, out effect))
            {
                // A null name is treated like a missing file.
                string path = name != null ? Path.Combine(SoundFolder, name + ".wav") : null;
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        effect = SoundEffect.FromFile(path);
                    }
                    catch (Exception)
                    {
                        effect = null;
                    }
                }
                // Failures are cached as null too, so a file added later is not picked up while
                // this manager lives.
                m_effects[id] = effect;
            }
            return effect;
        }

        /// <summary>Volume (distance, category, fade), pan from the listener, and pitch from semitones.</summary>
        private void Apply(Voice voice)
        {
            float attenuation = 1f;
            float pan = 0f;
            // Example: with Distance 0 and the source 100 units off along the listener's right,
            // attenuation is 0.6 and pan is 1 (full right); non-positional voices keep 1 and 0.
            if (voice.Positional && voice.Distance >= 0f)
            {
                Vector3 offset = (voice.Spatial != null ? voice.Spatial.Position : voice.Position) - m_listenerPosition;
                float length = offset.Length();
                attenuation = MathUtil.Saturate(1f - length / (voice.Distance > 0f ? voice.Distance : DefaultDistance));
                // A source at the listener has no direction, so pan stays centred instead of
                // dividing by a near-zero length.
                if (length > 0.001f)
                {
                    pan = MathHelper.Clamp(Vector3.Dot(offset / length, m_listenerRight), -1f, 1f);
                }
            }
            // Fade fraction: a 2 s fade after 0.5 s has Fade 1.5, so volume is scaled by 0.75.
            float fade = voice.Fade >= 0f ? voice.Fade / voice.FadeLength : 1f;
            float category = voice.Music ? m_volumeMusic : m_volumeEffects;
            // Example: volume 1, attenuation 0.6, no fade and category 0.5 give 0.3; the clamp
            // keeps volumes above 1 from reaching the instance.
            voice.Instance.Volume = MathHelper.Clamp(voice.Volume * attenuation * fade * category, 0f, 1f);
            voice.Instance.Pan = pan;
            // 12 semitones map to 1, the instance's one-octave limit; 6 give 0.5, and anything
            // past an octave is clamped.
            voice.Instance.Pitch = MathHelper.Clamp(voice.Pitch / 12f, -1f, 1f);
        }

        /// <summary>Reaps finished sounds, runs fades and applies volumes.</summary>
        public void Update()
        {
            // Seconds since the previous Update, so fades run on real time, not on frame counts.
            float dt = (float)m_clock.Elapsed.TotalSeconds;
            m_clock.Restart();
            lock (m_voices)
            {
                // Walks backwards so RemoveAt doesn't shift the voices still to visit.
                for (int i = m_voices.Count - 1; i >= 0; i--)
                {
                    Voice voice = m_voices[i];
                    if (voice.Fade >= 0f)
                    {
                        voice.Fade -= dt;
                        if (voice.Fade <= 0f)
                        {
                            // Stopping the voice at the end of its fade lets the state check below
                            // dispose and remove it in the same pass.
                            voice.Instance.Stop();
                        }
                    }
                    // Non-looped sounds that reached their end also leave the list here.
                    if (voice.Instance.State == SoundState.Stopped)
                    {
                        voice.Instance.Dispose();
                        m_voices.RemoveAt(i);
                    }
                    else
                    {
                        // Live voices get volume, pan and pitch recomputed every frame, which is
                        // how setter changes, moving Spatials and a moving listener take effect.
                        Apply(voice);
                    }
                }
            }
        }

        /// <summary>The listener is the camera.</summary>
        public void UpdatePositional(RunTime runTime, Camera camera)
        {
            lock (m_voices)
            {
                // Both are set under the lock so Apply, running in Play or Update, sees position
                // and right vector from the same camera update.
                m_listenerPosition = camera.Position;
                m_listenerRight = camera.Right;
            }
        }

        public void StopSound(Handle<string> sound)
        {
            lock (m_voices)
            {
                // Stops and removes every voice of this sound at once, whether it is bound to a
                // Spatial or not and whether it is cued or not.
                for (int i = m_voices.Count - 1; i >= 0; i--)
                {
                    if (m_voices[i].Id == sound.ID)
                    {
                        Remove(i);
                    }
                }
            }
        }

        /// <summary>Fades out the sound bound to the spatial over fadeSeconds.</summary>
        public void StopSound(Handle<string> sound, Spatial spatial, float fadeSeconds)
        {
            lock (m_voices)
            {
                for (int i = m_voices.Count - 1; i >= 0; i--)
                {
                    Voice voice = m_voices[i];
                    if (voice.Id != sound.ID || voice.Spatial != spatial)
                    {
                        continue;
                    }
                    // A zero or negative fade removes the voice at once.
                    if (fadeSeconds <= 0f)
                    {
                        Remove(i);
                    }
                    else if (voice.Fade < 0f)
                    {
                        // A voice already fading keeps its running fade; calling again doesn't
                        // restart or lengthen it.
                        voice.Fade = fadeSeconds;
                        voice.FadeLength = fadeSeconds;
                    }
                }
            }
        }

        public void StopAll()
        {
            lock (m_voices)
            {
                // Every voice stops immediately, fading ones included, but the effect cache is
                // kept.
                for (int i = m_voices.Count - 1; i >= 0; i--)
                {
                    Remove(i);
                }
            }
        }

        /// <summary>
        /// Callers hold the lock and walk backwards, because this shifts later indices down.
        /// </summary>
        private void Remove(int index)
        {
            Voice voice = m_voices[index];
            voice.Instance.Stop();
            voice.Instance.Dispose();
            m_voices.RemoveAt(index);
        }

        /// <summary>Sets the volume of every playing instance of the sound.</summary>
        public void SetVolume(Handle<string> sound, float volume)
        {
            lock (m_voices)
            {
                foreach (Voice voice in m_voices)
                {
                    if (voice.Id == sound.ID)
                    {
                        // Only the stored volume changes; the instance gets it at the next
                        // Update's Apply.
                        voice.Volume = volume;
                    }
                }
            }
        }

        /// <summary>Volume and pitch (semitones) of every playing instance of the sound.</summary>
        public void SetVolumeAndPitch(Handle<string> sound, float volume, float semitones)
        {
            lock (m_voices)
            {
                foreach (Voice voice in m_voices)
                {
                    if (voice.Id == sound.ID)
                    {
                        SetVolumeAndPitch(voice, volume, semitones);
                    }
                }
            }
        }

        /// <summary>Volume and pitch (semitones) of the sounds bound to the spatial.</summary>
        public void SetVolumeAndPitch(Spatial spatial, float volume, float semitones)
        {
            lock (m_voices)
            {
                foreach (Voice voice in m_voices)
                {
                    // A null spatial matches nothing rather than every voice without one.
                    if (spatial != null && voice.Spatial == spatial)
                    {
                        SetVolumeAndPitch(voice, volume, semitones);
                    }
                }
            }
        }

        /// <summary>Volume and pitch (semitones) of a cue's sound; null is ignored.</summary>
        public void SetVolumeAndPitch(SoundEffectInstance cue, float volume, float semitones)
        {
            lock (m_voices)
            {
                foreach (Voice voice in m_voices)
                {
                    if (cue != null && voice.Instance == cue)
                    {
                        SetVolumeAndPitch(voice, volume, semitones);
                    }
                }
            }
        }

        /// <summary>
        /// Only stored values change; Apply converts semitones to instance pitch on the next
        /// Update.
        /// </summary>
        private static void SetVolumeAndPitch(Voice voice, float volume, float semitones)
        {
            voice.Volume = volume;
            voice.Pitch = semitones;
        }
    }
}

// Stand-in for the Unity engine's audio without a device: silent clips, sources that keep time, a log of every clip started or stopped, and audio blocks for the filters.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public const int Frecuencia = 48000;
        public float length { get; internal set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        // Seconds of clip left for the main clip and for each one-shot.
        [NonSerialized] float restante = -1f;
        [NonSerialized] List<float> disparos = new List<float>();
        // A clip started with Play is logged when the frame's audio starts it, at the pitch and
        // volume that the frame left.
        [NonSerialized] bool anunciar;

        public bool isPlaying => restante > 0f || disparos.Count > 0;

        public void Play()
        {
            if (clip == null) return;
            restante = clip.length;
            anunciar = true;
        }

        void Anunciar()
        {
            if (anunciar) Anotar("plays " + clip.name + (loop ? " (loop)" : ""), volume);
            anunciar = false;
        }

        public void Stop()
        {
            if (!isPlaying) return;
            Anunciar();
            restante = -1f;
            disparos.Clear();
            Anotar("stops " + (clip != null ? clip.name : "one-shots"), volume);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            disparos.Add(clip.length);
            Anotar("plays " + clip.name + " (one-shot)", volume * volumeScale);
        }

        void Anotar(string que, float vol)
        {
            string quien = name;
            for (Transform t = transform.parent; t != null; t = t.parent) quien = t.name + "/" + quien;
            Debug.Log("AUDIO: " + quien + " " + que + " pitch " + pitch.ToString("F2", CultureInfo.InvariantCulture)
                + " volume " + vol.ToString("F2", CultureInfo.InvariantCulture));
        }

        // One frame of playing at the current pitch: the block of silent stereo samples that it
        // makes, or null when nothing plays.
        internal float[] Sonar(float dt)
        {
            if (!isPlaying || !enabled) return null;
            Anunciar();
            float avance = dt * Math.Abs(pitch);
            if (restante > 0f && !loop) restante -= avance;
            for (int i = disparos.Count - 1; i >= 0; i--)
            {
                disparos[i] -= avance;
                if (disparos[i] <= 0f) disparos.RemoveAt(i);
            }
            return new float[Math.Max(1, (int)Math.Round(dt * AudioClip.Frecuencia)) * 2];
        }
    }
}

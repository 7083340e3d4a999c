/*
 * Plays the safe's sound effects through three kinds of source: a 2D source for the local player,
 * short-lived positional sources at world points, and looping decoder sources attached to a
 * transform. GetClip builds clips lazily and caches one per SafeSound. Four are decoded from
 * embedded mono 48 kHz PCM16 WAV resources; the rest are synthesized at 24 kHz from seeded noise
 * and decaying tones. All playback paths scale by the shared Volume. Shutdown destroys every
 * source and cached clip, so later calls rebuild them.
 */
using Unity.Collections;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using IndustrialGoldSafe.Core;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace IndustrialGoldSafe.Runtime
{
    internal static class SafeAudio
    {
        private const int SampleRate=24000;
        /// <summary>
        /// Cache indexed by the SafeSound value; a null slot means the clip has not been built yet.
        /// </summary>
        private static readonly AudioClip[] Clips=new AudioClip[7];
        private static AudioSource localSource;
        /// <summary>
        /// World and loop sources are tracked so their count can be capped at 12 and Shutdown can
        /// destroy them.
        /// </summary>
        private static readonly List<AudioSource> WorldSources=new List<AudioSource>();
        private static readonly List<AudioSource> DecoderLoops=new List<AudioSource>();
        /// <summary>
        /// Gap between the step sound and the open sound in WorldCompletion.
        /// </summary>
        internal const float CompletionGapSeconds=0.15f;

        private static float volume=0.6f;

        internal static float Volume
        {
            get{return volume;}
            set
            {
                // NaN or infinite input resets to the 0.6 default instead of being clamped.
                volume=float.IsNaN(value)||float.IsInfinity(value)?.6f:Mathf.Clamp01(value);
            }
        }

        internal static void Local(SafeSound sound,float level=1f)
        {
            float gain=Gain(level);
            if (gain<=0f) return;
            // Created once and kept across scene loads, hidden so it is neither shown nor saved.
            // Spatial blend 0 makes it non-positional, and PlayOneShot lets overlapping sounds
            // share this one source.
            if (localSource==null)
            {
                GameObject host=new GameObject("IndustrialGoldSafe.LocalAudio");
                host.hideFlags=HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                localSource=host.AddComponent<AudioSource>();
                Configure(localSource);
                localSource.spatialBlend=0f;
                localSource.bypassReverbZones=true;
            }
            localSource.PlayOneShot(GetClip(sound),gain);
        }

        internal static void World(SafeSound sound,Vector3 position,float level=1f)
        {
            WorldDelayed(sound,position,0f,level);
        }

        /// <summary>
        /// Plays the step sound now and the open sound 0.15 s later at the same spot.
        /// </summary>
        internal static void WorldCompletion(Vector3 position)
        {
            World(SafeSound.Step,position,1f);
            WorldDelayed(SafeSound.Open,position,CompletionGapSeconds,1f);
        }

        internal static void WorldDelayed(SafeSound sound,Vector3 position,float delaySeconds,float level=1f)
        {
            float gain=Gain(level);
            if (gain<=0f) return;
            // The delay is limited to 0..5 s; NaN or infinity plays immediately.
            float delay=float.IsNaN(delaySeconds)||float.IsInfinity(delaySeconds)?0f:Mathf.Clamp(delaySeconds,0f,5f);
            // Keep overlapping safes from draining the shared hardware pool.
            for (int index=WorldSources.Count-1;index>=0;index--)
                if (WorldSources[index]==null) WorldSources.RemoveAt(index);
            // The backward pass above drops sources Unity has already destroyed, so index 0 here
            // is the oldest live one.
            if (WorldSources.Count>=12)
            {
                UnityEngine.Object.Destroy(WorldSources[0].gameObject);
                WorldSources.RemoveAt(0);
            }
            AudioClip clip=GetClip(sound);
            GameObject host=new GameObject("IndustrialGoldSafe.WorldAudio");
            host.hideFlags=HideFlags.HideAndDontSave;
            host.transform.position=position;
            AudioSource source=host.AddComponent<AudioSource>();
            Configure(source);
            // Fully 3D with linear falloff: full level within 1.5 m, silent beyond 16 m.
            source.spatialBlend=1f;
            source.rolloffMode=AudioRolloffMode.Linear;
            source.minDistance=1.5f;
            source.maxDistance=16f;
            source.spread=20f;
            source.volume=gain;
            source.clip=clip;
            WorldSources.Add(source);
            if (delay>0f) source.PlayDelayed(delay);
            else source.Play();
            // The host removes itself after the delay plus the clip length plus 0.1 s. For
            // example, the open sound delayed 0.15 s lives 0.25 s longer than its clip.
            UnityEngine.Object.Destroy(host,delay+clip.length+.1f);
        }

        /// <summary>
        /// Returns null when parent is null. The source is parented with its local pose kept, so it
        /// moves with the parent.
        /// </summary>
        internal static AudioSource StartDecoderLoop(Transform parent,double elapsedSeconds=0d)
        {
            if (parent==null) return null;
            for (int index=DecoderLoops.Count-1;index>=0;index--)
                if (DecoderLoops[index]==null) DecoderLoops.RemoveAt(index);
            // At 12 live loops the oldest is stopped, and StopLoop also removes it from the list.
            if (DecoderLoops.Count>=12) StopLoop(DecoderLoops[0]);
            GameObject host=new GameObject("IndustrialGoldSafe.DecoderLoop");
            host.transform.SetParent(parent,false);
            AudioSource source=host.AddComponent<AudioSource>();
            Configure(source);
            source.spatialBlend=1f;
            source.rolloffMode=AudioRolloffMode.Linear;
            source.minDistance=1.5f;
            source.maxDistance=16f;
            source.spread=20f;
            source.loop=true;
            source.clip=GetClip(SafeSound.DecoderLoop);
            source.volume=Gain(1f);
            // Starting partway through keeps a late-started loop in step; elapsed 7.5 s on a 2 s
            // clip starts at 1.5 s. Non-finite or non-positive elapsed time starts from the
            // beginning.
            if (!double.IsNaN(elapsedSeconds)&&!double.IsInfinity(elapsedSeconds)
                &&elapsedSeconds>0d&&source.clip.length>0f)
                source.time=(float)(elapsedSeconds%source.clip.length);
            DecoderLoops.Add(source);
            source.Play();
            return source;
        }

        /// <summary>
        /// Reapplies the current Volume to a running loop, because a loop takes its gain only when
        /// it starts.
        /// </summary>
        internal static void RefreshDecoderLoop(AudioSource source)
        {
            if (source!=null) source.volume=Gain(1f);
        }

        internal static void StopLoop(AudioSource source)
        {
            if (source==null) return;
            // Removes the source from the list first so the list stays accurate, then destroying
            // the host object frees the source with it.
            DecoderLoops.Remove(source);
            source.Stop();
            source.loop=false;
            UnityEngine.Object.Destroy(source.gameObject);
        }

        /// <summary>
        /// Neutral defaults shared by all sources; Doppler is off so movement does not bend the
        /// pitch.
        /// </summary>
        private static void Configure(AudioSource source)
        {
            source.playOnAwake=false;
            source.loop=false;
            source.dopplerLevel=0f;
            source.pitch=1f;
            source.volume=1f;
            source.priority=128;
        }

        private static float Gain(float level)
        {
            // Non-finite levels give 0, which makes callers skip playback. Otherwise the result is
            // Volume times the level clamped to 0..1.
            return float.IsNaN(level)||float.IsInfinity(level)?0f
                :Volume*Mathf.Clamp01(level);
        }

        internal static AudioClip GetClip(SafeSound sound)
        {
            int index=(int)sound;
            // Throws for values outside the cache, such as a cast of an undefined enum value.
            if (index<0||index>=Clips.Length) throw new ArgumentOutOfRangeException("sound");
            if (Clips[index]!=null) return Clips[index];

            // These four come from embedded recordings; every other sound is synthesized below.
            if (sound==SafeSound.Open
                ||sound==SafeSound.Step||sound==SafeSound.Jam||sound==SafeSound.DecoderLoop)
            {
                string resource=sound==SafeSound.Step?"IndustrialGoldSafe.Audio.Success.wav"
                    :sound==SafeSound.Open?"IndustrialGoldSafe.Audio.Open.wav"
                    :sound==SafeSound.DecoderLoop?"IndustrialGoldSafe.Audio.DecoderLoop.wav"
                    :"IndustrialGoldSafe.Audio.Jam.wav";
                Clips[index]=LoadRecordedClip(resource,sound);
                return Clips[index];
            }

            // Duration in seconds per sound; any sound not listed takes 0.76 s. The length rounds
            // up, so Press at 0.075 s gives 1800 samples at 24 kHz.
            double duration=sound==SafeSound.Start?.22:sound==SafeSound.Press?.075
                :sound==SafeSound.Step?.16:sound==SafeSound.Jam?.46
                :sound==SafeSound.Fail?.27:.76;
            float[] samples=new float[(int)Math.Ceiling(duration*SampleRate)];
            // The seed depends only on the sound index, so each synthesized clip comes out
            // identical whenever it is rebuilt.
            uint random=(uint)(833049489+index*1630357685);
            double smoothNoise=0;
            for (int i=0;i<samples.Length;i++)
            {
                // An xorshift32 step whose low 24 bits are mapped onto -1..1. smoothNoise is a
                // one-pole low-pass of that white noise with coefficient 0.18.
                random^=random<<13;random^=random>>17;random^=random<<5;
                double white=(random&0xffffff)/8388607.5-1.0;
                smoothNoise+=(white-smoothNoise)*.18;
                double t=i/(double)SampleRate;
                double value=sound==SafeSound.Start
                    ? Tick(t,0,.09,520,.23,smoothNoise)+Tick(t,.085,.11,740,.18,smoothNoise)
                    : sound==SafeSound.Press
                    ? Tick(t,0,.067,920,.21,smoothNoise)
                    : sound==SafeSound.Step
                    ? Tick(t,0,.07,1080,.24,smoothNoise)+Tick(t,.055,.09,680,.13,smoothNoise)
                    : sound==SafeSound.Fail
                    ? Tick(t,0,.14,185,.31,smoothNoise)+Tick(t,.065,.16,260,.17,smoothNoise)+Scrape(t,.045,.16,.11,smoothNoise)
                    : sound==SafeSound.Jam
                    ? Tick(t,0,.16,140,.35,smoothNoise)+Tick(t,.075,.18,225,.26,smoothNoise)+Tick(t,.18,.23,170,.20,smoothNoise)+Scrape(t,.08,.27,.12,smoothNoise)
                    : Tick(t,0,.09,650,.24,smoothNoise)+Tick(t,.065,.12,420,.22,smoothNoise)
                        +Scrape(t,.13,.39,.20,smoothNoise)+Tick(t,.54,.18,115,.28,smoothNoise);
                // Fades in over 1.5 ms and out over the last 12 ms, then hard-limits the sample to
                // ±0.55.
                double edge=Math.Min(1,t/.0015)*Math.Min(1,(duration-t)/.012);
                samples[i]=(float)Math.Max(-.55,Math.Min(.55,value*Math.Max(0,edge)));
            }
            AudioClip clip=AudioClip.Create("IndustrialGoldSafe."+sound,samples.Length,1,SampleRate,false);
            clip.hideFlags=HideFlags.HideAndDontSave;
            // A failed upload destroys the half-built clip and throws, leaving the cache slot
            // empty.
            if (!clip.SetData(samples,0))
            {
                UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("Could not upload the generated safe sound.");
            }
            Clips[index]=clip;
            return clip;
        }

        private static AudioClip LoadRecordedClip(string resource,SafeSound sound)
        {
            using (Stream stream=typeof(SafeAudio).Assembly.GetManifestResourceStream(resource))
            {
                if (stream==null) throw new InvalidOperationException("Missing embedded safe recording: "+resource);
                using (BinaryReader r=new BinaryReader(stream))
                {
                    // Rejects files under 44 bytes or over 1 MiB. Also checks the RIFF/WAVE magic
                    // and that the RIFF size equals the file length minus 8.
                    if (stream.Length<44||stream.Length>1048576||r.ReadUInt32()!=0x46464952
                        ||r.ReadUInt32()!=stream.Length-8||r.ReadUInt32()!=0x45564157)
                        throw new InvalidDataException("Invalid safe recording RIFF/WAVE header: "+resource);
                    bool hasFormat=false;
                    byte[] data=null;
                    // Walks the chunks while a full 8-byte chunk header remains. Each chunk must
                    // fit in the file, including the pad byte that follows an odd size.
                    while (stream.Position+8<=stream.Length)
                    {
                        uint id=r.ReadUInt32();
                        uint size=r.ReadUInt32();
                        long next=stream.Position+size;
                        if (next>stream.Length||next+(size&1)>stream.Length)
                            throw new InvalidDataException("Truncated safe recording chunk: "+resource);
                        if (id==0x20746d66)
                        {
                            // The format chunk must appear once, be 16 bytes long, and say PCM,
                            // one channel, 48000 Hz, byte rate 96000 (48000 × 2 bytes), block
                            // align 2 and 16 bits per sample.
                            if (hasFormat||size!=16||r.ReadUInt16()!=1||r.ReadUInt16()!=1
                                ||r.ReadUInt32()!=48000||r.ReadUInt32()!=96000
                                ||r.ReadUInt16()!=2||r.ReadUInt16()!=16)
                                throw new InvalidDataException("Safe recordings must be mono 48 kHz PCM16: "+resource);
                            hasFormat=true;
                        }
                        else if (id==0x61746164)
                        {
                            // Sample data must follow the format chunk, appear only once, and hold
                            // a non-zero, even number of bytes.
                            if (!hasFormat||data!=null||size==0||size%2!=0)
                                throw new InvalidDataException("Invalid safe recording sample data: "+resource);
                            data=r.ReadBytes((int)size);
                            if (data.Length!=size) throw new InvalidDataException("Incomplete safe recording: "+resource);
                        }
                        // Seeks past any unread part of the chunk, so unknown chunks are skipped.
                        stream.Position=next+(size&1);
                    }
                    // The last chunk must end exactly at the end of the stream.
                    if (!hasFormat||data==null||stream.Position!=stream.Length)
                        throw new InvalidDataException("Incomplete safe recording structure: "+resource);
                    float[] samples=new float[data.Length/2];
                    // Converts little-endian signed 16-bit samples to floats in [-1, 1); bytes
                    // 0x00, 0x80 give -32768, which becomes -1.
                    for (int i=0;i<samples.Length;i++) samples[i]=(short)(data[i*2]|(data[i*2+1]<<8))/32768f;
                    AudioClip clip=AudioClip.Create("IndustrialGoldSafe."+sound,samples.Length,1,48000,false);
                    clip.hideFlags=HideFlags.HideAndDontSave;
                    if (!clip.SetData(samples,0))
                    {
                        UnityEngine.Object.Destroy(clip);
                        throw new InvalidOperationException("Could not upload the safe recording: "+resource);
                    }
                    return clip;
                }
            }
        }

        /// <summary>
        /// A short tone burst with a 1.5 ms attack, an exponential decay whose time constant is 22%
        /// of the duration, and an 8 ms release. It mixes 56% filtered noise with sines at the
        /// frequency and at 1.61 times it, and returns 0 outside [start, start+duration).
        /// </summary>
        private static double Tick(double time,double start,double duration,double frequency,double gain,double noise)
        {
            double elapsed=time-start;
            if (elapsed<0||elapsed>=duration) return 0;
            double envelope=Math.Min(1,elapsed/.0015)*Math.Exp(-elapsed/(duration*.22))
                *Math.Min(1,(duration-elapsed)/.008);
            double phase=elapsed*frequency*Math.PI*2;
            return gain*envelope*(.56*noise+.30*Math.Sin(phase)+.14*Math.Sin(phase*1.61));
        }

        /// <summary>
        /// A noise swell under a half-sine envelope, further modulated between 0.44 and 1.0 by a 63
        /// rad/s sine.
        /// </summary>
        private static double Scrape(double time,double start,double duration,double gain,double noise)
        {
            double elapsed=time-start;
            if (elapsed<0||elapsed>=duration) return 0;
            double envelope=Math.Sin(elapsed/duration*Math.PI);
            return gain*noise*envelope*(.72+.28*Math.Sin(elapsed*63));
        }

        internal static void Shutdown()
        {
            if (localSource!=null) UnityEngine.Object.Destroy(localSource.gameObject);
            localSource=null;
            foreach (AudioSource source in WorldSources)
                if (source!=null) UnityEngine.Object.Destroy(source.gameObject);
            WorldSources.Clear();
            // Iterates over a copy because StopLoop removes entries from DecoderLoops.
            foreach (AudioSource source in new List<AudioSource>(DecoderLoops))
                StopLoop(source);
            DecoderLoops.Clear();
            // Clearing the slots makes GetClip rebuild each clip on its next use.
            for (int i=0;i<Clips.Length;i++)
            {
                if (Clips[i]!=null) UnityEngine.Object.Destroy(Clips[i]);
                Clips[i]=null;
            }
        }
    }
}

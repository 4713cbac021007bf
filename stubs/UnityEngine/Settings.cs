/*
 * Stand-in for the Unity engine's settings, audio and memory figures: settings keep what is set,
 * audio clips hold or drop their decoded samples, and the profiler's figures are sums over the
 * live objects.
 */
using System.Linq;

namespace UnityEngine
{
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int streamingMipmapsMaxLevelReduction { get; set; } = 2;
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                loadState = AudioDataLoadState.Loaded
            };
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState { get; private set; }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }

        // Decoded 16-bit samples while loaded.
        internal override long NativeBytes
        {
            get { return loadState == AudioDataLoadState.Loaded && loadType == AudioClipLoadType.DecompressOnLoad ? (long)samples * channels * 2 : 0; }
        }
    }

    public sealed class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
            isPlaying = true;
        }

        public void Stop() { isPlaying = false; }
    }
}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        /// <summary>
        /// Unlike Unity, this stub always gives the default asset here; Unity gives the current
        /// quality level's pipeline asset when that level sets one.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline { get { return defaultRenderPipeline; } }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        static long peak;

        public static long GetTotalAllocatedMemoryLong()
        {
            // Unlike Unity, which reports the engine's real native allocations, this stub's figure
            // is only the sum of the NativeBytes estimates of the live objects.
            long sum = Object.live.Sum(o => o.NativeBytes);
            if (sum > peak) peak = sum;
            return sum;
        }

        // What the engine has reserved: the most it has held, since it keeps what it took.
        public static long GetTotalReservedMemoryLong() { GetTotalAllocatedMemoryLong(); return peak; }
    }
}

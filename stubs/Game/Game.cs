/*
 * Stand-in for the game's scripts (Assembly-CSharp.dll), which these machines lack: the loading
 * screen that changes scenes, Photon's message queue switch, the baked light volume, the URP-like
 * render pipeline asset, and what each scene holds, made in code in place of the scene files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool IsMessageQueueRunning { get; set; } = true;
    }
}

public enum ShadowResolution { _256 = 256, _512 = 512, _1024 = 1024, _2048 = 2048, _4096 = 4096 }
public enum GPUResidentDrawerMode { Disabled, InstancedDrawing }

// The game's render pipeline asset with its own values.
public class UniversalRenderPipelineAsset : RenderPipelineAsset
{
    public ShadowResolution m_MainLightShadowmapResolution = ShadowResolution._4096;
    public int m_AdditionalLightsShadowmapResolution = 2048;
    public bool m_MainLightShadowsSupported = true;
    public bool m_AdditionalLightShadowsSupported = true;
    public GPUResidentDrawerMode m_GPUResidentDrawerMode = GPUResidentDrawerMode.InstancedDrawing;
    public float shadowDistance { get; set; } = 150f;
    public int msaaSampleCount { get; set; } = 4;
    public float renderScale { get; set; } = 1f;
    public bool supportsHDR { get; set; } = true;
}

public class LoadingScreenHandler : MonoBehaviour
{
    // Loads the next scene in single mode behind the loading screen: the old scene goes as the
    // new one comes.
    public IEnumerator LoadSceneProcess(string sceneName, bool showLoadingScreen, bool fadeOut, float delay)
    {
        for (int frames = 0; frames < delay * 60; frames++) yield return null;
        yield return SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        yield return null;
    }
}

// The scene's baked lighting: a 3D texture read from the scene's voxels when the scene starts.
public class LightVolume : MonoBehaviour
{
    // The last light map loaded, kept until the next scene's light volume replaces it.
    public static Texture3D lightMap;
    public int sizeX = 128, sizeY = 32, sizeZ = 128;
    public TextureFormat format = TextureFormat.RGBAHalf;
    public Texture3D texture;

    void Start() { Load(); }

    public void Load()
    {
        Color[] voxels = new Color[sizeX * sizeY * sizeZ];
        int i = 0;
        for (int z = 0; z < sizeZ; z++)
            for (int y = 0; y < sizeY; y++)
                for (int x = 0; x < sizeX; x++)
                    voxels[i++] = Voxel(x, y, z);
        Texture3D tex = new Texture3D(sizeX, sizeY, sizeZ, format, false);
        tex.name = "LightVolume " + sizeX + "x" + sizeY + "x" + sizeZ;
        tex.SetPixels(voxels);
        tex.Apply(false, false);
        Use(tex);
    }

    // The baked light at one voxel: brighter towards the sky, warmer towards the middle.
    public Color Voxel(int x, int y, int z)
    {
        float up = (y + 0.5f) / sizeY, mid = 1f - Math.Abs(x - sizeX / 2f) / sizeX - Math.Abs(z - sizeZ / 2f) / sizeZ;
        return new Color(0.3f + 0.5f * up * mid, 0.3f + 0.4f * up, 0.4f + 0.4f * up * (1f - mid), 1f);
    }

    public void Use(Texture3D tex)
    {
        if (lightMap != null && lightMap != tex) Destroy(lightMap);
        lightMap = tex;
        texture = tex;
    }
}

// The game's own settings, applied when a scene starts as its settings menu does.
public class GameSettings : MonoBehaviour
{
    void Start()
    {
        QualitySettings.globalTextureMipmapLimit = 0;
        ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).msaaSampleCount = 4;
    }
}

// Switches the camera's look through a render texture of its own, made while the level loads.
public class LookSwitch : MonoBehaviour
{
    public RenderTexture target;

    public static RenderTexture Make(int size)
    {
        return RenderTexture.GetTemporary(new RenderTextureDescriptor(size, size, UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat, 24));
    }
}

// Level data the game's scripts keep on the C# heap while the scene is loaded.
public class LevelData : MonoBehaviour
{
    public List<byte[]> chunks = new List<byte[]>();
}

public static class Scenes
{
    [RuntimeInitializeOnLoadMethod]
    static void Start()
    {
        GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        GameObject loading = new GameObject("LoadingScreen");
        UnityEngine.Object.DontDestroyOnLoad(loading);
        loading.AddComponent<LoadingScreenHandler>();
        SceneManager.sceneFiles = Fill;
    }

    // What each scene holds: the level is bigger than the airport.
    static void Fill(Scene scene)
    {
        bool level = scene.name.StartsWith("Level");
        Cubemap noise = new Cubemap(2048, TextureFormat.RGBA32, true) { name = "SkyboxNoise" };
        Material sky = new Material(Shader.Find("Skybox/Cubemap"));
        sky.SetTexture("_Tex", noise);
        Material ground = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        ground.SetTexture("_BaseMap", new Texture2D(4096, 4096, TextureFormat.DXT5, true) { name = "Terrain_Albedo" });
        ground.SetTexture("_BumpMap", new Texture2D(2048, 2048, TextureFormat.RGBA32, true) { name = "Rock_Normal" });
        new Texture2D(2048, 2048, TextureFormat.RGBA32, false) { name = "UI_Atlas" };
        new Texture2D(1024, 1024, TextureFormat.DXT1, true) { name = "Grass" };
        new Texture2D(512, 512) { name = "Leaves" };
        if (level) new Texture2D(8192, 4096, TextureFormat.DXT5, true) { name = "Mountain_Albedo" };

        GameObject world = new GameObject("World");
        world.AddComponent<GameSettings>();
        world.AddComponent<LookSwitch>().target = LookSwitch.Make(level ? 4096 : 2048);
        AudioSource music = world.AddComponent<AudioSource>();
        music.clip = AudioClip.Create(level ? "Music_Level" : "Music_Airport", 60 * 48000, 2, 48000, false);
        music.Play();
        AudioClip.Create("Ambience_Wind", 30 * 48000, 2, 48000, false);
        AudioClip.Create("Footsteps", 24000, 1, 48000, false);

        LightVolume volume = new GameObject("LightVolume").AddComponent<LightVolume>();
        if (level) { volume.sizeX = 256; volume.sizeY = 64; volume.sizeZ = 256; }
        LevelData data = world.AddComponent<LevelData>();
        for (int mb = 0; mb < (level ? 160 : 40); mb++) data.chunks.Add(new byte[1024 * 1024]);
    }
}

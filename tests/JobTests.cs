// One test a job, through Boot and Runner on the engine stand-in, then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Photon.Pun;
using PeakMemDiet;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Xunit;

public class JobTests
{
    [Fact]
    public void StartUpInstallsTheHooksAndTheFirstSceneGetsARunner()
    {
        Play.Reset();
        string log = File.ReadAllText(Play.LogFile);
        // The start-up log must show the scripts loaded, the loading-screen hook installed, and
        // running from the first scene, Airport.
        Assert.Contains("game scripts loaded; waiting for the first scene", log);
        Assert.Contains("unload-before-load: hooked LoadingScreenHandler.LoadSceneProcess", log);
        Assert.Contains("running (first scene: Airport)", log);
        Play.Load("Level_1");
        // Single throws unless exactly one GameObject is named PeakMemDiet, and the next assert
        // likewise needs exactly one Runner, the one Runner.Current gives.
        GameObject host = Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "PeakMemDiet");
        Assert.Same(Runner.Current, Resources.FindObjectsOfTypeAll<Runner>().Single());
        Assert.NotNull(host);
    }

    [Fact]
    public void LogWritesOneBannerAndRotatesAtTwoMegabytes()
    {
        Play.Reset();
        Assert.Equal(1, Play.Count(File.ReadAllText(Play.LogFile), "======== PEAK started"));
        string file = Path.Combine(Play.Folder, "rotate.log"), old = Path.Combine(Play.Folder, "rotate.old.log");
        File.WriteAllText(old, "older");
        // The limit is exactly 2 MiB. A file one byte short stays where it is. A file of 2,097,152
        // bytes is moved to rotate.old.log and replaces the older text there, which is why the old
        // file ends up that long.
        File.WriteAllBytes(file, new byte[2 * 1024 * 1024 - 1]);
        Log.Rotate(file);
        Assert.True(File.Exists(file));
        File.WriteAllBytes(file, new byte[2 * 1024 * 1024]);
        Log.Rotate(file);
        Assert.False(File.Exists(file));
        Assert.Equal(2 * 1024 * 1024, new FileInfo(old).Length);
        File.Delete(old);
    }

    [Fact]
    public void SettingsWriteDefaultsAndSkipBadValuesAndUnknownKeys()
    {
        Play.Reset();
        string ini = Path.Combine(Play.Folder, "PeakMemDiet.ini");
        File.Delete(ini);
        // With no ini, Load keeps the default MipmapLimit of -1 and writes a file of defaults in
        // which BigAllocMB=64 appears.
        Assert.Equal(-1, Settings.Load().MipmapLimit);
        Assert.Contains("BigAllocMB=64", File.ReadAllText(ini));
        // Each line tests a parsing rule. The later MipmapLimit wins (3, not 2). A trailing remark
        // makes a value bad. Key and value case is ignored (hdr=OFF gives HDR "off"). "on" is not
        // an allowed GPUResidentDrawer word. The rejected lines leave MSAA 1 and GPUResidentDrawer
        // "keep".
        File.WriteAllText(ini, "MipmapLimit=2\nMSAA=1 # off\nNoSuchKey=1\nhdr=OFF\nGPUResidentDrawer=on\nRenderScale=0.75\n=5\nMipmapLimit=3\n");
        Settings s = null;
        string log = Play.Logged(delegate { s = Settings.Load(); });
        Assert.Equal(3, s.MipmapLimit);
        Assert.Equal(1, s.MSAA);
        Assert.Equal("off", s.HDR);
        Assert.Equal("keep", s.GPUResidentDrawer);
        Assert.Equal(0.75f, s.RenderScale);
        Assert.Contains("settings: ignored bad value MSAA=1 # off", log);
        Assert.Contains("settings: ignored bad value GPUResidentDrawer=on", log);
        Assert.Contains("settings: unknown key NoSuchKey", log);
        File.Delete(ini);
    }

    [Fact]
    public void RenderSettingsGoToThePipelineAssetAndAreReappliedWhenTheGameChangesThem()
    {
        Settings s = Play.Reset();
        // RenderScale 3 comes out as 2, so the scale is held to at most 2. Shadows off clears both
        // shadow flags and sets the distance to 0, while the main-light resolution reads 1024.
        s.Shadows = false; s.MSAA = 2; s.RenderScale = 3; s.HDR = "off"; s.GPUResidentDrawer = "off"; s.LodBias = 0.5f;
        UniversalRenderPipelineAsset urp = (UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline;
        Play.Frames(60);
        Assert.Equal(ShadowResolution._1024, urp.m_MainLightShadowmapResolution);
        Assert.False(urp.m_MainLightShadowsSupported || urp.m_AdditionalLightShadowsSupported || urp.supportsHDR);
        Assert.Equal(0f, urp.shadowDistance);
        Assert.Equal(2f, urp.renderScale);
        Assert.Equal(GPUResidentDrawerMode.Disabled, urp.m_GPUResidentDrawerMode);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0.5f, QualitySettings.lodBias);
        // The Level_1 load sets msaaSampleCount to 4 on the game's side; the following 60 frames
        // must put 2 back and log old and new values.
        string log = Play.Load("Level_1") + Play.Logged(delegate { Play.Frames(60); });
        Assert.Contains("UniversalRenderPipelineAsset.msaaSampleCount 4 -> 2 (the game had changed it)", log);
        Assert.Equal(2, urp.msaaSampleCount);
        s.Shadows = true; s.HDR = "on"; s.GPUResidentDrawer = "keep";
        // Turning HDR back on is applied at the next scene load, and the log names that scene
        // rather than a change by the game.
        Assert.Contains("UniversalRenderPipelineAsset.supportsHDR False -> True (scene Airport)", Play.Load("Airport"));
    }

    [Fact]
    public void MipmapLimitAndStreamingAreEnforcedAfterTheGameChangesThem()
    {
        Settings s = Play.Reset();
        s.MipmapLimit = 2; s.Streaming = true; s.StreamingBudgetMB = 64; s.StreamingMaxLevelReduction = 3;
        // full is read right after the load, before the frames that reapply the limit. The stub's
        // Texture2D sizes skip levels under the limit, so memory must drop once it is 2.
        string log = Play.Load("Airport");
        ulong full = Texture.currentTextureMemory;
        log += Play.Logged(delegate { Play.Frames(60); });
        Assert.Contains("texture mipmap limit 0 -> 2 (the game had changed it)", log);
        Assert.Contains("mipmap streaming on, budget 64 MB, max reduction 3", log);
        Assert.True(Texture.currentTextureMemory < full);
        Assert.True(QualitySettings.streamingMipmapsActive);
        Assert.Equal(3, QualitySettings.streamingMipmapsMaxLevelReduction);
        // -1 turns enforcement off, so the 0 set here is left alone and nothing about it is
        // logged.
        s.MipmapLimit = -1;
        QualitySettings.globalTextureMipmapLimit = 0;
        Assert.DoesNotContain("mipmap limit", Play.Logged(delegate { Play.Frames(60); }));
    }

    [Fact]
    public void TheCSharpHeapIsCollectedAboveTheCap()
    {
        Settings s = Play.Reset();
        s.ManagedGcAboveMB = 1;
        // The 4 MiB array keeps the managed heap above the 1 MB cap. GC.KeepAlive holds it
        // reachable until the frames have run.
        byte[] held = new byte[4 * 1024 * 1024];
        string log = Play.Logged(delegate { Play.Frames(30); });
        Assert.Contains("over ManagedGcAboveMB=1: collected", log);
        GC.KeepAlive(held);
    }

    [Fact]
    public void LowMemoryReactsInTwoStagesThenStops()
    {
        Settings s = Play.Reset();
        Play.Load("Airport");
        // The index-1 figure is shifted right by 20 (bytes to MiB). A threshold 1.5 times it, e.g.
        // 8000 giving 12000, makes memory count as low at once.
        int free = (int)(Breakdown.SystemMemory()[1] >> 20);
        s.BreakdownLowMB = free * 3 / 2;
        string first = Play.Logged(delegate { Play.Frames(30); });
        Assert.Contains("memory low (under " + s.BreakdownLowMB + " MB free)", first);
        Assert.Contains("big textures (memory low)", first);
        Assert.Contains("audio (memory low): unloaded 1 clip(s)", first);
        // A threshold of three times the figure (24000 in that example) brings the second stage.
        // Its line names half the new threshold (12000) and lists no big textures. The silent 60
        // frames after show that the reaction stops there.
        s.BreakdownLowMB = free * 3;
        string second = Play.Logged(delegate { Play.Frames(30); });
        Assert.Contains("memory low (under " + free * 3 / 2 + " MB free)", second);
        Assert.DoesNotContain("big textures", second);
        Assert.Equal("", Play.Logged(delegate { Play.Frames(60); }));
        Assert.Contains("low memory, ", File.ReadAllText(Path.Combine(Play.Folder, "PeakMemDiet-breakdown.log")));
    }

    [Fact]
    public void AudioIsTrimmedEightSecondsAfterALoadButNotAPlayingClip()
    {
        Settings s = Play.Reset();
        Play.Load("Level_1");
        string early = Play.Logged(delegate { Play.Frames(5); });
        // 8.1 s of real time passes the 8 s mark after the load, while the 5 frames right after it
        // must log no audio line.
        Thread.Sleep(8100);
        string log = Play.Logged(delegate { Play.Frames(1); });
        Assert.DoesNotContain("audio (", early);
        Assert.Contains("audio (8 s after loading Level_1): unloaded 1 clip(s) not playing, about 5 MB (Ambience_Wind); 11 MB playing kept", log);
        AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
        // The playing clips stay loaded and are reported as the 11 MB kept; only Ambience_Wind is
        // unloaded.
        Assert.Equal(AudioDataLoadState.Loaded, clips.Single(c => c.name == "Music_Level").loadState);
        Assert.Equal(AudioDataLoadState.Loaded, clips.Single(c => c.name == "Footsteps").loadState);
    }

    [Fact]
    public void MemoryLinesComeEveryLogEverySecondsWithWindowsFigures()
    {
        Settings s = Play.Reset();
        s.LogEverySeconds = 1;
        Play.Frames(1);
        // After 1.1 s the next frame is due a memory line. [1-9]\d* rules out 0 for Unity
        // allocated, system free and total, private bytes and working set, while the texture
        // figures may be 0.
        Thread.Sleep(1100);
        string log = Play.Logged(delegate { Play.Frames(1); });
        Assert.Matches(@"memory now: textures \d+ MB \(wanted \d+ MB\), Unity allocated [1-9]\d* MB, .*\| system free [1-9]\d* of [1-9]\d* MB", log);
        Assert.Matches(@"process private [1-9]\d* MB, working set [1-9]\d* MB", log);
    }

    [Fact]
    public void UnusedAssetsAreFreedAfterAnUnloadOnlyWithCleanAfterUnload()
    {
        Settings s = Play.Reset();
        s.UnloadBeforeLoad = false;
        Play.Load("Airport");
        // With unload-before-load off, the cleanup follows the unload of Airport. Afterwards one
        // UI_Atlas is left, whereas with CleanAfterUnload off the old scene's copy stays and two
        // exist.
        Assert.Contains("memory before cleanup after unloading Airport", Play.Load("Level_1"));
        Play.Frames(2);
        Assert.Single(Resources.FindObjectsOfTypeAll<Texture2D>(), t => t.name == "UI_Atlas");
        s.CleanAfterUnload = false;
        Assert.DoesNotContain("cleanup", Play.Load("Airport"));
        Play.Frames(2);
        Assert.Equal(2, Resources.FindObjectsOfTypeAll<Texture2D>().Count(t => t.name == "UI_Atlas"));
        // Frees the atlas left behind by this test.
        Resources.UnloadUnusedAssets();
        Play.Frames(1);
    }

    [Fact]
    public void CubemapsAreShrunkFromTheirOwnMipsAndTheMaterialSlotsMoved()
    {
        Settings s = Play.Reset();
        s.CubemapMaxSize = 256;
        string log = Play.Load("Airport");
        // 2048² × 6 faces × 4 bytes is 96 MiB, or 128 MiB with mips. The 256 copy is 1.5 MiB, or 2
        // MiB with mips, so about 126 MiB is freed. 256 has 1 + log2(256) = 9 mips.
        Assert.Contains("cubemap \"SkyboxNoise\" 2048 -> 256 (R8G8B8A8_SRGB), 1 material slot(s) moved to the copy; about 126 MB freed", log);
        Material sky = Resources.FindObjectsOfTypeAll<Material>().Single(m => m.name == "Skybox/Cubemap");
        Cubemap copy = (Cubemap)sky.GetTexture("_Tex");
        Assert.Equal(256, copy.width);
        Assert.Equal(9, copy.mipmapCount);
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Cubemap>(), c => c.width == 2048);
        s.CubemapMaxSize = 0;
        Play.Load("Level_1");
        Assert.Contains(Resources.FindObjectsOfTypeAll<Cubemap>(), c => c.width == 2048);
        // A linear cubemap's copy is made sRGB, so the copy fails: it is destroyed, not kept on each pass.
        Cubemap linear = new Cubemap(1024, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain) { name = "Linear" };
        sky = new Material(Shader.Find("Skybox/Cubemap"));
        sky.SetTexture("_Tex", linear);
        // Two runs log two failures, so each pass tries again, and the slot still holds the
        // original.
        log = Play.Logged(delegate { CubemapShrink.Run(256); CubemapShrink.Run(256); });
        Assert.Equal(2, Play.Count(log, "cubemap \"Linear\": not shrunk (ArgumentException: Graphics.CopyTexture: formats differ"));
        Assert.Same(linear, sky.GetTexture("_Tex"));
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Cubemap>(), c => c.name.StartsWith("Linear ("));
        UnityEngine.Object.Destroy(linear);
        UnityEngine.Object.Destroy(sky);
    }

    [Fact]
    public void BigTexturesAreListedBiggestFirstAfterALoad()
    {
        Settings s = Play.Reset();
        string log = Play.Load("Level_1");
        // 4096² × 8 bytes is 128 MiB. 8192×4096 at 1 byte per DXT5 texel is 32 MiB, or 42.7 MiB
        // with mips. 2048² × 4 bytes is exactly 16 MiB, which the "or more" takes in.
        Assert.Contains("big textures (after loading Level_1): 5 of 16 MB or more, 229 MB in all", log);
        int rt = log.IndexOf("\"TempBuffer 4096x4096\" RenderTexture 4096x4096 R16G16B16A16_SFloat, 128 MB");
        int mountain = log.IndexOf("\"Mountain_Albedo\" Texture2D 8192x4096 RGBA_DXT5_SRGB, 42.7 MB");
        int atlas = log.IndexOf("\"UI_Atlas\" Texture2D 2048x2048 R8G8B8A8_SRGB, 16 MB");
        // The index order checks biggest first. rt > 0 also needs that line found, since IndexOf
        // gives -1 when it is missing.
        Assert.True(rt > 0 && rt < mountain && mountain < atlas);
        Assert.DoesNotContain("\"Grass\"", log);
        s.BigTexturesMB = 0;
        Assert.DoesNotContain("big textures", Play.Load("Airport"));
    }

    [Fact]
    public void BigImageRequestsAreLoggedOncePerPlaceUpToForty()
    {
        Settings s = Play.Reset();
        Play.Load("Airport");
        Play.Load("Level_1");
        string asked = File.ReadAllText(Play.LogFile).Replace("\r", "");
        // With \r removed, the line must end at the caller, and the next line must be a frame in
        // LookSwitch.Make.
        Assert.Contains("big image asked for: RenderTexture 4096x4096 R16G16B16A16_SFloat, about 128 MB, by RenderTexture.GetTemporary\n", asked);
        Assert.Contains("\n    at LookSwitch.Make", asked);
        // Loading both scenes again repeats the same requests, and none is logged twice.
        Assert.DoesNotContain("big image", Play.Load("Airport") + Play.Load("Level_1"));
        // 2048² × 6 faces × 8 bytes for RGBAHalf without mips is 192 MiB.
        UnityEngine.Object.Destroy(new Cubemap(2048, TextureFormat.RGBAHalf, false));
        Assert.Contains("big image asked for: Cubemap 2048x2048x6 RGBAHalf, about 192 MB, by new Cubemap", File.ReadAllText(Play.LogFile));
        // Each array is at least 1024×1024×16×4 bytes, which is 64 MiB. The 45 differing heights
        // would exceed the cap, but the log may hold only 40 big-image lines in all, counting the
        // earlier ones.
        for (int i = 0; i < 45; i++) UnityEngine.Object.Destroy(new Texture2DArray(1024, 1024 + i, 16, TextureFormat.RGBA32, false));
        string log = File.ReadAllText(Play.LogFile);
        Assert.Contains("big image asked for: Texture2DArray 1024x1024x16 RGBA32, about 64 MB, by new Texture2DArray", log);
        Assert.Equal(40, Play.Count(log, "big image asked for"));
    }

    [Fact]
    public void UnloadBeforeLoadPausesPhotonAndKeepsASameSceneReload()
    {
        Settings s = Play.Reset();
        Play.Load("Airport");
        // Reloading the scene already loaded does not unload it first.
        Assert.DoesNotContain("unloading Airport before", Play.Load("Airport"));
        LoadingScreenHandler h = Resources.FindObjectsOfTypeAll<LoadingScreenHandler>()[0];
        string log = Play.Logged(delegate
        {
            // The Photon queue must be paused by the time StartCoroutine returns and running again
            // 20 frames later.
            h.StartCoroutine(h.LoadSceneProcess("Level_1", true, true, 0f));
            Assert.False(PhotonNetwork.IsMessageQueueRunning);
        });
        log += Play.Logged(delegate { Play.Frames(20); });
        Assert.True(PhotonNetwork.IsMessageQueueRunning);
        Assert.Contains("unloading Airport before the next scene loads", log);
        Assert.Contains("memory after unloading Airport, before loading Level_1: textures 0 MB", log);
        Assert.Equal("Level_1", SceneManager.GetActiveScene().name);
        // With only Level_2 listed, leaving Level_1 does not unload it first.
        s.UnloadScenes = "Level_2";
        Assert.DoesNotContain("unloading Level_1 before", Play.Load("Airport"));
    }

    [Fact]
    public void UnloadSceneListMatchesExactlyByPrefixOrStarIgnoringCase()
    {
        // Entries are split at commas, trimmed and compared without case. A trailing * matches by
        // prefix (Level_* needs the underscore). A plain entry must match the whole name. * alone
        // matches any non-empty name. A null list matches nothing.
        Assert.True(SceneSwap.Matches("Airport, Level_*", "level_3"));
        Assert.True(SceneSwap.Matches("Airport,Level_*", "AIRPORT"));
        Assert.True(SceneSwap.Matches("*", "Title"));
        Assert.False(SceneSwap.Matches("Level_*", "Level"));
        Assert.False(SceneSwap.Matches("Airport", "Airport2"));
        Assert.False(SceneSwap.Matches("*", ""));
        Assert.False(SceneSwap.Matches(null, "Airport"));
    }

    [Fact]
    public void LightVolumeIsLoadedLeanAtTheScaleOrNotAtAllOrByTheGame()
    {
        Settings s = Play.Reset();
        // At 8 bytes a texel, 256×64×256 is 4,194,304 texels, or 32 MiB. A quarter per axis,
        // 64×16×64, is 65,536 texels, or 0.5 MiB, and that copy ends unreadable.
        Assert.Contains("light volume 256x64x256 loaded at 64x16x64 R16G16B16A16_SFloat (1/4 per axis), about 0.5 MB instead of 32 MB", Play.Load("Level_1"));
        Assert.False(LightVolume.lightMap.isReadable);
        // Scale 2 halves Airport's 128×32×128 volume to 64 wide and 16 high.
        s.LightVolumeScale = 2;
        Play.Load("Airport");
        Assert.Equal(64, LightVolume.lightMap.width);
        Assert.Equal(16, LightVolume.lightMap.height);
        // Scale 0 loads no volume and leaves lightMap null. With LightVolumeLean off, the game
        // loads its own readable map: 128×32×128 × 8 bytes is 4 MiB.
        s.LightVolumeScale = 0;
        Assert.Contains("light volume 256x64x256: not loaded (LightVolumeScale=0)", Play.Load("Level_1"));
        Assert.Null(LightVolume.lightMap);
        s.LightVolumeLean = false;
        Assert.Contains("light volume loaded by the game: 128x32x128 R16G16B16A16_SFloat, about 4 MB", Play.Load("Airport"));
        Assert.True(LightVolume.lightMap.isReadable);
    }

    [Fact]
    public void TheKeptLightMapIsFreedAfterItsSceneIsUnloaded()
    {
        Settings s = Play.Reset();
        Play.Load("Airport");
        Texture3D kept = LightVolume.lightMap;
        string log = Play.Load("Level_1");
        // Airport's map at the quarter scale is 32×8×32 × 8 bytes, which is 64 KiB and shown as
        // 0.1 MB. After the Level_1 load that texture is destroyed, and the current map is
        // Level_1's, 64 wide.
        Assert.Contains("freed Airport's light map (32x8x32 R16G16B16A16_SFloat, about 0.1 MB), which PEAK keeps", log);
        Assert.DoesNotContain(kept, Resources.FindObjectsOfTypeAll<Texture3D>());
        Assert.Equal(64, LightVolume.lightMap.width);
    }

    [Fact]
    public void BreakdownSnapshotsSplitCommittedMemoryAndCountObjectsOnTheGameThread()
    {
        Settings s = Play.Reset();
        string file = Path.Combine(Play.Folder, "PeakMemDiet-breakdown.log");
        // The breakdown file starts with a block written at Doorstop start, before the game's
        // scripts.
        Assert.Contains(" Doorstop start, before PEAK's scripts ====", File.ReadAllText(file));
        s.BreakdownObjects = true;
        long at = new FileInfo(file).Length;
        Play.Load("Level_1");
        string block = File.ReadAllText(file).Substring((int)at);
        // With BreakdownObjects on, the block after a load adds an objects line counting Texture2D
        // 6.
        Assert.Matches(@"==== [\d-]+ [\d:]+ after loading Level_1 ====\r?\nsystem: [1-9]\d* MB free of [1-9]\d* MB\r?\ncommitted [1-9]\d* MB: code [1-9]\d* MB, mapped files \d+ MB, private [1-9]\d* MB\r?\nobjects: .*Texture2D 6.*; textures about \d+ MB", block);
        s.Breakdown = false;
        at = new FileInfo(file).Length;
        Play.Load("Airport");
        // With Breakdown off, a load writes nothing, so the length stays the same.
        Assert.Equal(at, new FileInfo(file).Length);
    }

    [Fact]
    public void TextureSizesFollowFormatsFacesSlicesAndMips()
    {
        // Block formats give the block's bytes over its texels. DXT1 and RGB ETC2 pack 4×4 into 8
        // bytes (0.5). BC7 and RGBA ETC2 pack them into 16 (1). ASTC 8×8 packs 64 texels into 16
        // bytes (0.25).
        Assert.Equal(4, BigTextures.BytesPerTexel("R8G8B8A8_UNorm"));
        Assert.Equal(8, BigTextures.BytesPerTexel("R16G16B16A16_SFloat"));
        Assert.Equal(4, BigTextures.BytesPerTexel("R32_SFloat"));
        Assert.Equal(4, BigTextures.BytesPerTexel("D24_UNorm_S8_UInt"));
        Assert.Equal(4, BigTextures.BytesPerTexel("B10G11R11_UFloatPack32"));
        Assert.Equal(0.5, BigTextures.BytesPerTexel("RGBA_DXT1_UNorm"));
        Assert.Equal(0.5, BigTextures.BytesPerTexel("RGB_ETC2_SRGB"));
        Assert.Equal(1, BigTextures.BytesPerTexel("RGBA_BC7_UNorm"));
        Assert.Equal(1, BigTextures.BytesPerTexel("RGBA_ETC2_UNorm"));
        Assert.Equal(0.25, BigTextures.BytesPerTexel("RGBA_ASTC8X8_SRGB"));
        Assert.Equal(8, BigAlloc.BytesPerTexel("ARGBHalf"));
        Assert.Equal(4, BigAlloc.BytesPerTexel("Default"));
        string format;
        Cubemap cube = new Cubemap(512, TextureFormat.RGBAHalf, true);
        Texture3D volume = new Texture3D(64, 32, 16, TextureFormat.RGBA32, false);
        // 512² × 6 faces × 8 bytes is 12,582,912, and × 4/3 for mips is 16,777,216, compared to
        // three decimals. The volume has no mips: 64×32×16×4 is 131,072.
        Assert.Equal(512.0 * 512 * 6 * 8 * 4 / 3, BigTextures.Estimate(cube, out format), 3);
        Assert.Equal("R16G16B16A16_SFloat", format);
        Assert.Equal(64.0 * 32 * 16 * 4, BigTextures.Estimate(volume, out format));
        UnityEngine.Object.Destroy(cube);
        UnityEngine.Object.Destroy(volume);
    }
}

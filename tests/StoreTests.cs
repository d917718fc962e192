/*
 * Exercises CampaignStore, CampaignJson and ProfileStorage directly, without starting the game.
 * xUnit builds a new instance for each test and calls Dispose afterwards, so every test gets its
 * own temporary folder, which is then deleted with all its files. The store tests write through
 * CampaignStore and then change the file by hand. This shows which damage falls back to the
 * previous checkpoint and which is refused outright.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

namespace Ixlaza.Tests;

public sealed class StoreTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("ixlaza-store-").FullName;
    string SavePath => Path.Combine(folder, "campaign-v1.save");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void CheckpointIsReadBackAndADamagedOneFallsBackToItsBackup()
    {
        CampaignStore.Write(SavePath, "v1", "{\"wave\":3}");
        Assert.Equal("{\"wave\":3}", CampaignStore.Read(SavePath, "v1", out bool recovered));
        Assert.False(recovered);

        // The second write leaves wave 3 as the one to fall back to. After junk is appended, Read
        // returns wave 3 and sets recovered.
        CampaignStore.Write(SavePath, "v1", "{\"wave\":4}");
        File.AppendAllText(SavePath, "tampered");
        Assert.Equal("{\"wave\":3}", CampaignStore.Read(SavePath, "v1", out recovered));
        Assert.True(recovered);

        // Cut off after its first line, the checkpoint is damaged, not another version.
        File.WriteAllText(SavePath, "IXLAZA-CAMPAIGN-1\n");
        Assert.Equal("{\"wave\":3}", CampaignStore.Read(SavePath, "v1", out recovered));
        Assert.True(recovered);
    }

    [Fact]
    public void AnotherSaveVersionIsRefusedWithoutTryingTheBackup()
    {
        CampaignStore.Write(SavePath, "v1", "first");
        CampaignStore.Write(SavePath, "v1", "second");
        // The file's first line now names format 2, and Read throws instead of returning "first"
        // from the backup. A matching format with another compatibility string, v2 read against v1
        // written, is refused the same way.
        File.WriteAllText(SavePath, "IXLAZA-CAMPAIGN-2\nv1\n\nsecond");
        Assert.Throws<NotSupportedException>(() => CampaignStore.Read(SavePath, "v1", out _));
        CampaignStore.Write(SavePath, "v1", "third");
        Assert.Throws<NotSupportedException>(() => CampaignStore.Read(SavePath, "v2", out _));
    }

    [Fact]
    public void CheckpointsPastTheSizeLimitAreNeitherWrittenNorRead()
    {
        // That is 16 × 1024 × 1024 = 16,777,216 characters. Write refuses it before any file
        // exists, and Read refuses a raw file of that size.
        string huge = new string('x', 16 * 1024 * 1024);
        Assert.Throws<InvalidDataException>(() => CampaignStore.Write(SavePath, "v1", huge));
        Assert.False(File.Exists(SavePath));
        File.WriteAllText(SavePath, huge);
        Assert.Throws<InvalidDataException>(() => CampaignStore.Read(SavePath, "v1", out _));
    }

    [Fact]
    public void UnityValuesRoundTripThroughCampaignJson()
    {
        var progress = new LevelData { dayToDayScore = new List<int> { 5, 8 }, dayToDayNetworth = new List<int> { 40 } };
        var back = CampaignJson.Read<CampaignResume.Snapshot>(CampaignJson.Write(
            new CampaignResume.Snapshot { playerPosition = new Vector3(1.5f, 2f, -3f), progress = progress }));
        Assert.Equal(new Vector3(1.5f, 2f, -3f), back.playerPosition);
        Assert.Equal(new[] { 5, 8 }, back.progress.dayToDayScore);
        Assert.Equal(new[] { 40 }, back.progress.dayToDayNetworth);
    }

    [Fact]
    public void OneInstallGetsOneProfileHowEverItsPathIsSpelled()
    {
        // Trailing slashes, a ".." step and a doubled slash all name the same install and must
        // give one profile folder. Another install gives another folder, and a blank base folder
        // throws.
        string a = ProfileStorage.Resolve(folder, "/games/host/BepInEx/config", "/games/host/BepInEx/plugins");
        string b = ProfileStorage.Resolve(folder + "/", "/games/host/BepInEx/../BepInEx/config/", "/games/host/BepInEx/plugins//");
        string other = ProfileStorage.Resolve(folder, "/games/other/BepInEx/config", "/games/other/BepInEx/plugins");
        Assert.Equal(a, b);
        Assert.NotEqual(a, other);
        Assert.StartsWith(Path.Combine(folder, "Ixlaza", "profiles"), a);
        Assert.Throws<InvalidOperationException>(() => ProfileStorage.Resolve(" ", "/c", "/p"));
    }
}

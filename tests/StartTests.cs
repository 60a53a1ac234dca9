/*
 * Checks plugin start-up in three cases. Awake on a folder whose json directory is empty must
 * fail. A good load must leave the ready callback's state in place: static templates filled,
 * Harmony patches owned by the plugin, and the banner node's emblem sprites and tints. A load from
 * a copy of the JSON with one card id renamed must fail, log the reason and remove the patches;
 * the last test reloads the standard folder in finally so the shared fixture stays usable.
 */
using System;
using System.IO;
using System.Linq;
using EvdaZa;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EvdaZa.Tests;

[Collection("game")]
public sealed class StartTests(GameFixture fixture)
{
    [Fact]
    public void AwakeStopsWhenTheJsonFolderIsEmpty()
    {
        // A fresh temp directory holding only an empty json folder; Location points the plugin at
        // a dll path inside it.
        var folder = Directory.CreateTempSubdirectory("evdaza-empty").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "json"));
        var plugin = new Plugin();
        plugin.Info.Location = Path.Combine(folder, "EvdaZa.dll");
        var error = Assert.Throws<InvalidOperationException>(plugin.Awake);
        Assert.Equal("W&W Inc. has no JSON content.", error.Message);
    }

    [Fact]
    public void ReadyCallbackFillsTheMechanicsAndPatchesTheGame()
    {
        Assert.True(RunLoadDiagnostic.DataReady);
        Assert.NotNull(TrainingWand.Template);
        Assert.NotNull(CollectiveAssessmentMarker.Template);
        Assert.NotNull(FrozenTuition.Source);
        Assert.NotNull(SpellRules.HitDiscountUpgrade);
        Assert.NotNull(UnitSpellPassives.Representative);
        Assert.NotNull(DissertationTargeting.EnemyChoice);
        Assert.NotNull(SocialRules.Chaperone);
        Assert.Equal("ww_dissertation", DissertationMarker.StatusId);
        Assert.Equal(fixture.Content.GetClass("WW_Class").GetID(), AcademicTooltips.ClassId);
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(CardManager), nameof(CardManager.DrawHand))).Owners);
        var icon = ((RewardNodeData)fixture.Content.GetMapNode("WW_BannerNode")).GetMapIconPrefab().transform;
        // Each of the three icon states has its own emblem child, carrying the clan's small icon
        // sprite and that state's tint.
        foreach (var (child, color) in new[] { ("Enabled", Color.white), ("Disabled", new Color(.45f, .45f, .45f, 1)), ("Frozen", new Color(.7f, .85f, 1, .7f)) })
        {
            var emblem = icon.Find("Art root/IconSprite_" + child + "/W&W emblem").gameObject.GetComponent<Image>();
            Assert.Equal(fixture.Content.GetSprite("WW_ClanIconSmall"), emblem.sprite);
            Assert.Equal(color, emblem.color);
        }
    }

    [Fact]
    public void AMissingCardIdUnpatchesTheHooks()
    {
        var folder = Directory.CreateTempSubdirectory("evdaza-missing").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(GameFixture.Folder, "json"), "*.json", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(folder, Path.GetRelativePath(GameFixture.Folder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // Every quoted "WW_S17" in the copied JSON is renamed, so nothing registers under that
            // id.
            File.WriteAllText(copy, File.ReadAllText(file).Replace("\"WW_S17\"", "\"WW_S17_Gone\""));
        }
        var log = new StringWriter();
        var console = Console.Out;
        // Console output is captured because the load failure is reported there.
        Console.SetOut(log);
        try { fixture.Load(folder); }
        finally { Console.SetOut(console); }
        try
        {
            Assert.False(RunLoadDiagnostic.DataReady);
            Assert.Contains("failed to initialize", log.ToString());
            Assert.Contains("incomplete registration: WW_S17", log.ToString());
            // Harmony's GetPatchInfo gives null for a method with no patches, so an empty
            // collection stands in for that case.
            Assert.DoesNotContain(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(CardManager), nameof(CardManager.DrawHand)))?.Owners ?? new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]));
        }
        finally { fixture.Load(GameFixture.Folder); }
    }
}

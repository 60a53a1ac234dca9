using System;
using System.IO;
using EvdaZa;
using Xunit;

namespace EvdaZa.Tests;

[Collection("game")]
public sealed class StartTests
{
    [Fact]
    public void AwakeStopsWhenTheJsonFolderIsEmpty()
    {
        var folder = Directory.CreateTempSubdirectory("evdaza-empty").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "json"));
        var plugin = new Plugin();
        plugin.Info.Location = Path.Combine(folder, "EvdaZa.dll");
        var error = Assert.Throws<InvalidOperationException>(plugin.Awake);
        Assert.Equal("W&W Inc. has no JSON content.", error.Message);
    }
}

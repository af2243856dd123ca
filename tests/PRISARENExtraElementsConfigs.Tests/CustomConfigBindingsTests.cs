using System;
using System.IO;
using Newtonsoft.Json;
using PRISAREN_Extra.ElementsConfigs;
using Xunit;

public class CustomConfigBindingsTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ccb-test-" + Guid.NewGuid().ToString("N"));

    public CustomConfigBindingsTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_dir, true);
    }

    string BindingFile => Path.Combine(_dir, "UserData", "CustomConfigs.json");

    [Fact]
    public void SaveThenResolve_RelativeAndAbsoluteSpellingsMatch()
    {
        Environment.CurrentDirectory = _dir;
        CustomConfigBindings.Save(_dir, "data/elements.data", ElementsConfigSelection.Custom("PW", "configs/a.cfg"));

        var selection = CustomConfigBindings.Resolve(_dir, Path.Combine(_dir, "DATA", "..", "data", "elements.data"));

        Assert.True(selection.IsCustom);
        Assert.Equal(("PW", "configs/a.cfg"), (selection.Game, selection.RelativePath));
        Assert.False(CustomConfigBindings.Resolve(_dir, "data/other.data").IsCustom);
    }

    [Fact]
    public void SavingServer_UnbindsOnlyThatDataset()
    {
        var a = Path.Combine(_dir, "a.data");
        var b = Path.Combine(_dir, "b.data");
        CustomConfigBindings.Save(_dir, a, ElementsConfigSelection.Custom("PW", "a.cfg"));
        CustomConfigBindings.Save(_dir, b, ElementsConfigSelection.Custom("JD", "b.cfg"));

        CustomConfigBindings.Save(_dir, a, ElementsConfigSelection.Server);

        Assert.Same(ElementsConfigSelection.Server, CustomConfigBindings.Resolve(_dir, a));
        Assert.Equal("JD", CustomConfigBindings.Resolve(_dir, b).Game);
        Assert.DoesNotContain("a.data", File.ReadAllText(BindingFile));
    }

    [Fact]
    public void BareString_IsReadAsGamePW()
    {
        var dataset = Path.Combine(_dir, "x.data");
        Directory.CreateDirectory(Path.GetDirectoryName(BindingFile));
        File.WriteAllText(BindingFile, JsonConvert.SerializeObject(new System.Collections.Generic.Dictionary<string, string> { [dataset] = "old.cfg" }));

        var selection = CustomConfigBindings.Resolve(_dir, dataset);

        Assert.True(selection.IsCustom);
        Assert.Equal(("PW", "old.cfg"), (selection.Game, selection.RelativePath));
    }

    [Theory]
    [InlineData(@"{""k"": {""Game"": ""PW"", ""RelativePath"": ""a"", ""Extra"": 1}}", typeof(InvalidDataException))]
    [InlineData(@"{""k"": ""a"", ""k"": ""b""}", typeof(JsonReaderException))]
    [InlineData(@"{""k"": ""a"", ""K"": ""b""}", typeof(ArgumentException))]
    public void InvalidOrDuplicateEntry_IsRefused(string json, Type expected)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BindingFile));
        File.WriteAllText(BindingFile, json);

        Assert.Throws(expected, () => CustomConfigBindings.Resolve(_dir, "k"));
    }
}

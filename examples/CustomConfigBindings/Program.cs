using System;
using System.IO;
using PRISAREN_Extra.ElementsConfigs;

// Binds a dataset to a custom elements config, resolves it through another spelling of the same
// path, then unbinds it. The application directory is the first argument, else a new temp folder.
static class Program
{
    static void Main(string[] args)
    {
        var appDir = args.Length > 0 ? Path.GetFullPath(args[0])
                                      : Path.Combine(Path.GetTempPath(), "ccb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(appDir);
        Environment.CurrentDirectory = appDir;

        CustomConfigBindings.Save(appDir, "data/elements.data",
                                  ElementsConfigSelection.Custom("PW", "configs/PW_1.5.5.cfg"));
        Console.WriteLine("saved " + Path.Combine(appDir, "UserData", "CustomConfigs.json") + ":");
        Console.WriteLine(File.ReadAllText(Path.Combine(appDir, "UserData", "CustomConfigs.json")));

        var other = Path.Combine(appDir, "data", "..", "data", "elements.data");
        Print("resolve " + other, CustomConfigBindings.Resolve(appDir, other));

        CustomConfigBindings.Save(appDir, other, ElementsConfigSelection.Server);
        Print("after unbinding, resolve data/elements.data", CustomConfigBindings.Resolve(appDir, "data/elements.data"));
    }

    static void Print(string what, ElementsConfigSelection selection) =>
        Console.WriteLine(what + " -> " + (selection.IsCustom ? "custom " + selection.Game + " " + selection.RelativePath
                                                             : "server"));
}

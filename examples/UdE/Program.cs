// Runs the jobs of UdE.API against the stand-in PRISAREN elements editor (stubs/PrisarenEditor):
// in this process (all jobs), then as a separate program (the jobs that cross processes under Mono).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using PrisarenEditorStandIn;
using UdE;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--associate")
        {
            bool associated = API.IsAdmin() && API.RegisterUdeProtocol(true) && API.AssocDataFiles(true);
            Console.WriteLine("7. associations (admin " + API.IsAdmin() + "): " + associated
                + (associated ? ", ude: " + Registry.ClassesRoot.OpenSubKey("ude\\shell\\open\\command").GetValue("") + ", .data: " + Registry.ClassesRoot.OpenSubKey(".data").GetValue("") : ""));
            return associated ? 0 : 1;
        }

        // Own window session, so that editors of other runs do not answer here.
        Environment.SetEnvironmentVariable("WIN32STUB_SESSION", "ude-example");
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string items = Path.Combine(dir, "items.txt");

        Console.WriteLine("1. find and pin: without editor " + API.ProbePinnedElementsEditor(IntPtr.Zero));
        using (StandInEditor editor = new StandInEditor(items))
        {
            editor.ItemSelected += API.SID_ItemSelected_Callback;
            Console.WriteLine("   running " + API.IsElementsEditorRunning + ", pinned " + API.TryPinElementsEditor(API.ElementsWindowHandle)
                + ", probe " + API.ProbeElementsEditor(editor.Handle));

            Console.WriteLine("2. names: 1001 = " + API.GetItemNameByID(ItemType.Monster, 1001) + ", 0 = " + API.GetItemNameByID(ItemType.All, 0)
                + ", 999 = " + API.GetItemNameByID(ItemType.All, 999) + ", class 2 = " + API.GetClassName(2));
            foreach (IdAndNameManaged entry in API.GetItemNameByID_Multi(ItemType.Mine, new[] { 3001, 3002 }))
            {
                Console.WriteLine("   multi " + entry.item_id + " = " + Encoding.Unicode.GetString(entry.name).TrimEnd('\0'));
            }

            using (Form form = new Form())
            {
                API.ShowToolTip(form, ItemType.Item, 11208);
                Thread.Sleep(100);
                Console.WriteLine("3. item tooltip: " + editor.ToolTip.Replace("\n", " / "));
                bool shown = API.TryShowTaskToolTip(form, BitConverter.GetBytes(4001).Concat(new byte[12]).ToArray(), 140, 4001);
                Console.WriteLine("   task tooltip: " + shown + " " + editor.ToolTip);
            }

            API.SelectItem(ItemType.NPC, 2002);
            Thread.Sleep(100);
            Console.WriteLine("4. selected " + editor.SelectedItem.Name);
            API.SelectField(0, 1, 2);
            Thread.Sleep(100);
            Console.WriteLine("   field " + editor.SelectedItem.Name + "." + editor.SelectedField);
            API.ShowBackgroundMessage("Saved npcgen.data");
            Thread.Sleep(100);
            Console.WriteLine("   background message: " + editor.BackgroundMessage);
            Console.WriteLine("   setting 2 = 48: " + API.SetSetting((UDE_SETTING_ID)2, 48) + ", unknown setting: " + API.SetSetting((UDE_SETTING_ID)9, 1));
            string other = Path.Combine(Path.GetTempPath(), "ude-example-items.txt");
            File.WriteAllText(other, "Monster;1001;Renamed Wolf;0\n");
            API.OpenFile(other);
            Thread.Sleep(200);
            Console.WriteLine("   opened " + other + ": 1001 = " + API.GetItemNameByID(ItemType.Monster, 1001));
            API.OpenFile(items);
            Thread.Sleep(200);
            File.Delete(other);

            API.CreateSelectItemDialog(IntPtr.Zero);
            Console.WriteLine("5. select dialog created " + API.IsSelectItemDialogCreated() + ": chose " + API.ShowSelectItemDialogByID(ItemType.Monster, 1002)
                + ", for unknown id chose " + API.ShowSelectItemDialogByID_WM(ItemType.Monster, 5));
            API.DestroySelectItemDialog();
            Thread.Sleep(100);
            Console.WriteLine("   destroyed: created " + API.IsSelectItemDialogCreated());

            PRISAREN.ELEMENTS_ITEM item = API.GetItemByID(ItemType.Item, 11209, 32, 32);
            Console.WriteLine("6. item " + item.ID + " " + item.Name + ", icon " + item.ItemIcon.Width + "x" + item.ItemIcon.Height + " " + item.ItemIcon.GetPixel(0, 0));
        }

        // File associations write the registry: a child run of this program, with HOME and
        // MONO_REGISTRY_PATH in a temporary folder (Mono writes the keys out when it exits).
        string home = Path.Combine(Path.GetTempPath(), "ude-example-" + Process.GetCurrentProcess().Id);
        ProcessStartInfo child = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "UdeExample.exe") + "\" --associate") { UseShellExecute = false };
        child.EnvironmentVariables["HOME"] = home;
        child.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
        Process.Start(child).WaitForExit();
        Console.WriteLine("   written under " + home + ": " + string.Join(", ", Directory.GetDirectories(Path.Combine(home, "registry", "ClassesRoot")).Select(Path.GetFileName).OrderBy(n => n)));
        Directory.Delete(home, true);

        // The stand-in as its own program, pinned by the handle it prints (as PRISAREN hands its
        // handle to the tools it starts); the probe and the names cross processes.
        Process process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "PrisarenEditor.exe") + "\" \"" + items + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        string banner = process.StandardOutput.ReadLine();
        Console.WriteLine("other process: " + banner);
        IntPtr handle = (IntPtr)Convert.ToInt32(banner.Split(new[] { "window 0x" }, StringSplitOptions.None)[1].Split(',')[0], 16);
        Console.WriteLine("   pinned " + API.TryPinElementsEditor(handle) + ", 2001 = " + API.GetItemNameByID(ItemType.NPC, 2001) + ", class 3 = " + API.GetClassName(3));
        process.StandardInput.WriteLine("quit");
        process.WaitForExit(5000);
        return 0;
    }
}

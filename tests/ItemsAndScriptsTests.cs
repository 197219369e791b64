/*
 * Tests the item and script operations. Items are paths relative to the cash server folder under
 * the launcher's config folder, copied to and from FrontAutomation/TestData/<folder>; scripts are
 * uploaded, listed and run with named string arguments. Paths that climb out with ".." and empty
 * names are refused with fixed messages. Remote calls and console commands are mixed, the console
 * taking arguments after " -".
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Brarovo.Front.Automation.Launcher.Tests
{
    public class ItemsAndScriptsTests
    {
        /// <summary>
        /// One nested folder with a file plus one top-level file, so each operation is tried on a
        /// directory and on a file.
        /// </summary>
        private static void MakeItems(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "Receipts", "2026"));
            File.WriteAllText(Path.Combine(folder, "Receipts", "2026", "r1.xml"), "<r/>");
            File.WriteAllText(Path.Combine(folder, "settings.ini"), "a=1");
        }

        [Fact]
        public void ChecksAndDeletesCashServerItems()
        {
            using (var launcher = new Launcher())
            {
                MakeItems(launcher.CashServerPath);
                var service = launcher.Service;

                // Both a file and a folder count as existing.
                Assert.True(service.CheckItemExists("settings.ini").Value);
                Assert.True(service.CheckItemExists("Receipts").Value);
                Assert.False(service.CheckItemExists("missing.ini").Value);
                // "../FrontAutomation" would resolve to a sibling of CashServer inside braratro,
                // and is refused instead of looked up.
                Assert.Equal("Incorrect item path", service.CheckItemExists("../FrontAutomation").Message);
                Assert.Equal("Item to check not specified", service.CheckItemExists("").Message);

                // Receipts still holds 2026/r1.xml, so deleting a folder removes its contents as
                // well.
                Assert.True(service.DeleteItem("Receipts").Success);
                Assert.True(service.DeleteItem("settings.ini").Success);
                Assert.False(Directory.Exists(Path.Combine(launcher.CashServerPath, "Receipts")));
                Assert.False(File.Exists(Path.Combine(launcher.CashServerPath, "settings.ini")));
                // Deleting again fails with a message ending in the item name and "not exists".
                var missing = service.DeleteItem("settings.ini");
                Assert.False(missing.Success);
                Assert.EndsWith("settings.ini' not exists", missing.Message);
                Assert.Equal("Incorrect item path", service.DeleteItem("../FrontAutomation").Message);
            }
        }

        [Fact]
        public void CopiesItemsBetweenCashServerAndTestData()
        {
            using (var launcher = new Launcher())
            {
                MakeItems(launcher.CashServerPath);
                var service = launcher.Service;
                // CopyItemFromCashServer saves into
                // BraratroPath/FrontAutomation/TestData/<folder>; run1 does not exist before the
                // first copy, which creates it.
                var saved = Path.Combine(launcher.BraratroPath, "FrontAutomation", "TestData", "run1");

                // Console form of the same call: "-run1 -settings.ini" gives the folder name, then
                // the item.
                launcher.Send("CopyItemFromCashServer -run1 -settings.ini");
                launcher.WaitFor("File 'settings.ini' successfully copied");
                Assert.True(service.CopyItemFromCashServer("run1", "Receipts").Success);
                // A folder copy keeps its nested layout and file contents.
                Assert.Equal("<r/>", File.ReadAllText(Path.Combine(saved, "Receipts", "2026", "r1.xml")));
                Assert.Equal("a=1", File.ReadAllText(Path.Combine(saved, "settings.ini")));

                // Emptying and recreating the cash server folder proves the copies back come from
                // TestData/run1.
                Directory.Delete(launcher.CashServerPath, true);
                Directory.CreateDirectory(launcher.CashServerPath);
                Assert.True(service.CopyItemToCashServer("run1", "Receipts").Success);
                Assert.True(service.CopyItemToCashServer("run1", "settings.ini").Success);
                Assert.Equal("<r/>", File.ReadAllText(Path.Combine(launcher.CashServerPath, "Receipts", "2026", "r1.xml")));
                Assert.Equal("a=1", File.ReadAllText(Path.Combine(launcher.CashServerPath, "settings.ini")));

                // ".." as folder leaves TestData, and "run1" with "../../settings.ini" resolves to
                // FrontAutomation/settings.ini; both are refused.
                Assert.Equal("Incorrect item path", service.CopyItemFromCashServer("..", "settings.ini").Message);
                Assert.Equal("Incorrect item path", service.CopyItemToCashServer("run1", "../../settings.ini").Message);
                // Empty folder and empty item give different messages naming the missing argument.
                Assert.Equal("Folder name not specified", service.CopyItemToCashServer("", "settings.ini").Message);
                Assert.Equal("Item to save not specified", service.CopyItemFromCashServer("run1", "").Message);
                // A missing source item fails; its message is not checked.
                Assert.False(service.CopyItemToCashServer("run1", "missing.ini").Success);
            }
        }

        [Fact]
        public void UploadsListsAndRunsScripts()
        {
            using (var launcher = new Launcher())
            {
                var service = launcher.Service;

                // The script reads $Name, $A and $B set from args; values arrive as strings, so
                // [int] casts make 2 and 3 sum to 5, printing "it's=5". The quote in "it's" checks
                // that a single quote survives.
                Assert.True(service.UploadScript("sum", "Write-Output \"$Name=$([int]$A + [int]$B)\"").Success);
                // The script is listed by the bare name it was uploaded with.
                Assert.Contains("sum", service.GetScripts().Value);
                var sum = service.RunScript("sum", new Dictionary<string, string> { { "A", "2" }, { "B", "3" }, { "Name", "it's" } });
                Assert.True(sum.Success, sum.Message);
                // Value holds the script's output.
                Assert.Equal("it's=5", sum.Value);

                // The name follows the first " -" and the body everything after the second, the
                // hyphen inside Set-Content included.
                launcher.Send("UploadScript -mark -Set-Content $env:XDG_CONFIG_HOME/mark.txt ran");
                launcher.WaitFor("File mark.ps1 uploaded");
                launcher.Send("RunScript -mark");
                launcher.WaitFor("Script \"mark\" successfully invoked");
                // The script writes under $env:XDG_CONFIG_HOME, which Launcher sets to
                // Home/config; Trim drops the line end Set-Content adds.
                Assert.Equal("ran", File.ReadAllText(Path.Combine(launcher.Home, "config", "mark.txt")).Trim());

                // Uploaded as "broken.ps1" yet run as "broken", so a given .ps1 extension is not
                // added twice.
                Assert.True(service.UploadScript("broken.ps1", "throw 'no receipts'").Success);
                var broken = service.RunScript("broken");
                Assert.False(broken.Success);
                // A throw in the script gives Success false with the thrown text in Message.
                Assert.Contains("no receipts", broken.Message);

                // An unknown name gives a not-found message; "../escape" is refused even with an
                // empty body.
                Assert.Equal("Script \"missing\" not found", service.RunScript("missing").Message);
                Assert.Equal("Incorrect script name", service.UploadScript("../escape", "").Message);
            }
        }
    }
}

/*
 * Operations the launcher offers remote clients: checking, starting, closing and killing Front,
 * checking, deleting and copying items of the cash server folder, and uploading, listing and
 * running scripts. Each returns a Response, whose Success and Message report the outcome.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Automation.Launcher.Interfaces.Data;

namespace Brarovo.Front.Automation.Launcher.Interfaces
{
    public interface IFrontLauncherService
    {
        Response<bool> IsFrontRunning();

        Response StartFront(TimeSpan timeout);

        Response CloseFront(TimeSpan timeout);

        Response KillFront();

        Response<bool> CheckItemExists(string itemToCheck);

        Response DeleteItem(string item);

        Response CopyItemFromCashServer(string destinationFolderName, string itemToSave);

        Response CopyItemToCashServer(string sourceFolderName, string itemToCopy);

        Response<string[]> GetScripts();

        Response UploadScript(string name, string data);

        /// <summary>
        /// Each args entry is passed to the script as a variable of that name with a string value.
        /// </summary>
        Response<string> RunScript(string name, IDictionary<string, string> args = null);
    }
}

/*
 * Drives an update from an installer file placed in the downloads folder and watches
 * UpdateStateChanged until the state leaves Downloading. Two logics are tried: the Windows one,
 * and a subclass whose preparation throws. Both must end in Error. The SecureStorage collection
 * keeps these tests from running at the same time as the others in that collection.
 */
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.Updater;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The desktop client's update of an installer already downloaded, as its state reaches the UI.
/// </summary>
[Collection("SecureStorage")]
public sealed class VersionUpdateLogicTests
{
    /// <summary>
    /// Requires WINDOWS_STANDIN_DIR to be set.
    /// </summary>
    private static readonly string Downloads = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "downloads");

    public VersionUpdateLogicTests()
    {
        Directory.CreateDirectory(Downloads);
        // Written before each test, under the file name used in the update link.
        File.WriteAllText(Path.Combine(Downloads, "update.exe"), "#!/bin/sh\n");
    }

    /// <summary>
    /// The states after Downloading, until one ends the update.
    /// </summary>
    private static UpdateClientState LastState(VersionUpdateLogic logic)
    {
        var ended = new TaskCompletionSource<UpdateClientState>();
        // Subscribed before the trigger so the first state is not missed. TrySetResult keeps only
        // the first state that is not Downloading.
        logic.UpdateStateChanged += result =>
        {
            if (result.State != UpdateClientState.Downloading)
            {
                ended.TrySetResult(result.State);
            }
        };
        logic.TriggerVersionUpdate("https://updates.test/update.exe", false);
        // Fails if no such state arrives within ten seconds.
        Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(10)), "The update stayed in Downloading.");
        return ended.Task.Result;
    }

    [Fact]
    public void AnInstallerWhoseSignatureDoesNotVerifyEndsInError()
    {
        // The written file has no signature that verifies, so the update ends in Error.
        Assert.Equal(UpdateClientState.Error, LastState(new WindowsVersionUpdateLogic(new SettingsManager(), Downloads)));
    }

    [Fact]
    public void AnInstallerThatCannotBePreparedEndsInError()
    {
        Assert.Equal(UpdateClientState.Error, LastState(new UnpreparedInstaller(Downloads)));
    }

    /// <summary>
    /// Accepts the installer, then fails to prepare it.
    /// </summary>
    private sealed class UnpreparedInstaller(string folder) : VersionUpdateLogic(new SettingsManager(), folder)
    {
        public override bool StartUpdating(out ErrorMessage errorMessage) => throw new NotSupportedException();
        /// <summary>
        /// The thrown IOException must become the Error state rather than escape.
        /// </summary>
        protected override void OnDownloadComplete(string filePath) => throw new IOException("The disk is full.");
    }
}

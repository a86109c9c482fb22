/*
 * Builds the client logic through LogicFactory.Proxy with in-memory settings and secure storage,
 * and drives its BusinessLogic loop. StoreProfile saves profiles whose controller is a loopback
 * port with no server, so every sign-in fails to connect. RunUntil starts the loop on a pool
 * thread, polls a reader every 20 ms for up to ten seconds, then shuts the loop down and waits for
 * it, so one run's sessions end before the next begins. The tests check the flags copied into
 * AppSettings, which profile becomes current, and the credential prompts that follow failed
 * sign-ins.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The client logic as LogicFactory joins it, run by its BusinessLogic loop, with profiles of
/// Controllers that nothing answers.
/// </summary>
public class SessionJoiningTests
{
    /// <summary>
    /// A profile whose CA fingerprint is the port's digit repeated, so the collective tells which one is current.
    /// </summary>
    internal static (string id, string caFingerprint) StoreProfile(FakeSecureStorage storage, int port)
    {
        // Port 1 gives a fingerprint of 64 '1' characters; only ports 0 to 9 map to a digit.
        var profile = new Profile($"p{port}", new ControllerUrl(new Uri($"https://127.0.0.1:{port}"), null), new string((char)('0' + port), 64),
                                  new CredentialProvider { Name = "users" });
        storage.StoreProfile(profile.ExtractedId, profile.ToJson());
        return (profile.ExtractedId, profile.CaFingerprint);
    }

    /// <summary>
    /// Runs the loop until read gives a value, and returns that value; the sessions close when the loop ends.
    /// </summary>
    private static T RunUntil<T>(LogicFactory factory, Func<T> read)
    {
        using var logic = factory.CreateBusinessLogic(false);
        var loop = Task.Run(logic.Start);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        T value;
        // Stops on the first non-null value or at the deadline; on timeout the null from read is
        // returned.
        while ((value = read()) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        logic.Shutdown();
        loop.Wait();
        return value;
    }

    [Fact]
    public void TheStoredSettingsAreTheAppSettings()
    {
        var settings = new FakeSettingsManager { AutoSaml = true, KeepCredentials = true, PinCaching = true, NoIntroMessage = true };

        var appSettings = LogicFactory.Proxy(new AppConfiguration(settings, new FakeSecureStorage()), () => null, new NullVersionUpdateLogic())
                                      .StatusProvider.AppSettings;

        // AutoStart was left unset, so the tuple shows each flag is copied individually rather
        // than all being true.
        Assert.Equal((false, true, true, true, true),
                     (appSettings.AutoStart, appSettings.AutoSaml, appSettings.KeepCredentials, appSettings.PinCaching, appSettings.NoIntroMessage));
    }

    [Fact]
    public void TheRememberedProfileIsSelectedElseTheFirstIsSelectedAndRemembered()
    {
        var storage = new FakeSecureStorage();
        var first = StoreProfile(storage, 1);
        var second = StoreProfile(storage, 2);
        // Both rounds share one storage: a remembered id that exists is selected, and an unknown
        // id falls back to the first profile.
        foreach (var (remembered, expected) in new[] { (second.id, second), ("gone", first) })
        {
            var settings = new FakeSettingsManager { Profile = remembered };
            var factory = LogicFactory.Proxy(new AppConfiguration(settings, storage), () => null, new NullVersionUpdateLogic());

            Assert.Equal(expected.caFingerprint, RunUntil(factory, () => factory.StatusProvider.CurrentCollective));
            // The selected profile's id is written back into the settings, so the fallback round
            // replaces "gone".
            Assert.Equal(expected.id, settings.Profile);
        }
    }

    /// <summary>
    /// The sign-in falls back from the stored credentials to the user, and a failed sign-in asks again.
    /// </summary>
    [Fact]
    public void AnUnreachableControllerAsksForCredentialsWithTheErrorAndAgainAfterAFailedSignIn()
    {
        var storage = new FakeSecureStorage();
        StoreProfile(storage, 1);
        var factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), storage), () => null, new NullVersionUpdateLogic());
        CredentialsLoginAction first = null;

        var second = RunUntil(factory, () =>
        {
            // Keeps polling until a credentials prompt appears that is not the one already
            // answered.
            if (factory.StatusProvider.GetPendingConsumerActions().FirstOrDefault() is not CredentialsLoginAction action || action == first)
            {
                return null;
            }

            if (first != null)
            {
                return action;
            }

            first = action;
            (action.Username, action.Password) = ("user", "password");
            // Submitting returns null so the loop continues; the failed sign-in must then raise a
            // new prompt, which ends the run.
            action.Submit();
            return null;
        });

        // Both prompts carry the connection error, the first from the stored-credentials attempt
        // and the second from the submitted ones.
        Assert.Equal("Connection failed.", first?.ErrorMessage?.Message);
        Assert.Equal("Connection failed.", second?.ErrorMessage?.Message);
    }
}

/// <summary>
/// In-memory ISettingsManager; the flags are plain properties, and Wipe throws so any path that
/// wipes settings fails the test.
/// </summary>
internal class FakeSettingsManager : ISettingsManager
{
    public string Profile { get; set; }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; } = [];
    public bool AutoStart { get; set; }
    public bool AutoSaml { get; set; }
    public bool KeepCredentials { get; set; }
    public bool PinCaching { get; set; }
    public bool NoIntroMessage { get; set; }
    public bool IsService => false;
    public bool IsWeb => false;
    public List<string> DefaultProfiles { get; } = [];
    public Uri ControllerUrl { get; set; }
    public string ManagedAppConfig { get; set; }
    public string ScriptsPath => null;
    public bool HasPendingVersionUpdate { get; set; }
    public TimeoutSettings TimeoutSettings { get; } = new();
    public UiControllerSettingsContract UiControllerSettings { get; set; }
    public void Wipe() => throw new NotSupportedException();
}

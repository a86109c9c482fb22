using Shared.Client.Resources;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The `headless` verb through Program.Main, configured over its pipe as the configurator does, with
/// the VPN driver, Controller and Gateway stand-ins; SIGTERM stops it.
/// </summary>
[Collection("SecureStorage")]
public sealed class HeadlessApplicationTests : ServiceTest
{
    public HeadlessApplicationTests()
        // The policy names a client update, which no installer's signature passes here.
        : base("headless-test", config => config.Replace("\"profileName\": \"StandIn\",", "\"profileName\": \"StandIn\", \"clientUpdate\": \"update.exe\","))
    {
        Directory.CreateDirectory(Path.Combine(Folder, "downloads"));
        File.WriteAllText(Path.Combine(Folder, "downloads", "update.exe"), "#!/bin/sh\n");
        Start("headless");
    }

    private T Call<T>(string method, object contract = null)
    {
        using var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory("evsatix.headless.service", 10).Create(), "configurator");
        rpc.StartListening();
        var result = (contract == null ? rpc.InvokeWithParameterObjectAsync<T>(method) : rpc.InvokeWithParameterObjectAsync<T>(method, contract)).Result;
        Answered = true;
        return result;
    }

    [Fact]
    public void TheConfiguredProfileSignsInThroughTheDriverUntilTheConfigurationIsRemoved()
    {
        var sent = Call<ConfigurationResponseContract>("send-config",
                                                       new ConfigurationContract { ProfileLink = Controller.ProfileLink, Username = "alice", Password = "alice-password" });
        Assert.All(sent.Results, result => Assert.True(result.Success));

        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Connected", "Connected");
        Assert.Equal("Stand-in Site", Driver.Deployments.Single()["sites"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(["alice"], Gateway.Logins);
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.SequenceEqual([DisplayMessages.ClientUpdateStartError]), "the failed update");

        Assert.True(Call<GenericContract>("remove-config").Success);
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Idle" && Driver.Undeployments == 1, "signed out");
        // The credentials went with the configuration: the profile link alone does not sign in.
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink });
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.Contains(DisplayMessages.InvalidPassword), "the form answered without credentials");
        Assert.Equal(["alice"], Gateway.Logins);

        Assert.Equal(0, Stop());
    }
}

/*
 * Tests VpnDriverControlChannel against an in-memory driver that records what is sent and lets the
 * test raise received messages for any site. One test checks that reads are filtered by site. The
 * other checks that outgoing text is split into messages at line ends.
 */
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace StratusWindowsClient.Tests;

/// <summary>
/// A site's control channel over the driver connection.
/// </summary>
public class VpnDriverTests
{
    private sealed class Driver : IVpnDriverControlChannelCommunication
    {
        /// <summary>
        /// Every contract handed to the driver, in order.
        /// </summary>
        public readonly List<VpnDriverControlChannelMessageContract> Sent = [];
        public event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        /// <summary>
        /// Errors and connection changes are never raised here, since their accessors do nothing.
        /// </summary>
        public event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived { add { } remove { } }
        public event ConnectionChangedDelegate OnConnectionChanged { add { } remove { } }
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => Sent.Add(contract);
        public void Receive(string siteId, object message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
    }

    [Fact]
    public async Task ReadMessageWaitsForTheSitesNextMessage()
    {
        var driver = new Driver();
        using var channel = new VpnDriverControlChannel(driver, "site1");
        var read = Task.Run(channel.ReadMessage);
        // Gives the read time to start waiting before the messages arrive.
        await Task.Delay(200);
        // The message for site2 is passed over, and the read returns site1's message as JSON text.
        driver.Receive("site2", new { b = 2 });
        driver.Receive("site1", new { a = 1 });

        Assert.Equal("{\"a\":1}", await read.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void TextAfterALineStartsTheNextMessage()
    {
        var driver = new Driver();
        using var channel = new VpnDriverControlChannel(driver, "site1");
        // The text after the first newline is held until a later call finishes its line.
        channel.SendMessage("{\"a\":1}\n{\"b\":");
        channel.SendMessage("2}\n");

        Assert.Equal(["{\"a\":1}", "{\"b\":2}"], driver.Sent.Select(contract => contract.Message.RootElement.GetRawText()));
    }
}

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

// A scheduled maintenance action. Works like Message on the UI but cannot be removed and has no remedies.
public class MessageOfTheDayAction(string message) : UserAction(FixedId, message)
{
    private const string FixedId = "message-of-the-day";

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "messageOfTheDay";
}

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

// A new client update is available. Works like Message on the UI but cannot be removed.
public class NewClientUpdateAction : UserAction
{
    /// <summary>
    /// The fixed id keeps only one update notice at a time.
    /// </summary>
    private const string FixedId = "new-client-update";

    public string UpdateLink { get; set; }
    public bool IsDownloading { get; set; }
    public bool IsInformed { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }

    public override string Type => "clientNewUpdate";

    public NewClientUpdateAction() : base(FixedId) { }
}

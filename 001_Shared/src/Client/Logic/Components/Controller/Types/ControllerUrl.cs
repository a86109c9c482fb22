using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Where a Controller is reached, with the SPA configuration its profile link carries.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl()
    {
    }

    public ControllerUrl(Uri url, SpaConfig spa)
    {
        Url = url;
        Spa = spa;
    }

    public Uri Url { get; set; }

    public SpaConfig Spa { get; set; }

    public override string ToString() => Url?.ToString() ?? "";
}

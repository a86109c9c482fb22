/*
 * Answer to a status request: status text, errors and extra information lines starting empty, and
 * site details.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Service.Configurator.Contracts;

public class StatusResponseContract
{
    public string Status { get; set; }
    public List<string> Errors { get; set; } = new();
    public IEnumerable<SiteDetails> SiteDetails { get; set; }
    public List<string> ExtraInformation { get; set; } = new();
}

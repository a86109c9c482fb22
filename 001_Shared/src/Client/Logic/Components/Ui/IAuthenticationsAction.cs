namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A sign-in form that an auto login may be filling in.
/// </summary>
public interface IAuthenticationsAction
{
    bool AutoLoginOngoing { get; set; }
}

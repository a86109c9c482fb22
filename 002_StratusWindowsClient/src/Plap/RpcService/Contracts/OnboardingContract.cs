/*
 * JSON body with one field, carrying an onboarding secret.
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Plap.RpcService.Contracts;



public class OnboardingContract
{
    [JsonPropertyName("onboardingSecret")]
    public string OnboardingSecret { get; set; }
}

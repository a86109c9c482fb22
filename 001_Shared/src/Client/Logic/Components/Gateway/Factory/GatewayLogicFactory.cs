/*
 * Builds a GatewayLogic for one gateway of one site, finding both in the entitlement tokens held
 * by the token provider, and counts a site's gateways from the same data. The injected services
 * are only stored and passed on. The communication, remedy, site-status and log-package services
 * go into a new ControlChannelFactory made for each gateway. The token provider and device-claims
 * consumer also go straight to GatewayLogic.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    public class GatewayLogicFactory : IGatewayLogicFactory
    {
        
        private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
        private readonly ITokenProvider _tokenProvider;        
        private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly LogPackageHandler _logPackageHandler;

        public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory, ITokenProvider tokenProvider,
            IDeviceClaimsTokenConsumer deviceTokenConsumer,    
            ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer,
            LogPackageHandler logPackageHandler)
        {
            _vpnCommunicationFactory = vpnCommunicationFactory;
            _tokenProvider = tokenProvider;
            
            _deviceTokenConsumer = deviceTokenConsumer;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
            _logPackageHandler = logPackageHandler;
        }

        public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
        {
            // The first entitlement token whose site name equals siteId is used; with no
            // authorization data or no match the chain yields null and the gateway search is
            // skipped.
            var entitlementToken = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
            var gateway = entitlementToken?.SiteInfo.Gateways.Find(gateway => gateway.Name == gatewayName);

            // Null covers both a missing site and a missing gateway name, so callers cannot tell
            // the two apart.
            if (gateway == null)
            {
                return null;
            }

            // The control channel factory is tied to the API version of the site's entitlement
            // token and to this one gateway.
            var controlChannelFactory = new ControlChannelFactory(entitlementToken.SiteInfo.ApiVersion, siteId,
                gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider,
                _tokenProvider, clientAppSource, _logPackageHandler);
            // GatewayLogic restarts this timer with Normal behavior at the start of each pass it
            // runs, and switches it to ForceNeverTimeout to stop retrying.
            var increasingRetryTimer = new RetryTimerIncreasing(1d, 30d, RetryTimer.Behavior.Inactive);

            Log.Info(debugName.CreateCallerLog($"Connected to '{gatewayName}'"));
            return new GatewayLogic(siteId, gatewayName, debugName, controlChannelFactory, _tokenProvider, _deviceTokenConsumer, increasingRetryTimer);
        }
        
        public int GetNumberOfGateways(string siteId)
        {
            var entitlementToken =
                _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

            // Returns 0 both when no authorization data is loaded and when the site has no
            // entitlement token.
            return entitlementToken?.SiteInfo.Gateways.Count ?? 0;
        }
    }
}

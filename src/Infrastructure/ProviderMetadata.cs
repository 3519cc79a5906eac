/*
 * Token and key-set addresses taken from Google's discovery document.
 */
namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure;

internal sealed record ProviderMetadata(Uri TokenEndpoint, Uri JwksUri);

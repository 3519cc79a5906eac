using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Enums;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure.Configuration;
namespace Renrelia.Hostpanel.Plugins.GoogleSignIn.Infrastructure;

/// <summary>
/// Both addresses have passed the https and no-user-info check in ReadDiscoveryAsync.
/// </summary>
internal sealed record ProviderMetadata(Uri TokenEndpoint, Uri JwksUri);

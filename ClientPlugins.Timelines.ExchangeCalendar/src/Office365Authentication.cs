/*
 * Obtains Microsoft Graph tokens through MSAL and passes each result, with the serialized token
 * cache, to the shared Office365Credentials. RefreshTokenSilentlyAsync first copies the stored
 * cache into _tokenCache. It then either signs in interactively, or builds a client that loads
 * that cache before access and captures it after. It falls back to interactive sign-in when MSAL
 * demands user interaction. _tokenCache is the state the two cache callbacks share.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
	private readonly Office365Credentials _globalCredentials;
	private byte[]? _tokenCache;

	private const string serializedCacheFormat = "MsalV3";

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		_globalCredentials = globalCredentials;
	}

	public async Task AuthenticateAsync(CancellationToken cancellationToken)
	{
		var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
			.WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
			.WithRedirectUri(AuthenticationConstants.ReplyUri)
			.Build();

		// Only the after-access hook is set, so no stored cache is loaded, and a changed cache
		// from this sign-in replaces _tokenCache before SetGlobalCredentials reads it.
		publicClientApplication.UserTokenCache.SetAfterAccess(StoreSerializedTokenCache);
		var authenticationResult = await publicClientApplication
			.AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
			.ExecuteAsync(cancellationToken);

		_globalCredentials.SetGlobalCredentials(authenticationResult, _tokenCache, "AuthenticateAsync");
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
	{
		// This must run before any cache callback, because LoadSerializedTokenCache reads this
		// field.
		_tokenCache = _globalCredentials.SerializedTokenCache;

		try
		{
			if (shouldAuthenticate)
			{
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
			else
			{
				var publicClientApplication = PublicClientApplicationBuilder.Create("00000000-0000-0000-0000-000000000001")
																			   .WithRedirectUri("urn:ietf:wg:oauth:2.0:oob")
																			   .Build();

				// The before-access hook is set ahead of GetAccountsAsync so the stored cache is
				// loaded before accounts are listed; with no accounts, FirstOrDefault passes null.
				publicClientApplication.UserTokenCache.SetBeforeAccess(LoadSerializedTokenCache);
				var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
				publicClientApplication.UserTokenCache.SetAfterAccess(StoreSerializedTokenCache);
				var authenticationResult = await publicClientApplication
					.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
					.ExecuteAsync();

				_globalCredentials.SetGlobalCredentials(authenticationResult, _tokenCache, "RefreshTokenSilentlyAsync1");
				publicClientApplication = null;
			}
		}
		catch (Exception ex)
		{
			// Only MsalUiRequiredException leads to interactive sign-in; other failures are logged
			// and the method returns without setting new credentials.
			if (ex is not MsalUiRequiredException)
			{
				ApplicationLog.WriteError(ex);
			}
			else
			{
				// An exception thrown by this sign-in is not caught here and reaches the caller.
				await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}

	private void StoreSerializedTokenCache(TokenCacheNotificationArgs args)
	{
		// Accesses that changed nothing leave the previously loaded cache in place.
		if (!args.HasStateChanged)
			return;

		_tokenCache = args.TokenCache.SerializeMsalV3();
	}

	private void LoadSerializedTokenCache(TokenCacheNotificationArgs args)
	{
		if (_tokenCache == null)
			return;

		try
		{
			// Passing true clears the in-memory cache before loading, so entries are replaced
			// rather than merged.
			args.TokenCache.DeserializeMsalV3(_tokenCache, true);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);

			try
			{
				// Bytes that fail as MsalV3 are retried as ADAL v3 data; a second failure is only
				// logged, and the silent call goes ahead.
				args.TokenCache.DeserializeAdalV3(_tokenCache);
			}
			catch (Exception ex2)
			{
				ApplicationLog.WriteError(ex2);
			}
		}
	}
}

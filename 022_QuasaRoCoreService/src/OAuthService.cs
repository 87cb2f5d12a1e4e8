/*
 * Runs the pin-based OAuth authorization flow and the refresh-token store behind it, and caches
 * plugin descriptors. RegisterPinCode stores a record with a fresh pin and a five-minute expiry.
 * RegisterAuthorizationToken later finds that record by its pin and fills in an authorization
 * token and the serialized identity ticket. GetAuthorizationInfo reports how far a pin has got,
 * and DisablePinCode deletes its record. EnsureRefreshToken keeps one refresh token per client and
 * resource owner, while PluginInfoListCache rebuilds its plugin list only once its reload time has
 * passed, reusing entries that did not change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using QuasaRo.Common;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using IServiceFactory = QuasaRo.Common.Services.IServiceFactory;
using OAuthAuthorizationToken = QuasaRo.Core.Common.Data.OAuthAuthorizationToken;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Telemetry;
using Microsoft.OData.UriParser;
using Newtonsoft.Json;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.Core.Service
{
	internal class OAuthService : ServiceBase, IInnerOAuthService {

		public OAuthService( IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory )
			: base( serviceContext, serviceFactory, repositoryFactory ) {
		}


		#region Implementation of IOAuthService

		/// <summary>
		/// Requires the Contributor role. Without a pin, or when no record matches it, a new record
		/// is created. With a matching pin, the record made by RegisterPinCode is reused and keeps
		/// any authorization token it already has. On update Expires is reset to the default
		/// DateTime value. The claims are stored as a serialized IdentityTicket in Data.
		/// </summary>
		public virtual string RegisterAuthorizationToken( OAuthAuthorizationToken authToken ) {
			ThrowUnlessRole( GlobalRoles.Contributor );
			if ( authToken == null ) {
				throw new ArgumentNullException( "authToken" );
			}
			var ticket = new IdentityTicket {
				Claims = authToken.Claims
			};
			var oAuthToken = ( authToken.PinCode == null ? null : OAuthAuthorizationTokenRepository.GetByPin( authToken.PinCode ) ) ?? new DbOAuthAuthorizationToken();
			oAuthToken.AuthorizationToken = oAuthToken.AuthorizationToken ?? GenerateAuthorizeToken();
			oAuthToken.ClientId = authToken.ClientId;
			oAuthToken.RedirectUrl = authToken.RedirectUri;
			oAuthToken.PinCode = authToken.PinCode;
			oAuthToken.Data = ticket.ToString();
			if ( oAuthToken.Id > 0 ) {
				oAuthToken.Expires = default( DateTime );
				OAuthAuthorizationTokenRepository.Update( oAuthToken );
			} else {
				OAuthAuthorizationTokenRepository.Create( oAuthToken );
			}
			return oAuthToken.AuthorizationToken;
		}

		/// <summary>
		/// Shared cryptographic generator for pin characters; it is static, so every service
		/// instance draws from the same one.
		/// </summary>
		private static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

		/// <summary>
		/// Each character is drawn independently from a 34-character alphabet, so the default
		/// length of six gives 34^6, about 1.5 billion, possible pins.
		/// </summary>
		private static string GeneratePin( int length = 6 ) {
			const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ0123456789";
			return new string( Enumerable.Repeat( chars, length ).Select( s => s[NextIndex( s.Length )] ).ToArray() );
		}

		private static int NextIndex( int maxValue ) {
			var bytes = new byte[4];
			Random.GetBytes( bytes );
			// Reads four random bytes as an unsigned integer and reduces it modulo maxValue,
			// giving an index from 0 to maxValue-1; for example 1000 % 34 = 14.
			return (int)( BitConverter.ToUInt32( bytes, 0 ) % (uint)maxValue );
		}

		/// <summary>
		/// A Guid's 16 bytes encoded as Base64 give a 24-character token ending in "==".
		/// </summary>
		private static string GenerateAuthorizeToken() { return Convert.ToBase64String( Guid.NewGuid().ToByteArray() ); }

		/// <summary>
		/// Each call creates a new record, so two calls give the same client two pins. The pin is
		/// returned before any authorization token or ticket exists for it.
		/// </summary>
		public virtual string RegisterPinCode( string clientId ) {
			ThrowUnlessRole( GlobalRoles.Contributor );
			if ( String.IsNullOrEmpty( clientId ) ) {
				throw new ArgumentNullException( "clientId" );
			}

			var oAuthToken = new DbOAuthAuthorizationToken {
				ClientId = clientId,
				PinCode = GeneratePin(),
				Expires = DateTime.UtcNow.AddMinutes( 5 )
			};
			OAuthAuthorizationTokenRepository.Create( oAuthToken );
			return oAuthToken.PinCode;
		}

		/// <summary>
		/// An unknown pin is ignored; only a matching record is deleted, by its Id.
		/// </summary>
		public virtual void DisablePinCode( string pin ) {
			ThrowUnlessRole( GlobalRoles.Contributor );
			if ( String.IsNullOrEmpty( pin ) ) {
				throw new ArgumentNullException( "pin" );
			}
			var oAuthToken = OAuthAuthorizationTokenRepository.GetByPin( pin );
			var tokenId = oAuthToken?.Id;
			if ( tokenId != null ) {
				OAuthAuthorizationTokenRepository.Delete( tokenId.Value );
			}
		}

		/// <summary>
		/// Unlike the pin methods, this makes no role check. Access counts as allowed exactly when
		/// a refresh token exists for this client and user.
		/// </summary>
		public virtual bool HasUserAllowedClientAccess( string username, string clientId ) {
			if ( username == null ) {
				throw new ArgumentNullException( "username" );
			}
			if ( clientId == null ) {
				throw new ArgumentNullException( "clientId" );
			}
			return OAuthRefreshTokenRepository.GetByClientAndResourceOwner( clientId, username ) != null;
		}

		/// <summary>
		/// Returns Invalid with the current local time when the pin is unknown. It returns
		/// Tentative with the record's expiry when no ticket can be parsed from Data, as for a
		/// RegisterPinCode record that RegisterAuthorizationToken has not filled yet. Once a ticket
		/// is present it returns Granted, with the authorization token as Code.
		/// </summary>
		public virtual OAuthAuthorizationInfo GetAuthorizationInfo( string pin ) {
			ThrowUnlessRole( GlobalRoles.Contributor );
			if ( String.IsNullOrEmpty( pin ) ) {
				throw new ArgumentNullException( "pin" );
			}

			var info = new OAuthAuthorizationInfo {
				Code = null,
				State = OAuthAuthorizationState.Invalid,
				Expires = DateTime.Now
			};
			var authToken = OAuthAuthorizationTokenRepository.GetByPin( pin );
			if ( authToken == null ) {
				return info;
			}
			info.State = OAuthAuthorizationState.Tentative;
			info.Expires = authToken.Expires;
			var ticket = IdentityTicket.Parse( authToken.Data );
			if ( ticket == null ) {
				return info;
			}
			info.Code = authToken.AuthorizationToken;
			info.State = OAuthAuthorizationState.Granted;
			return info;
		}

		/// <summary>
		/// No role check here; returns null when no record matches the pin.
		/// </summary>
		public virtual string GetClientIdByPin( string pin ) {
			if ( pin == null ) {
				throw new ArgumentNullException( "pin" );
			}
			return OAuthAuthorizationTokenRepository.GetByPin( pin )?.ClientId;
		}

		#endregion

		#region Implementation of IOAuthService

		/// <summary>
		/// Removes the refresh token for this client and resource owner without any role check.
		/// </summary>
		public virtual void Delete( string clientIdentity, string resourceOwner ) {
			OAuthRefreshTokenRepository.Delete( clientIdentity, resourceOwner );
		}

		/// <summary>
		/// Upserts one refresh token per client and per user identifier from the ticket. A missing
		/// token is created; an existing one has its expiry and serialized ticket overwritten,
		/// which sets Expires to null when expires is null.
		/// </summary>
		public virtual DbOAuthRefreshToken EnsureRefreshToken( string clientIdentity, IdentityTicket identityTicket, DateTime? expires ) {
			var refreshToken = OAuthRefreshTokenRepository.GetByClientAndResourceOwner( clientIdentity, identityTicket.GetUserIdentifier() );
			if ( refreshToken == null ) {
				return OAuthRefreshTokenRepository.CreateRefreshToken( clientIdentity, identityTicket.GetUserIdentifier(), identityTicket.ToString(), expires );
			}
			refreshToken.Expires = expires;
			refreshToken.Data = identityTicket.ToString();
			OAuthRefreshTokenRepository.Update( refreshToken );
			return refreshToken;
		}

		#endregion
	}


	/// <summary>
	/// Holds the plugin list built from the getPlugins delegate and rebuilds it on demand; while
	/// the list is fresh, readers get it without taking the lock.
	/// </summary>
	internal class PluginInfoListCache<T> where T : class {

		private readonly ILog _log;

		private List<CorePluginInfo<T>> _list;

		private readonly object _lockObj = new object();
		/// <summary>
		/// MinValue makes the first read build the list. After a build with no failures it becomes
		/// MaxValue, so only MarkForReload or a plugin that failed to build causes another build.
		/// </summary>
		private DateTime _nextReload = DateTime.MinValue;

		private readonly Func<IEnumerable<ICorePluginInfo>> _getPlugins;

		public PluginInfoListCache( Func<IEnumerable<ICorePluginInfo>> getPlugins ) {
			_log = LogManager.GetLogger( GetType() );
			_getPlugins = getPlugins ?? throw new ArgumentNullException( nameof( getPlugins ) );
		}

		public int NoOfReloads { get; private set; }

		public TimeSpan ReloadOnErrorTimeout { get; set; } = TimeSpan.FromMinutes( 10 );

		private bool NeedsReload => DateTime.UtcNow >= _nextReload;

		public IReadOnlyCollection<CorePluginInfo<T>> Value {
			get {
				// Fast path without the lock. The check is repeated inside the lock, so only one
				// thread rebuilds when several find the list stale.
				if ( _list != null && !NeedsReload ) {
					return _list;
				}
				lock ( _lockObj ) {
					if ( _list != null && !NeedsReload ) {
						return _list;
					}
					var list = new List<CorePluginInfo<T>>();
					var nextReload = DateTime.MaxValue;
					Dictionary<int, CorePluginInfo<T>> currentList = null;
					// Previous entries are indexed by Id so that unchanged plugins keep their
					// existing instance instead of being constructed again.
					if ( _list?.Count > 0 ) {
						currentList = _list.ToDictionary( i => i.Id, i => i );
					}
					foreach ( var pluginInfo in _getPlugins() ) {
						CorePluginInfo<T> plugin;
						if ( currentList?.ContainsKey( pluginInfo.Id ) == true ) {
							plugin = currentList[pluginInfo.Id];
							// An entry is reused only if TypeName, Config and Priority all match;
							// any difference falls through and builds a fresh CorePluginInfo.
							if ( plugin.TypeName == pluginInfo.TypeName &&
									plugin.Config == pluginInfo.Config &&
									plugin.Priority == pluginInfo.Priority ) {
								list.Add( plugin );
								currentList.Remove( pluginInfo.Id );
								continue;
							}
						}
						try {
							plugin = new CorePluginInfo<T>( pluginInfo.Id, pluginInfo.TypeName, pluginInfo.Config, pluginInfo.Priority );
							list.Add( plugin );
						} catch ( Exception ex ) {
							// A plugin that fails to build is left out, and the whole list is
							// rebuilt after ReloadOnErrorTimeout. For example, a failure at 12:00
							// with the default ten minutes schedules the next rebuild for 12:10,
							// while the other plugins stay usable in the meantime.
							nextReload = DateTime.UtcNow.Add( ReloadOnErrorTimeout );
							_log.Error( $"Failed to create plugin id {pluginInfo.Id}({pluginInfo.TypeName}). Scheduling reload of cache at {nextReload:T}", ex );
						}
					}
					_list = list;
					NoOfReloads++;
					// The list is swapped in whole, so readers outside the lock see either the old
					// list or the new one, never a half-built one.
					_nextReload = nextReload;
				}
				return _list;
			}
		}

		/// <summary>
		/// Moves the reload time into the past so the next Value read rebuilds. It takes no lock,
		/// and the current list stays in use until that read.
		/// </summary>
		public void MarkForReload() {
			_nextReload = DateTime.MinValue;
		}
	}
}

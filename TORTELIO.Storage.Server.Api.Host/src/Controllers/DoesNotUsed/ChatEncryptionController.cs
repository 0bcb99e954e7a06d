/*
 * Exposes chat encryption key operations as POST actions. Each action copies its request body into
 * a contract object, normalizing Jid values on the way, and passes it to the injected
 * IChatEncryptionManager; whatever the manager returns becomes the 200 body. GetSymKey and
 * GetActiveSymKey both build their request through MapSessionKeyRequest, so they send the same
 * normalized fields. The only state is the manager reference set in the constructor.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Controllers.V2;
using TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Extensions;
using TORTELIO.Storage.Server.Contracts.Chat;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Encryption;
using TORTELIO.Storage.Server.Services.Chats;
using RegisterSymKeysRequest = TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption.RegisterSymKeysRequest;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	/// <summary>
	/// Obsolete with its error flag set to true turns any compiled reference to this type into a
	/// build error.
	/// </summary>
	[Authorize]
	[Route ("api/v2/[controller]")]
	[Obsolete ("Delete", true)]
	public class ChatEncryptionController : BaseControllerV2Disabled
	{
		private readonly IChatEncryptionManager _chatEncryptionManager;

		public ChatEncryptionController (IChatEncryptionManager chatEncryptionManager)
		{
			_chatEncryptionManager = chatEncryptionManager;
		}

		[Route ("RegisterSymKeys")]
		[HttpPost]
		public IActionResult RegisterSymKeys ([FromBody] RegisterSymKeysRequest request)
		{
			if (request == null) {
				return BadRequest ();
			}

			// A key's own Jid takes priority, and the request-level Jid is used only when it is
			// null, so one request can register keys for several Jids. Both values are normalized
			// before they reach the manager.
			var items = request.SymKeys.Select (key => new SymKeyEntity {
				Jid = key.Jid?.NormalizeJid () ?? request.Jid.NormalizeJid (),
				PublicKeyUuid = key.PublicKeyUuid,
				SymKeyValue = key.SymKeyValue
			}).ToList ();

			// The manager returns one registration record for the whole list, and its uuid and
			// dates are copied into the response below.
			var keyUidRegister = _chatEncryptionManager.RegisterSymKeys (items);

			var response = new TORTELIO.Storage.Server.Api.Host.Models.V2.ChatEncryption.RegisterSymKeysResponse {
				SymKeyUuid = keyUidRegister.KeyUuid,
				RegisterDate = keyUidRegister.RegisterDate,
				ExpirationDate = keyUidRegister.ExpirationDate
			};

			return Ok (response);
		}

		[Route ("GetPublicKeys")]
		[HttpPost]
		public IActionResult GetPublicKeys ([FromBody] GetPublicKeysRequest request)
		{
			var publicKeys = _chatEncryptionManager.GetPublicKeys (request.Jids);

			return Ok (publicKeys);
		}

		[Route ("AddPublicKey")]
		[HttpPost]
		public IActionResult AddPublicKey ([FromBody] PublicKeyItemData item)
		{
			if (item == null) {
				return BadRequest ();
			}

			var keyUuid = _chatEncryptionManager.AddPublicKey (new PublicKeyItem {
				Jid = item.Jid.NormalizeJid (),
				PublicKey = item.PublicKey,
				DeviceId = CurrentIdentity.Device.DeviceUid
			});

			return Ok (keyUuid);
		}

		[Route ("GetSymKey")]
		[HttpPost]
		public IActionResult GetSymKey ([FromBody] SessionKeyRequestData request)
		{
			var key = _chatEncryptionManager.GetSymKey (MapSessionKeyRequest (request));

			return Ok (key);
		}

		[Route ("GetActiveSymKey")]
		[HttpPost]
		public IActionResult GetActiveSymKey ([FromBody] SessionKeyRequestData request)
		{
			try {
				// When no active key exists, the manager throws EntityNotFoundException. The catch
				// below turns that into a 200 with a null body, so callers check for null instead
				// of handling an error status.
				var key = _chatEncryptionManager.GetActiveSymKey (MapSessionKeyRequest (request));

				return Ok (key);
			}
			catch (EntityNotFoundException) {
				return Ok (null as object);
			}
		}

		/// <summary>
		/// Both session-key actions use this, so lookups by either action see the same Jid
		/// normalization; the other fields pass through unchanged.
		/// </summary>
		private static SessionKeyRequest MapSessionKeyRequest (SessionKeyRequestData request)
		{
			return new SessionKeyRequest {
				Jid = request.Jid.NormalizeJid (),
				PublicKeyUuid = request.PublicKeyUuid,
				MessageDate = request.MessageDate,
				SymKeyUuid = request.SymKeyUuid
			};
		}
	}

	/// <summary>
	/// Body of AddPublicKey. The device id stored with the key comes from the caller's identity,
	/// not from this payload.
	/// </summary>
	public class PublicKeyItemData
	{
		public string Jid { get; set; }

		public string PublicKey { get; set; }
	}

	/// <summary>
	/// Every field is nullable; MapSessionKeyRequest copies them as given, except that it
	/// normalizes Jid.
	/// </summary>
	public class SessionKeyRequestData
	{
		public string? Jid { get; set; }

		public string? PublicKeyUuid { get; set; }

		public string? SymKeyUuid { get; set; }

		public DateTime? MessageDate { get; set; }
	}
}

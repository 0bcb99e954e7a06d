/*
 * A one-field request shape carrying an email address; the DataContract and DataMember attributes
 * make data-contract serializers include the class and its Email property.
 */
using System.Runtime.Serialization;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Models.Email;
using TORTELIO.Storage.Server.Common.Exceptions;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
	[DataContract]
	public class AddEmailRequest
	{
		/// <summary>
		/// Data-contract serialization only writes and reads members marked this way, so removing
		/// the attribute would drop Email from the payload.
		/// </summary>
		[DataMember]
		public string Email { get; set; }
	}
}

/*
 * Holds a single Login string, which is the body shape for a request that identifies an account by
 * login. It has no validation or behaviour of its own.
 */
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Consts;
using Microsoft.AspNetCore.Http;
using TORTELIO.Storage.Server.Services.Users;
using TORTELIO.Storage.Server.Services.Impl.Users;
using TORTELIO.Storage.Server.Services.Auth;
using Microsoft.AspNetCore.Http.Extensions;
using TORTELIO.Storage.Server.Dal.Users;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.V2
{
	public class ForgotPwdRequest
	{
		/// <summary>
		/// A public settable property, so model binding can fill it from the request body by name.
		/// </summary>
		public string Login { get; set; }
	}
}

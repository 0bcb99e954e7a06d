using System.Collections.Generic;
using System.Security.Claims;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Storage.HostBase.Helpers
{
	public static class ClaimsExtensions
	{
		/// <summary>
		/// A user that is not stored yet, filled from the claims of a sign-in: short names, the
		/// xmlsoap URIs and OIDs of each field; of a repeated type the last non-empty value wins.
		/// </summary>
		public static User GetUserInfo (this IEnumerable<Claim> claims)
		{
			var user = new User { Contact = new Contact () };
			foreach (var item in claims)
			{
				var value = item.Value;
				if (string.IsNullOrEmpty (value))
					continue;
				switch (item.Type)
				{
					case "sn":
					case ClaimTypes.Surname:
					case "urn:oid:2.5.4.4":
						user.Contact.Surname = value;
						break;
					case "givenName":
					case ClaimTypes.GivenName:
					case "urn:oid:2.5.4.42":
						user.Contact.FirstName = value;
						break;
					case "name":
					case ClaimTypes.Name:
						user.Name = value;
						break;
					case "mail":
					case ClaimTypes.NameIdentifier:
					case "urn:oid:1.2.840.113549.1.9.1":
					case "urn:oid:0.9.2342.19200300.100.1.3":
						user.Contact.Email = value;
						user.Email = value;
						break;
					case "mobile":
					case ClaimTypes.MobilePhone:
						user.Contact.PhoneNumber = value;
						break;
					case "samaccountname":
						user.Contact.Login = value;
						user.Login = value;
						break;
					case ClaimTypes.Sid:
						user.Contact.ExternalId = value;
						break;
				}
			}
			return user;
		}
	}
}

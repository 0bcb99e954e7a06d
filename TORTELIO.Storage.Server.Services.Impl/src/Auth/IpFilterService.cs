/*
 * Decides whether a request from a given IP address is allowed for a user, based on the
 * per-customer admin and user IP allow-lists. The user is reloaded by id through a user cache or
 * the repository, and the customer's settings are read through a settings cache that is filled on
 * a miss. An address passes if it falls in a range entry or equals a single-address entry of the
 * list for the user's role. A list that is switched off lets every address through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Utilities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Auth
{
    public class IpFilterService : IIpFilterService
    {
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ICache<string, CustomerSettingDataModel> _cache;
        private readonly ILogger _logger;
        private readonly ICache<long, User> _cacheUser;
        private readonly IUserRepository _userRepository;

        public IpFilterService(ICustomerSettingsService customerSettingsService, ILoggerFactory loggerFactory,
            ICache<string, CustomerSettingDataModel> cache, ICache<long, User> cacheUser,
            IUserRepository userRepository)
        {
            _customerSettingsService = customerSettingsService;
            _logger = loggerFactory.CreateLogger<IpFilterService>();
            _cache = cache;
            _cacheUser = cacheUser;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Returns true when the address is allowed. A null user passes, a user unknown to both the
        /// cache and the repository fails, and an address that cannot be parsed fails unless both
        /// lists are switched off.
        /// </summary>
        public bool CheckIp(User user, string ip)
        {
            if (user == null)
                return true;
            
            var id = user.Id;
            // Only the id of the passed user is used; role and customer come from the cached or
            // stored record.
            user = _cacheUser[id];
            if (user == null)
            {
                user = _userRepository.Get(id);
            }

            if(user == null)
                return false;
            
            var key = user.CustomerId.ToString();
            // Settings are cached under the customer id as a string; on a miss they are loaded and
            // written back, so later calls for the same customer skip the service.
            var customer = _cache[key];
            if (customer == null)
            {
                customer = _customerSettingsService.Get(user.CustomerId);
                _cache.SetValue(key, customer);
            }
            
            // Both sections must be present and disabled to skip the check; a null section gives
            // null here, which is not equal to false.
            if (customer.AdminIp?.Enabled == false && customer.UserIp?.Enabled == false)
                return true;
            
            var ipValue = Parse(ip);

            if(ipValue == null)
                return false;
            
            // Admins are checked only against the admin list and other users only against the user
            // list.
            if (user.IsAdmin())
            {
                if (customer.AdminIp?.Enabled != true)
                    return true;

                foreach (var ipAdmin in customer.AdminIp?.IpAddresses?.Where(x=>!string.IsNullOrWhiteSpace(x)) ?? new List<string>(0))
                {
                    // The range form is tried first and the single-address form second, so either
                    // kind of entry can stand in the same list.
                    if (IpRange.TryParse(ipAdmin, out var range) && range.InRange(ipValue))
                        return true;
                    
                    if(IPAddress.TryParse(ipAdmin, out var address) && address.Equals(ipValue))
                        return true;
                }

                return false;
            }
            
            if (customer.UserIp?.Enabled != true)
                return true;

            foreach (var ipUser in customer.UserIp?.IpAddresses?.Where(x=>!string.IsNullOrWhiteSpace(x)) ?? new List<string>(0))
            {
                if (IpRange.TryParse(ipUser, out var range) && range.InRange(ipValue))
                    return true;

                if (IPAddress.TryParse(ipUser, out var address) && address.Equals(ipValue))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any parse failure, including a null string, is logged as a warning and turned into null
        /// rather than thrown.
        /// </summary>
        private IPAddress Parse(string ip)
        {
            try
            {
                return IPAddress.Parse(ip);
            }
            catch (Exception)
            {
                _logger.LogWarning("Can't parse ip: " + ip);
                return null;
            }
        }
    }
}

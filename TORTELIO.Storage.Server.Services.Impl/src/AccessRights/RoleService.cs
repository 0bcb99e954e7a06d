/*
 * Manages roles by keeping an in-memory dictionary of every role, reloaded from the repository at
 * most every 45 seconds or on demand, and answers lookups, counts and filters from that snapshot.
 * Per-user role lists are cached separately after each assigned role is expanded through the
 * snapshot and duplicates are removed. Role writes go to the repository first and then call
 * Init(true), so the snapshot shows them at once. Changing a user's roles applies admin rules,
 * clears both user caches, reloads the user's roles and sends the user to the export service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.ExportUsers;

namespace TORTELIO.Storage.Server.Services.Impl.AccessRights
{
	public sealed class RoleService : IRoleService
	{
		private readonly IRoleRepository _roleRepository;

		private readonly ICustomerRepository _customerRepository;

		/// <summary>
		/// Expanded role list per user id, filled by GetByUser; a null entry counts as a miss and
		/// forces a rebuild.
		/// </summary>
		readonly Cache<long, List<Role>> _rolesCache;

		/// <summary>
		/// Shared user-count cache keyed by GetKey, so customer 7 is stored under
		/// "7_customer_users".
		/// </summary>
		readonly ICache<string, CounterContainer> _customerUsersCountCache;

		string GetKey (int x) => $"{x}_customer_users";

		readonly object _sync = new object ();

		/// <summary>
		/// Time of the last reload; together with the 45-second window it decides when Init
		/// reloads.
		/// </summary>
		DateTime _lastUpdate = DateTime.UtcNow;

		/// <summary>
		/// Replaced as a whole on each reload and never edited after it is assigned.
		/// </summary>
		Dictionary<long, Role> _all;

		/// <summary>
		/// Every read calls Init, so any access to All may trigger a repository reload.
		/// </summary>
		Dictionary<long, Role> All {
			get {
				Init ();

				return _all;
			}
		}

		ICache<long, User> _cacheUser;

		readonly IExportUserOtherSystemService _exportUserOtherSystemService;

		public RoleService (IRoleRepository roleRepository, ICustomerRepository customerRepository, ICache<string, CounterContainer> customerUsersCountCache, IExportUserOtherSystemService exportUserOtherSystemService, ICache<long, User> cacheUser)
		{
			_roleRepository = roleRepository;
			_rolesCache = new Cache<long, List<Role>> (10);
			_customerRepository = customerRepository;
			_customerUsersCountCache = customerUsersCountCache;
			_exportUserOtherSystemService = exportUserOtherSystemService;
			_cacheUser = cacheUser;
		}

		/// <summary>
		/// Double-checked lock: the outer test skips the lock while the snapshot is fresh, and the
		/// inner test stops threads that waited on the lock from reloading again. Loaded at t, a
		/// read at t+30s uses the cache, a read at t+46s reloads; force always reloads.
		/// </summary>
		void Init (bool force = false)
		{
			if (_all == null || force || _lastUpdate.AddSeconds (45) < DateTime.UtcNow) {
				lock (_sync) {
					if (_all == null || force || _lastUpdate.AddSeconds (45) < DateTime.UtcNow) {
						var roles = _roleRepository.GetAll ().ToDictionary (x => x.Id);

						// Links each role to its parent object only when the parent was loaded in
						// the same batch; otherwise Parent stays unset.
						foreach (var role in roles.Values) {
							if (role.ParentId.HasValue) {
								if (roles.ContainsKey (role.ParentId.Value)) {
									role.Parent = roles [role.ParentId.Value];
								}
							}
						}
						// _all is assigned only after all parent links are set, so readers never
						// see a half-linked dictionary.
						_lastUpdate = DateTime.UtcNow;
						_all = roles;
					}
				}
			}
		}

		public List<long> GetUserIds (long roleId)
		{
			return _roleRepository.GetUserIds (roleId);
		}

		public IEnumerable<Role> Get (int customerId, RoleType type)
		{
			return All.Values.ToList ().Where (x => x.CustomerId==customerId && x.Type == type).ToList ();
		}

		public Role GetRole (long roleId)
		{
			if (All.TryGetValue (roleId, out var role))
				return role;
			return null;
		}

		/// <summary>
		/// On a cache miss, or when noCache is true, loads assigned roles, replaces each with what
		/// GetAll yields on its snapshot copy and drops roles missing from the snapshot. The result
		/// is stored in the cache even when noCache is true.
		/// </summary>
		public IEnumerable<Role> GetByUser (User user, bool noCache = false)
		{
			var userId = user.Id;
			var res = new List<Role> ();
			List<Role> roles = null;
			if (!noCache) {
				roles = _rolesCache [userId];
			}

			if (roles == null) {
				roles = _roleRepository.GetByUser (user);

				foreach (var role in roles) {
					if (All.ContainsKey (role.Id)) {
						res.AddRange (All [role.Id].GetAll ().ToList ());
					}
				}
				// Removes roles reached through more than one assigned role.
				roles = res.Distinct ().ToList ();
				_rolesCache [userId] = roles;
			}
			return roles;
		}

		/// <summary>
		/// Each filter applies only when its argument is non-empty. The name match is a
		/// case-insensitive substring test, so "adm" matches "Admins"; roles with no customer are
		/// dropped once customer ids are given.
		/// </summary>
		public int GetCount (IEnumerable<int> customerIds, string query, IEnumerable<RoleType> roleTypes)
		{
			var result = All.Values.ToList ();
			if (customerIds.FastAny ()) {
				result = result.Where (x => x.CustomerId.HasValue && customerIds.Contains (x.CustomerId.Value)).ToList ();
			}

			if (!string.IsNullOrEmpty (query)) {
				result = result.Where (x => x.Name.ToUpper ().Contains (query.ToUpper ()))
					.ToList ();
			}

			if (roleTypes.FastAny ()) {
				result = result.Where (x => roleTypes.Contains (x.Type)).ToList ();
			}

			return result.Count;
		}

		IEnumerable<Role> GetPaged (GetRolesRequest request, out int count)
		{
			var options = new RoleListOptionsExtended {
				Offset = request.Offset,
				Count = request.Count,
				CustomerIds = request.CustomerIds?.ToList (),
				Types = request.Types?.ToList (),
				Query = request.Query,
				SkipIds = request.SkipIds?.ToList ()
			};

			count = _roleRepository.ListCount (options);

			// A zero count skips the second repository call.
			if (count <= 0)
				return new List<Role> (0);

			return _roleRepository.List (options);
		}

		/// <summary>
		/// IntraNetUsers roles get their customer's total user count; other roles get per-role
		/// counts from the repository; any role found in neither gets 0.
		/// </summary>
		public IEnumerable<CounterContainer<Role>> GetPagedWithUsersCount (GetRolesRequest request, out int count)
		{
			var roles = GetPaged (request, out count).ToList ();

			var systemRoles = roles.Where (x => x.Type == RoleType.IntraNetUsers).ToList ();
			var customRoles = roles.Where (x => x.Type != RoleType.IntraNetUsers).ToList ();
			var counterDic = new Dictionary<long, int> ();

			if (customRoles.FastAny ()) {
				counterDic = _roleRepository.UsersCountByRole (customRoles.Select (x => x.Id), request.CustomerIds)
										.ToDictionary (x => x.Entity, y => y.Count);
			}

			if (systemRoles.FastAny ()) {
				foreach (var role in systemRoles) {
					// CustomerId.Value throws if an IntraNetUsers role has no customer.
					counterDic.Add (role.Id, UserCountByCustomer (role.CustomerId.Value).Count);
				}
			}

			return roles.Select (role => new CounterContainer<Role> {
				Entity = role,
				Count = counterDic.TryGetValue (role.Id, out var usersCount) ? usersCount : 0
			});
		}

		/// <summary>
		/// Reads the cache first; on a miss it loads the customer and its user count, stores a
		/// count of 0 when the repository returns none, and reads the stored entry back.
		/// </summary>
		CounterContainer UserCountByCustomer (int customerId)
		{
			var key = GetKey (customerId);

			if (_customerUsersCountCache.IsExists (key))
				return _customerUsersCountCache [key];

		    var customer= _customerRepository.Get (customerId);
            var countCustomerUser = _customerRepository.UsersCount (new [] { customerId }).FirstOrDefault ()?.Count;
	        _customerUsersCountCache.SetValue (key, new CounterContainer<Customer> {
				Count = countCustomerUser ?? 0,
				Entity = customer
			});

			return _customerUsersCountCache [key];
		}

		public IEnumerable<CounterContainer<RoleType>> GetRoleTypes (IEnumerable<int> customerIds)
		{
			return _roleRepository.RoleTypesWithUsersCount (customerIds);
		}

		/// <summary>
		/// roles is the full set wanted. With current {1,2} and wanted {2,3}, delete is {1} and add
		/// is {3}. Current roles come from GetByUser, so they include expanded roles, not only
		/// directly assigned ones.
		/// </summary>
		public IEnumerable<Role> UpdateRoles (IEnumerable<long> roles, User user, User executer)
		{
			if (!executer.IsAdmin ())
				throw new ApiException (ApiStatusCode.NotAcceptable, "Don't have rights");

			var currentRoles = GetByUser (user)?.Select (x=>x.Id).ToList () ?? new List<long> (0);

			var delete = currentRoles.Where (x => !roles.Contains (x)).ToList ();

			var add = roles.Where (x => !currentRoles.Contains (x)).ToList ();
			// Unknown ids and IntraNetUsers roles are never added here.
			add = add.Select (x => GetRole (x)).Where (x=>x!=null && x.Type != RoleType.IntraNetUsers).Select(x=>x.Id).ToList();

			// Only a super admin may add or remove SuperAdmins roles.
			if (!executer.IsSuperAdmin ()) {
				delete = delete.Select (x => GetRole (x)).Where (x=>x!=null && x.Type != RoleType.SuperAdmins).Select(x=>x.Id).ToList();
				add = add.Select (x => GetRole (x)).Where (x=>x!=null && x.Type != RoleType.SuperAdmins).Select(x=>x.Id).ToList();
			}

			// An admin editing themselves cannot remove their own Admins or SuperAdmins roles.
			if (executer.IsAdmin () && user.Id == executer.Id) {
				delete = delete.Select (x => GetRole (x)).Where (x=>x!=null && x.Type != RoleType.SuperAdmins && x.Type != RoleType.Admins).Select(x=>x.Id).ToList();
			}

			foreach (var role in delete) {
				_roleRepository.DeleteUserRole (user.Id, (int)role);
			}

			foreach (var role in add) {
				_roleRepository.AddUserRole (user.Id, (int)role);
			}

			// Caches must be cleared before GetByUser, or it would return the old list.
			ResetUserCache (user.Id);

			user.Roles = GetByUser (user).ToList ();

			_exportUserOtherSystemService.SendUsers (new List<User> { user });

			return user.Roles;
		}

		/// <summary>
		/// Customers with no roles are absent from the result, and an empty id list yields nothing,
		/// unlike GetCountByRoleType, where empty means no filter.
		/// </summary>
		public IEnumerable<CounterContainer<int>> GetCountByCustomers (IEnumerable<int> customerIds)
		{
			return All.Values.ToList ().Where (x => x.CustomerId.HasValue && customerIds.Contains (x.CustomerId.Value))
				 .GroupBy (x => x.CustomerId.Value).Select (x => new CounterContainer<int> {
					 Count = x.Count (),
					 Entity = x.Key
				 });
		}

		public IEnumerable<CounterContainer<RoleType>> GetCountByRoleType (IEnumerable<int> customerIds)
		{
			var result = All.Values.ToList ();
			if (customerIds.FastAny ()) {
				result = result.Where (x => x.CustomerId.HasValue && customerIds.Contains (x.CustomerId.Value)).ToList ();
			}

			return result.GroupBy (x => x.Type).Select (x => new CounterContainer<RoleType> {
				Count = x.Count (),
				Entity = x.Key
			});
		}

		public IEnumerable<Role> GetChildren (long id)
		{
			// Returns direct children only, evaluated lazily over a copy of the snapshot.
			return All.Values.ToList ().Where (x => x.ParentId.HasValue && x.ParentId.Value == id);
		}

		public void Delete (long id)
		{
			_roleRepository.Delete (new [] { id });
			Init (true);
		}

		public void Update (Role role)
		{
			Validate (role);

			_roleRepository.Update (role);
			Init (true);
		}

		void Validate (Role role)
		{
			if (role == null) {
				throw new ArgumentNullException ("role can not be null");
			}

			if (string.IsNullOrWhiteSpace (role.Name)) {
				throw new ApiException (ApiStatusCode.BadRequest, "role.Name can not be empty");
			}

			// Names of up to 64 characters pass; 65 is rejected.
			if (role.Name.Length > 64) {
				throw new ArgumentNullException ($"role name too long {role.Name.Length}");
			}
		}

		public Role Add (Role role)
		{
			Validate (role);

			var res = _roleRepository.Save (role);
			Init (true);
			return res;
		}

		public void DeleteByCustomer (int customerId)
		{
			_roleRepository.DeleteByCustomer (customerId);
			Init (true);
		}

		public IEnumerable<Role> GetByCustomer (List<int> customerIds, string like= null)
		{
			return _roleRepository.GetByCustomer (customerIds, like);
		}

		/// <summary>
		/// Skips Validate and reloads once after all saves.
		/// </summary>
		public IEnumerable<Role> Add (IEnumerable<Role> role)
		{
			var result = new List<Role> (role.Count ());
			foreach (var item in role) {
				result.Add (_roleRepository.Save (item));
			}

			Init (true);
			return result;
		}

		public void Update (IEnumerable<Role> roles)
		{
			foreach (var role in roles) {
				_roleRepository.Update (role);
			}

			Init (true);
		}

		/// <summary>
		/// Null entries act as misses, so both user caches rebuild on the next read.
		/// </summary>
		public void ResetUserCache (long userId)
		{
			_rolesCache.SetValue (userId, null);	
			_cacheUser.SetValue (userId, null);	
		}

		/// <summary>
		/// Finds the IntraNetUsers roles to remove from the in-memory user.Roles, then assigns the
		/// new customer's IntraNetUsers roles from the snapshot. Only the role cache is cleared,
		/// and user.Roles is left unchanged.
		/// </summary>
		public void ChangeUserCustomerRoles (User user, int customerId)
		{
			var customerUserRoles = user.Roles.Where (x => x.Type == RoleType.IntraNetUsers).ToList ();
			if (customerUserRoles.FastAny ()) {
				_roleRepository.DeleteUserRole (user.Id, customerUserRoles.Select (x => x.Id));
			}

			var newCustomerRoles = All.Values.Where (x => x.CustomerId == customerId && x.Type == RoleType.IntraNetUsers).ToList ();

			if (newCustomerRoles.FastAny ()) {
				_roleRepository.AddUserRole (user.Id, newCustomerRoles.Select (x => x.Id));
			}

			_rolesCache.SetValue (user.Id, null);
		}
	}
}

/*
 * Data access for two Postgres tables through Dapper: LicenseCodes, which holds codes with an
 * owner, product type and usage counter, and Licenses, which holds license records tied to a
 * customer and an installation. Each method opens its own connection with GetConnection and
 * disposes it before returning. Inserts are conditional on a natural key, Code for codes and
 * CustomerId plus InstallationGuid for licenses, and both Save overloads and UpdateStatus write
 * the resulting key back onto the passed object. Reads map rows onto LicenseCode or LicenseData by
 * column name.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Npgsql;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Licenses;

namespace TORTELIO.Storage.Dal.Postgre.Impl.Licenses
{
    public sealed class LicenseRepository : RepositoryBase, ILicenseRepository
    {
        /// <summary>
        /// Shared column list for LicenseData reads; the entity alias and trailing space let the
        /// Get overloads append a WHERE clause directly.
        /// </summary>
        private readonly string _select = "SELECT \"Key\",\"EndDate\",\"StartDate\",\"Connections\",\"Timestamp\",\"Id\",\"GroupId\",\"OwnerId\",\"CustomerId\",\"InstallationGuid\",\"MachineHostname\",\"MachineId\",\"MachineIp\",\"OperatingSystem\",\"ProductType\",\"ProductVersion\",\"SubscriptionId\",\"Data\",\"FileName\",\"Status\",\"GroupId\"  FROM public.\"Licenses\" AS entity ";
        public LicenseRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.R7StorageServerConnection)
        {

        }

        /// <summary>
        /// Looks up a code by owner and product type; if several rows match, the first one the
        /// database returns is used, and no match gives null.
        /// </summary>
        public LicenseCode GetByUserId(long id, string productType)
        {
            using IDbConnection db = GetConnection();
            return db.Query<LicenseCode>(
                $@"SELECT
				""Id"",""Code"",""OwnerId"",""CustomerId"",""ProductType"",""AvailableActivations"",""UsageCount""
			FROM
				 public.""LicenseCodes""
			WHERE
				 ""OwnerId""=:id AND ""ProductType""=:productType",
                new { id, productType }).FirstOrDefault();
        }

        /// <summary>
        /// The INSERT ... SELECT ... WHERE NOT EXISTS inserts only when no row has the same Code.
        /// If one exists, no Id is returned, ExecuteScalar&lt;long&gt; yields its default 0 and
        /// item.Id is overwritten with 0, so a zero Id after the call marks a code that was already
        /// present.
        /// </summary>
        public LicenseCode Save(LicenseCode item)
        {
            using (IDbConnection db = GetConnection())
                item.Id = db.ExecuteScalar<long>(
                        $@"INSERT INTO public.""LicenseCodes""(""Code"",""OwnerId"",""CustomerId"",""ProductType"",""AvailableActivations"",""UsageCount"")
					SELECT :Code ,:OwnerId,:CustomerId,:ProductType,:AvailableActivations,:UsageCount
WHERE not exists(SELECT ""Id"" FROM public.""LicenseCodes"" WHERE ""Code""=:Code) RETURNING ""Id"";",
                        new
                        {
                            id = item.Id,
                            OwnerId = item.OwnerId,
                            Code = item.Code,
                            ProductType = item.ProductType,
                            AvailableActivations = item.AvailableActivations,
                            UsageCount = item.UsageCount,
                            CustomerId = item.CustomerId,
                        });
            return item;
        }

        /// <summary>
        /// Exact match on Code; returns null when the code is unknown.
        /// </summary>
        public LicenseCode GetByCode(string code)
        {
            using IDbConnection db = GetConnection();
            return db.Query<LicenseCode>(
$@"SELECT
				""Id"",""Code"",""OwnerId"",""CustomerId"",""ProductType"",""AvailableActivations"",""UsageCount""
			FROM
				 public.""LicenseCodes""
			WHERE
				 ""Code""=:Code",
                new
                {
                    Code = code
                }).FirstOrDefault();
        }

        /// <summary>
        /// UsageCount is incremented inside the UPDATE itself, so the read and the write happen in
        /// one statement instead of a read in C# followed by a write. An unknown code matches no
        /// row and changes nothing.
        /// </summary>
        public int Activate(string code)
        {
            using IDbConnection db = GetConnection();
            return db.ExecuteScalar<int>(
$@"UPDATE public.""LicenseCodes""
                SET ""UsageCount""=""UsageCount""+1
		WHERE
				 ""Code""=:Code;",
                new
                {
                    Code = code
                });
        }

        /// <summary>
        /// Inserts a new license when Id is 0; otherwise changes only the Status column of the
        /// existing row, and every other field in the parameter object is ignored by that UPDATE.
        /// </summary>
        public void UpdateStatus(LicenseData item)
        {
            using IDbConnection db = GetConnection();
            // Same conditional insert as Save(LicenseData): an existing row with the same
            // CustomerId and InstallationGuid blocks it, and item.Id then becomes 0. Status is
            // cast to int so the enum is stored as its numeric value.
            if (item.Id == 0) item.Id = db.ExecuteScalar<long>(
$@"INSERT INTO public.""Licenses""(""Key"",""EndDate"",""StartDate"",""Connections"",""Status"",""GroupId"",""FileName"",""OwnerId"",""CustomerId"",""InstallationGuid"",""MachineHostname"",""MachineId"",""MachineIp"",""OperatingSystem"",""ProductType"",""ProductVersion"",""SubscriptionId"",""Data"")
					SELECT
        :Key,:EndDate,:StartDate,:Connections,:Status,:GroupId,:FileName, :OwnerId,:CustomerId,:InstallationGuid,:MachineHostname,:MachineId,:MachineIp,:OperatingSystem,:ProductType,:ProductVersion,:SubscriptionId,:Data
WHERE not exists(SELECT ""Id"" FROM public.""Licenses"" WHERE ""CustomerId""=:CustomerId AND ""InstallationGuid""=:InstallationGuid) RETURNING ""Id"";",
                new
                {
                    id = item.Id,
                    OwnerId = item.OwnerId,
                    CustomerId = item.CustomerId,
                    InstallationGuid = item.InstallationGuid,
                    MachineHostname = item.MachineHostname,
                    MachineId = item.MachineId,
                    MachineIp = item.MachineIp,
                    OperatingSystem = item.OperatingSystem,
                    ProductType = item.ProductType,
                    ProductVersion = item.ProductVersion,
                    SubscriptionId = item.SubscriptionId,
                    Data = item.Data,
                    GroupId = item.GroupId,
                    FileName = item.FileName,
                    Status = (int)item.Status,
                    Connections = item.Connections,
                    StartDate = item.StartDate,
                    EndDate = item.EndDate,
                    Key = item.Key
                });
            else
                item.Id = db.ExecuteScalar<long>(
    $@"UPDATE public.""Licenses""
SET ""Status"" =:Status
WHERE ""Id""=:id RETURNING ""Id"";",
                new
                {
                    id = item.Id,
                    OwnerId = item.OwnerId,
                    CustomerId = item.CustomerId,
                    InstallationGuid = item.InstallationGuid,
                    MachineHostname = item.MachineHostname,
                    MachineId = item.MachineId,
                    MachineIp = item.MachineIp,
                    OperatingSystem = item.OperatingSystem,
                    ProductType = item.ProductType,
                    ProductVersion = item.ProductVersion,
                    SubscriptionId = item.SubscriptionId,
                    Data = item.Data,
                    GroupId = item.GroupId,
                    FileName = item.FileName,
                    Status = (int)item.Status,
                    Connections = item.Connections,
                    StartDate = item.StartDate,
                    EndDate = item.EndDate,
                    Key = item.Key
                });
        }

        /// <summary>
        /// Upsert keyed on Id: 0 means insert, any other value rewrites every column except OwnerId
        /// and CustomerId, which keep the values set at insert. RETURNING "Id" on the update leaves
        /// item.Id unchanged when the row exists and sets it to 0 when no row has that Id.
        /// </summary>
        public LicenseData Save(LicenseData item)
        {
            // Insert path example: a Save with Id 0 for customer 5 whose InstallationGuid is
            // already stored under customer 5 inserts nothing and sets item.Id to 0, while the
            // same guid under customer 6 inserts a new row.
            using (IDbConnection db = GetConnection())
                if (item.Id == 0) item.Id = db.ExecuteScalar<long>(
$@"INSERT INTO public.""Licenses""(""Key"",""EndDate"",""StartDate"",""Connections"",""Status"",""GroupId"",""FileName"",""OwnerId"",""CustomerId"",""InstallationGuid"",""MachineHostname"",""MachineId"",""MachineIp"",""OperatingSystem"",""ProductType"",""ProductVersion"",""SubscriptionId"",""Data"")
					SELECT
        :Key,:EndDate,:StartDate,:Connections,:Status,:GroupId,:FileName, :OwnerId,:CustomerId,:InstallationGuid,:MachineHostname,:MachineId,:MachineIp,:OperatingSystem,:ProductType,:ProductVersion,:SubscriptionId,:Data
WHERE not exists(SELECT ""Id"" FROM public.""Licenses"" WHERE ""CustomerId""=:CustomerId AND ""InstallationGuid""=:InstallationGuid) RETURNING ""Id"";",
                    new
                    {
                        id = item.Id,
                        OwnerId = item.OwnerId,
                        CustomerId = item.CustomerId,
                        InstallationGuid = item.InstallationGuid,
                        MachineHostname = item.MachineHostname,
                        MachineId = item.MachineId,
                        MachineIp = item.MachineIp,
                        OperatingSystem = item.OperatingSystem,
                        ProductType = item.ProductType,
                        ProductVersion = item.ProductVersion,
                        SubscriptionId = item.SubscriptionId,
                        Data = item.Data,
                        GroupId = item.GroupId,
                        FileName = item.FileName,
                        Status = (int)item.Status,
                        Connections = item.Connections,
                        StartDate = item.StartDate,
                        EndDate = item.EndDate,
                        Key = item.Key
                    });
                else
                    item.Id = db.ExecuteScalar<long>(
    $@"UPDATE public.""Licenses""
SET ""Key""=:Key,""EndDate""=:EndDate,""StartDate""=:StartDate,""Connections""=:Connections,""Status""=:Status,""GroupId""=:GroupId,""FileName""=:FileName,""InstallationGuid""=:InstallationGuid,""MachineHostname""=:MachineHostname,""MachineId""=:MachineId,""MachineIp""=:MachineIp,""OperatingSystem""=:OperatingSystem,""ProductType""=:ProductType,""ProductVersion""=:ProductVersion,""SubscriptionId""=:SubscriptionId,""Data""=:Data
WHERE ""Id""=:id RETURNING ""Id"";",
                new
                {
                    id = item.Id,
                    OwnerId = item.OwnerId,
                    CustomerId = item.CustomerId,
                    InstallationGuid = item.InstallationGuid,
                    MachineHostname = item.MachineHostname,
                    MachineId = item.MachineId,
                    MachineIp = item.MachineIp,
                    OperatingSystem = item.OperatingSystem,
                    ProductType = item.ProductType,
                    ProductVersion = item.ProductVersion,
                    SubscriptionId = item.SubscriptionId,
                    Data = item.Data,
                    GroupId = item.GroupId,
                    FileName = item.FileName,
                    Status = (int)item.Status,
                    Connections = item.Connections,
                    StartDate = item.StartDate,
                    EndDate = item.EndDate,
                    Key = item.Key
                });
            // The same instance is returned, carrying the new, confirmed or zeroed Id.
            return item;
        }

        /// <summary>
        /// Returns every license of the customer, or an empty list when there are none.
        /// </summary>
        public List<LicenseData> Get(int customerId)
        {
            using IDbConnection db = GetConnection();
            var p = new DynamicParameters();
            // Dapper strips the leading colon from the parameter name, so it binds to :customerId
            // in the SQL.
            p.Add(":customerId", customerId);

            return db.Query<LicenseData>(
_select +
$@"WHERE entity.""CustomerId""=:customerId ", p
).ToList();
        }

        /// <summary>
        /// Filters licenses by machine and product type and returns all matches as a list, empty
        /// when none match.
        /// </summary>
        public List<LicenseData> Get(string machineId, string productType)
        {
            using IDbConnection db = GetConnection();
            var p = new DynamicParameters();
            // Both names are added with a leading colon, which Dapper removes before binding.
            p.Add(":machineId", machineId);
            p.Add(":productType", productType);

            return db.Query<LicenseData>(
_select + "WHERE entity.\"MachineId\"=:MachineId AND \"ProductType\"=:ProductType", p
).ToList();
        }

        /// <summary>
        /// The id argument is compared with the Key column, not with Id; returns the first matching
        /// row or null.
        /// </summary>
        public LicenseData Get(string id)
        {
            using IDbConnection db = GetConnection();
            var p = new DynamicParameters();
            p.Add(":id", id);

            return db.Query<LicenseData>(
_select +
$@"WHERE entity.""Key""=:id ", p
).FirstOrDefault();
        }

    }
}

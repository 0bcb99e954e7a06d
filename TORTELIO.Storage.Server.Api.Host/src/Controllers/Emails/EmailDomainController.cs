/*
 * Serves HTTP endpoints that list, check, link, add, read and delete custom email domains for an
 * email server, handing the work to the domains service and the server repository. Every action
 * except linkinfo first asks the customers service whether the current user is admin for the
 * customer involved and answers 406 if not; linkinfo uses CurrentUser.IsAdmin instead. Adding a
 * domain first runs a link check and stores the domain only when that check reports Success.
 * Reading or deleting one domain loads it first, because its customer is only known from the
 * stored record. The DTO classes at the end shape the request and response bodies.
 */
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Emails;
using System;
using Microsoft.AspNetCore.Authorization;
using TORTELIO.Storage.Server.Contracts.Models;
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class EmailDomainController : Common.BaseController
    {
        #region Dependency

        readonly IEmailDomainsService _emailDomainsService;
        readonly IEmailServerRepository _emailServerRepository;
        readonly ICustomersService _customersService;

        public EmailDomainController(
            IEmailDomainsService emailDomainsService,
            IEmailServerRepository emailServerRepository,
            ICustomersService customersService)
        {
            _emailDomainsService = emailDomainsService;
            _emailServerRepository = emailServerRepository;
            _customersService = customersService;
        }

        #endregion

        [HttpGet]
        [Route("list")]
        public IActionResult Get([FromQuery] int serverId, int customerId)
        {
            // The admin check uses the customerId taken from the query, before any server lookup.
            if (!_customersService.IsAdmin(CurrentUser.Roles, customerId))
            {
                return StatusCode(406);
            }
            CustomDomainListModel res = new CustomDomainListModel();
            string[] emptyArray = new string[1];
            emptyArray[0] = "";
            // An unknown serverId still gives 200, with the response's Domains left null rather
            // than an empty list.
            EmailServer emailServer = _emailServerRepository.Get(serverId);

            if(emailServer == null)
            {
                return Ok(res);
            }

            res.Domains = new List<CustomDomainModel>();
            // The server's own Domains string is split, empty entries are dropped, and each piece
            // becomes an entry whose Id stays null; these come before the customer's stored
            // domains added next.
            res.Domains.AddRange (
                                emailServer.Domains
                                .Split(emptyArray, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => new CustomDomainModel{ Domain = x}));

            // Domains stored for this server and customer keep their stored Id, so only these
            // entries have a non-null Id.
            res.Domains.AddRange (_emailDomainsService.GetEmailDomains (serverId, customerId)
                .Select (x => new CustomDomainModel{ Domain = x.Domain, Id = x.Id }));

            return Ok (res);
        }

        /// <summary>
        /// Get link info for new record
        /// </summary>
        [HttpGet]
        [Route("linkinfo")]
        public IActionResult Get([FromQuery] int serverId)
        {
            if (!CurrentUser.IsAdmin())
            {
                return StatusCode(406);
            }
            string link = _emailDomainsService.LinkRecordInfo(serverId);
            return Ok(new LinkDomainInfo()
            {
                LinkRecord = link
            });
        }

        [HttpGet]
        [Route("link")]
        public IActionResult Get([FromQuery] string domain, int customerId, int serverId, bool isCheck = false)
        {
            if (!_customersService.IsAdmin(CurrentUser.Roles, customerId))
            {
                return StatusCode(406);
            }

            string linkRecord;
            // isCheck is passed straight to the service, which also fills linkRecord; both the
            // status and the record go back with 200 whatever the status is.
            var status = _emailDomainsService.LinkDomain(domain, isCheck, serverId, out linkRecord);

            return Ok(new LinkDomainInfo()
            {
                LinkRecord = linkRecord,
                Status = status
            });
        }

        [HttpPost]
        [Route("")]
        public IActionResult Add([FromBody] CustomDomainRecords info)
        {
            if (!_customersService.IsAdmin(CurrentUser.Roles, info.CustomerId))
            {
                return StatusCode(406);
            }

            string linkRecord;
            // The check flag is always true here; any status other than Success returns 400 and
            // nothing is stored.
            var status = _emailDomainsService.LinkDomain(info.Domain, true, info.ServerId, out linkRecord);

            if (status != CheckDomainStatus.Success)
            {
                return BadRequest();
            }

            // The new Id is written into the request object itself, which is then echoed back as
            // the response.
            info.Id = _emailDomainsService.AddDomain(info.Domain, info.CustomerId, info.ServerId).Id;

            return Ok(info);
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get([FromQuery] long id)
        {
            // The domain is loaded before the admin check because only the stored record says
            // which customer it belongs to.
            EmailDomainExtended domain = _emailDomainsService.GetEmailDomain(id, true);

            if (domain == null)
            {
                return BadRequest($"Domain with id {id} not found");
            }
            if (!_customersService.IsAdmin(CurrentUser.Roles, domain.CustomerId))
            {
                return StatusCode(406);
            }

            CustomDomainRecords res = new CustomDomainRecords();
            res.Domain = domain.Domain;
            res.ServerId = domain.ServerId;
            res.CustomerId = domain.CustomerId;
            res.Id = domain.Id;
            // Each stored record is copied field by field; IsSuccess maps to the DTO's IsSussess
            // property.
            res.Records = domain.JsonObject.Records
                .Select(x => new DomainRecord
                {
                    Name = x.Name,
                    IsSussess = x.IsSuccess,
                    Priority = x.Priority,
                    Record = x.Record,
                    Type = x.Type,
                    Value = x.Value
                }).ToList();

            return Ok(res);
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete([FromQuery] long id)
        {
            // Same lookup-then-check order as the single-domain read, so an unknown id gives 400
            // before any admin check.
            EmailDomainExtended domain = _emailDomainsService.GetEmailDomain(id, false);

            if (domain == null)
            {
                return BadRequest($"Domain with id {id} not found");
            }
            if (!_customersService.IsAdmin(CurrentUser.Roles, domain.CustomerId))
            {
                return StatusCode(406);
            }

            _emailDomainsService.DeleteEmailDomain(id);

            return Ok();
        }
    }

    #region DTO

    /// <summary>
    /// Domains is null when the requested server does not exist.
    /// </summary>
    public class CustomDomainListModel
    {
        public List<CustomDomainModel> Domains { get; set; }
    }

    public class CustomDomainModel
    {
        /// <summary>
        /// Null for domains that come from the server's Domains string; set for the customer's
        /// stored domains.
        /// </summary>
        public long? Id { get; set; }

        public string Domain { get; set; }
    }

    public class CustomDomainRecords
    {
        /// <summary>
        /// Ignored on input to Add, where it is overwritten with the Id of the stored domain.
        /// </summary>
        public long Id { get; set; }

        public string Domain { get; set; }

        public int CustomerId { get; set; }

        public int ServerId { get; set; }

        public List<DomainRecord> Records { get; set; }
    }

    public class DomainRecord
    {
        /// <summary>
        /// Is it success or failure
        /// </summary>
        public bool IsSussess { get; set; }

        public DNSRecord Record { get; set; }

        public DNSRecordType Type { get; set; }

        public string Name { get; set; }

        public string Value { get; set; }

        public int? Priority { get; set; }
    }

    public class LinkDomainInfo
    {
        public string LinkRecord { get; set; }

        /// <summary>
        /// Left at its default value in linkinfo responses, which set only LinkRecord.
        /// </summary>
        public CheckDomainStatus Status { get; set; }
    }

    #endregion
}

/*
 * Returns statistics from IStatisticRepository to any authenticated caller. The optional start and
 * end dates from the query string are passed through unchanged, and either one may be omitted, in
 * which case null is passed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Dal.Core;
using System;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class StatisticsController : BaseController
    {
        private readonly IStatisticRepository _statisticRepository;

        public StatisticsController(IStatisticRepository statisticRepository)
        {
            _statisticRepository = statisticRepository;
        }
	
        [HttpGet]        
        public IActionResult Get(DateTime? startDate = null, DateTime? endDate = null)
        {
            return Ok(_statisticRepository.Get(startDate, endDate));
        }
    }
}

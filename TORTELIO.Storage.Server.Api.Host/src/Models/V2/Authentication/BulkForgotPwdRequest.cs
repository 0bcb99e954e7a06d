/*
 * Sends a list of user ids for password recovery and returns a result per id, made of that id and
 * a success flag.
 */
using System.Collections.Generic;

namespace TORTELIO.Storage.Server.Api.Host.Models.V2.Authentication
{
    public class BulkForgotPwdRequest
    {
        public List<long> Ids { get; set; }
    }

    public class BulkForgotPwdResponse
    {
        public List<ForgotPwdResult> Results { get; set; }
    }

    public class ForgotPwdResult
    {
        public long Id { get; set; }
        public bool IsSuccess { get; set; }
    }
}

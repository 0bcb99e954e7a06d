/*
 * Wraps any result in an envelope that carries the status both as ApiStatusCode and as its integer
 * value. Each payload object is tagged with its runtime type name, so a client can tell result
 * kinds apart. A collection is split into one tagged entry per element, and the parameterless
 * constructor yields Ok with a Name and Result that are both null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common.Consts;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
    public sealed class ApiResponse
    {
        public ApiStatusCode Status { get; set; }
        public int StatusCode { get; set; }

        public object Response { get;set; }

        public ApiResponse() : this (ApiStatusCode.Ok)
        {
        }

        public ApiResponse(ApiStatusCode status)
            : this(null, status)
        {
        }

        public ApiResponse(object result, ApiStatusCode status = ApiStatusCode.Ok)
        {
            Status = status;
            StatusCode = (int) status;
            // Arrays, lists and dictionaries take this branch because they implement ICollection.
            // A string does not, so it is wrapped whole below.
            if (result is ICollection co)
            {
                var items = new List<object>();
                foreach (var v in co)
                {
                    var name = v?.GetType()?.Name;
                    // Generic type names carry an arity suffix, so List<int> reports "List`1" and
                    // is stored as "List". A null element keeps a null Name.
                    if (v != null && v.GetType().IsGenericType) 
                        name = name?.Split('`')[0];
                    items.Add(new
                            {
                            Name = name,
                            Result = v
                        });
                }
                Response = items;
            }
            else
            {
                Response = new
                {
                    Name = result?.GetType()?.Name,
                    Result = result
                };
            }
        }
    }
}

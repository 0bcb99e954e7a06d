namespace TORTELIO.Storage.Server.Common.Consts {
    /// <summary>
    /// Most values match HTTP statuses. The 45x and 46x codes are custom codes that clients must
    /// know about.
    /// </summary>
    public enum ApiStatusCode {
        /// <summary>
        /// Standard code for a successful API call.
        /// </summary>
        OK = 200,

        /// <summary>
        /// Used for client request validation errors (invalid parameters, invalid values, etc.).
        /// Details provided in response body.
        /// </summary>
        BadRequest = 400,

        /// <summary>
        /// Returned if calls requires authentication is made without any authentication details.
        /// </summary>
        Unauthorized = 401,

        /// <summary>
        /// Returned if calls requires authentication is made and the API can't verify that it has permissions to do that call.
        /// </summary>
        Forbidden = 403,

        /// <summary>
        /// Представление запрошено, только по Xml или Json.
        /// </summary>
        NotAcceptable = 406,

        /// <summary>
        /// Used if the requested resource doesn't exist.
        /// </summary>
        NotFound = 404,

        /// <summary>
        /// Conflict (409) fits duplicate-entity failures.
        /// </summary>
        Conflict = 409,

        /// <summary>
        /// The request conflicts with the current state of the entity (e.g. a plan can't be decreased).
        /// </summary>
        StateError = 409,

        /// <summary>
        /// S3 returns this when accessing an archived object via a GET or HEAD request.
        /// </summary>
        Gone = 410,

        /// <summary>
        /// S3 returns this when the requested Range of bytes isn't satisfiable.
        /// </summary>
        RangeNotSatisfiable = 416,

        /// <summary>
        /// The user has sent too many requests in a given amount of time ("rate limiting").
        /// </summary>
        ToMayRequests = 429,

        /// <summary>
        /// Error in authentication procedure, see ApiError.ErrorCode.
        /// </summary>
        AuthError = 450,

        /// <summary>
        /// HTTP 451 used to disable an account when try login.
        /// This hack allows an API client to show dialog/throw exception.
        /// </summary>
        DeviceLimitReached = 451,

        /// <summary>
        /// HTTP 452 used to disable an account when try login.
        /// This hack allows an API client to show dialog/throw exception.
        /// </summary>
        UserDisabled = 452,

        /// <summary>
        /// Credentials supplied in an Authorization header have expired.
        /// </summary>
        TokenExpired = 460,

        /// <summary>
        /// HTTP 461 used when token is left in Authorization header but is not a valid token.
        /// This hack allows an API client to force reauthentication when an invalid token is left in the Authorization header.
        /// </summary>
        InvalidToken = 461,

        /// <summary>
        /// ApiException uses UnknownError (500) when no code is given.
        /// </summary>
        UnknownError = 500,

        /// <summary>
        /// S3 returns this when a request to a preconfigured URL exceeds the assigned monthly bandwidth limit.
        /// </summary>
        BandwidthLimitExceeded = 509,

        DoesNotHaveContent = 204,

        MethodFailure = 420,

        PreconditionRequied = 428,

        /// <summary>
        /// Names the callers use for the statuses above.
        /// </summary>
        Ok = OK,
        Okay = OK,
        Status400BadRequest = BadRequest,
        BadRequests = BadRequest,
        InvalidRequest = BadRequest,
        InvalidData = BadRequest,
        IncorrectComplexQuery = BadRequest,
        UnAuthorized = Unauthorized,
        CurrentUserNotAuthorized = Unauthorized,
        LdapUserHasNotBeenAuthenticated = Unauthorized,
        AccessDenied = Forbidden,
        PermissionDenied = Forbidden,
        NotAllow = Forbidden,
        INVALID_ACTION = Forbidden,
        NotAccess = Forbidden,
        ERROR_NO_FILE_RIGTHS = Forbidden,
        NotFoundError = NotFound,
        NotFountDocument = NotFound,
        UsersNotFoundForThisLdapConfiguration = NotFound,
        Unacceptable = NotAcceptable,
        InvalidState = Conflict,
        RequestedRangeNotSatisfiable = RangeNotSatisfiable,
        TooManyRequests = ToMayRequests,
        Error = UnknownError,
        InternalServerError = UnknownError,
        Status500InternalServerError = UnknownError
    }
}

/*
 * Client for the search server's REST API that turns each operation into one GET or POST through
 * an ICallWebApiService, with CallWebApiService as the default. Request objects are serialized
 * with Newtonsoft.Json, and the transport deserializes the replies. Every constructor funnels into
 * the one taking settings and a service, which stores the host without a trailing slash. GetByIds
 * depends on readiness: it polls IsReady, and IsReady creates a missing index when the server
 * answers with a 404.
 */
using System.Linq;
using System.Threading;
using Bralanor.Search.Core.Rest.Entities;
using Newtonsoft.Json;
using Service.Registry.Common.Entities;

namespace Bralanor.Search.Core.Rest
{
    public sealed class SearchService : RestClientResponseBase, ISearchService
    {
        #region PATHS
        /// <summary>
        /// Every path starts with "/", and _api has no trailing slash, so CallWebApiService
        /// concatenates host and path directly.
        /// </summary>
        private const string SearchServerVersion = "/api/v1/search/version";
        private const string SearchInfoPath = "/api/v1/search/info";
        private const string ClearPath = "/api/v1/search/clear";
        /// <summary>
        /// Templates containing {0} take the index name through string.Format and pass it as a
        /// query parameter.
        /// </summary>
        private const string DropAndCreatePath = "/api/v1/search/DropAndCreate?index={0}";

        private const string SearchDocPath = "/api/v1/search";
        private const string IndexIsReady = "/api/v1/search/isReady?index={0}";
        private const string IndexIsExists = "/api/v1/search/isExists?index={0}";
        
        private const string AddDocPath = "/api/v1/search/add";
        private const string LinkDocPath = "/api/v1/search/linkreport";
        private const string DeleteDocPath = "/api/v1/search/delete";
        private const string GetByIdPath = "/api/v1/search/getbyids";

        private const string AddDocIndexingPath = "/api/v1/search/indexing";
        #endregion

        /// <summary>
        /// Base URL without a trailing slash; it is set once, in the constructor.
        /// </summary>
        private readonly string _api;
        /// <summary>
        /// Transport for every call: the injected one, or a new CallWebApiService when none is
        /// given.
        /// </summary>
        private readonly ICallWebApiService _callWebApiService;

        /// <summary>
        /// Ctor
        /// </summary>
        ///  <param name="settings">Settings</param>
        ///  <param name="callWebApiService">Service</param>
        public SearchService(RestClientResponseSettings settings, ICallWebApiService callWebApiService)
            : base(settings)
        {
            _api = settings.Host;
            _callWebApiService = callWebApiService ?? new CallWebApiService();

            if (_api.EndsWith("/"))
            {
                _api = _api.Substring(0, _api.Length - 1);
            }
        }
        
        public SearchService(RestClientResponseSettings settings)
        : this(settings, null)
        { }

        /// <summary>
        /// Defaults to a local host. The string is wrapped in RestClientResponseSettings, and the
        /// default transport is used unless one is passed.
        /// </summary>
        public SearchService(string host = "http://localhost:2664", ICallWebApiService callWebApiService = null)
            : this(new RestClientResponseSettings {Host = host},
                  callWebApiService)
        { }
        
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="settings">Settings data</param>
        public SearchService(ISearchServiceSettings settings)
            :this(settings?.ApiUrl, null) { }
        
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="settings">Settings data</param>
        /// <param name="callWebApiService">Service</param>
        public SearchService(ISearchServiceSettings settings, ICallWebApiService callWebApiService)
            : this(settings?.ApiUrl, callWebApiService) { }

        /// <summary>
        /// Create index function
        /// </summary>
        /// <param name="name">Index unique name</param>
        public void CreateIndex(string name)
        {
            // Uses the DropAndCreate endpoint, so an existing index is left untouched to keep its
            // documents.
            if (IsExists(name))
            {
                return;
            }

            // The reply is deserialized as object and discarded; a failing call surfaces as the
            // transport's rethrown Exception.
            _callWebApiService.GetData<object>(_api, string.Format(DropAndCreatePath, name), string.Empty);
        }
        
        /// <summary>
        /// Clear function
        /// </summary>
        public void Clear()
        {
            _callWebApiService.GetData<object>(_api, ClearPath, string.Empty);
        }
        
        /// <summary>
        /// Get semantic versions 
        /// </summary>
        public string GetVersion()
        {
            // The response body is parsed as JSON into a string.
            return _callWebApiService.GetData<string>(_api, SearchServerVersion, string.Empty);
        }
        
        /// <summary>
        /// Get indexes repositories information 
        /// </summary>
        public IndexRepositoryInfo[] GetInfo()
        {
            return _callWebApiService.GetData<IndexRepositoryInfo[]>(_api, SearchInfoPath, string.Empty);
        }
        
        /// <summary>
        /// Check fot exists index
        /// </summary>
        /// <param name="name">Index unique name</param>
        public bool IsExists(string name)
        {
            // A null reply counts as the index not existing.
            var result = _callWebApiService.GetData<GetIsExistsResponse>(_api, string.Format(IndexIsExists, name), string.Empty);
            return result != null && result.IsExists;
        }

        /// <summary>
        /// Check fot ready index
        /// </summary>
        /// <param name="name">Index unique name</param>
        public bool IsReady(string name)
        {
            // Readiness is read through the IndexSearchResult shape, and only its IsReady flag is
            // used.
            try
            {
                var result = _callWebApiService.GetData<IndexSearchResult>(_api, string.Format(IndexIsReady, name), string.Empty);
                return result != null && result.IsReady;
            }
            catch(System.Exception exp)
            {
                // The transport keeps only the exception message, so a 404 is recognized from that
                // text. The index is then created, and false is returned for this call.
                if (exp.Message.Contains("404"))
                {
                    CreateIndex(name);
                    return false;
                }

                throw;
            }
        }

        /// <summary>
        /// Search
        /// </summary>
        /// <param name="request">Request data</param>
        public IndexSearchResult Search(SearchDocumentRequest request)
        {
            var jsonData = JsonConvert.SerializeObject(request);
            // A reply containing "Errors" comes back as null rather than as a result.
            return _callWebApiService.PostData<IndexSearchResult>(_api, SearchDocPath, jsonData);
        }

        /// <summary>
        /// Indexing one document
        /// </summary>
        /// <param name="request">Request data</param>
        public void Indexing(SingleDocumentRequest request)
        {
            // The PostData<object> result is discarded, so a reply flagged with "Errors" produces
            // no signal to the caller.
            _callWebApiService.PostData<object>(_api, AddDocPath, JsonConvert.SerializeObject(request));
        }

        /// <summary>
        /// Indexing document list
        /// </summary>
        /// <param name="request">Request data</param>
        public void Indexing(IndexingDocumentBulkRequest request)
        {
            // Works like the single-document form, but posts to the bulk indexing endpoint.
            _callWebApiService.PostData<object>(_api, AddDocIndexingPath, JsonConvert.SerializeObject(request));
        }

        /// <summary>
        /// Get by ids
        /// </summary>
        /// <param name="request">Request data</param>
        public GetByIdResponse GetByIds(GetDocumentRequest request)
        {
            // Blocks until the index is ready or throws IndexIsNotReadyException, so the lookup
            // runs only against a ready index.
            WaitWhileNotReady(request.IndexName);
            var response = _callWebApiService.PostData<GetByIdResponse>(_api, GetByIdPath, JsonConvert.SerializeObject(request));
            if (response != null)
            {
                // The reply's IndexName is overwritten with the requested name. A null reply, such
                // as one containing "Errors", is returned as it is.
                response.IndexName = request.IndexName;
            }
            return response;
        }
        
        /// <summary>
        /// Polls IsReady, sleeping 200 ms at most 20 times, then checks once more. IsReady is
        /// evaluated before the counter, so an index that never becomes ready costs 22 IsReady
        /// calls and about 4 seconds of sleep, plus request time.
        /// </summary>
        private void WaitWhileNotReady(string name)
        {
            var idx = 0;
            while (!IsReady(name) && idx < 20)
            {
                idx += 1;
                Thread.Sleep(200);
            }              
            
            // This final check catches readiness reached during the last sleep.
            if (!IsReady(name))
            {
                throw new IndexIsNotReadyException("Index is not ready " + name);
            }
        }
        
        /// <summary>
        /// Link document
        /// </summary>
        /// <param name="request">Request data</param>
        public void LinkDocument(LinkDocumentRequest request)
        {
            // Posts the entity id and the document ids; the reply is discarded.
            _callWebApiService.PostData<object>(_api, LinkDocPath, JsonConvert.SerializeObject(request));
        }
        
        /// <summary>
        /// Delete document
        /// </summary>
        /// <param name="request">Request data</param>
        public void DeleteDocument(DeleteDocumentRequest request)
        {
           // Posts the ids and the index name to the delete endpoint, ignoring the reply.
           _callWebApiService.PostData<object>(_api, DeleteDocPath, JsonConvert.SerializeObject(request));
        }
    }
}

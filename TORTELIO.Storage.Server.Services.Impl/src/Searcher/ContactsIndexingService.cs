/*
 * Keeps the contacts index in one or more search services in step with contact data, and runs
 * queries against it. A lazy, lock-guarded IsReady builds the list of search services from the
 * service registry and calls IsExists for the contacts index on each. The constructor starts
 * IsReady on a background task, and Index, Deleting, GetIds and DropAndCreate each call it again
 * before they use _searchServices. Writes go to every service in parallel, while a search goes to
 * the single service that RandomService.RunFunc picks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using Microsoft.Extensions.Logging;
using Service.Registry;
using Service.Registry.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Services.Impl.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
	public sealed class ContactsIndexingService: IContactsIndexingService
	{
		private readonly IServiceRegistryFactory _serviceRegistryFactory;

		private readonly ILogger _logger;

		/// <summary>
		/// Null until IsReady has run. After that it holds one REST client per registered search
		/// service.
		/// </summary>
		private List<ISearchService> _searchServices;

		/// <summary>
		/// Set only inside the lock, after _searchServices is built. It is read without the lock as
		/// a fast path.
		/// </summary>
		private bool _isReadyCall;

		private readonly object _lock = new object();

		public ContactsIndexingService(
			IServiceRegistryFactory serviceRegistryFactory,
			ILoggerFactory factory)
		{
			_serviceRegistryFactory = serviceRegistryFactory;
			_logger = factory.CreateLogger<ContactsIndexingService>();
			Task.Factory.StartNew(IsReady);
		}

		/// <summary>
		/// Sends the whole batch to every service in parallel. Failures are collected rather than
		/// stopping the loop, then thrown together as one AggregateException. The caller's list is
		/// cleared only when every service succeeded, which lets Index reuse the same list for the
		/// next batch. It does not call IsReady, so callers must do so first.
		/// </summary>
		private void Indexing(string indexName, List<IndexDocumentData> contacts)
		{
			var exceptions = new ConcurrentQueue<Exception>();

			Parallel.ForEach(_searchServices, (service) =>
			{
				try
				{
					var bulkDocR = new IndexingDocumentBulkRequest
					{
						IndexName = indexName,
						Items = contacts
					};

					service.Indexing(bulkDocR);
				}
				catch (Exception ex)
				{
					exceptions.Enqueue(ex);
				}
			});

			if (!exceptions.IsEmpty)
			{
				throw new AggregateException(exceptions);
			}

			contacts.Clear();
		}

		/// <summary>
		/// Like Index, this calls IsReady first, so _searchServices is built even if warm-up has
		/// not finished.
		/// </summary>
		public void Deleting(string indexName, List<string> contacts)
		{
			IsReady();
			var exceptions = new ConcurrentQueue<Exception>();

			Parallel.ForEach(_searchServices, (service) =>
			{
				try
				{
					var bulkDocR = new DeleteDocumentRequest
					{
						IndexName = indexName,
						Ids = contacts
					};

					service.DeleteDocument(bulkDocR);
				}
				catch (Exception ex)
				{
					exceptions.Enqueue(ex);
				}
			});

			if (!exceptions.IsEmpty)
			{
				throw new AggregateException(exceptions);
			}

			// Clearing the caller's list here lets Delete keep filling the same list after each
			// flush.
			contacts.Clear();
		}

		public void Delete(List<Contact> contacts)
		{
			var list = new List<string>(200);
			foreach (var contact in contacts)
			{
				var data = contact.MapAddDynamicDocumentData();
				list.Add(data.Id);
				// The batch is flushed once it passes 200, at the 201st id. Deleting clears it, so
				// the next id starts a new batch.
				if (list.Count > 200)
				{
					Deleting(IndexSettings.Contacts, list);
				}
			}

			if (list.Count > 0)
			{
				Deleting(IndexSettings.Contacts, list);
			}
		}

		public SearchDocumentRequest GetDocumentRequest(string query, string indexName)
		{
			const string field = "*";
			return GetDocumentRequest(query, field, indexName);
		}

		/// <summary>
		/// Fields asks for the searched field plus "id", and Count caps the result at one million
		/// hits.
		/// </summary>
		private static SearchDocumentRequest GetDocumentRequest(string query, string field, string indexName)
		{
			return new SearchDocumentRequest
			{
				Query = SearchHelper.GetQuery(query),
				IndexName = indexName,
				Field = field,
				Fields = new List<string>
					{
						field,
						"id"
					},
				Count = 1000000
			};
		}

		public List<long> Search(string query)
		{
			// A null or empty query returns an empty list without contacting any service.
			if (string.IsNullOrEmpty(query))
			{
				return new List<long>();
			}

			var indexName = IndexSettings.Contacts;
			var docR = GetDocumentRequest(query, indexName);
			var ids = GetIds(docR);
			if (!ids.Any())
			{
				return new List<long>(0);
			}

			return ids;
		}

		private List<long> GetIds(SearchDocumentRequest docR)
		{
			IsReady();
			var result = new List<long>();
			// Any exception, including one thrown by the chosen service, is swallowed and the ids
			// gathered so far are returned. A failed search therefore looks the same as a search
			// with no matches.
			try
			{
				// Only one service answers the query. Hits whose Id does not parse as a long are
				// skipped.
				var indexSearchResult = RandomService.RunFunc(_searchServices, (searchService) => searchService.Search(docR));
				foreach (var t in indexSearchResult.Hits)
				{
					if (long.TryParse(t.Id, out var id))
					{
						result.Add(id);
					}
				}
			}
			catch (Exception)
			{
				// ignored
			}

			return result;
		}

		public void Index(List<Contact> contacts)
		{
			var list = new List<IndexDocumentData>(200);

			IsReady();
			
			foreach (var contact in contacts)
			{
				// Null contacts are skipped and never reach the mapping.
				if (contact == null)
				{
					continue;
				}

				var data = contact.MapAddDynamicDocumentData();
				list.Add(data);
				// At 201 items the batch is sent, and Indexing then clears it. If an exception is
				// thrown, the list is left as it was and the exception reaches the caller.
				if (list.Count > 200)
				{
					Indexing(IndexSettings.Contacts, list);
				}
			}

			if (list.Count > 0)
			{
				Indexing(IndexSettings.Contacts, list);
			}
		}

		private void IsReady()
		{
			// Double-checked: the unlocked test skips the lock once setup is done. The locked test
			// stops a thread that waited on the lock from building the list a second time.
			if (_isReadyCall)
			{
				return;
			}

			lock (_lock)
			{
				if (_isReadyCall)
				{
					return;
				}

				_searchServices = _serviceRegistryFactory.CreateAllRest<ISearchService, SearchService>();
				foreach (var service in _searchServices)
				{
					// The result of IsExists is not used here.
					service.IsExists(IndexSettings.Contacts);
				}

				_isReadyCall = true;
			}
		}

		/// <summary>
		/// Calls CreateIndex for the contacts index on every service in parallel. Each failure is
		/// logged, and all failures are thrown together afterwards.
		/// </summary>
		public void DropAndCreate()
		{
			IsReady();
			var exceptions = new ConcurrentQueue<Exception>();

			if (_searchServices.FastAny())
			{
				Parallel.ForEach(_searchServices, (service) =>
				{
					try
					{
						service.CreateIndex(IndexSettings.Contacts);
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, ex.Message ?? "");
						exceptions.Enqueue(ex);
					}
				});
			}

			if (!exceptions.IsEmpty)
			{
				throw new AggregateException(exceptions);
			}
		}
	}
}

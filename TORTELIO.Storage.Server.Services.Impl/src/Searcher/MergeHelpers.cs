/*
 * Extension methods for search services and contact documents. Save and Delete split a list into
 * batches of 100 and send one request per batch to a single service. The two
 * MapAddDynamicDocumentData overloads turn a Contact or a ContactData into an IndexDocumentData of
 * named text fields, marked to overwrite any stored document with the same id.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Helpers;

namespace TORTELIO.Storage.Server.Services.Impl.Searcher
{
	public static class MergeHelpers
	{

		/// <summary>
		/// For example, 250 items give requests of 100, 100 and 50, and an empty list sends
		/// nothing. Each pass runs Skip again over the source list, so the list must not change
		/// while this runs.
		/// </summary>
		public static void Save(this ISearchService documentSearchService, string indexName, List<IndexDocumentData> items)
		{
			const int size = 100;
			int iterator = 0;
			var batch = items.Skip(iterator).Take(size);
			while (batch.Any())
			{
				var bulkDocR = new IndexingDocumentBulkRequest
				{
					IndexName = indexName,
					Items = batch.ToList()
				};
				documentSearchService.Indexing(bulkDocR);
				iterator += size;
				batch = items.Skip(iterator).Take(size);
			}
		}

		/// <summary>
		/// Same batching as Save, applied to document ids.
		/// </summary>
		public static void Delete(this ISearchService documentSearchService, string indexName, List<string> ids)
		{
			const int size = 100;
			int iterator = 0;
			var batch = ids.Skip(iterator).Take(size);
			while (batch.Any())
			{
				var bulkDocR = new DeleteDocumentRequest
				{
					IndexName = indexName,
					Ids = batch.ToList()
				};
				documentSearchService.DeleteDocument(bulkDocR);
				iterator += size;
				batch = ids.Skip(iterator).Take(size);
			}
		}

		public static IndexDocumentData MapAddDynamicDocumentData(this Contact item)
		{
			// Most values fall back to empty strings. Jid is passed as it is, and UserId becomes
			// null when it is absent. FullName holds the result of GetFullName(), while
			// displayname holds the FullName property.
			var fields = new List<IndexFieldData>
			{
				new IndexFieldData
				{
					Name = "Email",
					Value = item.Email ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "ContactId",
					Value = item.Id.ToString()
				},

				new IndexFieldData
				{
					Name = "UserId",
					Value = item.UserId?.ToString()
				},

				new IndexFieldData
				{
					Name = "Jid",
					Value = item.Jid
				},

				new IndexFieldData
				{
					Name = "Login",
					Value = item.Login ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "Address",
					Value = item.Address ?? ""
				},

				new IndexFieldData
				{
					Name = "FullName",
					Value = item.GetFullName() ?? string.Empty
				},
				new IndexFieldData
				{
					Name = "displayname",
					Value = item.FullName ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "PhoneNumber",
					Value = item.PhoneNumber ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "Dossier",
					Value = item.Notes ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "Comment",
					Value = item.Comment ?? string.Empty
				},

				new IndexFieldData
				{
					Name = "BirthDate",
					Value = item.BirthDate?.ToString() ?? string.Empty
				}
			};

			// Position and Company come only from the Json payload. Invalid Json makes JsonConvert
			// throw, and the whole mapping fails.
			if (!string.IsNullOrEmpty(item.Json))
			{
				var additional = JsonConvert.DeserializeObject<ContactAdditional>(item.Json);
				if (additional != null)
				{
					fields.Add(new IndexFieldData
					{
						Name = "Position",
						Value = additional.Position ?? string.Empty
					});
					fields.Add(new IndexFieldData
					{
						Name = "Company",
						Value = additional.Company ?? string.Empty
					});
				}
			}

			// The document id is the contact's Id, the same value stored in ContactId, so indexing
			// a contact again overwrites its document.
			return new IndexDocumentData
			{
				Id = item.Id.ToString(),
				Overwrite = true,
				Fields = fields
			};
		}
		/// <summary>
		/// Unlike the Contact overload, this one reads Department, Fax, Position and Company
		/// straight from the item and writes no UserId or ContactId field.
		/// </summary>
		public static IndexDocumentData MapAddDynamicDocumentData(this ContactData item)
		{
			// Used for the ExternalId field and the document id. If Id is 0 or less, it falls back
			// to Email, then Login, then FullName.
			var id = item.Email ?? item.Login ?? item.FullName;
			if (item.Id > 0)
			{
				id = item.Id.ToString();
			}
			// ExternalId takes the same id. If Id is not positive and Email, Login and FullName
			// are all null, ExternalId is null, while the document id becomes the text of item.Id,
			// for example "0".
			var fields = new List<IndexFieldData>
			{
				new IndexFieldData { Name = "Email", Value = item.Email ?? string.Empty},
				new IndexFieldData { Name = "ExternalId", Value = id},
				new IndexFieldData{ Name = "Jid", Value = item.Jid},
				new IndexFieldData{ Name = "Fax", Value = item.Fax ?? string.Empty},
				new IndexFieldData { Name = "Login", Value = item.Login ?? string.Empty},
				new IndexFieldData {  Name = "Department", Value = item.Department?? string.Empty},
				new IndexFieldData { Name = "Address", Value = item.Address ?? ""},
				new IndexFieldData {  Name = "Company", Value = item.Company?? string.Empty},
				new IndexFieldData { Name = "FullName", Value = item.FullName?? string.Empty},
				new IndexFieldData {  Name = "displayname", Value = item.FullName ?? string.Empty},
				new IndexFieldData { Name = "PhoneNumber", Value = item.PhoneNumber?? string.Empty},
				new IndexFieldData {  Name = "Dossier", Value = item.Notes?? string.Empty},
				new IndexFieldData { Name = "Comment", Value = item.Comment?? string.Empty},
				new IndexFieldData {  Name = "Position", Value = item.Position?? string.Empty},
				new IndexFieldData { Name = "BirthDate", Value = item.BirthDate?.ToString() ?? string.Empty}
			};

			// The document id is item.Id when it is positive, otherwise the fallback above.
			return new IndexDocumentData
			{
				Id = id ?? item.Id.ToString(),
				Overwrite = true,
				Fields = fields
			};
		}
	}
}

/*
 * Serves the v1/forms API for the signed-in user: reading, creating, listing and sorting forms,
 * deleting to trash and restoring them, editing their editor and UI configuration, setting public
 * visibility, and reading or deleting submissions. Each action passes CurrentUser.Id with its
 * inputs to one of three services (forms, lists, results), which do the work, and turns the result
 * into an HTTP response. Most actions first ask the inherited rate limiter and return
 * TooManyRequests when it refuses. Create, list, sort and reorder catch exceptions themselves and
 * map them to error codes. The other actions declare their message and code through
 * UnexpectedApiError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Api.Host.Infrastructure;
using TORTELIO.Pages.Service.Common;
using TORTELIO.Pages.Service.Exceptions;
using TORTELIO.Pages.Service.Forms;
using TORTELIO.Pages.Service.Forms.Models;
using TORTELIO.Pages.Dal.Enums;

namespace TORTELIO.Pages.Api.Host.Controllers
{
	/// <summary>
	/// RequireUserRole is declared once on the class, so it covers every action under the v1/forms
	/// route prefix.
	/// </summary>
	[RequireUserRole]
	[Route ("v1/forms")]
	public sealed class FormController: RateLimitedControllerBase
	{
		/// <summary>
		/// Handles single-form operations: get, create, delete, restore, update, editor and UI
		/// config, visibility and public link.
		/// </summary>
		private readonly IFormService _forms;
		/// <summary>
		/// Handles the paged private and overview lists, their saved sort preferences and manual
		/// reordering.
		/// </summary>
		private readonly IFormListService _lists;
		/// <summary>
		/// Used only by SetPublic, where it is handed to the form service as a deferred lookup.
		/// </summary>
		private readonly SettingsLanguageResolver _language;
		/// <summary>
		/// Handles submission data: raw data, results, answer overviews, per-step answers and
		/// deleting a submission.
		/// </summary>
		private readonly IFormResultsService _results;
		/// <summary>
		/// Shared message for the UnexpectedApiError attributes on the editor, visibility and
		/// update actions.
		/// </summary>
		private const string ProcessingError = "An error occurred while processing the request.";

		public FormController (
			IRateLimiter rateLimiter,
			IFormService forms,
			IFormListService lists,
			SettingsLanguageResolver language,
			IFormResultsService results): base (rateLimiter)
		{
			_forms = forms;
			_lists = lists;
			_language = language;
			_results = results;
		}

		[HttpGet ("{formId}")]
		[UnexpectedApiError ("An error occurred while retrieving the form.", "ERR102")]
		public async Task<IActionResult> Get (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			// The form service's result is returned unchanged as the 200 body.
			var form = await _forms.GetAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (form);
		}

		[HttpPost]
		public async Task<IActionResult> Create ([FromBody (EmptyBodyBehavior = EmptyBodyBehavior.Allow)] CreateFormRequest request, CancellationToken cancellationToken)
		{
			try
			{
				// The body may be empty, so request can be null here and is passed on as null to
				// the service.
				var form = await _forms.CreateAsync (request, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
				return StatusCode (StatusCodes.Status201Created, form);
			}
			catch (PagesApiException ex)
			{
				// The HTTP status comes from the exception itself, and its message is shown to the
				// client; both error paths use code ERR301.
				return StatusCode (
					ex.Status,
					new ApiErrorResponse (ex.Message, "ERR301"));
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				return StatusCode (
					StatusCodes.Status500InternalServerError,
					new ApiErrorResponse ("An error occurred while creating the form.", "ERR301"));
			}
		}

		[HttpGet]
		public async Task<IActionResult> List (
			int offset = 0,
			int limit = 10,
			string search = null,
			string sort = null,
			string sortBy = null,
			string order = null,
			CancellationToken cancellationToken = default)
		{
			// The service call is wrapped in a lambda so that ListResult invokes it inside its try
			// block. An exception thrown even before the first await is then mapped to 400 or 500.
			// Paging defaults to offset 0 and limit 10.
			return await ListResult (
				() => _lists.ListPrivateAsync (
					CurrentUser.Id,
					offset,
					limit,
					search,
					sort,
					sortBy,
					order,
					cancellationToken),
				"An error occurred while retrieving forms.");
		}

		[HttpGet ("overview")]
		public async Task<IActionResult> Overview (
			int offset = 0,
			int limit = 10,
			string search = null,
			string sort = null,
			string sortBy = null,
			string order = null,
			CancellationToken cancellationToken = default)
		{
			// Same flow as List, but reads the overview list and has its own 500 message.
			return await ListResult (
				() => _lists.ListOverviewAsync (
					CurrentUser.Id,
					offset,
					limit,
					search,
					sort,
					sortBy,
					order,
					cancellationToken),
				"An error occurred while retrieving overview forms.");
		}


		[HttpPut ("preferences/private-list-sort")]
		public async Task<IActionResult> SavePrivateSort ([FromBody (EmptyBodyBehavior = EmptyBodyBehavior.Allow)] SortRequest request, CancellationToken cancellationToken)
		{
			// With an empty body, request is null and request?.Sort is null, so SortResult answers
			// 400 "Sort is required" without calling the service. The lambda converts the saved
			// value with ToString, so SortResult only handles strings.
			return await SortResult (
				request?.Sort,
				async sort =>
				{
					var savedSort = await _lists.SavePrivateSortAsync (CurrentUser.Id, sort, cancellationToken).ConfigureAwait (false);
					return savedSort.ToString ();
				},
				"An error occurred while saving forms sort preference.");
		}

		[HttpPut ("preferences/overview-sort")]
		public async Task<IActionResult> SaveOverviewSort ([FromBody (EmptyBodyBehavior = EmptyBodyBehavior.Allow)] SortRequest request, CancellationToken cancellationToken)
		{
			return await SortResult (
				request?.Sort,
				async sort =>
				{
					// Same pattern as SavePrivateSort, but stores the overview list's sort
					// preference.
					var savedSort = await _lists.SaveOverviewSortAsync (CurrentUser.Id, sort, cancellationToken).ConfigureAwait (false);
					return savedSort.ToString ();
				},
				"An error occurred while saving overview forms sort preference.");
		}

		[HttpPatch ("private-order")]
		public async Task<IActionResult> Reorder ([FromBody (EmptyBodyBehavior = EmptyBodyBehavior.Allow)] ReorderRequest request, CancellationToken cancellationToken)
		{
			try
			{
				// The rate-limit check sits inside the try, unlike the attribute-based actions, so
				// any exception it raises is also mapped to a 500.
				if (IsRateLimited ())
					return TooManyRequests ("Rate limit exceeded");

				// A missing body, a missing list and an empty list all give 400. Duplicate or
				// unknown ids are left to the service, which can reject them with
				// BadRequestException.
				if (request?.OrderedFormIds == null || request.OrderedFormIds.Count == 0)
					return BadRequest (new ApiErrorResponse ("orderedFormIds is required", "ERR400"));

				var sort = await _lists.ReorderAsync (CurrentUser.Id, request.OrderedFormIds, cancellationToken).ConfigureAwait (false);
				// The response has the same {"sort": value} shape as the two sort-preference
				// endpoints.
				return Ok (new Dictionary<string, string>
				{
					["sort"] = sort.ToString ()
				});
			}
			catch (BadRequestException ex)
			{
				return BadRequest (new ApiErrorResponse (ex.Message, "ERR400"));
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse ("An error occurred while saving forms order.", "ERR500"));
			}
		}

		[HttpDelete ("{formId}")]
		[UnexpectedApiError ("An error occurred while deleting the form", "ERR500")]
		public async Task<IActionResult> Delete (Guid formId, string ispermanent = "false", CancellationToken cancellationToken = default)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			// Only the text "true", in any letter case, requests permanent deletion. For example,
			// ?ispermanent=TRUE deletes permanently, while "1", "yes" or a missing value move the
			// form to trash.
			var isPermanent = string.Equals (ispermanent, "true", StringComparison.OrdinalIgnoreCase);
			var outcome = await _forms.DeleteAsync (formId, isPermanent, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			// Any outcome other than the two named cases, including an ordinary move, falls
			// through to the "moved to trash" message.
			switch (outcome)
			{
				case FormDeleteOutcome.PermanentlyDeleted:
					return Success ("Form permanently deleted", "SUCCESS_FORM_DELETE");
				case FormDeleteOutcome.AlreadyInTrash:
					return Success ("Already in trash", "SUCCESS_FORM_TRASH");
				default:
					return Success ("Form moved to trash", "SUCCESS_FORM_MOVED_TO_TRASH");
			}
		}

		[HttpGet ("editor/{formId}")]
		[UnexpectedApiError (ProcessingError, "ERR102")]
		public async Task<IActionResult> GetEditorConfig (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			var editorConfig = await _forms.GetEditorConfigAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			// The stored configuration string is written unchanged as the body with a JSON content
			// type, not re-serialized. A null value becomes an empty body.
			return RawJson (editorConfig);
		}

		[HttpGet ("editor/{formId}/ui")]
		[UnexpectedApiError (ProcessingError, "ERR102")]
		public async Task<IActionResult> GetUiConfig (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			var uiConfig = await _forms.GetUiConfigAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			return RawJson (uiConfig);
		}

		[HttpPatch ("editor/{formId}")]
		[UnexpectedApiError (ProcessingError, "ERR104")]
		public async Task<IActionResult> UpdateEditorConfig (Guid formId, CancellationToken cancellationToken)
		{
			// The body is read as raw UTF-8 text instead of being model-bound, so the JSON text
			// reaches the service exactly as sent. This read happens before the rate-limit check,
			// so the body is read even when the request is then refused.
			using var reader = new StreamReader (Request.Body, Encoding.UTF8);
			var editorConfig = await reader.ReadToEndAsync ().ConfigureAwait (false);
			if (string.IsNullOrEmpty (editorConfig))
				return BadRequest (new ApiErrorResponse ("Invalid request", "ERR_BAD_REQUEST"));
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			await _forms.UpdateEditorConfigAsync (formId, editorConfig, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			return Success ("Editor configuration updated successfully", "SUCCESS");
		}

		[HttpPatch ("{formId}/public")]
		[UnexpectedApiError (ProcessingError, "ERR500")]
		public async Task<IActionResult> SetPublic (Guid formId, [FromQuery] bool? isPublic, CancellationToken cancellationToken)
		{
			// If the query has no isPublic value, the nullable stays empty and the request is
			// rejected before the rate limiter is consulted.
			if (!isPublic.HasValue)
				return BadRequest (new ApiErrorResponse ("Invalid request", "ERR_BAD_REQUEST"));
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			// The language is passed as a delegate, so it is resolved from the HTTP context only
			// if the service invokes it.
			await _forms.SetPublicAsync (
				formId,
				isPublic.Value,
				CurrentUser.Id,
				() => _language.ResolveAsync (HttpContext, cancellationToken),
				cancellationToken).ConfigureAwait (false);

			return Success ("Form visibility updated", "SUCCESS");
		}

		[HttpGet ("{formId}/public-link")]
		[UnexpectedApiError (ProcessingError, "ERR500")]
		public async Task<IActionResult> GetPublicLink (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			var link = await _forms.GetPublicLinkAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (link);
		}

		[HttpPatch ("{formId}")]
		[UnexpectedApiError (ProcessingError, "ERR106")]
		public async Task<IActionResult> Update (Guid formId, [FromBody] JObject body, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate-limit exceeded");

			// The body is read as a raw JObject so that an absent key can be told apart from an
			// explicit null. For example, {"icon": null} gives Icon null with IconPresent true,
			// while {} gives Icon null with IconPresent false. An empty body gives a null JObject,
			// and every field stays null.
			var request = new UpdateFormRequest
			{
				Name = Text (body, "name"),
				EditorConfig = Text (body, "editorConfig"),
				UiConfig = Text (body, "uiConfig"),
				Icon = Text (body, "icon"),
				IconPresent = body?.ContainsKey ("icon") == true,
				TimeLimitEnabled = body?["timeLimitEnabled"]?.ToObject<bool?> (),
				TimeLimitSeconds = body?["timeLimitSeconds"]?.ToObject<int?> (),
				AuthRequired = body?["authRequired"]?.ToObject<bool?> (),
				SingleSubmissionOnly = body?["singleSubmissionOnly"]?.ToObject<bool?> ()
			};

			await _forms.UpdateAsync (formId, request, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Success ("Form updated successfully", "SUCCESS");
		}

		[HttpGet ("trash")]
		[UnexpectedApiError (ProcessingError, "ERR51")]
		public async Task<IActionResult> Trash ([FromQuery] Guid? workspaceId, int offset = 0, int limit = 10, string query = "", CancellationToken cancellationToken = default)
		{
			// workspaceId is required; without it the request gets 400 before the rate limiter is
			// consulted. The search query defaults to an empty string.
			if (workspaceId == null)
				return BadRequest (new ApiErrorResponse ("Invalid request", "ERR_BAD_REQUEST"));

			if (IsRateLimited ())
				return TooManyRequests ("Rate limit reached");

			var result = await _forms.GetTrashAsync (workspaceId.Value, offset, limit, query, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			return Ok (result);
		}

		[HttpPatch ("{formId}/restore")]
		[UnexpectedApiError ("An error occurred while restore the form.", "ERR_FORM_RESTORE")]
		public async Task<IActionResult> Restore (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit reached");

			await _forms.RestoreAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);
			return Success ("Form restored successfully", "SUCCESS_FORM_RESTORE");
		}

		[HttpGet ("data/{formId}")]
		[UnexpectedApiError ("An error occurred while processing the request.", "ERR500")]
		public async Task<IActionResult> Data (Guid formId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			// Returns whatever raw submission data the results service produces for this form and
			// user.
			var results = await _results.GetRawDataAsync (formId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (results);
		}

		[HttpGet ("{formId}/results")]
		[UnexpectedApiError ("An error occurred while retrieving results.", "ERR500")]
		public async Task<IActionResult> Results (Guid formId, bool includeDeleted = false, CancellationToken cancellationToken = default)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			// Deleted submissions are left out unless includeDeleted=true is given in the query.
			var results = await _results.GetResultsAsync (formId, includeDeleted, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (results);
		}

		[HttpDelete ("{formId}/results/{submitId}")]
		[UnexpectedApiError ("An error occurred while deleting submission.", "ERR500")]
		public async Task<IActionResult> DeleteResult (Guid formId, Guid submitId, CancellationToken cancellationToken)
		{
			if (IsRateLimited ())
				return TooManyRequests ("Rate limit exceeded");

			await _results.DeleteSubmissionAsync (formId, submitId, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Success ("Form submission deleted successfully", "SUCCESS_FORM_SUBMISSION_DELETE");
		}

		[HttpGet ("{formId}/answers/overview")]
		public async Task<IActionResult> AnswersOverview (Guid formId, bool includeDeleted = false, CancellationToken cancellationToken = default)
		{
			// This action and StepAnswers call the service directly, with no rate-limit call and
			// no UnexpectedApiError attribute.
			var result = await _results.GetAnswersOverviewAsync (formId, includeDeleted, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (result);
		}

		[HttpGet ("{formId}/answers/steps/{stepId}")]
		public async Task<IActionResult> StepAnswers (Guid formId, string stepId, bool includeDeleted = false, CancellationToken cancellationToken = default)
		{
			// stepId is a free-form string passed through unchanged; the service interprets it.
			var result = await _results.GetStepAnswersAsync (formId, stepId, includeDeleted, CurrentUser.Id, cancellationToken).ConfigureAwait (false);

			return Ok (result);
		}

		/// <summary>
		/// Reads one property as text. A missing or null token gives null, and an object or array
		/// throws BadRequestException naming the field. A string gives its raw value, and any other
		/// scalar gives its compact JSON text, for example 42 becomes "42" and true becomes "true".
		/// </summary>
		private static string Text (JObject body, string name)
		{
			var token = body?[name];
			switch (token?.Type)
			{
				case null:
				case JTokenType.Null:
					return null;
				case JTokenType.Object:
				case JTokenType.Array:
					throw new BadRequestException ("Invalid value for " + name);
				case JTokenType.String:
					return token.Value<string> ();
				default:
					return token.ToString (Formatting.None);
			}
		}

		/// <summary>
		/// Content is used instead of Ok, so the string is sent as-is rather than being serialized
		/// again as a JSON string literal.
		/// </summary>
		private ContentResult RawJson (string value) =>
			Content (value ?? string.Empty, "application/json; charset=utf-8");

		/// <summary>
		/// Generic over the list type, so both list endpoints share one mapping:
		/// BadRequestException becomes 400 ERR400 with its message, and any other non-cancellation
		/// exception becomes 500 ERR500 with the caller's message.
		/// </summary>
		private async Task<IActionResult> ListResult<T> (Func<Task<T>> load, string errorMessage)
		{
			try
			{
				var result = await load ().ConfigureAwait (false);
				return Ok (result);
			}
			catch (BadRequestException ex)
			{
				return BadRequest (new ApiErrorResponse (ex.Message, "ERR400"));
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse (errorMessage, "ERR500"));
			}
		}

		/// <summary>
		/// The rate limit is checked before validation. A sort that is null, empty or only
		/// whitespace, such as "  ", gives 400 without calling save.
		/// </summary>
		private async Task<IActionResult> SortResult (string sort, Func<string, Task<string>> save, string errorMessage)
		{
			try
			{
				if (IsRateLimited ())
					return TooManyRequests ("Rate limit exceeded");

				if (string.IsNullOrWhiteSpace (sort))
					return BadRequest (new ApiErrorResponse ("Sort is required", "ERR400"));

				var savedSort = await save.Invoke (sort).ConfigureAwait (false);
				return Ok (new Dictionary<string, string>
				{
					["sort"] = savedSort
				});
			}
			catch (BadRequestException ex)
			{
				return BadRequest (new ApiErrorResponse (ex.Message, "ERR400"));
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				return StatusCode (StatusCodes.Status500InternalServerError, new ApiErrorResponse (errorMessage, "ERR500"));
			}
		}

		/// <summary>
		/// Body of the two sort-preference endpoints; Sort carries the requested sort value as
		/// text.
		/// </summary>
		public sealed class SortRequest
		{
			public string Sort { get; set; }
		}

		public sealed class ReorderRequest
		{
			/// <summary>
			/// Form ids in the order the user wants; the list must contain at least one id to pass
			/// Reorder's check.
			/// </summary>
			public List<Guid> OrderedFormIds { get; set; }
		}
	}
}

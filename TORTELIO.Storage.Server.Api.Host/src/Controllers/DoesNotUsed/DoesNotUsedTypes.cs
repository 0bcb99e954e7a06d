/*
 * Declares small request, settings and result shapes, plus a search contract built on
 * SearchRequest and the searcher's response types. None of them holds logic beyond storing values.
 */
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	// Types the disabled controllers of this folder name; nothing else uses them.

	public interface IRoomSettings
	{
		bool IsAllowInviteAllMembers { get; }

		bool IsEnableLink { get; }
	}

	public enum ChatRoomInviteStateEnum
	{
		New,
		Exists
	}

	public enum MediaType
	{
		Media,
		Photo,
		Video,
		Audio
	}

	public sealed class PinChatRequest
	{
		public string Member { get; set; }
	}

	public class ResultData<T>
	{
		/// <summary>
		/// The wrapped value is set once through the constructor and is read-only afterwards.
		/// </summary>
		public ResultData(T data) => Data = data;

		public T Data { get; }
	}

	public interface IEntitySearchService
	{
		SearchResponse Search(SearchRequest request);

		SearchCountResponse[] GetCounters(SearchRequest request);
	}
}

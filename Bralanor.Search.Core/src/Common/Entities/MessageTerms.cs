/*
 * Stores a message with its term frequencies keyed by term id and its cluster, and lazily builds a
 * cached set of at most 30 terms with the highest TfIdf.
 */
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities.Terms;

namespace Bralanor.Search.Core.Common.Entities
{
	/// <summary>
	/// Набор терминов в теме сообщения и их частота
	/// </summary>
	public sealed class MessageTerms
	{
		/// <summary>
		/// Идентификатор сообщения
		/// </summary>
		public long Id { get; set; }
		public string Message { get; set; }

		public Dictionary<long, MessageTermFrequency> Terms { get; set; }
		public double SumTfIdf { get; set; }

		/// <summary>
		/// Кластер сообщения сообщения и его вероятность
		/// </summary>
		public Cluster Cluster { get; set; }

		/// <summary>
		/// Orders by Id ascending, so Id 5 against 7 gives -1.
		/// </summary>
		public int CompareTo(MessageTerms obj)
		{
			if (Id > obj.Id) return 1;

			if (Id < obj.Id) return -1;

			return 0;
		}

		private Dictionary<long, MessageTermFrequency> _topTfIdfs;
		/// <summary>
		/// The first call computes the top terms; later calls return the cached dictionary even if
		/// Terms has changed since.
		/// </summary>
		public Dictionary<long, MessageTermFrequency> GetTopTfIdfs()
		{
			if (_topTfIdfs == null)
			{
				CalcTfIdf();
			}
			return _topTfIdfs;
		}

		private void CalcTfIdf()
		{
			int articlesCount = 1;

			// With articlesCount fixed at 1, the division leaves the TfIdf order unchanged.
			MessageTermFrequency[] terms = Terms.Values.OrderByDescending(o => o.TfIdf / articlesCount)
			                                      .Take(30)
			                                      .ToArray();
			bool isBigTerms = false;
			Dictionary<long, MessageTermFrequency> topTerms = new Dictionary<long, MessageTermFrequency>();
			// topTerms is empty here, so any first term sets isBigTerms and stops the loop; only
			// an empty Terms yields an empty result.
			foreach (MessageTermFrequency item in terms)
			{
				if (topTerms.ContainsKey(item.TermId)) continue;
				isBigTerms = true;
				topTerms = new Dictionary<long, MessageTermFrequency>(30);
				break;
			}

			if (isBigTerms)
			{
				// Each copy gets Count 1; Add throws if two values share a TermId.
				foreach (MessageTermFrequency term in terms)
				{
					// считаем Tfidf
					topTerms.Add(
						term.TermId,
						new MessageTermFrequency(term.TermFrequency) {TfIdf = term.TfIdf, Count = 1}
					);
				}
			}
			_topTfIdfs = topTerms;
		}

		public override string ToString()
		{
			return Message;
		}
	}
}

using System.Collections.Generic;

using Bralanor.Search.Core.Searcher.Entities;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Core.Searcher;

/// <summary>
/// Предварительная нормализация дерева <see cref="BooleanQuery"/> <b>перед выполнением</b>.
/// </summary>
/// <remarks>
/// Уплощение «однокомпонентных» оболочек вида <c>MUST(bq)</c>: клозы вложенного запроса
/// поднимаются на уровень выше, а цепочки <c>MUST</c>-обёрток с единственной клозой
/// заменяются встроенным запросом. Термы длинных слов заменяются эквивалентной
/// SHOULD-обвязкой из фразы и исходного терма.
/// </remarks>
internal static class QueryTreeSimplifier
{
	/// <summary>Предел глубины рекурсии/этапов (защита от нештатных циклических/глубоких структур).</summary>
	private const int MaxDepth = 64;

	/// <summary>Нормализует дерево запроса.</summary>
	internal static void Simplify(BooleanQuery? query)
	{
		// Filled or already processed queries are left untouched, and so are such inner queries
		// during flattening.
		if (query is null || query.IsFill || query.IsProcessed)
		{
			return;
		}

		SimplifyNode(query, depth: 0);
	}

	/// <summary>Незаполненный терм длинного слова без символов <c>*</c>/<c>?</c>.</summary>
	private static bool IsLongWord(TermQuery term)
	{
		string word = term.Word;
		return !term.IsFill && !string.IsNullOrEmpty(word) && TermLengthLimit.IsLong(word.Length)
			&& word.IndexOfAny(new[] { '*', '?' }) < 0;
	}

	/// <summary>Собирает эквивалентную SHOULD-обвязку: фраза из таких же токенов ИЛИ исходный терм.</summary>
	private static Query CreateLongWordQuery(TermQuery term)
	{
		string phrase = string.Join(" ", TermLengthLimit.SplitQueryWord(term.Word));

		var symbolsQuery = new BooleanQuery();
		symbolsQuery.Add(new PhraseQuery(term.Field, phrase), Occur.SHOULD);
		symbolsQuery.Add(term, Occur.SHOULD);
		return symbolsQuery;
	}

	/// <summary>
	/// Пока у узла единственная клоза MUST(BooleanQuery), поднимает клозы вложенного запроса на уровень выше.
	/// Затем обходит клозы, расщепляет длинные слова и рекурсивно обрабатывает дочерние запросы.
	/// </summary>
	private static void SimplifyNode(BooleanQuery query, int depth)
	{
		IList<BooleanClause>? clauses = query.Clauses;
		// Read-only clause lists cannot be rewritten in place, so such a node is left as it is.
		if (clauses is null || clauses.IsReadOnly || depth > MaxDepth)
		{
			return;
		}

		// Подряд идущие MUST(BooleanQuery) с единственной клозой укорачиваются до одного уровня.
		int steps = 0;
		// The loop runs at most MaxDepth times, so an inner query that leads back to this node
		// cannot spin forever.
		while (steps++ < MaxDepth && clauses.Count == 1)
		{
			BooleanClause only = clauses[0];
			if (only is null || only.Occur != Occur.MUST)
			{
				break;
			}
			if (only.Query is not BooleanQuery inner
				|| ReferenceEquals(inner, query)
				|| inner.IsFill || inner.IsProcessed)
			{
				break;
			}
			IList<BooleanClause>? inners = inner.Clauses;
			if (inners is null || inners.Count <= 0)
			{
				break;
			}
			// The inner clauses are copied out before Clear, because the inner list may be the
			// same object as this node's list; clearing first would lose them.
			BooleanClause[] innerList = new BooleanClause[inners.Count];
			inners.CopyTo(innerList, 0);
			clauses.Clear();
			foreach (BooleanClause c in innerList) { clauses.Add(c); }
		}

		// Обход по всем клозам.
		for (int i = 0; i < clauses.Count; i++)
		{
			BooleanClause? clause = clauses[i];
			if (clause is null)
			{
				continue;
			}

			// Raw-терм длинного слова заменяется эквивалентной фразово-термовой обвязкой.
			if (clause.Query is TermQuery term && IsLongWord(term))
			{
				// The original term is kept as a SHOULD branch next to the phrase, so documents
				// holding the word whole still match; the wrapper is not simplified further here,
				// since the loop moves on with continue.
				clause.Query = CreateLongWordQuery(term);
				continue;
			}

			// Разматывание цепочки MUST-обёрток с единственной клозой.
			if (clause.Occur == Occur.MUST)
			{
				int hops = 0;
				while (true)
				{
					if (clause.Query is not BooleanQuery child || child.IsFill || child.IsProcessed)
					{
						break;
					}
					IList<BooleanClause>? innerClauses = child.Clauses;
					if (innerClauses is null || innerClauses.Count != 1)
					{
						break;
					}
					BooleanClause unwrapped = innerClauses[0];
					if (unwrapped is null
						|| unwrapped.Occur != Occur.MUST
						|| unwrapped.Query is null
						|| ReferenceEquals(unwrapped.Query, child)
						|| hops++ >= MaxDepth)
					{
						break;
					}
					// Only the clause's query is replaced, so this clause keeps its MUST occur;
					// MUST(MUST(MUST(x))) ends as MUST(x).
					clause.Query = unwrapped.Query;
				}

				if (clause.Query is TermQuery longTerm && IsLongWord(longTerm))
				{
					clause.Query = CreateLongWordQuery(longTerm);
					continue;
				}
			}

			// Обработка вложенного BooleanQuery (рекурсивно снижаем глубину).
			if (clause.Query is BooleanQuery child2 && !ReferenceEquals(child2, query))
			{
				// Depth grows by one per level; past MaxDepth a node returns unchanged.
				SimplifyNode(child2, depth + 1);
			}
		}
	}
}

using System.Collections.Generic;
using System.IO;
using System.Threading;
using Bralanor.Search.Core.Common.Entities.Terms;
using Bralanor.Search.Core.Common.Repositories.Interfaces;

namespace Bralanor.Search.Core.Indexes.Segments;

/// <summary>
/// One term repository handed to every shard of a segment index. The shards use it as their
/// own, but it belongs to the index: disposing it through a shard leaves it open.
/// </summary>
internal sealed class SharedTermRepository : ITermRepository
{
	private readonly ITermRepository _repository;

	public SharedTermRepository(ITermRepository repository)
	{
		_repository = repository;
	}

	public List<Term> GetAll() => _repository.GetAll();
	public Term Get(string term) => _repository.Get(term);
	public Term GetOrAdd(string term, bool isUpperCase) => _repository.GetOrAdd(term, isUpperCase);
	public Term Get(long id) => _repository.Get(id);
	public List<Term> Get(List<long> ids) => _repository.Get(ids);
	public void Add(List<string> items) => _repository.Add(items);
	public List<Term> Find(string word) => _repository.Find(word);
	public void Save() => _repository.Save();
	public bool IsReady() => _repository.IsReady();
	public void Clear() => _repository.Clear();
	public void TryLoad(CancellationToken? cancellationToken = default) => _repository.TryLoad(cancellationToken);
	public string ErrorMessage => _repository.ErrorMessage;
	public TermRepositoryInfo GetInfo() => _repository.GetInfo();
	public void Export(Stream stream) => _repository.Export(stream);
	public void Import(Stream stream) => _repository.Import(stream);

	public void Dispose()
	{
	}
}

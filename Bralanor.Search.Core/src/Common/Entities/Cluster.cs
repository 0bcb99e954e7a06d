/*
 * Groups posts, keyed by Id, into a cluster that keeps summed per-term TfIdf totals and a top
 * vector of at most 20 terms. The constructors and MoveTo feed posts through Init, which adds them
 * in init mode and computes the vector once. The public Add instead marks the cluster changed,
 * bumps ChangesCount and recomputes the vector after each accepted post. Every newly accepted post
 * gets this cluster as its back-reference, and status moves only through ChangeStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralanor.Search.Core.Common.Entities.Terms;

namespace Bralanor.Search.Core.Common.Entities;

public class Cluster
{
    private readonly string _title;
    /// <summary>
    /// Upper bound on the number of terms CalcTfIdf keeps in the top vector.
    /// </summary>
    private const int ClusterVectorSize = 20;
    public Status Status { get; protected set; }

    /// <summary>
    /// Builds a New cluster from two posts, titled by the first post's message.
    /// </summary>
    public Cluster(MessageTerms post1, MessageTerms post2) : this(Status.New, new[] { post1, post2 }, post1.Message)
    {
    }

    private readonly object _sync = new();
    private List<MessageTerms> _newPosts = new();
    private readonly object _syncChangeStatus = new();

    /// <summary>
    /// Makes an empty cluster with only an Id: Status keeps the enum's default value,
    /// FirstCorePosts stays null and no vector is computed.
    /// </summary>
    public Cluster(long id)
    {
        Id = id;
        TfIdfsDict = new Dictionary<long, MessageTermFrequency>();
        Posts = new Dictionary<long, MessageTerms>();
    }

    private Dictionary<long, MessageTerms> Posts { get; set; }

    public int PostsCount => Posts.Count;

    public MessageTerms TitlePost { get; set; }

    public string Title { get; set; }

    public List<MessageTerms> FirstCorePosts { get; protected set; }

    /// <summary>
    /// posts must hold at least one item, because the title is read from the first one's Message.
    /// </summary>
    public Cluster(Status status, MessageTerms[] posts) : this(status, posts, posts.FirstOrDefault().Message)
    {
    }

    public Cluster(Status status, MessageTerms[] posts, string title)
    {
        _title = title;
        Status = status;
        TfIdfsDict = new Dictionary<long, MessageTermFrequency>();
        FirstCorePosts = new List<MessageTerms>();
        Posts = new Dictionary<long, MessageTerms>();

        // Only a New cluster records the first post as TitlePost and keeps all given posts as core
        // posts; ChangesCount rises by one here, not once per post.
        if (status == Status.New)
        {
            ChangesCount++;
                
            if (posts != null && posts.Any())
            {
                TitlePost = posts.FirstOrDefault();
                FirstCorePosts.AddRange(posts);
            }
        }

        Init(posts);
    }

    private void Init(IEnumerable<MessageTerms> posts)
    {
        // Reuses the array when one is passed, otherwise materializes the sequence so it is
        // enumerated once.
        var messageTerms = posts as MessageTerms[] ?? posts.ToArray();

        if (!messageTerms.Any())
            return;

        foreach (var post in messageTerms)
            Add(post, true);

        // Computed after the loop so a batch of posts rebuilds the vector once rather than per
        // post.
        CalcTfIdf();
    }

    public void Add(MessageTerms post)
    {
        Add(post, false);
    }

    /// <summary>
    /// Posts are keyed by Id, so a post whose Id is already present is ignored entirely, terms
    /// included.
    /// </summary>
    private void Add(MessageTerms post, bool init)
    {
        lock (_sync)
        {
            lock (_sync)
            {
                // Checked under the lock because another thread may add the same Id at the same
                // time.
                if (!Posts.ContainsKey(post.Id))
                {
                    post.Cluster = this;
                    _newPosts.Add(post);
                    Posts.Add(post.Id, post);
                    var topTfIdfs = post.Terms.Values;

                    AddTfidf(topTfIdfs);
                            
                    // Outside init mode each accepted post updates status, counter and vector at
                    // once; in init mode Init does the vector work after the whole batch.
                    if (!init)
                    {
                        // A New or Deleted cluster keeps its status here, since ChangeStatus does
                        // not let Changed replace either.
                        ChangeStatus(Status.Changed);
                        ChangesCount++;
                        CalcTfIdf();
                    }
                }
            }
        }
    }

    //перевод кластера в статус Изменится
    public void ChangeStatus(Status changed)
    {
        // Changed applies unless the current status is New or Deleted; New applies unless it is
        // Changed or Deleted; Deleted always applies; Default applies unless it is New, so even a
        // Deleted cluster can return to Default.
        lock (_syncChangeStatus)
        {
            switch (changed)
            {
                case Status.Changed:
                    if (Status != Status.New && Status != Status.Deleted)
                    {
                        Status = changed;
                    }
                    break;
                case Status.New:
                    if (Status != Status.Changed && Status != Status.Deleted)
                    {
                        Status = changed;
                    }
                    break;
                case Status.Deleted:
                    Status = changed;
                    break;
                case Status.Default:
                    if (Status != Status.New)
                    {
                        Status = changed;
                    }
                    break;
                default:
                    break;
            }
        }
    }
    //количество изменений при создании кластера добавлять по числу постов
    public int ChangesCount { get; set; }

    /// <summary>
    /// Merges per-term values into TfIdfsDict by term id: a first sighting stores a fresh entry
    /// with the post's TfIdf, later ones add to it, so TfIdf 0.3 and 0.5 from two posts give 0.8. A
    /// null sequence is ignored.
    /// </summary>
    public void AddTfidf(IEnumerable<MessageTermFrequency> topTfIdfs)
    {
        if (topTfIdfs != null)
        {
            foreach (var tf in topTfIdfs)
            {
                var id = tf.TermFrequency.Value.Id;

                if (!TfIdfsDict.ContainsKey(id))
                {
                    var val = new MessageTermFrequency(new TermMatchFound(tf.TermFrequency))
                    {
                        Count = 1,
                        TfIdf = tf.TfIdf
                    };
                    val.Increment(tf.Count);
                    TfIdfsDict.Add(id, val);
                }
                else
                {
                    var o = TfIdfsDict[id];
                    o.TfIdf = o.TfIdf + tf.TfIdf;
                    o.Increment(tf.Count);
                }
            }
        }
    }
    public long Id { get; set; }

    public Dictionary<long, MessageTermFrequency> TfIdfsDict { get; set; }
    public double SumTfIdf { get; set; }

    private Dictionary<long, MessageTermFrequency> _topTfIdfs = new();
    /// <summary>
    /// Returns the live dictionary, not a copy; CalcTfIdf swaps in a new instance when the top
    /// terms change, so a held reference can go stale.
    /// </summary>
    public Dictionary<long, MessageTermFrequency> GetTopTfIdfs()
    {
        return _topTfIdfs;
    }

    public double SumTfIdfs { get; protected set; }
    //Формируем пвекторы частотность слов в кластере.
    private void CalcTfIdf()
    {
        // Ranks terms by summed TfIdf over the post count and keeps the first 20.
        int articlesCount = Posts.Count;
        var slectItems = TfIdfsDict.Values
            .OrderByDescending(o => o.TfIdf / articlesCount)
            .Take(ClusterVectorSize)
            .ToArray();

        bool isChanged = false;
        // The vector is rebuilt only if some selected term is missing from the current one;
        // otherwise the old entries and SumTfIdfs stay as they are.
        foreach (var item in slectItems)
        {
            if (!_topTfIdfs.ContainsKey(item.TermId))
            {
                isChanged = true;
                _topTfIdfs = new Dictionary<long, MessageTermFrequency>(ClusterVectorSize);
                break;
            }
        }
        if (isChanged)
        {
            foreach (var item in slectItems)
            {
                _topTfIdfs.Add(item.TermId, new MessageTermFrequency(item.TermFrequency) { TfIdf = item.TfIdf, Count = 1 });
            }
                
            // Total TfIdf of the kept terms, recomputed only on a rebuild.
            SumTfIdfs = _topTfIdfs.Values.ToList().Sum(o => o.TfIdf);
        }
            
    }

    /// <summary>
    /// A new list, so the caller's copy does not change when posts are added or cleared later.
    /// </summary>
    public IEnumerable<MessageTerms> GetPosts()
    {
        return new List<MessageTerms>(Posts.Values);
    }

    /// <summary>
    /// Pulls every post of source in through Init, so this cluster's status is not changed, adds
    /// the moved count to both clusters' ChangesCount and empties source's post map.
    /// </summary>
    public void MoveTo(Cluster source)
    {
        var posts = source.GetPosts().ToList();
        Init(posts);

        ChangesCount += posts.Count;
        source.ChangesCount += posts.Count;

        source.PostsClear();
    }

    /// <summary>
    /// Clears only the post map, under the same lock Add uses; term totals and the top vector stay.
    /// </summary>
    public void PostsClear()
    {
        lock (_sync)
        {
            Posts.Clear();
        }
    }
}

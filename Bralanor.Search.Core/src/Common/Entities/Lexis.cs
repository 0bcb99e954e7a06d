/*
 * Represents one lemma or word form: Text is the word, Main links a form to its main lemma and is
 * null for the main one. A lock-guarded map holds the forms by spelling key, so a repeated key
 * keeps only the latest form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralanor.Search.Core.Common.Entities;

//вспомогательный класс для леммы
public sealed class Lexis
{
    public string Text;
    private readonly Dictionary<string, string> _dictionary;
    private readonly object _lock = new Object();

    public Lexis(string text, int capacity = 5)
    {
        Text = text;
        _dictionary = new Dictionary<string, string>(capacity);
    }

    public LexisType Type { get; set; }

    public Lexis Main { get; set; }

    public IEnumerable<string> Forms { 
        get
        {
            lock (_lock)
            {
                return _dictionary.Values.ToList();
            }
        }
    }

    public void AddForms(IEnumerable<string> forms)
    {
        lock (_lock)
        {
            foreach (var form in forms)
            {
                if (!string.IsNullOrEmpty(form))
                {
                    // Keys are upper-cased, so forms differing only by case collapse into one
                    // entry holding the last spelling.
                    var lower = form.ToUpperInvariant();
                    _dictionary[lower] = form;
                }
            }
        }
    }

    public void AddForm(string form, bool toUpper=true)
    {
        if (string.IsNullOrEmpty(form))
        {
            return;
        }

        // With toUpper false the form is its own key, for callers that already upper-cased it.
        var key = toUpper ? form.ToUpperInvariant() : form;
        lock (_lock)
        {
            _dictionary[key] = form;
        }
    }
}

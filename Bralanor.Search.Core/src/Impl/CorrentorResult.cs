/*
 * One candidate correction: its words in order and its distance score.
 */
using System.Collections.Generic;

namespace Bralanor.Search.Core.Impl;

internal sealed class CorrentorResult
{
    public List<string> Words = new(10);
    public double Distance;
}

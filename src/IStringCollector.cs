/*
 * Declares a collector that takes strings one at a time or as a sequence.
 */
using System.Collections.Generic;

public interface IStringCollector
{
    void Add(string fileName);
    void Add(IEnumerable<string> paths);
}

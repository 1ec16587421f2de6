/*
 * Builds a result element from one XML result, or from several with per-element user tags.
 */
using System.Collections.Generic;
using System.Xml.Linq;

public interface IResultBuilder
{
    XElement BuildResult(XElement xmlResult, TransformOptions options);
    XElement BuildResult(IEnumerable<XElement> xmlResults, Dictionary<XElement, string> userTags, TransformOptions options);
}

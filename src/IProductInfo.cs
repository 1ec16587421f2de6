/// <summary>
/// A name and value pair, written as one setting row by BenchmarkConfigWriter.
/// </summary>
public interface IProductInfo
{
    string Name();
    string Value();
}

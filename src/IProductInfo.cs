/// <summary>
/// A name and value pair, written as one setting row by BenchmarkConfigWriter.
/// </summary>
public interface IProductInfo
{
    string ProductName();
    string ProductVersion();
}

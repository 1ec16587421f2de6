public interface ITextStore
{
    void Open(string archive);
    byte[] GetDataFromArchive(string fileName);
    string JoinText(string fileName, string destinationPath);
    void Append(string destinationPath);
    void Reset();
}

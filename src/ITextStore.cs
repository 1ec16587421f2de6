/// <summary>
/// Opens an archive, reads or extracts files from it, and deletes the extracted copies.
/// </summary>
public interface ITextStore
{
    void Open(string archive);
    byte[] GetDataFromArchive(string fileName);
    string ExtractFile(string fileName, string destinationPath);
    void ExtractAll(string destinationPath);
    void DeleteExtracted();
}

/*
 * Declares a store that saves text, bytes or value bags, pairs getter and setter overloads for
 * metadata, and uploads results.
 */
using System.IO;

public interface IProfileStore : IResultTarget
{
    void Save(string pText);
    void Delete(string pName);
    void Save(byte[] pData);
    string Name();
    void Name(string pName);
    string Path();
    void Path(string pPath);
    string Title();
    void Title(string pTitle);
    string Owner();
    void Owner(string pOwner);
    string Description();
    void Description(string pDescription);
    void Save(IValueBag pValues);
    void StartUploadWithToken(string pToken);
    string UploadError();
    string ResultPageUrl();
    void ResultPageUrl(string pUrl);
    void LoadResultFile(string pPath);
    string ResultFilePath();
    string GetResultFile();
    /// <summary>
    /// Both upload starts return void, so the outcome is read through IsUploading, IsResultUploadOK
    /// and UploadError.
    /// </summary>
    void StartUpload();
    bool IsUploading();
    bool IsResultUploadOK();
}

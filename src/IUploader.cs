/// <summary>
/// Tries a keyed upload; out parameters report key validity, a message and a URL.
/// </summary>
public interface IUploader
{
    bool TryUpload(string p_key, string p_benchmark_version, string p_systeminfo_version, string p_locale, out bool p_key_valid, out string p_ui_message, out string p_url);
}

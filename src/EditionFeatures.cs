/*
 * Decides which edition a certificate string earns and returns the result as an XML Features
 * element with an Edition entry and a Watermark entry. BuildFeatures parses the string into a
 * ProductKey and first checks its hash against a developer hash set. For a valid, non-excluded key
 * of the expected product, it then runs an optional online check through the upload wrapper set up
 * in the constructor, plus one of two arithmetic self-checks chosen by the key's feature code.
 * Both hash sets are filled at construction and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Linq;

internal sealed class EditionFeatures
{
    /// <summary>
    /// Created once in the constructor; BuildFeatures skips the online check when it is null.
    /// </summary>
    private IUploader m_CipherWrapper;

    /// <summary>
    /// A hash listed here makes IsExcludedCert true, so such a key gets an empty edition whatever
    /// its feature code, unless its hash is also in the developer set.
    /// </summary>
    private HashSet<string> m_AdvancedFeatureHashes = new HashSet<string>() {
        "dWVqfYcyBvpwZOjhJppQmNhlXPg=",
        "4WK08/2MCY64UzSkIiLtoI7sL5o=",
        "7XplFfYVtJHqCCCcGyLm7bG0LSw=",
        "kSgNdHXCKftalr0aEJ2mqAMwI+c=",
        "rXkI4HPButXmW4oqhNc/FY8H+p4=",
        "i/1UbG1MqP3O1U/q4Lksfo+pXa8=",
        "WiyHuYYVPGzpfVqelwEp/s3Pggo="
    };

    /// <summary>
    /// A key whose hash appears here is reported as the Developer edition before any validity or
    /// product check runs.
    /// </summary>
    private HashSet<string> m_DeveloperKeyHashes = new HashSet<string>() {
        // ********* Developer keys
        "8avkMzAYkGk6Te/fNdrMmjWopaM=",
        "m9SHYNABW74nd7pPd6zvkLp1ROo=",
        "qJqujozZlPiNHmb6yV1fOZ3e0oY=",
        "mzdwVUjqILM+l7HxKDP5YsElCy8=",
        "FZuTc9NKKW0ZLGgK5YIthTqHlnI=",
        "/q91kghMZuybVtT9BbCWp10Oc84=",
        "lxAJx6b+hGkdOhw66no6+8j+o5c=",
        "kTE1eAkXLcCdVUBWcLJWI+vRmr8=",
        "ArR+T+Avfgwt3VV2d8CcU926jR0=",
        "5dapy6NuDKp7mmMV1ykfgA7eXWo=",
        "jZjtbcp0bZu7aQR+yqsC4O0NBfY=",
        "fQSUsTP62rISHVkiStTfRUV2zVk=",
        "xqMfi0IQOpMgfTXVxtWV2+CqamQ=",
        "bZVZYHnwbTaZB1yqDp/IiVNUN5M=",
        "G8xSbxd7RHbRI0cIhleIN2CZ7RU=",
        "TQCvkAgkpLfuqMUGzdSOQ3I0K/s=",
        "xtg6om3PUG7mmKmaj/LnseFvEUo=",
        "S/dotA8OfIDQcwLR4BvHmAOmEmk=",
        "Y39KQtqdrfgzzHgIcNBSXiwP+Y0=",
        "HEahPC9gMIZCBNW7LB+voICSBuw="
    };

    public EditionFeatures()
    {
        // One upload address is registered per endpoint: Primary, Beta and LocalHost. The cast
        // requires the wrapper to also implement IResultTarget.
        m_CipherWrapper = ChecksumFactory.GetCipherWrapper();
        ((IResultTarget)m_CipherWrapper).SetUploadUrl(MessageEndpoint.Primary,  "http://results.example/messaging/3dm11");
        ((IResultTarget)m_CipherWrapper).SetUploadUrl(MessageEndpoint.Beta,     "http://devtest.example/messaging/3dm11");
        ((IResultTarget)m_CipherWrapper).SetUploadUrl(MessageEndpoint.LocalHost, "http://localhost/messaging/3dm11");
    }

    /// Generate the xml result for personal feature certificates
    public XElement BuildFeatures(string certificate, bool shouldVerifyCertificate, string username, string id, string orderNumber, out string message, out string eodRequestId)
    {
        // Both out values start empty, so callers get empty strings whenever no online check runs.
        message = ""; eodRequestId = "";
        bool verified = false;

        ProductKey cert = new ProductKey(certificate);
        string edition = "Basic";
        string watermark = "";

        // The developer check comes before IsValid, so a developer hash wins even for a key that
        // would fail validation.
        watermark = GetWatermarkResult(cert);

        // Developer keys get the Developer edition and the watermark text is cleared, so the
        // Watermark entry is empty in this branch too.
        if (watermark.Length > 0)
        {
            // Don't award any feature if Developer watermark is on
            edition = "Developer";
            watermark = "";
        }
        else if (cert.IsValid() && !IsExcludedCert(cert) && cert.GetProduct() == "3D11")
        {
            // Check if we can award the certificate a feature
            bool onlineVerified = false; bool awardable = false;

            // The online check runs only when it is requested and a wrapper exists. If
            // verification is requested but there is no wrapper, onlineVerified stays false and
            // the PRO branch cannot succeed.
            if (shouldVerifyCertificate && m_CipherWrapper != null)
            {
                onlineVerified = m_CipherWrapper.TryUpload(cert.GetOrderNumber(),
                                                                    username, id, orderNumber, out awardable, out message, out eodRequestId);
                // A failed upload replaces whatever message TryUpload wrote with a generic
                // connectivity hint.
                if (!onlineVerified)
                    message = "Online verification failed. Please verify that there is a working internet connection and try again.";
            }
           
            // Check advanced certificate 
            if (cert.GetFeature() == "ADV" && IsAdvancedCert(cert))
            {
                // ADV keys need only the arithmetic check; the online result does not affect them.
                verified = true;
                edition = "Advanced";
            }
            else if (cert.GetFeature() == "PRO" && IsProfessionalCert(cert) && ((onlineVerified && awardable) || !shouldVerifyCertificate))
            {
                // PRO keys also need an upload that succeeded and reported awardable, unless
                // verification was not requested. For example, onlineVerified true with awardable
                // false leaves the edition empty.
                verified = true;
                edition = "Professional";
            }

            // Any other feature code, or a failed check, yields an empty edition rather than a
            // fallback.
            if (!verified)
                edition = "";

        }
        else
            edition = "";

        // The result is a Features element with two Feature children, each holding a Name and a
        // Value: Edition first, then Watermark.
        XElement features = new XElement("Features");

        XElement feature = new XElement("Feature");
        XElement feature_name = new XElement("Name");
        feature_name.Value = "Edition";
        feature.Add(feature_name);
        XElement feature_value = new XElement("Value");
        feature_value.Value = edition;
        feature.Add(feature_value);

        features.Add(feature);

        XElement feature2 = new XElement("Feature");
        XElement feature_name2 = new XElement("Name");
        feature_name2.Value = "Watermark";
        feature2.Add(feature_name2);
        XElement feature_value2 = new XElement("Value");
        feature_value2.Value = watermark;
        feature2.Add(feature_value2);

        features.Add(feature2);

        return features;
    }

    ///Checks if an Advanced certificate stub is valid
    private bool IsAdvancedCert(ProductKey cert)
    {
        // Indices up to 23 are read, so Observere must return at least 24 values. Each test
        // recomputes one position from other positions and reduces it modulo MaxValue.
        int[] obs = cert.Observere();
        int NILVal = cert.MaxValue();

        // Inside each parenthesis the additions and subtraction run before the XOR, because ^
        // binds looser than + and -. For example, 5 + 3 - 2 ^ 4 is 6 ^ 4, which is 2. The modulo
        // then applies to the whole parenthesised value.
        int test1 = (287 + obs[15] + obs[2] + obs[5] - obs[18] ^ obs[16])          % NILVal;
        int test2 = (611 + obs[13] + obs[23] + obs[20] - obs[0])                   % NILVal;
        int test3 = (574 + obs[3] + obs[21] + obs[23] - obs[20] ^ obs[15])         % NILVal;
        int test4 = (932 + obs[18] + obs[13] + obs[0] - obs[5] ^ obs[2] ^ obs[3])  % NILVal;
        int test5 = (773 + obs[16] + obs[0] + obs[18] - obs[21])                   % NILVal;
        int test6 = (616 + obs[23] + obs[5] + obs[16] - obs[2])                    % NILVal;
        int test7 = (805 + obs[3] + obs[13] + obs[20] - obs[15] ^ obs[5])           % NILVal;
        int test8 = (463 + obs[2] + obs[3] + obs[20] - obs[0])                     % NILVal;
        int test9 = (388 + obs[21] + obs[18] + obs[16] - obs[13] ^ obs[15])         % NILVal;

        // All nine positions must match; any single mismatch rejects the key.
        return (
        obs[1] == test1 &&
        obs[6] == test2 &&
        obs[7] == test3 &&
        obs[8] == test4 &&
        obs[10] == test5 &&
        obs[11] == test6 &&
        obs[12] == test7 &&
        obs[17] == test8 &&
        obs[22] == test9);
    }

    ///Checks if Professional certificate stub is valid
    private bool IsProfessionalCert(ProductKey cert)
    {
        // Indices up to 28 are read, so Observere must return at least 29 values. The same
        // precedence rule as in IsAdvancedCert applies.
        int[] obs = cert.Observere();
        int NILVal = cert.MaxValue();

        int test1 = (738 + obs[10] + obs[9] + obs[7] - obs[2] ^ obs[25])        % NILVal;
        int test2 = (349 + obs[1] + obs[18] + obs[10] - obs[18])                % NILVal;
        int test3 = (991 + obs[28] + obs[22] + obs[18] - obs[7] ^ obs[19])      % NILVal;
        int test4 = (311 + obs[19] + obs[2] + obs[1] - obs[6] ^ obs[28] ^ obs[24])  % NILVal;
        int test5 = (486 + obs[3] + obs[24] + obs[20] - obs[20])                % NILVal;
        int test6 = (902 + obs[20] + obs[28] + obs[19] - obs[24])               % NILVal;
        int test7 = (670 + obs[6] + obs[3] + obs[9] - obs[3] ^ obs[10])         % NILVal;
        int test8 = (297 + obs[4] + obs[2] + obs[24] - obs[1])                  % NILVal;
        int test9 = (437 + obs[7] + obs[4] + obs[6] - obs[4] ^ obs[9])          % NILVal;
        int test10 = (981 + obs[25] + obs[22] + obs[25] - obs[22])              % NILVal;

        // All ten checked positions must equal their computed values.
        return (
        obs[0] == test1 &&
        obs[8] == test2 &&
        obs[12] == test3 &&
        obs[13] == test4 &&
        obs[14] == test5 &&
        obs[15] == test6 &&
        obs[16] == test7 &&
        obs[21] == test8 &&
        obs[26] == test9 &&
        obs[27] == test10);
    }

    /// Check if the certificate hash is in the excluded pattern list
    private bool IsExcludedCert(ProductKey cert)
    {
        // Exclusion is by exact hash string match against m_AdvancedFeatureHashes.
        return m_AdvancedFeatureHashes.Contains(cert.GetHash());
    }

    /// Generate watermark for developer certificate else empty
    private string GetWatermarkResult(ProductKey cert)
    {
        // Returns DEV only for an exact match in m_DeveloperKeyHashes; BuildFeatures treats any
        // non-empty result as a developer key.
        string hash = cert.GetHash();
        if (!m_DeveloperKeyHashes.Contains(hash))
            return "";
        return "DEV";
    }
}

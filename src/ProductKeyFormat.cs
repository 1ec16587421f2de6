using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed partial class ProductKey
{
	// Data
	private static readonly string s_alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
	private const int s_idLength = 7;

	// Functions
	/// <summary>
	/// White space is dropped; the key is valid when its groups have the lengths its type code
	/// gives and every character is in the alphabet.
	/// </summary>
	private void parse(string productKey)
	{
		m_productKeyString = s_whiteSpaces.Replace(productKey ?? string.Empty, string.Empty);
		m_keyGroups = m_productKeyString.Split('-');
		int[] lengths;
		m_isValid = m_keyGroups.Length > 1
			&& m_keyGroupLengths.TryGetValue(m_keyGroups[1], out lengths)
			&& lengths.SequenceEqual(m_keyGroups.Select(group => group.Length))
			&& m_keyGroups.All(group => group.All(c => s_alphabet.IndexOf(c) >= 0));
		if (m_isValid)
		{
			m_productCode = m_keyGroups[0];
			m_typeCode = m_keyGroups[1];
		}
	}

	public bool IsValid()
	{
		return m_isValid;
	}

	public string GetProductCode()
	{
		return m_productCode;
	}

	public string GetTypeCode()
	{
		return m_typeCode;
	}

	public string GetProduct()
	{
		return GetProductCode();
	}

	public string GetFeature()
	{
		return GetTypeCode();
	}

	/// <summary>
	/// The seven characters after the type code, read as a number in the alphabet's base.
	/// </summary>
	public long GetId()
	{
		long id = 0;
		foreach (char c in string.Concat(m_keyGroups).Substring(m_productCode.Length + m_typeCode.Length, s_idLength))
		{
			id = id * s_alphabet.Length + s_alphabet.IndexOf(c);
		}
		return id;
	}

	public string GetOrderNumber()
	{
		return GetId().ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// The characters after the id must be the start of the checksum of what comes before them.
	/// </summary>
	public bool checksumIsValid()
	{
		string body = string.Concat(m_keyGroups);
		int checksumStart = m_productCode.Length + m_typeCode.Length + s_idLength;
		return m_isValid && appendChecksum(body.Substring(0, checksumStart)).StartsWith(body.Substring(checksumStart), StringComparison.Ordinal);
	}

	private string encodeId(long id)
	{
		StringBuilder digits = new StringBuilder();
		do
		{
			digits.Insert(0, s_alphabet[(int)(id % s_alphabet.Length)]);
			id /= s_alphabet.Length;
		}
		while (id > 0);
		return digits.ToString();
	}

	private string padLeft(string text, int length)
	{
		return text.PadLeft(length, s_alphabet[0]);
	}

	/// <summary>
	/// One alphabet character for each byte of the SHA-256 of the text, more than any key type
	/// needs; a key keeps as many as its groups hold.
	/// </summary>
	private string appendChecksum(string checksumBase)
	{
		using (SHA256 sha = SHA256.Create())
		{
			return new string(sha.ComputeHash(Encoding.ASCII.GetBytes(checksumBase)).Select(b => s_alphabet[b % s_alphabet.Length]).ToArray());
		}
	}

	/// <summary>
	/// Base64 of the SHA-1 of the key text.
	/// </summary>
	public string GetHash()
	{
		using (SHA1 sha = SHA1.Create())
		{
			return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(m_productKeyString)));
		}
	}

	/// <summary>
	/// Each character's place in the alphabet, dashes left out.
	/// </summary>
	public int[] Observere()
	{
		return string.Concat(m_keyGroups).Select(c => s_alphabet.IndexOf(c)).ToArray();
	}

	public int MaxValue()
	{
		return s_alphabet.Length;
	}
}

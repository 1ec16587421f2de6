using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

internal sealed partial class ProductKey
{
	// Functions
	public ProductKey(string productCode, string typeCode, long id)
	{
		// The body is productCode, typeCode, the id encoded and padded to 7, then a checksum.
		StringBuilder aChecksumBase = new StringBuilder();
		aChecksumBase.Append(productCode);
		aChecksumBase.Append(typeCode);
		aChecksumBase.Append(padLeft(this.encodeId(id), 7));

		aChecksumBase.Append(appendChecksum(aChecksumBase.ToString()));

		StringBuilder result = new StringBuilder();
		int lastDashIndex = 0;
		// typeCode must be DEV, PRO or ADV, else the lookup throws; the body must cover the group
		// sum. Example: DEV takes 37 characters, 44 with dashes.
		for (int aCounter = 0; aCounter < m_keyGroupLengths[typeCode].Length; aCounter++)
		{
			if( aCounter != 0 )
			{
				result.Append( '-' );
			}
			int length = m_keyGroupLengths[typeCode][aCounter];
			result.Append(aChecksumBase.ToString(lastDashIndex, length));
			lastDashIndex += length;
		}
		
		string resultStr = result.ToString();	
		
		// Parsing the result back and comparing each field catches any mismatch between building
		// and parsing.
		this.parse(resultStr);

		if (!IsValid())
		{
			throw new ArgumentException("Parameter format is wrong");
		}

		if (GetProductCode() != productCode)
		{
			throw new InvalidOperationException("Internal productCode consistency check failed.");
		}

		if (GetTypeCode() != typeCode)
		{
			throw new InvalidOperationException("Internal typeCode consistency check failed.");
		}

		if (GetId() != id)
		{
			throw new InvalidOperationException("Internal id consistency check failed.");
		}

		if (checksumIsValid() == false)
		{
			throw new InvalidOperationException("Internal checksum consistency check failed.");
		}
	}	
	
	/// <summary>
	/// Not checked here; call IsValid before trusting the fields.
	/// </summary>
	public ProductKey( string productKey )
	{
		this.parse(productKey);
	}

	// Data
	private Dictionary<string, int[]> m_keyGroupLengths = new Dictionary<string, int[]>() 
	{
		// Store key group lengths
		{"DEV", new [] {4, 3, 5, 5, 5, 5, 5, 5} },
		{"PRO", new [] {4, 3, 5, 5, 5, 5, 5} },
		{"ADV", new [] {4, 3, 4, 4, 4, 4, 4} }
	};	
	private static readonly Regex s_whiteSpaces = new Regex("\\s+");
	private string m_productKeyString;
	private string[] m_keyGroups;
	private bool m_isValid;
	private string m_productCode = "UNKNOWN";
	private string m_typeCode = "UNKNOWN";
  
	// Functions
	public override string ToString()
	{
		return m_productKeyString;
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Xml.Linq;

public sealed partial class LicenseStore
{
	// Data
	private XElement m_features;
	private string m_installId = string.Empty;

	// Functions
	public LicenseStore()
	{
	}

	public void ReadDocument(string document)
	{
		EditionFeatures builder = new EditionFeatures();
		string unused;
		// Unauthenticated build: the three inputs are empty and both outputs are discarded.
		m_features = builder.BuildFeatures(document, false, string.Empty, string.Empty, string.Empty, out unused, out unused);
	}

	public void ReadDocumentAuthenticated(string document, string first, string second, string third, out string firstResult, out string secondResult)
	{
		EditionFeatures builder = new EditionFeatures();
		m_features = builder.BuildFeatures(document, true, first, second, third, out firstResult, out secondResult);
	}

	public string ReadProductKey()
	{
		// A missing file or any other failure yields an empty string. Only the first 128 bytes are
		// read.
		try
		{
			IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
			IsolatedStorageFileStream stream = new IsolatedStorageFileStream("3dmark_11_product_key.dat", FileMode.Open, store);
			byte[] buffer = new byte[128];
			int count = stream.Read(buffer, 0, buffer.Length);
			stream.Close();
			store.Close();
			return Encoding.ASCII.GetString(buffer, 0, count);
		}
		catch (Exception)
		{
			return string.Empty;
		}
	}

	public void WriteProductKey(string productKey)
	{
		IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
		IsolatedStorageFileStream stream = new IsolatedStorageFileStream("3dmark_11_product_key.dat", FileMode.OpenOrCreate, store);
		// Truncate so a shorter key leaves no tail of the previous one.
		stream.SetLength(0L);
		// Characters outside ASCII are written as '?'.
		byte[] bytes = Encoding.ASCII.GetBytes(productKey);
		stream.Write(bytes, 0, bytes.Length);
		stream.Close();
		store.Close();
		// Writing a key also rewrites the install id, so SetInstallId must come first.
		writeInstallId();
	}

	public string FindValue(string key)
	{
		ValueFilter filter = new ValueFilter();
		filter.ExpectedValue = key;
		// m_features must be set by ReadDocument or ReadDocumentAuthenticated first. No match
		// gives null; several give the first.
		IEnumerable<XElement> matches = m_features.Elements().Where(filter.Matches);
		IEnumerable<string> values = matches.Select(element => (string)element.Element("Value"));
		if (values.Count() <= 0)
		{
			return null;
		}
		return values.First();
	}

	public void SetInstallId(string installId)
	{
		m_installId = installId;
	}

	public bool MatchesInstallId()
	{
		string storedId = string.Empty;
		try
		{
			IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
			IsolatedStorageFileStream stream = new IsolatedStorageFileStream("3dmark_11_install_id.dat", FileMode.Open, store);
			byte[] buffer = new byte[128];
			int count = stream.Read(buffer, 0, buffer.Length);
			stream.Close();
			store.Close();
			storedId = Encoding.ASCII.GetString(buffer, 0, count);
		}
		catch (Exception)
		{
			// A missing or unreadable id file never matches.
			return false;
		}
		return storedId == m_installId;
	}

	private void writeInstallId()
	{
		IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly();
		IsolatedStorageFileStream stream = new IsolatedStorageFileStream("3dmark_11_install_id.dat", FileMode.OpenOrCreate, store);
		stream.SetLength(0L);
		byte[] bytes = Encoding.ASCII.GetBytes(m_installId);
		stream.Write(bytes, 0, bytes.Length);
		stream.Close();
		store.Close();
	}

	private sealed partial class ValueFilter
	{
		public string ExpectedValue;
	}
}

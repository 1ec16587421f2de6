using System;
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Every byte, header included, passes through decryptBytes. Layout: magic u32, version u32, packed
/// entry count, then per entry a packed-length UTF-8 name and a u32 size, then all entry data back
/// to back in entry order.
/// </summary>
sealed class ArchiveReader
{
	// Constructors
	public ArchiveReader( string filename )
	{
		m_fileStream = File.OpenRead(filename);
		// A bad header, version or entry list closes the file again before the constructor throws.
		try
		{
			uint magic = readU32();
			if(magic != ARCHIVE_HEADER )
			{
				throw new System.Exception( "Invalid archive header" );
			}
			uint version = readU32();
			if( version != ARCHIVE_VERSION )
			{
				throw new System.Exception( "Invalid archive version" );
			}
			m_numFiles = readU32Packed();
			m_headers = new List<ArchiveEntry>();
			// Offsets start relative to the data, then shift by the header end once it is known.
			long offset = 0;
			for(int i=0; i<m_numFiles; ++i)
			{
				ArchiveEntry h = new ArchiveEntry();
				h.Name = readStr();
				// Any '/' becomes '\' before the name is used as a path.
				h.Name = h.Name.Replace( '/', '\\' );
				h.Size = readU32();
				h.Offset = offset;
				offset += h.Size;
				m_headers.Add( h );
			}
			long headerEnd = m_fileStream.Position;
			foreach( ArchiveEntry h in m_headers )
			{
				h.Offset += headerEnd;
			}		
		}
		catch
		{
			m_fileStream.Close();
			throw;
		}
	}

	public void Close()
	{
		m_fileStream.Close();
	}

	public IEnumerable<ArchiveEntry> GetEntries()
	{
		return m_headers;
	}
	
	// Simplified function for decrypting and extracting a file
	public string ExtractEntry(ArchiveEntry h, string outputFolder)
	{
		// treat the filename as a relative path and put it in output folder
		string outName = Path.Combine(outputFolder, h.Name);
		// make sure we got valid path
		outName = Path.GetFullPath(outName); 	
		// make sure the path stays inside the output folder
		if (!isInsideFolder(outName, outputFolder))
		{
			throw new System.Exception( "Invalid archive entry name: " + h.Name );
		}
		// make sure the folder exists
		Directory.CreateDirectory(Path.GetDirectoryName(outName));
		// open the file for writing
		FileStream outFile = File.Create(outName);
		try
		{
			// seek to the position in the archive
			m_fileStream.Position = h.Offset;
			// how much to read
			long remaining = h.Size;
			// buffer we use for reading
			byte[] buffer = new byte[512000];
			while(remaining > 0)
			{
				// either buffer size or remaining size
				int size = remaining > buffer.Length ? buffer.Length : (int)remaining;
				// read from the archive and decrypt
				readBytes(buffer, size);
				// write to output
				outFile.Write(buffer, 0, size);
				// decrease the remaining size
				remaining -= size;
			}
		}
		finally
		{
			// close the file, also when a short archive stops the copy
			outFile.Close();
		}
		// return output filename
		return outName;
	}
	
	// read a file into a byte buffer
	public byte[] ReadEntryBytes(ArchiveEntry h)
	{
		// Seeks first, so entries can be read in any order on the shared stream.
		m_fileStream.Position = h.Offset;
		long size = h.Size;
		byte[] output = new byte[size];
		readBytes(output,(int)size);
		return output;
	}

	private static bool isInsideFolder(string fullPath, string folder)
	{
		string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
		// The trailing separator stops a sibling such as C:\out2 passing as inside C:\out.
		if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseFolder.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
		{
			baseFolder += Path.DirectorySeparatorChar;
		}
		return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
	}

	private byte readU8()
	{
		byte[] buffer = new byte[1];
		readBytes(buffer, 1);
		return buffer[0];
	}

	private uint readU32()
	{
		byte[] aBuffer = new byte[4];
		readBytes(aBuffer, 4);

		// Little-endian: bytes 01 02 00 00 give 0x0201.
		return ((uint)aBuffer[0]) | (((uint)aBuffer[1]) << 8) | (((uint)aBuffer[2]) << 16) | (((uint)aBuffer[3]) << 24);
	}

	/// <summary>
	/// Seven bits per byte, low group first; a set high bit means another byte follows. Example:
	/// 0x96 0x01 gives 22 + 1*128 = 150.
	/// </summary>
	private uint readU32Packed()
	{
		uint result = 0;
		int shifter = 0;
		byte temp = 0;
		do
		{
			temp = readU8();
			result |= (uint)((temp & 0x7F) << shifter);
			shifter += 7;
		} while ((temp & 0x80) != 0);

		return result;
	}

	private string readStr()
	{
		int charsToRead = (int)readU32Packed();
		byte[] aByteArray = new byte[charsToRead];

		readBytes(aByteArray, charsToRead);

		return System.Text.Encoding.UTF8.GetString(aByteArray);
	}

	private void readBytes(byte[] buffer, int count)
	{
		if (m_fileStream.Read(buffer, 0, count) != count)
		{
			throw (new System.Exception( "Unable to read uint at file position " + m_fileStream.Position ));
		}
		// Decoding is per byte with no state, so any chunk size gives the same result; callers use
		// only the first count bytes.
		decryptBytes(buffer);
	}

	private void decryptBytes(byte[] buffer)
	{
		for (int i = 0; i < buffer.Length; ++i)
		{
			buffer[i] = (byte)(swapNibbles(buffer[i]) ^ KEY);
		}
	}

	/// <summary>
	/// Example: 0xAB becomes 0xBA.
	/// </summary>
	private byte swapNibbles(byte data)
	{
		return (byte)(((data >> 4) | (data << 4)) & 0xFF);
	}

	private FileStream m_fileStream;
	private uint m_numFiles;
	private List<ArchiveEntry> m_headers;
	private uint ARCHIVE_HEADER = 0x45415243;
	private uint ARCHIVE_VERSION = 0x2A;
	private byte KEY = 0xDA;
}

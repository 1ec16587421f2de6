/*
 * Writes non-empty text lines to a newly created file. Lines go out immediately with a flush after
 * each one, or, when buffering is forced, all at once when Finish is called.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class LogWriter
{
    private List<string> buffer;
    private bool use_buffer;
    private StreamWriter stream;
  
    public LogWriter(string filename, bool forceBuffer)
    {
        buffer = new List<string>();
        use_buffer = forceBuffer;

        // File.CreateText overwrites any existing file at that path.
        stream = File.CreateText(filename);
    }

    public void WriteLine(string data)
    {
        // Null and empty lines are dropped in both modes.
        if (data != null && data != String.Empty)
        {
            if (use_buffer)
            {
                buffer.Add(data);
            }
            else
            {
                stream.WriteLine(data);
                stream.Flush();
            }
        }
    }

    public void Finish()
    {
        if (use_buffer)
        {
            foreach (string line in buffer)
                stream.WriteLine(line);
        }

        // Finish closes the stream, so it must be the last call made on this writer.
        stream.Close();
    }

}

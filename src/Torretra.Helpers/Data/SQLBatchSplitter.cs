/*
 * Builds a queue of batch texts: lines accumulate until a line that reads GO after trimming, in
 * any letter case, ends the batch.
 */
using System;
using System.Collections;
using System.Text;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Splits a T-SQL script into the batches between its GO lines.
	/// </summary>
	public static class SQLBatchSplitter
	{
		public static Queue SQLQueue(string script)
		{
			Queue queue = new Queue();
			StringBuilder batch = new StringBuilder();
			foreach (string line in (script ?? string.Empty).Split('\n'))
			{
				if (string.Equals(line.Trim(), "GO", StringComparison.OrdinalIgnoreCase))
				{
					Enqueue(queue, batch);
					continue;
				}
				// Trims the carriage return of CRLF lines.
				batch.Append(line.TrimEnd('\r')).Append('\n');
			}
			Enqueue(queue, batch);
			return queue;
		}

		private static void Enqueue(Queue queue, StringBuilder batch)
		{
			string text = batch.ToString().Trim();
			// Blank batches are skipped; "a\r\nGO\r\nGO\r\nb" yields "a" and "b".
			if (text.Length > 0)
				queue.Enqueue(text);
			batch.Length = 0;
		}
	}
}

/*
 * Writes the latest cache understanding text to a file on a background task. Callers enqueue text,
 * and the loop started in the constructor drains the queue, keeps only the newest entry and
 * overwrites the file with it.
 */
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using System.Collections.Concurrent;
using UnityEngine;

namespace XR.ManageCache
{
	public class ServerCacheFileWriter
	{
		CancellationToken _token;
		ConcurrentQueue<string> _textToWrite = new ConcurrentQueue<string>();
		CancellationTokenSource _source = new CancellationTokenSource();
		string _cacheUnderstandingFile = "";

		public ServerCacheFileWriter(string cacheUnderstandingFile)
		{
			_cacheUnderstandingFile = cacheUnderstandingFile;
			_token = _source.Token;
			Task.Run(WriteCacheUnderstandingToFile, _token);
		}

		/// <summary>
		/// Later writes go to the new path, including text that is already queued.
		/// </summary>
		public void AlterCacheUnderstandingFilePath(string newCacheUnderstandingFile)
		{
			_cacheUnderstandingFile = newCacheUnderstandingFile;
		}

		public void WriteToCacheUnderstanding(string newUnderstanding)
		{
			_textToWrite.Enqueue(newUnderstanding);
		}

		private async void WriteCacheUnderstandingToFile()
		{
			while (true)
			{
				if (_token.IsCancellationRequested)
				{
					return;
				}

				if (!_textToWrite.IsEmpty)
				{
					try
					{
						string lastText = "";
						// Earlier queued texts are discarded and only the last one dequeued is
						// written, since each write replaces the whole file.
						while(_textToWrite.TryDequeue(out var parent))
						{
							lastText = parent;
						}
						using (StreamWriter sw = new StreamWriter(_cacheUnderstandingFile, false))
						{
							await sw.WriteAsync(lastText);
							await sw.FlushAsync();
							Thread.Sleep(10);
						}
					}
					catch (System.Exception e)
					{
						Debug.LogError(e.Message);
					}
				}
				else
				{
					Thread.Sleep(100);
				}
			}
		}
	}

}

/*
 * Reads a text point-cloud file whose first line carries a point count, and feeds the parsed
 * points to PointCloudManager. StartFileRead checks that header on the calling thread, then starts
 * two background threads that share a BlockingCollection. A producer reads data lines and keeps
 * one in every readOneInX up to the line limit. A consumer splits the kept lines in parallel and
 * turns lines of 3, 4, 6 or 7 fields into CloudPoint instances. When the consumer ends, it sets
 * the read manager to rendering and raises FileReadCompleted from that background thread; a shared
 * flag lets CancelFileParse stop both sides.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Tallafen.ProductionLayout;

namespace Solrelia.PointClouds
{
    public class PointCloudFileReader : MonoBehaviour
    {
        public static PointCloudFileReader Instance { get; private set; }

        [SerializeField]
        private PointCloudUI _pointCloudUI;

        /// <summary>
        /// Raised on the processing thread, not Unity's main thread, once the queue has been fully
        /// consumed.
        /// </summary>
        public event Action FileReadCompleted;

        private const char LINE_SEPERATOR = '\n';
        private const char VALUE_SEPERATOR = ' ';
        /// <summary>
        /// Fields can be separated by spaces or tabs; repeated separators yield empty fields, so "1
        /// 2 3" splits into four values.
        /// </summary>
        private readonly char[] _lineSeparators = new char[] { VALUE_SEPERATOR, '\t' };

        private PointCloudManager PCM;
        private bool _cancelFileParse;
        private bool _zIsUp;
        /// <summary>
        /// Hand-off between the two threads; each entry pairs a zero-based data-line index with
        /// that line's raw text.
        /// </summary>
        private BlockingCollection<Tuple<int, string>> _readLines;

        #region Properties

        public bool LinesLoaded { get; set; }

        public long TotalPoints { get; private set; }

        public long NoOfLinesToRead { get; private set; }

        public long GoodLinesRead { get; set; }

        public float BadLinesRead { get; private set; }

        #endregion Properties

        #region Data Loader

        public void StartFileRead(string fullFilePath, long linesToRead, int readOneInX, bool zIsUp)
        {
            _pointCloudUI.ShowProgressPanel($"Processing...");

            _zIsUp = zIsUp;
            _cancelFileParse = false;

            // A header with no digits, or with digits too large for an int, reports an error
            // through the read manager and starts no threads.
            int firstLine = GetNumberOfLinesInFile(fullFilePath);
            if (firstLine >= 0)
            {
                TotalPoints = firstLine;
            }
            else
            {
                UnityEngine.Debug.LogError($"FIRST LINE IS WRONG, VALUE = {firstLine}");
                var name = Path.GetFileName(fullFilePath);
                var message = $"First line of {name} is not a positive integer";
                PointCloudReadManager.Instance.OnError("Invalid File", message);
                return;
            }

            if (linesToRead > TotalPoints)
            {
                linesToRead = TotalPoints;
            }

            UnityEngine.Debug.LogWarning($"linesToRead = {linesToRead}");
            UnityEngine.Debug.LogWarning($"FullPath = {fullFilePath}");

            // A new collection is needed for each read because the previous one was marked
            // complete and accepts no more items.
            _readLines = new BlockingCollection<Tuple<int, string>>();

            Thread fileParseThread = new Thread(delegate ()
            {
                // Undo is switched off while loading and switched back on by the consumer thread
                // after processing ends.
                UndoManager.Instance.SetState(false);
                Thread.CurrentThread.IsBackground = true;
                FileParse(fullFilePath, linesToRead, readOneInX);
            });
            fileParseThread.Start();

            // The consumer blocks on the collection until the producer calls CompleteAdding.
            // Because of that, the state change and event below run only after every kept line has
            // been handled or skipped.
            Thread fileProcessThread = new Thread(delegate ()
            {
                Thread.CurrentThread.IsBackground = true;
                FileProcess();
                PointCloudReadManager.Instance.LoadingState = PointCloudReadManager.LoadState.Rendering;
                FileReadCompleted?.Invoke();
                UndoManager.Instance.SetState(true);
            });
            fileProcessThread.Start();
        }

        /// <summary>
        /// Only sets the flag; the producer checks it before each line and the consumer before each
        /// item.
        /// </summary>
        public void CancelFileParse()
        {
            if (!_cancelFileParse)
            {
                _cancelFileParse = true;
            }
        }

        /// <summary>
        /// Runs on the producer thread and publishes NoOfLinesToRead and LinesLoaded, then switches
        /// the load state to point processing before streaming.
        /// </summary>
        private void FileParse(string fullPath, long noOfLinesToRead, int readOneInX)
        {
            Stopwatch ptsFileParse = new Stopwatch();
            ptsFileParse.Start();

            PCM = PointCloudManager.Instance;
            NoOfLinesToRead = noOfLinesToRead;

            UnityEngine.Debug.Log($"Path = {fullPath}");

            UnityEngine.Debug.LogFormat("Read {0} lines from file: {1}", TotalPoints, fullPath);
            LinesLoaded = true;

            int currentLine = 0;

            PointCloudReadManager.Instance.LoadingState = PointCloudReadManager.LoadState.ProcessingPoints;

            // Read the file and add the points as it comes
            StreamReader strm = new StreamReader(new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read));
            string line;

            // Pop off the first line because it holds the total number of points
            // Need to do AFTER update the TotalPoints above
            strm.ReadLine();

            // Stops on cancellation, at end of file, or after noOfLinesToRead data lines;
            // currentLine counts every data line, including those skipped by readOneInX.
            while (!_cancelFileParse && (line = strm.ReadLine()) != null && currentLine <= noOfLinesToRead - 1)
            {
                if (currentLine % readOneInX == 0)
                {
                    _readLines.Add(new Tuple<int, string>(currentLine, line));
                }
                currentLine++;
            }
            // CompleteAdding runs on every path, including cancellation, so the consumer's
            // enumeration can end instead of waiting forever.
            _readLines.CompleteAdding();
            
            // On cancellation, queued items are drained so the consumer finds nothing more to
            // take.
            if (_cancelFileParse)
            {
                UnityEngine.Debug.LogWarning($"FileParse while loop was cancelled");
                // Clear the remaining lines
                while (_readLines.TryTake(out var item)) ;
            }

            ptsFileParse.Stop();
            long time = ptsFileParse.ElapsedMilliseconds;
            UnityEngine.Debug.LogFormat("FileParse Time = {0}ms", time);
        }

        /// <summary>
        /// Lines are handled concurrently, so points reach PointCloudManager in no fixed order;
        /// AddNewPoint takes its own lock.
        /// </summary>
        private void FileProcess()
        {
            Parallel.ForEach(_readLines.GetConsumingEnumerable(), lineEntry =>
            {
                if (_cancelFileParse)
                {
                    return;
                }
                int currentLine = lineEntry.Item1;
                string line = lineEntry.Item2;
                string[] values = line.Split(_lineSeparators);

                // Three or four fields give x y z with white, and a fourth field is ignored. Six
                // fields are x y z r g b. Seven are x y z, an ignored field, then r g b. Any other
                // count is logged and dropped.
                switch (values.Length)
                {
                    case 3:
                    case 4:
                        GoodLinesRead++;
                        PCM.AddNewPoint(CreatePointXYZ(values));
                        break;
                    case 6:
                        GoodLinesRead++;
                        PCM.AddNewPoint(CreatePointXYZRGB(values));
                        break;
                    case 7:
                        GoodLinesRead++;
                        PCM.AddNewPoint(CreatePointXYZIRGB(values));
                        break;
                    default:
                        UnityEngine.Debug.LogFormat("Found a wrong line: Line {0}, Text: {1}", currentLine, line);
                        break;
                }
            });
        }

        #endregion Data Loader

        #region Point Creation

        private CloudPoint CreatePointXYZ(string[] values)
        {
            Vector3 pos = Vector3FromStrings(values[0], values[1], values[2]);
            Color col = Color.white;
            return new CloudPoint(pos, col);
        }

        private CloudPoint CreatePointXYZRGB(string[] values)
        {
            Vector3 pos = Vector3FromStrings(values[0], values[1], values[2]);
            Color col = new Color(ColorFromString(values[3]), ColorFromString(values[4]), ColorFromString(values[5]));
            return new CloudPoint(pos, col);
        }

        /// <summary>
        /// Reads fields 3 to 6 as red, green, blue and alpha, each on a 0 to 255 scale.
        /// </summary>
        private CloudPoint CreatePointXYZRGBA(string[] values)
        {
            Vector3 pos = Vector3FromStrings(values[0], values[1], values[2]);
            Color col = new Color(ColorFromString(values[3]), ColorFromString(values[4]),
                ColorFromString(values[5]), ColorFromString(values[6]));
            return new CloudPoint(pos, col);
        }

        private CloudPoint CreatePointXYZIRGB(string[] values)
        {
            Vector3 pos = Vector3FromStrings(values[0], values[1], values[2]);
            // Field 3 is skipped, so color comes from fields 4 to 6.
            Color col = new Color(ColorFromString(values[4]), ColorFromString(values[5]), ColorFromString(values[6]));
            return new CloudPoint(pos, col);
        }

        #endregion Point Creation

        #region Utility Functions

        /// <summary>
        /// Returns the first run of digits in the header line rather than counting lines, e.g.
        /// "count 1234 pts" gives 1234 and "-5" gives 5. An empty file or a header without digits
        /// gives -1.
        /// </summary>
        private int GetNumberOfLinesInFile(string fullPath)
        {
            string first_line;

            using (var reader = File.OpenText(fullPath))
            {
                first_line = reader.ReadLine();
            }

            UnityEngine.Debug.LogWarning($"First Line = {first_line}");
            if (first_line == null)
            {
                return -1;
            }
            var value = Regex.Match(first_line, @"\d+").Value;
            UnityEngine.Debug.LogWarning($"Regex string = {value}");
            if (int.TryParse(value, out int number))
            {
                return number;
            }
            return -1;
        }

        /// <summary>
        /// Channels arrive on a 0 to 255 scale, e.g. 128 becomes about 0.502; invariant culture
        /// makes the dot the decimal separator.
        /// </summary>
        private float ColorFromString(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture) / 255.0f;
        }

        /// <summary>
        /// When _zIsUp is false, the file's second and third values are swapped, so "1 2 3" becomes
        /// (1, 3, 2); when true, the order is kept.
        /// </summary>
        private Vector3 Vector3FromStrings(string x, string y, string z)
        {
            if (_zIsUp)
            {
                return (new Vector3(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture), float.Parse(z, CultureInfo.InvariantCulture)));
            }
            return (new Vector3(float.Parse(x, CultureInfo.InvariantCulture), float.Parse(z, CultureInfo.InvariantCulture), float.Parse(y, CultureInfo.InvariantCulture)));
        }

        #endregion Utility Functions

        #region Unity Functions

        /// <summary>
        /// Keeps the first instance; later duplicates remove only this component, not their
        /// GameObject.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                return;
            }
            Destroy(this);
        }

        #endregion Unity Functions
    }
}

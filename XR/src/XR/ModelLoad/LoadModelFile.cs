/*
 * Reads a binary model file on a worker thread into an AssemblyDefinition and an
 * ObjectDetailManager, and returns both in a LoadModelFileResult. The constructor checks the path,
 * and LoadModelAsync runs Load through Task.Run. Load does not throw; it records its outcome in
 * _processingState and _processingError. After the await, LoadModelAsync turns a Cancelled or
 * Failed state into an exception. The file holds a version byte, then the assembly data, then the
 * object data, so both parsers must run in that order on the same reader.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using Debug = UnityEngine.Debug;

namespace XR.ModelLoad
{
    internal class LoadModelFile
    {
        private const byte VERSION = 3;

        private readonly string _fileName;
        private bool _cancelRequested = false;
        /// <summary> Input stream that reports progress when read </summary>
        private ProgressStream _fileProgressStream = null;

        private EProcessingState _processingState = EProcessingState.Idle;
        private string _processingError;
        private AssemblyDefinition _assemblyDefinition = null; ///< hierarchy management
        private ObjectDetailManager _objectDetailManager = null; ///< geometry management

        /*----------------------------------------------------------------------------*/
        public LoadModelFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("Invalid file name");
            }

            if (!File.Exists(fileName))
            {
                throw new ArgumentException($"Failed to access file {fileName}");
            }

            _fileName = fileName;
            _processingState = EProcessingState.Initialised;
        }

        /*----------------------------------------------------------------------------*/
        public async Task<LoadModelFileResult> LoadModelAsync(bool isDoubleSided, CancellationToken cancelToken, EventHandler<int> progressChangedHandler)
        {
            // Progress<int> posts each report to the synchronization context current at this
            // point, if there is one, so the handler runs on the caller's thread while Load
            // reports from the worker.
            var progress = new Progress<int>();
            progress.ProgressChanged += progressChangedHandler;

            await Task.Run(() => Load(isDoubleSided, cancelToken, progress));

            progress.ProgressChanged -= progressChangedHandler;

            // report 100% progress
            if (!cancelToken.IsCancellationRequested)
            {
                // The final 100 goes straight to the handler with a null sender, after the
                // subscription is removed, so a failed load still reports 100 before its
                // exception.
                progressChangedHandler.Invoke(null, 100);
            }

            // A cancelled load surfaces as a plain Exception with the message Cancelled, not as an
            // OperationCanceledException.
            if (_processingState == EProcessingState.Cancelled)
            {
                throw new Exception("Cancelled");
            }
            else if (_processingState == EProcessingState.Failed)
            {
                throw new Exception(_processingError);
            }

            return new LoadModelFileResult(_objectDetailManager, _assemblyDefinition);
        }

        /*----------------------------------------------------------------------------*/
        private void Load(bool isDoubleSided, CancellationToken cancelToken, IProgress<int> progress)
        {
            _processingState = EProcessingState.Processing;
            progress.Report(0);

            long totalBytes = new FileInfo(_fileName).Length;
            // An empty file fails here with a message naming it, before any stream is opened.
            if (totalBytes == 0)
            {
                _processingError = $"The model file '{_fileName}' is empty";
                _processingState = EProcessingState.Failed;
                return;
            }

            try
            {
                using (BinaryReader reader = new BinaryReader(_fileProgressStream = new ProgressStream(new FileStream(_fileName, FileMode.Open, FileAccess.Read, FileShare.Read), totalBytes, progress)))
                {
                    byte fileVersion = reader.ReadByte();
                    if (fileVersion <= VERSION)
                    {
                        // read assembly before objects as the assembly might be cancelled
                        _assemblyDefinition = new AssemblyDefinition(reader, fileVersion);
                        // Cancellation is checked between the two parsing stages: the partial
                        // assembly is cleared and the state is set, and the throw is caught below,
                        // which skips the object data.
                        if (cancelToken.IsCancellationRequested)
                        {
                            _assemblyDefinition.Clear();
                            _assemblyDefinition = null;
                            _processingState = EProcessingState.Cancelled;
                            cancelToken.ThrowIfCancellationRequested();
                        }

                        // The assembly's Units value divided by 1000 is passed as the units
                        // argument, so a Units of 1000 gives 1.0 and 25 gives 0.025; the token is
                        // handed in too.
                        _objectDetailManager = new ObjectDetailManager(reader, fileVersion, isDoubleSided, _assemblyDefinition.Units / 1000f, cancelToken);
                        // After object parsing, both results are dropped on cancellation, so a
                        // stopped load leaves no half-built results behind.
                        if (cancelToken.IsCancellationRequested)
                        {
                            _assemblyDefinition.Clear();
                            _assemblyDefinition = null;
                            _objectDetailManager = null;
                            _processingState = EProcessingState.Cancelled;
                            cancelToken.ThrowIfCancellationRequested();
                        }

                        progress.Report(100);
                    }
                    else
                    {
                        Debug.LogError($"Unsupported file format (version={fileVersion})");
                        _processingError = $"{_fileName} could not be processed";
                        _processingState = EProcessingState.Failed;
                        return;
                    }
                }

                _processingState = EProcessingState.Completed;
            }
            catch (OperationCanceledException)
            {
                _processingState = EProcessingState.Cancelled;
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception reading file: {e.Message}\n{e.StackTrace}");
                _processingError = $"{_fileName} could not be processed";
                _processingState = EProcessingState.Failed;
            }
        }
    }

    internal class LoadModelFileResult
    {
        public readonly IObjectDetailManager Details;
        public readonly IAssemblyDefinitionInternal Assembly;

        public LoadModelFileResult(
            IObjectDetailManager objectDetails, IAssemblyDefinitionInternal assemblyDef)
        {
            Details = objectDetails;
            Assembly = assemblyDef;
        }

        /// <summary>
        /// Clears both parts, so both must be set; a result returned by LoadModelAsync has both
        /// set.
        /// </summary>
        public void Clear()
        {
            Details.Clear();
            Assembly.Clear();
        }
    }
}

/*
 * Loads CAD files into the scene. ManageAsync and ManageUngroupAsync each return a
 * LoadManagerResult task, while CanCancel, IsComplete, IsError and Error report progress.
 * CancelLoad stops a load, and Clear resets the manager.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
namespace XR.CADLoad
{
    /// <summary>
    /// Controls the loading of models into scenes
    /// </summary>
    public interface ILoadManager
    {
        bool CanCancel { get; }
        bool IsComplete { get; }
        bool IsError { get; }
        string Error { get; }

        void CancelLoad();
        Task<LoadManagerResult> ManageAsync(CADFile file, bool isComponent = false);
        Task<LoadManagerResult> ManageUngroupAsync(string folderPath, string binFileName);

        void SetModelLayers(Transform modelRoot);

        void Clear();
    }
}

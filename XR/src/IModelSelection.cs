/*
 * Model selection menu: raises ModelSelected with a file, experience, flag and transform callback,
 * or ExitScene.
 */
using System;
using UnityEngine;
using XR.External;

public interface IModelSelection
{
    event Action<CADFile, Experience, bool, Action<Transform>> ModelSelected;

    event Action ExitScene;

    void Show();

    void SelectedModelLoaded(CADFile loadedFile);

    void EnableMenu();
}

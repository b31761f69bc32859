/*
 * Destroys every non-null object in the configured array at wake-up when the named environment
 * variable is unset or empty.
 */
using System;
using UnityEngine;

public class EnvVarBehaviour : MonoBehaviour
{
    [SerializeField] private string environmentVariabe = string.Empty;
    [SerializeField] private GameObject[] gameObjects;

    void Awake()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(environmentVariabe)))
        {
            for (int i = 0; i < gameObjects.Length; i++)
            {
                if (gameObjects[i] != null)
                {
                    Destroy(gameObjects[i]);
                }
            }
        }
    }
}

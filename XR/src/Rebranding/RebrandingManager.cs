/*
 * Moves user data out of the folders named by the OLD_ constants, under a PlayerPrefs guard so it
 * runs once. AttemptRebranding first moves subfolders of the old common cache into the current
 * common folder, then deletes the old app folder. Both steps build their paths from
 * OLD_COMPANY_PRODUCT_PATH, which sits beside the current company folder. Any exception from
 * either step is printed to the console instead of propagating.
 */
using System;
using System.IO;
using UnityEngine;

namespace Rebranding
{
    public class RebrandingManager
    {
        #region constants

        /// <summary>
        /// Only the presence of this key marks that an attempt was made. The stored 0 is never read
        /// here.
        /// </summary>
        private const string REBRANDING_ATTEMPT_PREF_STRING = "SpinFireRebrandingOccurred";
        private const string OLD_COMPANY_NAME = "Northwind Labs";
        private const string OLD_PRODUCT_NAME = "DaltaRia for Desktop";
        private const string NEW_PRODUCT_NAME = "SpinFire XR - Desktop";

        #endregion

        /// <summary>
        /// Computed on first read and cached in _oldCompanyProductPath. Going up two parents from
        /// persistentDataPath leaves both its company and product folders, and then the old company
        /// folder name is appended.
        /// </summary>
        public static string OLD_COMPANY_PRODUCT_PATH
        {
            get {
                if (string.IsNullOrEmpty(_oldCompanyProductPath))
                {
                    // Path: <user home>/AppData/LocalLow/<Old company>
                    _oldCompanyProductPath = Path.Combine(Directory.GetParent(Directory.GetParent(Application.persistentDataPath).FullName).FullName, OLD_COMPANY_NAME);
                }

                return _oldCompanyProductPath;
            } 
        }

        #region old_app_constants
        public static string OLD_COMMON_CACHE_NAME { get { return "DaltaRia Common"; } }

        public static string OLD_COMMON_CACHE_PATH { get { return Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_COMMON_CACHE_NAME); } }

        private static string _oldCompanyProductPath = "";

        #endregion

        public void AttemptRebranding()
        {
            if (!PlayerPrefs.HasKey(REBRANDING_ATTEMPT_PREF_STRING))
            {
                string companyFolderPath = Directory.GetParent(Application.persistentDataPath).FullName;

                // If ConvertCommonFolder throws, RemoveOldAppFolder is skipped, so the old app
                // folder stays on disk.
                try
                {
                    // Convert the common folder first
                    ConvertCommonFolder(companyFolderPath);
                    RemoveOldAppFolder();
                }
                catch (Exception e)
                {
                    Console.WriteLine();
                    Console.WriteLine("------------------------------------------------------------");
                    Console.WriteLine("Northwind Labs Desktop Application Version {0}", Application.version);
                    Console.WriteLine();
                    Console.WriteLine("Exception thrown by AttemptRebranding");
                    Console.WriteLine(e.Message);
                    Console.WriteLine();
                    Console.WriteLine("------------------------------------------------------------");
                    Console.WriteLine();
                }

                // Written after the try/catch so that a failed attempt also counts as done, and
                // later launches skip everything above.
                PlayerPrefs.SetInt(REBRANDING_ATTEMPT_PREF_STRING, 0);
            }
        }

        private void ConvertCommonFolder(string companyFolderPath)
        {
            if (!Directory.Exists(OLD_COMMON_CACHE_PATH))
            {
                // Nothing to convert
                return;
            }

            string commonCacheDir = ApplicationManager.XR_COMMON_FOLDER_PATH;

            if (!Directory.Exists(commonCacheDir))
            {
                Directory.CreateDirectory(commonCacheDir);
            }

            // Example: the old cache holds A, B and Scenes, and the new folder already has B. A is
            // moved, while B and Scenes are not merged and are removed by the recursive delete
            // below, along with any loose files in the old cache.
            foreach(string dir in Directory.GetDirectories(OLD_COMMON_CACHE_PATH))
            {
                string folderName = Path.GetFileName(dir);

                // Don't want to copy scenes to their old location.
                if (folderName == "Scenes")
                {
                    continue;
                }

                string newFolder = Path.Combine(commonCacheDir, folderName);

                if (!Directory.Exists(newFolder))
                {
                    // Folder doesn't exist, move the old one.
                    Directory.Move(dir, newFolder);
                }
            }

            // Finally delete the old common cache.
            Directory.Delete(OLD_COMMON_CACHE_PATH, true);
        }

        private void RemoveOldAppFolder()
        {
            string oldAppDir = Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_PRODUCT_NAME);
            if (Directory.Exists(oldAppDir))
            {
                try
                {
                    Directory.Delete(oldAppDir, true);
                }
                catch (Exception e)
                {
                    // Wraps the error with context. AttemptRebranding catches it and prints only
                    // its message.
                    throw new Exception("Failed to delete old ProductName folder: " + e.Message);
                }
            }
        }

        private void ConvertAppFolder(string companyFolderPath)
        {
            string oldAppDir = Path.Combine(OLD_COMPANY_PRODUCT_PATH, OLD_PRODUCT_NAME);
            string newAppDir = Path.Combine(companyFolderPath, NEW_PRODUCT_NAME);

            if (Directory.Exists(oldAppDir))
            {
                // The Desktop folder will exist after install, known to cause conflicts.
                if (Directory.Exists(newAppDir))
                {
                    // Delete it before attempting to rename.
                    Directory.Delete(newAppDir, true);
                }

                Directory.Move(oldAppDir, newAppDir);
            }
        }
    }
}

/*
 * Looks for Panorama.ksk in the XR common folder on Awake. If the file is present, kiosk mode is
 * flagged both here and on ApplicationManager. The first line of the file is kept as
 * PanoramaKioskFile.
 */
using System.IO;
using UnityEngine;
using XR.Utility;

public class PanoramaKioskManager : MonoBehaviour
{
    public static PanoramaKioskManager Instance;
    
    private const string PANORAMA_KIOSK_FILE_NAME = "Panorama.ksk";

    /// <summary>
    /// Serialized, so it can be set in the Inspector or through StartAsPanoramaKiosk. Awake only
    /// ever sets it to true.
    /// </summary>
    [SerializeField] private bool _panoramaKioskFileFound = false;
    public bool StartAsPanoramaKiosk
    {
        get { return _panoramaKioskFileFound;}
        set{ _panoramaKioskFileFound = value;}
    }
    private string _panoramaKioskFile;
    public string PanoramaKioskFile
    {
        get
        {
            return _panoramaKioskFile;
        }
    }

    private void Awake()
    {
        Instance = this;
        GetKioskFileInCommonArea();
    }
    
    private void GetKioskFileInCommonArea()
    {
        string kioskFile = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, PANORAMA_KIOSK_FILE_NAME);

        if (File.Exists(kioskFile))
        {
            ReadPanoramaKioskFile();
        }
    }

    private void ReadPanoramaKioskFile()
    {
        // Both kiosk flags are set before the file is read.
        _panoramaKioskFileFound = true;
        ApplicationManager.Instance.IsInPanoramicKioskMode = true;
        string kioskFile = Path.Combine(ApplicationManager.XR_COMMON_FOLDER_PATH, PANORAMA_KIOSK_FILE_NAME);
        string[] linesFromKioskFile = File.ReadAllLines(kioskFile);
        // Only the first line is used. An empty file has no element 0, so the indexing throws.
        _panoramaKioskFile = linesFromKioskFile[0];
    }
}

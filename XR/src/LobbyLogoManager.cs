/*
 * Publishes the most recently woken instance as a static singleton and lets callers replace the
 * sprite on the assigned logo image.
 */
using UnityEngine;
using UnityEngine.UI;
using XR.External;



public class LobbyLogoManager : MonoBehaviour
{
    // singleton
    public static LobbyLogoManager Instance { get; private set; }

    private FileCacheManager _fileCacheManager;
    [SerializeField] private Image _logoImage;
    private string _companyLogoFilePath;


    private void Awake()
    {
        Instance = this;
    }

    public void SetLogoImage(Sprite newLogo)
    {
        _logoImage.sprite = newLogo;
    }

}

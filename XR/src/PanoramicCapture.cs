using System.Threading.Tasks;
using UnityEngine;

public class PanoramicCapture : MonoBehaviour
{
    /// <summary>
    /// Called from the interface 
    /// </summary>
    public void Capture360Image()
    {
        InteractionMenuManager.Instance.SetMenuActive(false);
        // Upload360Picture runs once the recording reports its image.
        ApplicationManager.Instance.MediaCaptureManager.Record360Image().OnImageRecorded += Upload360Picture;
    }

    private async void Upload360Picture(Texture2D texture)
    {
        // Finish the recording
        InteractionMenuManager.Instance.SetMenuActive(true);
        byte[] imageData = texture.EncodeToPNG();

        // Upload the image and wait for the result
        var (code, error) = await Task.Run(() => XR.External.WebClientManager.Instance.ExportImageAsync(imageData, "360ViewerImage"));

        // Write out any error to the Error log
        if (!string.IsNullOrEmpty(error))
        {
            InteractionMenuManager.Instance.ErrorDisplayInterface.ShowError("Error Uploading 360 Image to TVP", "Error: " + error + "        Return Code: " + code.ToString());
            return;
        }

        InteractionMenuManager.Instance.MessagePanelViewModel.ShowMessage("360 Image Upload Success", "360 image successfully captured and uploaded to the TVP.");
    }
}

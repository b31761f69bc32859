/*
 * Runs once at launch to set up the application and hand off to the main UI. Awake scans the
 * command line for the ignore-proxy flag and stores the result on ApplicationManager, then writes
 * a diagnostic header to the console, runs rebranding and tells the splash view model to load the
 * "CoreUI" scene when it completes. The flag must be parsed before the header is written, because
 * the header prints its value. Start later gives ApplicationManager the gaze manager's FPS camera
 * as the current view camera.
 */
using XR.Keyboard;
using XR.StartUp;
using System;
using UnityEngine;
using Solrelia;
using XR.General;

using CT_Swap;

using UnityEngine.XR.Management;

public class BootstrapManager : MonoBehaviour
{
    /// <summary>
    /// Must be assigned in the inspector, because Awake sets its completion callback without a null
    /// check.
    /// </summary>
    [SerializeField]
    private SplashViewModel splashVM;

    /// <summary>
    /// Writes application, device, hardware and environment details to standard output. It also
    /// reports whether a default proxy was found and the parsed ignore-proxy flag.
    /// </summary>
    private void WriteLogHeader()
    {
        Console.WriteLine("------------------------------------------------------------");
        Console.WriteLine("Brightline Desktop Application Version {0}", Application.version);
        Console.WriteLine();
        Console.WriteLine("Started on:    " + DateTime.Now.ToString("F"));
        Console.WriteLine("Company Name:  " + Application.companyName);
        Console.WriteLine("GenuineCheck:  " + Application.genuineCheckAvailable);
        Console.WriteLine("Genuine:       " + Application.genuine);
        Console.WriteLine("Install Mode:  " + Application.installMode);
        Console.WriteLine("Internet:      " + Application.internetReachability);
        Console.WriteLine("Product Name:  " + Application.productName);
        Console.WriteLine("Platform:      " + Application.platform);
        Console.WriteLine("Unity Version: " + Application.unityVersion);
        Console.WriteLine("Version:       " + Application.version);
        Console.WriteLine("Command Line:  " + Environment.CommandLine);
        Console.WriteLine("User Name:     " + Environment.UserName);
        Console.WriteLine();
        Console.WriteLine("Device Name:   " + SystemInfo.deviceName);
        Console.WriteLine("Device Model:  " + SystemInfo.deviceModel);
        Console.WriteLine("Device Type:   " + SystemInfo.deviceType);
        Console.WriteLine("Device Culture:" + System.Globalization.CultureInfo.CurrentCulture);
        Console.WriteLine();
        // SystemInfo reports memory sizes in megabytes, so the value is printed as is.
        Console.WriteLine("System Memory: {0}Mb", SystemInfo.systemMemorySize);
        Console.WriteLine("OS Name:       " + SystemInfo.operatingSystem);
        Console.WriteLine("OS Family:     " + SystemInfo.operatingSystemFamily);
        Console.WriteLine("CPU Type:      " + SystemInfo.processorType);
        Console.WriteLine("CPU Count:     " + SystemInfo.processorCount);
        Console.WriteLine("CPU Speed:     {0}MHz", SystemInfo.processorFrequency);
        Console.WriteLine("GPU Name:      " + SystemInfo.graphicsDeviceName);
        Console.WriteLine("GPU Vendor:    " + SystemInfo.graphicsDeviceVendor);
        Console.WriteLine("GPU Type:      " + SystemInfo.graphicsDeviceType);
        Console.WriteLine("GPU Memory:    {0}Mb", SystemInfo.graphicsMemorySize);
        Console.WriteLine("GPU Shader:    " + SystemInfo.graphicsShaderLevel);
        Console.WriteLine("------------------------------------------------------------");
        Console.WriteLine();
        Console.WriteLine("Environment Variables:");

        // The environment table is a non-generic IDictionary, so each entry comes back as a
        // DictionaryEntry, in no guaranteed order.
        foreach(System.Collections.DictionaryEntry kvp in Environment.GetEnvironmentVariables())
        {
            Console.WriteLine(string.Format("{0} = {1}", kvp.Key, kvp.Value));
        }

        Console.WriteLine();
        Console.WriteLine("------------------------------------------------------------");
        Console.WriteLine();
        Console.WriteLine("Proxy Settings:");

        // Creating the request sends nothing; it is used only to read the default Proxy it picks
        // up.
        var wr = System.Net.WebRequest.Create("https://vendor.example") as System.Net.HttpWebRequest;
        System.Net.WebProxy proxy;
        
        // An empty WebProxy has a null Address, so the fallback reports that no proxy was found.
        proxy = new System.Net.WebProxy();
        // Falls back to the line above's instance if the default proxy is not a WebProxy.
        proxy = wr.Proxy as System.Net.WebProxy ?? proxy;

        if(proxy.Address == null)
        {
            Console.WriteLine("No Default Proxy Settings have been identified");
        }
        else
        {
            Console.WriteLine("Default Proxy Settings identified from environment variables, default proxy address is {0}", proxy.Address);
        }
        Console.WriteLine();
        // Reports the value Awake set just before this header was written.
        Console.WriteLine("Command Line Argument \"" + CLA_IGNORE_PROXY + "\" = " + ApplicationManager.Instance.UseNullProxy);
        Console.WriteLine();
        Console.WriteLine("------------------------------------------------------------");
        Console.WriteLine();

    }

    /// <summary>
    /// Awake runs before Start, so the flag and the splash callback are in place before any Start.
    /// </summary>
    private void Awake()
    {
        string[] cmd_args = Environment.GetCommandLineArgs();
        
        // Reset first so the flag reflects only the arguments of this launch.
        ApplicationManager.Instance.UseNullProxy = false;

        foreach(string s in cmd_args)
        {
            // This is a substring match, so an argument such as "--ignoreProxy" also sets the
            // flag. The first element, the executable path, is checked as well.
            if (s.Contains(CLA_IGNORE_PROXY))
            {
                ApplicationManager.Instance.UseNullProxy = true;
            }
        }

        // Called only after the flag loop so that the header prints the final flag value.
        WriteLogHeader();



        Rebranding.RebrandingManager rM = new Rebranding.RebrandingManager();
        rM.AttemptRebranding();

        // Only registers the scene load; the splash view model decides when to invoke it.
        splashVM.OnCompleted = () =>
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("CoreUI");
        };
    }

    /// <summary>
    /// Done in Start rather than Awake, after the scene's objects have run their Awake.
    /// </summary>
    private void Start()
    {
        ApplicationManager.Instance.CurrentViewCamera = BaseGazeManager.Instance.FPSCamera;
    }

    /// <summary>
    /// Static, so it is initialised before Awake or WriteLogHeader reads it.
    /// </summary>
    private static string CLA_IGNORE_PROXY = "-ignoreProxy";
}

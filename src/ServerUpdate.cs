/*
 * Runs a game launcher window. On start it fetches a JSON description of the launcher from a
 * server, compares the launcher's version and the installed game's version against it, and shows
 * update prompts, a news message, link buttons and either a Download or a Play button. Download
 * fetches a zip into the persistent-data contents folder, clears everything there except the zip
 * and a savedata folder, extracts the zip and checks version.data again. Play starts the installed
 * program and quits the launcher. Static path and instance fields let the static download-complete
 * handler reach the folder and the component. The UI scale is animated each frame toward a value
 * stored in PlayerPrefs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.IO.Compression;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System.IO;
using System;
using System.Diagnostics;
using System.Globalization;

using Debug = UnityEngine.Debug;

/// <summary>
/// Download settings read from the launcher JSON. JsonUtility maps public fields by name, so these
/// field names must match the JSON keys exactly.
/// </summary>
[System.Serializable]
public class LauncherInfo 
{
    /// <summary>
    /// Base download URLs for each platform. When useKey is true, the API key is appended directly
    /// to the end of the URL.
    /// </summary>
    public string urlWindows;
    public string urlMac;
    public bool useKey;

    /// <summary>
    /// latestLauncherVersion is parsed as an invariant-culture float and compared with
    /// Application.version, so both must be plain decimals such as "1.2".
    /// </summary>
    public bool forceLauncherUpdate;
    public string latestLauncherVersion;

    /// <summary>
    /// When enableDownloads is false, Download writes disableMessage onto the download button
    /// instead of starting a download.
    /// </summary>
    public bool enableDownloads;
    public string disableMessage;
    public string latestMyIslandsVersion;

    public LauncherInfo(string uWindows, string uMac, bool key, bool force, string latestLauncher, bool enable, string message, string latestMyIslands)
    {
        urlWindows = uWindows;
        urlMac = uMac;
        useKey = key;
    
        forceLauncherUpdate = force;
        latestLauncherVersion = latestLauncher;

        enableDownloads = enable;
        disableMessage = message;
        latestMyIslandsVersion = latestMyIslands;
    }
}

/// <summary>
/// forceMessage opens the message window even if the player has turned messages off.
/// </summary>
[System.Serializable]
public class LauncherMessage
{
    public string messageTitle;
    public string messageContents;
    public bool forceMessage;

    public LauncherMessage(string title, string contents, bool force)
    {
        messageTitle = title;
        messageContents = contents;

        forceMessage = force;
    }
}

/// <summary>
/// An empty link string makes ClickLink do nothing for that button.
/// </summary>
[System.Serializable]
public class LauncherLinks
{
    public string website;
    public string twitter;
    public string discord;
    public string opensea;

    public LauncherLinks(string w, string t, string d, string o)
    {
        website = w;
        twitter = t;
        discord = d;
        opensea = o;
    }
}

/// <summary>
/// Matches the top-level JSON object, which has the keys launcherMessage, launcherLinks and
/// launcherInfo.
/// </summary>
[System.Serializable]
public class LauncherDataWrapper
{
    public LauncherMessage launcherMessage;
    public LauncherLinks launcherLinks;
    public LauncherInfo launcherInfo;

    public LauncherDataWrapper(LauncherMessage message, LauncherLinks links, LauncherInfo info)
    {
        this.launcherMessage = message;
        this.launcherLinks = links;
        this.launcherInfo = info;
    }
}

public class ServerUpdate : MonoBehaviour
{
    public GameObject forceUpdateWindow;
    public GameObject updateWindow;
    public GameObject messageWindow;

    TMP_Text info;
    public GameObject play;
    public GameObject download;

    /// <summary>
    /// This field is public and serialized, so a value set in the inspector replaces this default.
    /// </summary>
    public string launcherDataURL = "https://launcher-host.example/IslandData/info/Launcher_Info.json";

    /// <summary>
    /// After Awake this holds persistentDataPath + "/contents". It is static so that the static
    /// DownloadComplete handler can use it.
    /// </summary>
    static string path;
    static ServerUpdate instance;

    bool pressedPlay = false;

    /// <summary>
    /// Set to empty for the rest of the session when the server's useKey is false.
    /// </summary>
    private static string apiKey = "YOUR_API_KEY";
    /// <summary>
    /// Stays null until the launcher data arrives, and Download checks for that before starting.
    /// </summary>
    string downloadURL;
    /// <summary>
    /// Set when the server requires a launcher update. Update then hides the info text and the play
    /// and download buttons every frame.
    /// </summary>
    bool forceUpdate = false;

    LauncherMessage launcherMessage;
    LauncherLinks launcherLinks;
    LauncherInfo launcherInfo;

    void Awake()
    {
        instance = this;
        info = GameObject.Find("Info").GetComponent<TMP_Text>();

        path = Application.persistentDataPath;
        GameObject.Find("Version").GetComponent<TMP_Text>().text = "Launcher v" + Application.version;

        // The coroutine runs only up to its first yield here, so by the time it reads path, Awake
        // has already appended /contents.
        StartCoroutine(RequestLauncherData());

        if (!Directory.Exists(path + "/contents"))
        {
            Directory.CreateDirectory(path + "/contents");
        }
        path += "/contents";

        //Scaling stuff...
        if (!PlayerPrefs.HasKey("TargetScale"))
            PlayerPrefs.SetFloat("TargetScale", 1);

        else
        {
            // On the very first run no key exists, so the default of 1 is stored and the canvas
            // keeps its current scale.
            targetScale = PlayerPrefs.GetFloat("TargetScale");
            GameObject.Find("Canvas").GetComponent<CanvasScaler>().scaleFactor = PlayerPrefs.GetFloat("TargetScale");
        }
            
        // Bolds the button matching the stored scale. A scale of 1 gives "Scale_1x" and 1.5 gives
        // "Scale_1.5x", so the button names must follow that pattern.
        GameObject.Find("Scale_" + PlayerPrefs.GetFloat("TargetScale").ToString(CultureInfo.InvariantCulture) + "x").GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Bold;

        if(PlayerPrefs.HasKey("AllowAdminRights"))
        {
            if (PlayerPrefs.GetInt("AllowAdminRights") == 1)
                GameObject.Find("AllowAdminRights").GetComponent<Toggle>().isOn = true;
        }

        // The admin-rights toggle only affects the Windows branch of Play, so it is hidden on
        // macOS.
        if (Application.platform == RuntimePlatform.OSXPlayer)
            GameObject.Find("AllowAdminRights").SetActive(false);
    }

    IEnumerator RequestLauncherData()
    {
        UnityWebRequest www = UnityWebRequest.Get (launcherDataURL);
        yield return www.SendWebRequest ();

        // On failure no data is stored, so the download button never appears and Download can't
        // run.
        if(www.result != UnityWebRequest.Result.Success)
        {
            info.text = "Network Error...";
            messageWindow.transform.Find("Tab_Top").GetComponentInChildren<TMP_Text>().text = "NETWORK ERROR";
        }
        else
        {
            LauncherDataWrapper data = JsonUtility.FromJson<LauncherDataWrapper>(www.downloadHandler.text);

            launcherMessage = data.launcherMessage;
            launcherLinks = data.launcherLinks;
            launcherInfo = data.launcherInfo;

            if(!launcherInfo.useKey)
                apiKey = "";

            // Any platform other than the Windows or macOS player, including the editor, uses the
            // Windows URL.
            if (Application.platform == RuntimePlatform.WindowsPlayer)
                downloadURL = launcherInfo.urlWindows + apiKey;
            else if (Application.platform == RuntimePlatform.OSXPlayer)
                downloadURL = launcherInfo.urlMac + apiKey;
            else
                downloadURL = launcherInfo.urlWindows + apiKey;

            //Force/Suggest launcher Updates...
            if (float.Parse(Application.version, CultureInfo.InvariantCulture) < float.Parse(launcherInfo.latestLauncherVersion, CultureInfo.InvariantCulture))
            {
                if (launcherInfo.forceLauncherUpdate)       // If LauncherInfo.forceLauncherUpdate is true...
                {
                    forceUpdateWindow.SetActive(true);
                    forceUpdate = true;

                    GameObject.Find("DownloadLauncher").GetComponentInChildren<TMP_Text>().text = "DOWNLOAD LAUNCHER v" + launcherInfo.latestLauncherVersion;
                }
                else
                {
                    updateWindow.SetActive(true);
                    GameObject.Find("End").GetComponent<TMP_Text>().text = "to download v" + launcherInfo.latestLauncherVersion;
                }
            }

            //Check if installed version is valid...
            if (!File.Exists(path + "/version.data"))
            {
                info.text = "No Version Installed";
                ShowLatestVersion();
            }
            else
            {
                info.text = "Checking For Latest Version";
                CheckInstalledVersion();
            }

            //Setup message UI...
            if (!PlayerPrefs.HasKey("MessagesEnabled"))
                PlayerPrefs.SetInt("MessagesEnabled", 1);

            messageWindow.transform.Find("Tab_Top").GetComponentInChildren<TMP_Text>().text = launcherMessage.messageTitle;
            messageWindow.transform.Find("Description").GetComponent<TMP_Text>().text = launcherMessage.messageContents;

            bool toggle = true;
            if (PlayerPrefs.GetInt("MessagesEnabled") == 0)
                toggle = false;

            // The toggle means "don't show messages", so it is shown on when MessagesEnabled is 0.
            // OpenMessageWindow writes it back with the same inversion.
            messageWindow.transform.Find("MessagesEnabled").GetComponent<Toggle>().isOn = !toggle;

            if (PlayerPrefs.GetInt("MessagesEnabled") == 1 || launcherMessage.forceMessage)
                messageWindow.SetActive(true);

            //Setup links...
            GameObject.Find("Link_Website").GetComponent<Button>().onClick.AddListener(() => 
                {
                    ClickLink(launcherLinks.website);
                }
            );
            GameObject.Find("Link_Twitter").GetComponent<Button>().onClick.AddListener(() =>
                {
                    ClickLink(launcherLinks.twitter);
                }
            );
            GameObject.Find("Link_Discord").GetComponent<Button>().onClick.AddListener(() =>
                {
                    ClickLink(launcherLinks.discord);
                }
            );
            GameObject.Find("Link_OpenSea").GetComponent<Button>().onClick.AddListener(() =>
                {
                    ClickLink(launcherLinks.opensea);
                }
            );
        }
    }

    public void ClickLink(string url)
    {
        if(url != "")   //Makes sure we don't go to a blank link...
            Application.OpenURL(url);
    }

    public void ToggleAdminRights()
    {
        int val = 0;
        if (GameObject.Find("AllowAdminRights").GetComponent<Toggle>().isOn)
            val = 1;

        PlayerPrefs.SetInt("AllowAdminRights", val);
    }

    /// <summary>
    /// Also used after a failed download to bring the download button back.
    /// </summary>
    void ShowLatestVersion()
    {
        download.SetActive(true);
        download.GetComponentInChildren<TMP_Text>().text = "DOWNLOAD v" + launcherInfo.latestMyIslandsVersion;
    }

    void CheckInstalledVersion()
    {
        // Play appears only when the installed and latest versions are equal as floats. Any other
        // value, older or newer, is shown as an update.
        float latest = float.Parse(launcherInfo.latestMyIslandsVersion, CultureInfo.InvariantCulture);

        if(float.Parse(System.IO.File.ReadAllText(path + "/version.data"), CultureInfo.InvariantCulture) == latest)
        {
            info.text = "Lastest Version Installed (v" + launcherInfo.latestMyIslandsVersion + ")";
            play.SetActive(true);
        }
        else
        {
            info.text = "Update Found!";
            download.SetActive(true);
            download.GetComponentInChildren<TMP_Text>().text = "DOWNLOAD v" + launcherInfo.latestMyIslandsVersion;
        }
    }

    public void Download()
    {
        if (!launcherInfo.enableDownloads)
        {
            download.GetComponentInChildren<TMP_Text>().text = launcherInfo.disableMessage;
            return;
        }

        // The button stays hidden until the download ends. DownloadComplete shows it again on
        // error, or shows Play or Download after extraction.
        download.SetActive(false);
        if (downloadURL != "" && downloadURL != null)
            StartCoroutine(SendDownloadRequest());
    }

    IEnumerator SendDownloadRequest()
    {
        System.Net.WebClient client = new System.Net.WebClient ();
        info.text = "Starting Download...";

		var uri = new System.Uri(downloadURL);

        // The download continues in the background after this coroutine's single yield. Progress
        // events rewrite the info text with the percentage.
        client.DownloadFileAsync(uri, path + "/temp_download.zip");
		client.DownloadProgressChanged += (s, e) => {
			info.text = "Downloaded " + e.ProgressPercentage.ToString() + "%";
		};
        client.DownloadFileCompleted += DownloadComplete;

        yield return null;
    }

    /// <summary>
    /// Static because it is attached as a WebClient event handler. It reaches the component through
    /// instance and the folder through path.
    /// </summary>
    public static void DownloadComplete (object sender, System.ComponentModel.AsyncCompletedEventArgs e) 
    {
        ((System.Net.WebClient)sender).Dispose();
        if (e.Error != null)
        {
            GameObject.Find("Info").GetComponent<TMP_Text>().text = "Network Error...";
            instance.ShowLatestVersion();
            return;
        }

        GameObject.Find("Info").GetComponent<TMP_Text>().text = "Extracting...";

        // Removes the previous install but keeps the new zip and the savedata folder, so player
        // saves survive an update.
        foreach (FileInfo file in new DirectoryInfo(path + "/").GetFiles())
        {
            if (file.Name != "temp_download.zip")
                file.Delete(); 
        }

        foreach (DirectoryInfo subDirectory in new DirectoryInfo(path + "/").GetDirectories())
        {
            if (subDirectory.Name != "savedata")
                Directory.Delete(path + "/" + subDirectory.Name, true);
        }

        // On Windows, extraction and zip removal finish here, before version.data is read below.
        if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
        {
            ZipFile.ExtractToDirectory (path+ "/temp_download.zip", path + "/");
            File.Delete (path + "/temp_download.zip");
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            instance.StartCoroutine(instance.ExtractZipFile());
        }

        GameObject.Find("Info").GetComponent<TMP_Text>().text = "Lastest Version Installed (v" + System.IO.File.ReadAllText(path + "/version.data") + ")";
        instance.CheckInstalledVersion();
    }

    Process proc;
    /// <summary>
    /// Quits the launcher after starting the game, unless launching raises a Win32Exception whose
    /// native code is 1223. Then canceled stays true and the launcher remains open.
    /// </summary>
    public void Play()
    {
        pressedPlay = true;
        bool canceled = false;

        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            if(GameObject.Find("AllowAdminRights").GetComponent<Toggle>().isOn)
            {
                try 
                {
                    proc = new Process();

                    proc.StartInfo.FileName = path + "/MyIslands.exe";
                    proc.StartInfo.UseShellExecute = true;
                    // The runas verb together with UseShellExecute asks Windows to start the
                    // program with administrator rights.
                    proc.StartInfo.Verb = "runas";
                    proc.Start();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    if(ex.NativeErrorCode == 1223)
                        canceled = true;
                }
                finally
                {
                    // This runs even when a different exception escapes, so any failure other than
                    // code 1223 still quits the launcher.
                    if(!canceled)
                        Application.Quit();
                }
            }
            else
            {
                try 
                {
                    proc = new Process();

                    proc.StartInfo.FileName = path + "/MyIslands.exe";
                    proc.Start();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    if(ex.NativeErrorCode == 1223)
                        canceled = true;
                }
                finally
                {
                    if(!canceled)
                        Application.Quit();
                }
            }
        }
        else if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            // The app is started by its relative name with the contents folder as the working
            // directory.
            ProcessStartInfo start = new ProcessStartInfo("MyIslands.app");
            start.WorkingDirectory = path;

            try 
            {
                Process proc = new Process{StartInfo = start};
                proc.Start();
            }
            finally
            {
                if(!canceled)
                    Application.Quit();
            }
        }
        else
            Application.OpenURL(path + "/MyIslands.exe");
    }

    IEnumerator ExtractZipFile()
    {
        // Runs unzip through a bash shell in the contents folder. The commands are fed through
        // standard input and end with exit, so the shell terminates.
        ProcessStartInfo processInfo = new ProcessStartInfo("/bin/bash");
        processInfo.WorkingDirectory = path;
        processInfo.UseShellExecute = false;
        processInfo.RedirectStandardInput = true;
        processInfo.RedirectStandardOutput = true;

        Process process = new Process { StartInfo = processInfo };
        process.Start();

        process.StandardInput.WriteLine("unzip temp_download.zip");
        process.StandardInput.WriteLine("exit");
        process.StandardInput.Flush();

        // Standard output is read to the end before waiting, so the shell is never blocked on a
        // full output pipe. All of this finishes before the coroutine's only yield.
        process.StandardOutput.ReadToEnd();

        process.WaitForExit();
        File.Delete (path + "/temp_download.zip");
        yield return null;
    }

    public void UpdateLauncher()
    {
        Application.OpenURL("https://launcher-host.example/myislands/");
    }

    void Update()
    {
        // Checked every frame, so anything that CheckInstalledVersion or DownloadComplete shows
        // later is hidden again on the next frame.
        if((forceUpdate && info.gameObject.activeSelf) || (forceUpdate && play.activeSelf) || (forceUpdate && download.activeSelf)) //Alwats be sure to hide this stuff, even if we are only suggesting and not forcing it for lauch...
        {
            info.gameObject.SetActive(false);
            play.SetActive(false);
            download.SetActive(false);
        }

        if(GameObject.Find("Canvas").GetComponent<CanvasScaler>().scaleFactor != targetScale)
        {
            // progress grows by five per second, so the blend reaches the target in about 0.2
            // seconds. Example: from 1 to 1.5, after 0.1 seconds the scale is 1.25. Once t reaches
            // 1 the scale equals targetScale and the animation stops.
            GameObject.Find("Canvas").GetComponent<CanvasScaler>().scaleFactor = Mathf.Lerp(startScale, targetScale, (progress += Time.deltaTime * 5));
        }
    }

    /// <summary>
    /// Toggles the window. The "don't show" choice is saved only when the window is closed with
    /// fromMenu true; closing with fromMenu false leaves PlayerPrefs unchanged.
    /// </summary>
    public void OpenMessageWindow(bool fromMenu)
    {
        if(messageWindow.activeSelf)
        {
            messageWindow.SetActive(false);

            if(fromMenu && messageWindow.transform.Find("MessagesEnabled").GetComponent<Toggle>().isOn)
                PlayerPrefs.SetInt("MessagesEnabled", 0);
            else if(fromMenu && !messageWindow.transform.Find("MessagesEnabled").GetComponent<Toggle>().isOn)
                PlayerPrefs.SetInt("MessagesEnabled", 1);
        }
        else
            messageWindow.SetActive(true);
    }

    /// <summary>
    /// Available from the component's context menu in the inspector. It erases every key, including
    /// TargetScale, AllowAdminRights and MessagesEnabled.
    /// </summary>
    [ContextMenu("Clear Player Prefs")]
    void ClearPlayerPrefs()
    {
        PlayerPrefs.DeleteAll();
    }

    /// <summary>
    /// targetScale, startScale and progress together drive the scale animation in Update.
    /// ChangeScale resets progress to 0 and records the current scale as the starting point.
    /// </summary>
    float targetScale = 1f;

    float startScale;
    float progress;

    public void ChangeScale(float scale)
    {
        progress = 0;
        startScale = GameObject.Find("Canvas").GetComponent<CanvasScaler>().scaleFactor;

        targetScale = scale;
        PlayerPrefs.SetFloat("TargetScale", scale);

        // Buttons are found by the Scale_Button tag and matched by name, using the same
        // Scale_<value>x pattern as Awake.
        GameObject[] allScaleButtons = GameObject.FindGameObjectsWithTag("Scale_Button");   //Change ALL BUTTONS to normal font weight, then change the selected one to bold...
        for (int i = 0; i < allScaleButtons.Length; i++)
        {
            if(allScaleButtons[i].name != "Scale_" + scale.ToString(CultureInfo.InvariantCulture) + "x")
                allScaleButtons[i].GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Normal;
            else
                allScaleButtons[i].GetComponentInChildren<TMP_Text>().fontStyle = FontStyles.Bold;
        }

    }
}

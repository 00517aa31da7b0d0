/*
 * Keeps lists of cross-promotion entries, grouped by ad kind, from two sources: a built-in table
 * turned into icon entries, and a JSON list fetched from INFO_URL and cached with its images under
 * persistentDataPath. Init must run first so the cache directory path is set. InitCrossAds then
 * builds the local table and either downloads fresh JSON or parses the cached file, and parsing
 * starts image downloads for any image not yet on disk. GetCrossAdsInfoList serves server entries
 * only when every image of that kind is on disk, otherwise local ones, and marks each by whether
 * its package is installed. GetCrossAdsImage and ActiveMoreGame turn an entry into a sprite or
 * launch its app or store link through Android JNI calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.IO;
using UnityEngine;


public class CrossAdsManager:MonoBehaviour 
{
	/// <summary>
	/// Ad kind keys used by both dictionaries; the built-in entries are all filed under
	/// CROSS_ADS_TYPE_ICON, while server entries use whatever adkind string the JSON carries.
	/// </summary>
	public static string CROSS_ADS_TYPE_FULL = "fu";
	public static string CROSS_ADS_TYPE_BANNER = "ba";
	public static string CROSS_ADS_TYPE_ICON = "ic";
	
	/// <summary>
	/// One promoted app. bServerInfo decides where GetCrossAdsImage looks for the picture: the
	/// cache directory for server entries, Resources for built-in ones. bInstalled is rewritten
	/// each time the entry is returned by GetCrossAdsInfoList.
	/// </summary>
	public class CrossAdsInfo
	{
		public bool bServerInfo;
		public int ids;
		public string src = string.Empty;
		public string package = string.Empty;
		public string imageLink = string.Empty;
		public string imageName = string.Empty;
		public string link = string.Empty;
		public string deepLink = string.Empty;
		public int adOrder = 1;	// 노출 우선 순위
		public string adkind = string.Empty;
		public Sprite sprite;
		public int ad_id;
		public bool bInstalled;

	}
	/// <summary>
	/// All entries of one ad kind; index is the read cursor for non-random picks in
	/// GetCrossAdsInfoList and persists between calls, so successive requests continue where the
	/// last one stopped.
	/// </summary>
	public class CrossAds
	{
		public int index = 0;
		public string adkind = string.Empty;
		public List<CrossAdsInfo> listCrossAds = new List<CrossAdsInfo>();
	}

    //---------------

    private static string INFO_URL = "https://cross-ads.example/cross/data/10_GO.php";
    private static string HOME_URL = "https://play.google.com/store/apps/dev?id=DEVELOPER_ID";
    
    #region 싱글톤
    public static CrossAdsManager instance;
    /// <summary>
    /// Both dictionaries are keyed by adkind. The local one is refilled by InitCrossAds; the server
    /// one is cleared and refilled by each ParseCrossAdsInfo call.
    /// </summary>
    private Dictionary<string, CrossAds> m_dicLocalCrossAds = new Dictionary<string, CrossAds>();
    private Dictionary<string, CrossAds> m_dicServerCrossAds = new Dictionary<string, CrossAds>();
    
    /// <summary>
    /// Keeps the first instance as the static singleton; a later copy destroys its own GameObject.
    /// DontDestroyOnLoad keeps the surviving object across scene loads.
    /// </summary>
    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
        else if (instance != null)
        {
            Destroy(gameObject);
        }
        DontDestroyOnLoad(gameObject);
    }
    #endregion
    
    #region 변수
    private string strCrossAdsDirctory;
    /// <summary>
    /// Parallel arrays read together by InitCrossAds: entry i takes the image name, package and
    /// store link at position i, and the loop length comes from strCrossAdsPackage.
    /// </summary>
    private string[] strCrossAdsImageName = {"worldwar", "samurai", "swipe", "1945"};
    private string[] strCrossAdsPackage = {"com.garnemex.s1945ww", "com.garnemex.ace_gg", "com.garnemex.apx2048", "com.garnemex.strikers_gg"};
    private string[] strCrossAdsLink = {"market://details?id=com.garnemex.s1945ww", "market://details?id=com.garnemex.ace_gg",
        "market://details?id=com.garnemex.apx2048", "market://details?id=com.garnemex.strikers_gg", 
        "market://details?id=com.garnemex.onelineking"};
    #endregion

    #region 배너 / 전면광고
    private GoogleMobileAds.Api.BannerView bannerView;
    private GoogleMobileAds.Api.InterstitialAd interstitial;

    private bool bOnAd = false;
    #endregion
    #region virtual 함수
    #endregion

    #region private 함수
    #endregion    

    #region 함수
    /// <summary>
    /// Must be called before InitCrossAds or any file helper, since those read strCrossAdsDirctory,
    /// which stays null until the directory exists.
    /// </summary>
    public void Init()
    {
        MakeCrossAdsDirctory();
    }
	
	public void ShowHomePage()
	{
		Application.OpenURL(HOME_URL);
	}


    /// <summary>
    /// 게임 시작 시 호출하여 로컬 데이터와 서버 데이터를 읽어와서 초기화
    /// </summary>
    public void InitCrossAds()
    {
        // 로컬 데이터 읽기
	    m_dicLocalCrossAds.Clear();
        // Builds entries whose ids and adOrder both run 1, 2, 3, 4 in array order, so the display
        // priority follows the position in the table.
        for (int i = 0; i < strCrossAdsPackage.Length; i++)
        {
            CrossAdsInfo cInfo = new CrossAdsInfo();
            cInfo.ids = i+1;
            cInfo.src = string.Empty;
            cInfo.package = strCrossAdsPackage[i];
            cInfo.link = strCrossAdsLink[i];
            cInfo.imageLink = strCrossAdsImageName[i];
            cInfo.imageName = strCrossAdsImageName[i];
            cInfo.deepLink = string.Empty;
            cInfo.adOrder = i + 1;
            cInfo.adkind = CROSS_ADS_TYPE_ICON;
            cInfo.bServerInfo = false;
            AddCrossAdsInfo(m_dicLocalCrossAds, cInfo);
        }

        // A missing date file or one from another day triggers a fresh download; otherwise the
        // cached JSON is parsed, and LoadCrossAdsInfo itself falls back to a download if that JSON
        // is gone.
        if (IsCrossAdsUpdate())
        {
            // 서버 데이터 읽기
            RequestURLInfo();
        }
        else
        {
            // 저장된 CrossAdsInfo.json 읽기
            LoadCrossAdsInfo();
        }
    }

    /// <summary>
    /// Creates the bucket for a kind on first use, so later entries of the same kind append to the
    /// same list in arrival order.
    /// </summary>
    private void AddCrossAdsInfo(Dictionary<string, CrossAds> dic, CrossAdsInfo cInfo)
    {
        CrossAds cAdsList;
        if (!dic.TryGetValue(cInfo.adkind, out cAdsList))
        {
            cAdsList = new CrossAds();
            cAdsList.adkind = cInfo.adkind;
            dic.Add(cInfo.adkind, cAdsList);
        }
        cAdsList.listCrossAds.Add(cInfo);
    }

    /// <summary>
    /// Returns up to nRequestCount entries of one kind. Server entries are used only as a whole set
    /// and only if every image file exists; a single missing image switches to the local entries.
    /// For example, with three server entries of which one image is still downloading, the local
    /// list is returned until that download finishes. The stored CrossAdsInfo objects themselves
    /// are returned, so setting bInstalled changes the entries held in the dictionaries.
    /// </summary>
    public List<CrossAdsInfo> GetCrossAdsInfoList(string adkind, int nRequestCount, bool bRandom = false)
    {
        List<CrossAdsInfo> listRandom = new List<CrossAdsInfo>();

        CrossAds cAdsList;
        bool bCheckImageExist = true;
	    // 기존 데이터에 광고 리스트(adkind)가 있는 경우 이미지 파일 검사
        if (m_dicServerCrossAds.TryGetValue(adkind, out cAdsList))
        {
            for (int i = 0; i < cAdsList.listCrossAds.Count; i++)
            {
                if (!CheckFileExist(cAdsList.listCrossAds[i].imageName))
                {
                    // 이미지 파일이 없으면 기본 이미지 사용
                    bCheckImageExist = false;
                }
            }
            if (bCheckImageExist)
            {
                for (int i = 0; i < cAdsList.listCrossAds.Count; i++)
                {
                    listRandom.Add(cAdsList.listCrossAds[i]);
                }
            }
        }
        else
        {
            bCheckImageExist = false;
        }

        // 기존 데이터에 리스트가 없거나 이미지 파일이 없는 경우 기본 이미지 사용
        if (!bCheckImageExist)
        {
            // If the kind has no local entries either, listRandom stays empty and the method
            // returns an empty list.
            if (m_dicLocalCrossAds.TryGetValue(adkind, out cAdsList))
            {
                for (int i = 0; i < cAdsList.listCrossAds.Count; i++)
                {
                    listRandom.Add(cAdsList.listCrossAds[i]);
                }
            }
        }

        List<CrossAdsInfo> listRequest = new List<CrossAdsInfo>();

        // Clamps the count to what is available: asking for 5 from 3 entries yields 3.
        int nRandomMaxCount = nRequestCount;
        if (nRandomMaxCount > listRandom.Count)
            nRandomMaxCount = listRandom.Count;
        
        // Draws without replacement by removing each pick from listRandom, so no entry appears
        // twice in one result; listRandom is a separate list, so the stored lists keep their
        // contents.
        if (bRandom)
        {
            // 리스트 섞기
            for (int i = 0; i < nRandomMaxCount; i++)
            {
                int j = UnityEngine.Random.Range(0, listRandom.Count);
                listRequest.Add(listRandom[j]);
                listRandom.RemoveAt(j);
            }
        }
        else
        {
            // 우선순위 대로 뽑기
            for (int i = 0; i < nRandomMaxCount; i++)
            {
                //광고 갯수 초과시 처음부터 다시 뿌려줌.
                listRequest.Add(listRandom[cAdsList.index++]);
                // The cursor advances past the entry just taken and wraps to 0 at the end of the
                // stored list, so with 4 entries and index 3, a request for 2 returns entries 3
                // and 0 and leaves index at 1.
                if (cAdsList.index >= cAdsList.listCrossAds.Count)
                    cAdsList.index = 0;
            }
        }

        // Queries the Android package manager once per returned entry to refresh bInstalled.
        for(int i=0;i<listRequest.Count;i++)
		{
			if(GetInstalledApp(listRequest[i].package))
			{
				listRequest[i].bInstalled = true;
			}
			else
			{
				listRequest[i].bInstalled = false;
			}
		}
        return listRequest;
    }

    public void RequestURLInfo()
    {
        StartCoroutine(IERequestURLInfo());
    }

    /// <summary>
    /// Polls the request once per frame and gives up after about ten seconds of accumulated frame
    /// time. On timeout or error it returns without touching the cache, so the previous files and
    /// date stay in place. On success every file in the cache directory, including images and the
    /// date file, is deleted before the new JSON and today's date are written, and parsing then
    /// re-requests each image now missing.
    /// </summary>
    IEnumerator IERequestURLInfo()
    {
        WWW www = new WWW(INFO_URL);

        float timer = 0f;
        float timeOut = 10f;
        bool failed = false;

        while (!www.isDone)
        {
            if (timer > timeOut)
            {
                failed = true;
                break;
            }
            timer += Time.deltaTime;
            yield return null;
        }

        if (failed || !string.IsNullOrEmpty(www.error))
        {
            www.Dispose();
            yield break;
        }

        DeleteAllFile();

        byte[] byJSON = Encoding.UTF8.GetBytes(www.text);
        File.WriteAllBytes(strCrossAdsDirctory + "CrossAdsInfo.json", byJSON);

        // The date is written only after the JSON is saved, so later starts on the same day reuse
        // the cache only after a download has succeeded.
        SaveCrossAdsDate();

        // 한번의 파싱, 맵만들기 
        ParseCrossAdsInfo(www.text);
        www.Dispose();
    }

    public void RequestURLImage(string strImageLink, string strImageName)
    {
        StartCoroutine(IERequestURLImage(strImageLink, strImageName));
    }

    /// <summary>
    /// Uses the same ten-second polling as IERequestURLInfo; a failed image download leaves the
    /// file absent, so GetCrossAdsInfoList keeps using local entries for that kind until a later
    /// parse requests the image again.
    /// </summary>
    IEnumerator IERequestURLImage(string strImageLink, string strImageName)
    {
        WWW www = new WWW(strImageLink);

        float timer = 0f;
        float timeOut = 10f;
        bool failed = false;

        while (!www.isDone)
        {
            if (timer > timeOut)
            {
                failed = true;
                break;
            }
            timer += Time.deltaTime;
            yield return null;
        }

        if (failed || !string.IsNullOrEmpty(www.error))
        {
            www.Dispose();
            yield break;
        }
        SaveTextureToFile(www.texture, strImageName);
        www.Dispose();
    }

    /// <summary>
    /// Resolves the cache path as persistentDataPath plus /CrossAds/ with a trailing slash, which
    /// the file helpers rely on when they append names directly. If creation fails the field is
    /// left unset, and the helpers that test it for null then do nothing.
    /// </summary>
    public void MakeCrossAdsDirctory()
    {
        StringBuilder sbTemp = new StringBuilder(Application.persistentDataPath);
        sbTemp.Append("/CrossAds/");

        if (!Directory.Exists(sbTemp.ToString()))
        {
            var dir = Directory.CreateDirectory(sbTemp.ToString());

            if (!dir.Exists)
                return;
        }

        strCrossAdsDirctory = sbTemp.ToString();
    }

    /// <summary>
    /// Rejects names that leave the cache directory or resolve to the directory itself: both paths
    /// are normalised, and the full path must be strictly longer than the base and start with it. A
    /// name such as ../x resolves outside the directory and fails.
    /// </summary>
    private bool IsInCrossAdsDirctory(string fileName)
    {
        string strBase = Path.GetFullPath(strCrossAdsDirctory);
        string strFull = Path.GetFullPath(strCrossAdsDirctory + fileName);
        return strFull.Length > strBase.Length && strFull.StartsWith(strBase, StringComparison.Ordinal);
    }

    /// <summary>
    /// Re-encodes the downloaded image as PNG and stores it under the name taken from the URL;
    /// names outside the directory are ignored without error.
    /// </summary>
    void SaveTextureToFile(Texture2D cTexture2D, string filename)
    {
        if (strCrossAdsDirctory == null)
            return;
        if (!IsInCrossAdsDirctory(filename))
            return;
        byte[] byImage = cTexture2D.EncodeToPNG();
        File.WriteAllBytes(strCrossAdsDirctory + filename, byImage);
    }

    /// <summary>
    /// The 1x1 texture is a placeholder that LoadImage resizes to the decoded image. Returns null
    /// when the directory is unset or the name leaves it; the file is expected to exist, as
    /// CheckFileExist confirms before server entries are served.
    /// </summary>
    public Texture2D LoadTextureFromFile(string filename)
    {
        if (strCrossAdsDirctory == null)
            return null;
        if (!IsInCrossAdsDirctory(filename))
            return null;

        byte[] byImage = File.ReadAllBytes(strCrossAdsDirctory + filename);
        Texture2D cTexture2D = new Texture2D(1, 1);
        cTexture2D.LoadImage(byImage);

        return cTexture2D;
    }

    bool CheckFileExist(string fileName)
    {
        if (strCrossAdsDirctory == null)
            return false;
        if (!IsInCrossAdsDirctory(fileName))
            return false;

        return File.Exists(strCrossAdsDirctory + fileName);
    }

    void DeleteFile(string fileName)
    {
        if (strCrossAdsDirctory == null)
            return;
        if (!IsInCrossAdsDirctory(fileName))
            return;

        File.Delete(strCrossAdsDirctory + fileName);
    }

    /// <summary>
    /// Removes every top-level file in the cache directory and leaves subdirectories, so the cached
    /// JSON, date file and images all go together.
    /// </summary>
    void DeleteAllFile()
    {
        DirectoryInfo dir = new DirectoryInfo(strCrossAdsDirctory);
        FileInfo[] files = dir.GetFiles();

        for (int i = 0; i < files.Length; i++)
        {
            File.Delete(strCrossAdsDirctory + files[i].Name);
        }
    }

    public void LoadCrossAdsInfo()
    {
        if (CheckFileExist("CrossAdsInfo.json"))
        {
            byte[] byMessage = File.ReadAllBytes(strCrossAdsDirctory + "CrossAdsInfo.json");
            string strMessage = Encoding.UTF8.GetString(byMessage);

            ParseCrossAdsInfo(strMessage);
        }
        else
        {
            RequestURLInfo();
        }
    }

    /// <summary>
    /// Iterates the top-level elements of the parsed JSON, each carrying ids, package, links, imgs,
    /// deeplink, ad_order, adkind and ad_id. Escaped slashes are unescaped, and the image file name
    /// is the last path segment of the image URL, so a URL ending in /img/a.png gives a.png. The
    /// server dictionary is cleared first, so each parse replaces the previous server set.
    /// </summary>
    public void ParseCrossAdsInfo(string strJSON)
    {
	    JSONObject jObjects = new JSONObject(strJSON, -2, false, false);
	    if (jObjects == null)
	        return;
	    m_dicServerCrossAds.Clear();
	    for (int i = 0; i < jObjects.list.Count; i++)
        {
            JSONObject jObject = jObjects.list[i];
            CrossAdsInfo cCrossAdsInfo = new CrossAdsInfo();
            cCrossAdsInfo.ids = jObject["ids"].n;
            cCrossAdsInfo.package = jObject["package"].str;
            cCrossAdsInfo.link = jObject["links"].str.Replace("\\/", "/");
            cCrossAdsInfo.imageLink = jObject["imgs"].str.Replace("\\/", "/");
            string[] strImageLinkParts = cCrossAdsInfo.imageLink.Split('/');
            cCrossAdsInfo.imageName = strImageLinkParts[strImageLinkParts.Length - 1];
            cCrossAdsInfo.deepLink = jObject["deeplink"].str.Replace("\\/", "/");
            cCrossAdsInfo.adOrder = jObject["ad_order"].n;
            cCrossAdsInfo.adkind = jObject["adkind"].str;
            cCrossAdsInfo.ad_id = jObject["ad_id"].n;
            cCrossAdsInfo.bServerInfo = true;

            AddCrossAdsInfo(m_dicServerCrossAds, cCrossAdsInfo);

            if (!CheckFileExist(cCrossAdsInfo.imageName))
            {
                RequestURLImage(cCrossAdsInfo.imageLink, cCrossAdsInfo.imageName);
            }
        }
    
        jObjects.Clear();
    }

    /// <summary>
    /// Server entries are decoded from the cache file into a new texture and wrapped in a
    /// centre-pivot sprite on every call; built-in entries are loaded from Resources under
    /// CrossAds/ by image name.
    /// </summary>
    public Sprite GetCrossAdsImage(string strImageName, bool bServerInfo)
    {
        if (bServerInfo)
        {
            Texture2D cTexture2D = LoadTextureFromFile(strImageName);
            return Sprite.Create(cTexture2D, 
                                new Rect(0, 0, cTexture2D.width, cTexture2D.height),
                                new Vector2(0.5f,0.5f));
        }
        else
        {
            StringBuilder sbTemp = new StringBuilder("CrossAds/");
            sbTemp.Append(strImageName);
            return Resources.Load<Sprite>(sbTemp.ToString());
        }
    }
    
    /// <summary>
    /// Records today's local year, month and day, which IsCrossAdsUpdate compares against so that
    /// later starts on the same day reuse the cached JSON.
    /// </summary>
    public void SaveCrossAdsDate()
    {
        JSONObject cJObject = new JSONObject(JSONObject.Type.OBJECT);
        int nYear = DateTime.Now.Year;
        int nMonth = DateTime.Now.Month;
        int nDay = DateTime.Now.Day;
		
        cJObject.AddField("Year", nYear);
		cJObject.AddField("Month", nMonth);
        cJObject.AddField("Day", nDay);
 
        string strJSON = cJObject.Print(true);
        byte[] byJSON = Encoding.UTF8.GetBytes(strJSON);
        File.WriteAllBytes(strCrossAdsDirctory + "CrossAdsDate.json", byJSON);
    }
    
    /// <summary>
    /// Returns true when the date file is missing, lacks any of the three fields, or holds a
    /// different day; a file saved on one day makes the first start of the next day return true.
    /// </summary>
    public bool IsCrossAdsUpdate()
    {
        if (!CheckFileExist("CrossAdsDate.json"))
        {
            return true;
        }

        byte[] byMessage = File.ReadAllBytes(strCrossAdsDirctory + "CrossAdsDate.json");
        string strMessage = Encoding.UTF8.GetString(byMessage);

        JSONObject jObject = new JSONObject(strMessage, -2, false, false);

        if (jObject.GetField("Year") == null || jObject.GetField("Month") == null || jObject.GetField("Day") == null)
        {
            return true;
        }
        int nSaveYear = jObject["Year"].n;
        int nSaveMonth = jObject["Month"].n;
        int nSaveDay = jObject["Day"].n;
        int nYear = DateTime.Now.Year;
        int nMonth = DateTime.Now.Month;
        int nDay = DateTime.Now.Day;
        jObject.Clear();
        
        if (nSaveYear != nYear || nSaveMonth != nMonth || nSaveDay != nDay)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Treats an app as installed when the package manager returns a launch intent for it; an
    /// exception from that call counts as not installed. Each JNI reference created here is
    /// disposed before returning.
    /// </summary>
    public bool GetInstalledApp(string package)
    {
        bool bTry = true;
        bool bResult = false;
        AndroidJavaClass cajc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject curActivity = cajc.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject pm = curActivity.Call<AndroidJavaObject>("getPackageManager");
        AndroidJavaObject appintent = null;
        try
        {
            appintent = pm.Call<AndroidJavaObject>("getLaunchIntentForPackage", package);
        }
        catch (Exception)
        {
            bTry = false;
        }
        if (bTry && appintent != null)
        {
            bResult = true;
        }
        else
        {
            bResult = false;
        }


        if (cajc != null)
            cajc.Dispose();
        if (curActivity != null)
            curActivity.Dispose();
        if (pm != null)
            pm.Dispose();
        if (appintent != null)
            appintent.Dispose();

        return bResult;
    }

    public bool ActiveMoreGame(CrossAdsInfo cCrossAdsInfo)
    {
        return ActiveMoreGame(cCrossAdsInfo.package, cCrossAdsInfo.link);
    }
	
    /// <summary>
    /// Launches the installed app through its launch intent and returns true; otherwise opens the
    /// store link and returns false, so the return value tells whether the app itself was started.
    /// </summary>
    public bool ActiveMoreGame(string package, string link)
    {
        bool bTry = true;
        bool bResult = false;
        AndroidJavaClass cajc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject curActivity = cajc.GetStatic<AndroidJavaObject>("currentActivity");
        AndroidJavaObject pm = curActivity.Call<AndroidJavaObject>("getPackageManager");
        AndroidJavaObject appintent = null;

        try
        {
            appintent = pm.Call<AndroidJavaObject>("getLaunchIntentForPackage", package);
        }
        catch (Exception)
        {
            bTry = false;
        }

        if (bTry && appintent != null)
        {
            curActivity.Call("startActivity", appintent);
            bResult = true;
        }
        else
        {
            Application.OpenURL(link);
            bResult = false;
        }

        if (cajc != null)
            cajc.Dispose();
        if (curActivity != null)
            curActivity.Dispose();
        if (pm != null)
            pm.Dispose();
        if (appintent != null)
            appintent.Dispose();

        return bResult;
    }

    #endregion
}

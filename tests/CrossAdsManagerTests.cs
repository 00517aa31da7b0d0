using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The manager keeps static state, and the stand-in server is one for the whole class: no parallel runs.
public class CrossAdsManagerTests : IDisposable
{
    // The stand-in server serves this folder: the ads list that a test writes and the copied img/*.png.
    static readonly string listFile = Path.Combine(AppContext.BaseDirectory, "cross", "data", "10_GO.php");
    /// <summary>
    /// The ids of the built-in ads, in the order the manager gives them for the ic kind whenever it
    /// falls back.
    /// </summary>
    static readonly int[] builtIn = { 1, 2, 3, 4 };

    static CrossAdsManagerTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(listFile));
        AdsServer server = new AdsServer(AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + server.Start());
        WWW.trustedRoot = server.authority;
    }

    readonly string cache;
    readonly CrossAdsManager manager;

    public CrossAdsManagerTests()
    {
        // A new temporary folder for each test keeps caches from carrying over; Dispose deletes
        // it.
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        cache = Application.persistentDataPath + "/CrossAds/";
        // With the list deleted the server answers 404, which is the failed-fetch case, unless a
        // test writes a list.
        File.Delete(listFile);
        Application.openedURLs.Clear();
        AndroidJavaObject.installedPackages.Clear();
        AndroidJavaObject.launchedPackages.Clear();
        // Without this the previous test's manager would stay the instance, since a second
        // component does not replace the first.
        CrossAdsManager.instance = null;
        manager = new GameObject().AddComponent<CrossAdsManager>();
        manager.Init();
    }

    public void Dispose()
    {
        Directory.Delete(Application.persistentDataPath, true);
    }

    static string Ad(int ids, string kind, string img)
    {
        // Builds one server ad record. The link and image URL escape their slashes as \/, and the
        // manager is expected to give the link back with plain slashes. The image comes from
        // /img/<img>, which the server maps to the img folder copied beside the build. The $$ raw
        // string keeps single braces literal, while {{ids}} is filled in.
        return $$"""{"ids":{{ids}},"package":"com.test.p{{ids}}","links":"market:\/\/details?id=com.test.p{{ids}}","imgs":"https:\/\/cross-ads.example\/img\/{{img}}","deeplink":"","ad_order":1,"adkind":"{{kind}}","ad_id":{{ids}}}""";
    }

    static string List(params string[] ads)
    {
        return "[" + string.Join(",\n", ads) + "]";
    }

    // What a fetch earlier today left in the cache.
    void SaveToday(string list, params string[] images)
    {
        // Writing the list and empty image files, then today's date, makes InitCrossAds treat the
        // cache as fresh and skip the server.
        File.WriteAllText(cache + "CrossAdsInfo.json", list);
        foreach (string image in images)
            File.WriteAllText(cache + image, "");
        manager.SaveCrossAdsDate();
    }

    IEnumerable<int> Ids(string kind, int count, bool random = false)
    {
        return manager.GetCrossAdsInfoList(kind, count, random).Select(info => info.ids);
    }

    IEnumerable<string> CachedFiles()
    {
        // Ordinal order sorts uppercase names such as CrossAdsDate.json ahead of lowercase image
        // names, as the expected arrays are written.
        return Directory.GetFiles(cache).Select(Path.GetFileName).Order(StringComparer.Ordinal);
    }

    [Fact]
    public void StartUpKeepsOneInstanceAndMakesTheCacheFolder()
    {
        Assert.Same(manager, CrossAdsManager.instance);
        new GameObject().AddComponent<CrossAdsManager>();
        Assert.Same(manager, CrossAdsManager.instance);
        Assert.True(Directory.Exists(cache));
    }

    [Fact]
    public void DailyFetchClearsTheCacheAndSavesTheListTheDateAndEveryImage()
    {
        File.WriteAllText(listFile, List(Ad(101, "ic", "ic_ace.png"), Ad(102, "ic", "ic_2048.png"), Ad(103, "ba", "ba_strikers.png")));
        File.WriteAllText(cache + "stale.png", "");
        manager.InitCrossAds();
        // stale.png is gone, so the cache was cleared before the new list, the date and every
        // image were saved.
        Assert.Equal(new[] { "CrossAdsDate.json", "CrossAdsInfo.json", "ba_strikers.png", "ic_2048.png", "ic_ace.png" }, CachedFiles());
        Assert.Equal(new[] { 101, 102 }, Ids("ic", 10));
        // Right after a fetch no update is due, because the saved date is today's.
        Assert.False(manager.IsCrossAdsUpdate());
    }

    [Fact]
    public void FailedFetchSavesNothingAndGivesTheBuiltInAds()
    {
        manager.InitCrossAds();  // the server answers 404
        // Nothing is saved on failure, not even the date.
        Assert.Empty(CachedFiles());
        Assert.Equal(builtIn, Ids("ic", 10));
    }

    [Fact]
    public void SameDayStartReadsTheSavedListWithoutTheServer()
    {
        SaveToday(List(Ad(101, "ic", "a.png"), Ad(102, "ic", "b.png")), "a.png", "b.png");
        manager.InitCrossAds();
        List<CrossAdsManager.CrossAdsInfo> ads = manager.GetCrossAdsInfoList("ic", 10);
        Assert.Equal(new[] { 101, 102 }, ads.Select(info => info.ids));
        Assert.Equal("market://details?id=com.test.p101", ads[0].link);
        Assert.Equal("a.png", ads[0].imageName);

        // A date in the past makes the cache count as stale.
        File.WriteAllText(cache + "CrossAdsDate.json", """{"Year":2000,"Month":1,"Day":1}""");
        Assert.True(manager.IsCrossAdsUpdate());
    }

    [Fact]
    public void SameDayStartWithoutTheSavedListAsksTheServer()
    {
        File.WriteAllText(listFile, List(Ad(103, "ba", "ba_strikers.png")));
        // Today's date alone is not enough: with no saved list the manager still fetches.
        manager.SaveCrossAdsDate();
        manager.InitCrossAds();
        Assert.Equal(new[] { 103 }, Ids("ba", 10));
    }

    [Fact]
    public void PriorityOrderCarriesOnAndWrapsRoundMarkingInstalledGames()
    {
        AndroidJavaObject.installedPackages.Add("com.garnemex.ace_gg");
        manager.InitCrossAds();
        // Worked order: asking for 3 of the four built-ins gives 1, 2, 3, and the next request for
        // 2 carries on with 4 and wraps round to 1.
        Assert.Equal(new[] { 1, 2, 3 }, Ids("ic", 3));
        Assert.Equal(new[] { 4, 1 }, Ids("ic", 2));
        List<CrossAdsManager.CrossAdsInfo> ads = manager.GetCrossAdsInfoList("ic", 10);
        // Asking for 10 gives at most the four that exist, starting after the last one returned.
        // The installed package belongs to built-in ad 2, so only ad 2 is marked installed.
        Assert.Equal(new[] { 2, 3, 4, 1 }, ads.Select(info => info.ids));
        Assert.Equal(new[] { true, false, false, false }, ads.Select(info => info.bInstalled));
    }

    [Fact]
    public void RandomPicksWithoutRepeatsAndAnUnknownKindGivesNone()
    {
        manager.InitCrossAds();
        // Sorted, because the order is random: all four are given, without repeats, although 10
        // were asked for.
        Assert.Equal(builtIn, Ids("ic", 10, true).Order());
        Assert.Empty(Ids("xx", 3));
    }

    [Fact]
    public void ServerKindWithAMissingImageGivesTheBuiltInAds()
    {
        SaveToday(List(Ad(101, "ic", "a.png"), Ad(102, "ic", "missing.png")), "a.png");
        manager.InitCrossAds();  // missing.png: the server answers 404
        // One missing image makes the whole kind fall back to the built-in ads.
        Assert.Equal(builtIn, Ids("ic", 10));
    }

    [Fact]
    public void AdImageIsTheDownloadedImageOrTheBundledArt()
    {
        File.WriteAllText(listFile, List(Ad(103, "ba", "ba_strikers.png")));
        manager.InitCrossAds();
        CrossAdsManager.CrossAdsInfo ad = manager.GetCrossAdsInfoList("ba", 1)[0];
        Sprite sprite = manager.GetCrossAdsImage(ad.imageName, ad.bServerInfo);
        Assert.Equal((320f, 50f), (sprite.rect.width, sprite.rect.height));
        Assert.NotNull(manager.GetCrossAdsImage("worldwar", false));
    }

    [Fact]
    public void ImageNamesLeadingOutOfTheCacheAreNeitherSavedNorRead()
    {
        // The server answers both with the image: only the names, "" and "..", are wrong.
        File.WriteAllText(listFile, List(Ad(101, "ic", @"ic_ace.png?\/"), Ad(102, "ic", @"ic_2048.png?\/..")));
        manager.InitCrossAds();
        Assert.Equal(new[] { "CrossAdsDate.json", "CrossAdsInfo.json" }, CachedFiles());
        Assert.Equal(builtIn, Ids("ic", 10));
        // A name leading out of the cache gives null rather than reading a file.
        Assert.Null(manager.LoadTextureFromFile(".."));
    }

    [Fact]
    public void ActiveMoreGameLaunchesAnInstalledGameElseOpensItsStoreLink()
    {
        AndroidJavaObject.installedPackages.Add("com.test.installed");
        Assert.True(manager.ActiveMoreGame(new CrossAdsManager.CrossAdsInfo { package = "com.test.installed", link = "market://a" }));
        // A package that is not installed returns false, and its store link is opened instead.
        Assert.False(manager.ActiveMoreGame("com.test.other", "market://b"));
        Assert.Equal(new[] { "com.test.installed" }, AndroidJavaObject.launchedPackages);
        Assert.Equal(new[] { "market://b" }, Application.openedURLs);
    }

    [Fact]
    public void ShowHomePageOpensTheHomeUrl()
    {
        manager.ShowHomePage();
        Assert.Equal(new[] { "https://play.google.com/store/apps/dev?id=DEVELOPER_ID" }, Application.openedURLs);
    }
}

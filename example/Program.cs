// The start: plays the engine's and the game's part around CrossAdsManager.
// dotnet run --project example -- <persistentDataPath> [installed package ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

// The server answers for the www folder beside the program. Its port goes into https_proxy so that
// HttpClient inside WWW sends every fetch through it. The device is made to trust its authority so
// that the HTTPS tunnels it opens pass the certificate check.
AdsServer server = new AdsServer(Path.Combine(AppContext.BaseDirectory, "www"));
Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + server.Start());
WWW.trustedRoot = server.authority;
// args[0] is required, so with no arguments this line throws. The remaining arguments are the
// packages the device reports as installed; they decide bInstalled and whether ActiveMoreGame
// launches or opens a link.
Application.persistentDataPath = args[0];
AndroidJavaObject.installedPackages.AddRange(args.Skip(1));

CrossAdsManager manager = new GameObject().AddComponent<CrossAdsManager>();
manager.Init();
manager.InitCrossAds();

List<CrossAdsManager.CrossAdsInfo> icons = null;
foreach (string kind in new[] { CrossAdsManager.CROSS_ADS_TYPE_ICON, CrossAdsManager.CROSS_ADS_TYPE_BANNER, CrossAdsManager.CROSS_ADS_TYPE_FULL })
{
    List<CrossAdsManager.CrossAdsInfo> list = manager.GetCrossAdsInfoList(kind, 10);
    // The first kind in the loop, icon, is kept for the ActiveMoreGame call at the end; icons[0]
    // throws there if that list came back empty.
    icons = icons ?? list;
    Console.WriteLine(kind + ": " + list.Count + " ads");
    foreach (CrossAdsManager.CrossAdsInfo info in list)
    {
        Sprite sprite = manager.GetCrossAdsImage(info.imageName, info.bServerInfo);
        Console.WriteLine("  " + info.ids + " " + info.package + " " + info.link + " " + info.imageName
            + (info.bServerInfo ? " server" : " built-in") + (info.bInstalled ? " installed" : " not installed")
            + " sprite " + sprite.rect.width + "x" + sprite.rect.height);
    }
}

Console.WriteLine("ActiveMoreGame(" + icons[0].package + ") = " + manager.ActiveMoreGame(icons[0]));
manager.ShowHomePage();

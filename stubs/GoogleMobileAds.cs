// Plain stand-in for the Google Mobile Ads plug-in: CrossAdsManager only declares fields of these.
namespace GoogleMobileAds.Api
{
    public class BannerView { }
    public class InterstitialAd { }
}

// Plain stand-in for the Unity engine and its Android bridge (the device), which can't be had here.
// Only what CrossAdsManager calls, doing what the engine would do for it; not Unity's code.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        // No scene here: there is nothing to remove or to keep across scene loads.
        public static void Destroy(Object obj) { }
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        /// <summary>
        /// Unlike Unity, the component is created with new, and only Awake is called, through
        /// reflection; Start and OnEnable are never run.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null)
                awake.Invoke(component, null);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject;

        // Runs the routine to its end; each yield is one frame.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                Thread.Sleep((int)(Time.deltaTime * 1000));
        }
    }

    public static class Application
    {
        public static string persistentDataPath = Path.GetTempPath();
        public static List<string> openedURLs = new List<string>();

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL " + url);
            openedURLs.Add(url);
        }
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60;
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static int Range(int min, int max)
        {
            return random.Next(min, max);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Texture2D : Object
    {
        public int width, height;
        byte[] bytes = new byte[0];

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        // Keeps the bytes; width and height come from the PNG header (IHDR).
        public bool LoadImage(byte[] data)
        {
            bytes = data;
            if (data.Length < 24)
                return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }

        public byte[] EncodeToPNG()
        {
            return bytes;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public static class Resources
    {
        // Loads Resources/<path>.png from beside the built program as a Sprite.
        public static T Load<T>(string path) where T : Object
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".png");
            if (!File.Exists(file))
                return null;
            Texture2D texture = new Texture2D(1, 1);
            texture.LoadImage(File.ReadAllBytes(file));
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)) as T;
        }
    }

    // A real HTTP GET; HttpClient honours the http_proxy and https_proxy settings.
    public class WWW : IDisposable
    {
        // The device's trusted roots: the system's, and one that its owner installed.
        public static X509Certificate2 trustedRoot;
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = Trusted });

        static bool Trusted(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.RemoteCertificateChainErrors || trustedRoot == null)
                return errors == SslPolicyErrors.None;
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(trustedRoot);
            return chain.Build(certificate);
        }

        readonly Task<byte[]> download;
        string failure = string.Empty;

        public WWW(string url)
        {
            download = Download(url);
        }

        async Task<byte[]> Download(string url)
        {
            try
            {
                using (HttpResponseMessage answer = await client.GetAsync(url))
                {
                    if (!answer.IsSuccessStatusCode)
                        failure = (int)answer.StatusCode + " " + answer.ReasonPhrase;
                    return await answer.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
                return new byte[0];
            }
        }

        public bool isDone { get { return download.IsCompleted; } }
        /// <summary>
        /// No error gives an empty string here, both before and after completion. Unity's WWW gives
        /// null.
        /// </summary>
        public string error { get { return isDone ? failure : string.Empty; } }
        public string text { get { return Encoding.UTF8.GetString(download.Result); } }

        public Texture2D texture
        {
            get
            {
                Texture2D cTexture2D = new Texture2D(2, 2);
                cTexture2D.LoadImage(download.Result);
                return cTexture2D;
            }
        }

        public void Dispose() { }
    }

    // The device: a launch intent is given for the installed packages alone.
    public class AndroidJavaObject : IDisposable
    {
        public static List<string> installedPackages = new List<string>();
        public static List<string> launchedPackages = new List<string>();
        readonly string package;

        public AndroidJavaObject(string className, params object[] args)
        {
            if (args.Length > 0)
                package = args[0] as string;
        }

        // UnityPlayer.currentActivity
        public T GetStatic<T>(string fieldName)
        {
            return (T)(object)new AndroidJavaObject("android.app.Activity");
        }

        // getPackageManager, or getLaunchIntentForPackage(package)
        public T Call<T>(string methodName, params object[] args)
        {
            if (methodName == "getPackageManager")
                return (T)(object)new AndroidJavaObject("android.content.pm.PackageManager");
            string name = (string)args[0];
            return installedPackages.Contains(name) ? (T)(object)new AndroidJavaObject("android.content.Intent", name) : default(T);
        }

        // startActivity(intent)
        public void Call(string methodName, params object[] args)
        {
            string name = ((AndroidJavaObject)args[0]).package;
            Console.WriteLine("startActivity " + name);
            launchedPackages.Add(name);
        }

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }
}

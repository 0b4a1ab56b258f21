// Stand-in for the Android device: the Android and Java types and members that the head calls,
// with the plain behaviour of a device that shows nothing. It is no Android rebuild.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.App
{
    public class Activity : Content.Context
    {
        public Views.Window Window { get; } = new Views.Window();

        protected virtual void OnCreate(OS.Bundle savedInstanceState)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
        {
        }

        // What Android does to a new activity: the framework calls its OnCreate.
        public void PerformCreate(OS.Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }
    }

    public class Application : Content.Context
    {
        public static Content.Context Context { get; } = new Application();
    }

    // The device's launcher: starts the activity that the app marks as MainLauncher.
    public static class Instrumentation
    {
        public static Activity StartMainActivity(Assembly app)
        {
            var type = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)System.Activator.CreateInstance(type);
            activity.PerformCreate(null);
            return activity;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ContentProviderAttribute : Attribute
    {
        public ContentProviderAttribute(string[] authorities)
        {
            Authorities = authorities;
        }

        public string[] Authorities { get; }
        public string Name { get; set; }
        public bool Exported { get; set; }
        public bool GrantUriPermissions { get; set; }
    }
}

namespace Android.Content
{
    public class Context
    {
        internal HashSet<string> GrantedPermissions { get; } = new HashSet<string>();

        // Intents this context has been asked to start, newest last.
        public List<Intent> StartedIntents { get; } = new List<Intent>();

        public void StartActivity(Intent intent)
        {
            // Nothing is launched here, whereas on Android the intent starts an activity. The
            // intent is only recorded.
            StartedIntents.Add(intent);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearWhenTaskReset = 0x80000,
        NewTask = 0x10000000
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }
        public Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum ScreenOrientation
    {
        Landscape = 0
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        // The user allows what is asked, and the activity hears of it.
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            // On Android the user is asked in a dialog and the result arrives later. Here the
            // grant and OnRequestPermissionsResult both happen before this returns, so the
            // activity's handler runs inside the request call.
            activity.GrantedPermissions.UnionWith(permissions);
            activity.OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(p => Android.Content.PM.Permission.Granted).ToArray());
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static Android.Content.PM.Permission CheckSelfPermission(Android.Content.Context context, string permission)
        {
            return context.GrantedPermissions.Contains(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
        }
    }

    public class FileProvider
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public enum BuildVersionCodes
    {
        Q = 29
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This is fixed at Q (29) here, while on Android it is the running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
        }
    }

    public static class Environment
    {
        // A real folder of this machine: EXTERNAL_STORAGE, else Android's usual root.
        public static Java.IO.File ExternalStorageDirectory =>
            new Java.IO.File(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? "/storage/emulated/0");
    }

    public static class StrictMode
    {
        /// <summary>
        /// The policy is ignored here, while Android installs it.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy)
        {
        }

        public class VmPolicy
        {
            public class Builder
            {
                public VmPolicy Build() => new VmPolicy();
            }
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        Fullscreen = 0x400
    }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string _uri;

        Uri(string uri)
        {
            _uri = uri;
        }

        /// <summary>
        /// The path is not percent-encoded here, unlike Android's Uri.fromFile, so a space or '#'
        /// stays as written.
        /// </summary>
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public override string ToString() => _uri;
    }
}

namespace Java.Lang
{
    public class Object
    {
    }
}

namespace Java.IO
{
    public class File : Lang.Object
    {
        readonly string _path;

        public File(string path)
        {
            _path = path;
        }

        public string AbsolutePath => System.IO.Path.GetFullPath(_path);

        /// <summary>
        /// No permission is changed here, unlike Java's File.setReadable. The result only tells
        /// whether the file exists.
        /// </summary>
        public bool SetReadable(bool readable) => System.IO.File.Exists(_path);
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
